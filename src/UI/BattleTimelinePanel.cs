/*
 * Ties a BattleTimeline to a slider, frame counter, transport buttons and coloured event stripes
 * in a panel that slides in and out. BindTimeline subscribes to the timeline's observables to push
 * its state into the widgets, and turns slider and button input into timeline commands. All of
 * these subscriptions go into one disposable that the caller disposes to unbind. Markers are
 * rebuilt whenever the track is rebaked, and each one is placed by anchor at its frame's fraction
 * of the track length.
 */
using System;
using System.Collections.Generic;
using Code.Infrastructure.UI;
using Code.OfficeGame.BattleMode.Timeline;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using R3;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Code.OfficeGame.BattleMode.UI
{
    public class BattleTimelinePanel : UIPanel
    {
        [SerializeField]
        private TMP_Text prevAction;

        /// <summary>
        /// Length in seconds of both the open and the close slide.
        /// </summary>
        [SerializeField]
        private float duration = 0.35f;

        [SerializeField]
        private TMP_Text frameCounterText;

        [Header("Управление ползунком")]
        [SerializeField]
        private Slider timelineSlider;

        [SerializeField]
        private Button playPauseButton;

        [SerializeField]
        private Button stepBackButton;

        [SerializeField]
        private Button stepForwardButton;

        [SerializeField]
        private Button returnToCommitButton;

        [Header("Маркеры и цветные полосы событий")]
        [SerializeField]
        private RectTransform markersContainer;

        [SerializeField]
        private Image markerStripePrefab;

        [SerializeField]
        private RectTransform commitMarkerLine;

        /// <summary>
        /// Colours for ActionCompleted stripes, indexed by interruption stage starting at 1; stages
        /// past the end reuse the last colour.
        /// </summary>
        [SerializeField]
        private Color[] stageInterruptionColors = new Color[3]
        {
            new Color(1f, 0.85f, 0.2f, 0.95f),
            new Color(1f, 0.55f, 0.2f, 0.95f),
            new Color(0.95f, 0.3f, 0.5f, 0.95f)
        };

        [SerializeField]
        private Color hitEventColor = new Color(1f, 0.3f, 0.1f, 0.9f);

        [SerializeField]
        private Color deathEventColor = new Color(0.85f, 0.05f, 0.15f, 1f);

        /// <summary>
        /// Stripes created by this panel; destroyed and replaced on every rebuild.
        /// </summary>
        private readonly List<Image> _spawnedMarkers = new List<Image>();

        /// <summary>
        /// Raised while the panel moves the slider itself, so that move is never sent back as a
        /// ScrubToFrame.
        /// </summary>
        private bool _suppressSliderCallback;

        /// <summary>
        /// The current slide tween; it is cancelled before a new one starts so Open and Close never
        /// animate the position at the same time.
        /// </summary>
        private MotionHandle _motionHandle;

        public void SetPreviousActionText(string text)
        {
            if (prevAction != null) prevAction.text = text;
        }

        /// <summary>
        /// timelineSlider must be assigned; the four buttons are optional. Dispose the returned
        /// value to end every subscription made here.
        /// </summary>
        public IDisposable BindTimeline(BattleTimeline timeline)
        {
            DisposableBag disposableBag = default(DisposableBag);
            timelineSlider.wholeNumbers = true;
            timeline.MaxFrame.Subscribe(delegate(int maxFrame)
            {
                timelineSlider.minValue = 0f;
                // Max keeps the slider range non-empty for a track with 0 frames, but the counter
                // still shows the raw maxFrame.
                timelineSlider.maxValue = Mathf.Max(1, maxFrame);
                UpdateFrameCounter(timeline.DisplayFrame.CurrentValue, maxFrame);
            }).AddTo(ref disposableBag);
            timeline.DisplayFrame.Subscribe(delegate(int frame)
            {
                _suppressSliderCallback = true;
                timelineSlider.SetValueWithoutNotify(frame);
                _suppressSliderCallback = false;
                UpdateFrameCounter(frame, timeline.MaxFrame.CurrentValue);
            }).AddTo(ref disposableBag);
            timeline.Mode.Subscribe(delegate(TimelineMode mode)
            {
                // Scrubbing is locked while the battle plays.
                timelineSlider.interactable = mode != TimelineMode.BattlePlaying;
            }).AddTo(ref disposableBag);
            timeline.OnTrackRebaked.Subscribe(delegate(BattleTimelineTrack track)
            {
                RebuildMarkers(track, timeline.CommittedFrame.CurrentValue);
            }).AddTo(ref disposableBag);
            timeline.CommittedFrame.Subscribe(delegate(int commitFrame)
            {
                UpdateCommitLine(commitFrame, timeline.MaxFrame.CurrentValue);
            }).AddTo(ref disposableBag);
            timelineSlider.OnValueChangedAsObservable().Subscribe(delegate(float val)
            {
                if (!_suppressSliderCallback)
                {
                    // wholeNumbers is set above, so the cast does not drop a fraction.
                    timeline.ScrubToFrame((int)val);
                }
            }).AddTo(ref disposableBag);
            if (playPauseButton != null)
            {
                playPauseButton.OnClickAsObservable().Subscribe(delegate
                {
                    timeline.TogglePreviewPlayPause();
                }).AddTo(ref disposableBag);
            }
            if (stepBackButton != null)
            {
                stepBackButton.OnClickAsObservable().Subscribe(delegate
                {
                    timeline.StepFrame(-1);
                }).AddTo(ref disposableBag);
            }
            if (stepForwardButton != null)
            {
                stepForwardButton.OnClickAsObservable().Subscribe(delegate
                {
                    timeline.StepFrame(1);
                }).AddTo(ref disposableBag);
            }
            if (returnToCommitButton != null)
            {
                returnToCommitButton.OnClickAsObservable().Subscribe(delegate
                {
                    timeline.ReturnToCommittedFrame();
                }).AddTo(ref disposableBag);
            }
            return disposableBag;
        }

        /// <summary>
        /// Destroys the previous stripes, then places one stripe for each completion, hit or death
        /// event; other event types get no stripe. Example: an event at frame 30 on a track whose
        /// LastFrame is 120 sits at 0.25 of the width. The commit line is laid out against the
        /// track's LastFrame here.
        /// </summary>
        private void RebuildMarkers(BattleTimelineTrack track, int committedFrame)
        {
            for (int i = 0; i < _spawnedMarkers.Count; i++)
            {
                if (_spawnedMarkers[i] != null)
                {
                    UnityEngine.Object.Destroy(_spawnedMarkers[i].gameObject);
                }
            }
            _spawnedMarkers.Clear();
            float frameSpan = Mathf.Max(1, track.LastFrame);
            UpdateCommitLine(committedFrame, track.LastFrame);
            // The commit line is updated even when stripes cannot be drawn.
            if (markerStripePrefab == null || markersContainer == null)
            {
                return;
            }
            IReadOnlyList<TimelineEvent> allEvents = track.AllEvents;
            int j = 0;
            while (j < allEvents.Count)
            {
                TimelineEvent ev = allEvents[j];
                Color? color;
                switch (ev.EventType)
                {
                    case TimelineEventType.ActionCompleted:
                        color = GetInterruptionColor(ev.InterruptionStage);
                        break;
                    case TimelineEventType.HitLanded:
                        color = hitEventColor;
                        break;
                    case TimelineEventType.EntityDied:
                        color = deathEventColor;
                        break;
                    default:
                        color = null;
                        break;
                }
                if (color.HasValue)
                {
                    Image image = UnityEngine.Object.Instantiate(markerStripePrefab, markersContainer);
                    image.color = color.Value;
                    PlaceNormalizedX((RectTransform)image.transform, ev.Frame / frameSpan);
                    _spawnedMarkers.Add(image);
                }
                j++;
            }
        }

        private Color GetInterruptionColor(int stage)
        {
            if (stageInterruptionColors == null || stageInterruptionColors.Length == 0)
            {
                return Color.yellow;
            }
            // Stage 1 maps to index 0; stage 0 clamps to 0 as well, and stage 5 with three colours
            // clamps to index 2.
            int index = Mathf.Clamp(stage - 1, 0, stageInterruptionColors.Length - 1);
            return stageInterruptionColors[index];
        }

        private void UpdateCommitLine(int committedFrame, int maxFrame)
        {
            if (commitMarkerLine != null)
            {
                PlaceNormalizedX(commitMarkerLine, (float)committedFrame / Mathf.Max(1, maxFrame));
            }
        }

        /// <summary>
        /// Collapses both anchors to one x fraction over the full height, so the element becomes a
        /// vertical line there; clamping pins out-of-range frames to the ends.
        /// </summary>
        private static void PlaceNormalizedX(RectTransform rect, float normalized01)
        {
            normalized01 = Mathf.Clamp01(normalized01);
            rect.anchorMin = new Vector2(normalized01, 0f);
            rect.anchorMax = new Vector2(normalized01, 1f);
            rect.anchoredPosition = Vector2.zero;
        }

        private void UpdateFrameCounter(int current, int max)
        {
            if (frameCounterText != null)
            {
                frameCounterText.SetText($"{current} / {max}");
            }
        }

        public override async UniTask Open(System.Threading.CancellationToken cts = default(System.Threading.CancellationToken))
        {
            // Activated before the tween so the panel is drawn while it slides.
            gameObject.SetActive(true);
            if (_motionHandle.IsActive())
            {
                _motionHandle.Cancel();
            }
            // Starts one panel height below its resting position of 0; a 200-unit-tall panel
            // starts at -200.
            float startY = -((RectTransform)transform).rect.height;
            // The unscaled-time scheduler keeps the slide moving when the time scale is 0.
            _motionHandle = LMotion.Create(startY, 0f, duration).WithEase(Ease.OutCubic).WithScheduler(MotionScheduler.UpdateIgnoreTimeScale).BindToAnchoredPositionY((RectTransform)transform);
            await _motionHandle.ToUniTask(cts);
        }

        public override async UniTask Close(System.Threading.CancellationToken cts = default(System.Threading.CancellationToken))
        {
            if (_motionHandle.IsActive())
            {
                _motionHandle.Cancel();
            }
            float targetY = ((RectTransform)transform).rect.height;
            // Moves from 0 to one panel height; the panel is deactivated only after the awaited
            // tween completes.
            _motionHandle = LMotion.Create(0f, targetY, duration).WithEase(Ease.InBack).WithScheduler(MotionScheduler.UpdateIgnoreTimeScale).BindToAnchoredPositionY((RectTransform)transform);
            await _motionHandle.ToUniTask(cts);
            gameObject.SetActive(false);
        }
    }
}
