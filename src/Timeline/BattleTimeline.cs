/*
 * Runs a battle as a baked track of frame snapshots at 60 ticks per second. Each round collects
 * the slots that are ready at the committed frame. Enemy deciders or the player choose their
 * actions, and the track is rebaked through BattleSimulator from the committed frame. The frames
 * up to the next pause frame then play in real time, which moves the committed frame forward.
 * Outside battle playback, the displayed frame can be scrubbed, stepped or looped as a preview
 * without moving the committed frame. Reactive properties and subjects push frame, mode, rebake
 * and hit events to the bound panels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Code.Game.OfficeGame.Entities;
using Code.Infrastructure.Camera;
using Code.Infrastructure.Particles;
using Code.OfficeGame.BattleMode.Actions;
using Code.OfficeGame.BattleMode.Actions.AI;
using Code.OfficeGame.BattleMode.Actions.Deciders;
using Code.OfficeGame.BattleMode.Health;
using Code.OfficeGame.BattleMode.HitBoxes;
using Code.OfficeGame.BattleMode.UI;
using Cysharp.Threading.Tasks;
using R3;
using UnityEngine;
using Code.Game.OfficeGame.BattleMode;

namespace Code.OfficeGame.BattleMode.Timeline
{
    public sealed class BattleTimeline : IDisposable
    {
        /// <summary>
        /// One track frame is one tick, so a 120-frame action lasts two seconds at PlaybackSpeed 1.
        /// </summary>
        public const int TicksPerSecond = 60;
        public const float TickDelta = 1f / TicksPerSecond;
        /// <summary>
        /// Static, so it is shared by every instance. It scales real time in both playback loops: a
        /// value of 2 halves the wall time of a range, and 0 freezes playback.
        /// </summary>
        public static float PlaybackSpeed { get; set; } = 1f;

        private readonly BattleTimelinePanel _timelinePanel;
        private readonly BattleActionDecisionPanel _decisionPanel;
        private readonly HealthPanelsHolder _healthPanelsHolder;
        private readonly CameraStateMachine _cameraStateMachine;
        private readonly IParticleService _particleService;

        private readonly Dictionary<BattleActionType, BattleAction> _battleActions;
        private readonly Dictionary<DeciderType, BattleActionDecider> _battleActionDeciders;
        private readonly Dictionary<EnemyDeciderTypes, EnemyDecider> _enemyDeciders;
        private readonly BattleSimulator _simulator;

        /// <summary>
        /// The array index is the slot index used in every frame snapshot. It is set once per
        /// battle in RunBattleLoopAsync and is null before that.
        /// </summary>
        private EntityProperties[] _entities;
        /// <summary>
        /// This is non-null only while a preview loop runs. It is linked to the battle token, so
        /// ending the battle also stops the preview.
        /// </summary>
        private CancellationTokenSource _previewLoopCts;
        /// <summary>
        /// Passed to every entity's preview visuals on each ApplyFrame; it is true only while the
        /// player is choosing an action.
        /// </summary>
        private bool _previewVisualsEnabled;
        /// <summary>
        /// Kept so that TogglePreviewPlayPause can link its preview loop to the battle; before a
        /// battle starts it is the default token, which never cancels.
        /// </summary>
        private CancellationToken _battleLoopCt;

        public BattleTimelineTrack Track { get; } = new();
        /// <summary>
        /// The frame currently shown. Scrubbing and preview move only this value, while decisions
        /// and rebakes always start from the committed frame.
        /// </summary>
        private readonly ReactiveProperty<int> _displayFrame = new(0);
        /// <summary>
        /// The last frame the battle actually reached during playback.
        /// </summary>
        private readonly ReactiveProperty<int> _committedFrame = new(0);
        /// <summary>
        /// Mirrors Track.LastFrame after each rebake, so the UI knows the range it can scrub.
        /// </summary>
        private readonly ReactiveProperty<int> _maxFrame = new(0);
        private readonly ReactiveProperty<TimelineMode> _mode = new(TimelineMode.Idle);
        private readonly Subject<BattleTimelineTrack> _onTrackRebaked = new();
        /// <summary>
        /// Fed only by frames applied during battle playback, never by scrubbing or preview, so
        /// one-shot effects fire once per real event.
        /// </summary>
        private readonly Subject<TimelineEvent> _onRealEvent = new();

        public ReadOnlyReactiveProperty<int> DisplayFrame => _displayFrame;
        public ReadOnlyReactiveProperty<int> CommittedFrame => _committedFrame;
        public ReadOnlyReactiveProperty<int> MaxFrame => _maxFrame;
        public ReadOnlyReactiveProperty<TimelineMode> Mode => _mode;
        public Observable<BattleTimelineTrack> OnTrackRebaked => _onTrackRebaked;
        public Observable<TimelineEvent> OnRealEvent => _onRealEvent;

        public BattleTimeline(
            BattleTimelinePanel timelinePanel,
            IEnumerable<BattleAction> battleActions,
            IEnumerable<BattleActionDecider> battleActionDeciders,
            IEnumerable<EnemyDecider> enemyDeciders,
            BattleActionDecisionPanel battleActionDecisionPanel,
            HealthPanelsHolder healthPanelsHolder,
            CameraStateMachine cameraStateMachine,
            IParticleService particleService)
        {
            _timelinePanel = timelinePanel;
            _decisionPanel = battleActionDecisionPanel;
            _healthPanelsHolder = healthPanelsHolder;
            _cameraStateMachine = cameraStateMachine;
            _particleService = particleService;

            // ToDictionary throws if two injected actions share an ActionType, so each type must
            // be registered only once. The same holds for the decider dictionaries below.
            _battleActions = battleActions.ToDictionary(x => x.ActionType);
            _battleActionDeciders = battleActionDeciders.ToDictionary(x => x.DeciderType);
            _enemyDeciders = enemyDeciders.ToDictionary(x => x.EnemyDeciderType);
            _simulator = new BattleSimulator(_battleActions);
            // Every action gets the shared simulator before any bake happens; the simulator and
            // the actions use the same dictionary.
            foreach (var a in _battleActions.Values) a.SetSimulationContext(_simulator);
        }

        public int GetSlotIndex(EntityId id) => _simulator.GetSlotIndex(id);

        public void ScrubToFrame(int targetFrame)
        {
            // Ignored during battle playback and before the track has any frames.
            if (_mode.Value == TimelineMode.BattlePlaying || Track.FrameCount == 0) return;
            StopPreviewLoop();
            _mode.Value = TimelineMode.Scrubbing;
            // The target is clamped to the track, so on a 300-frame track a request for 500 shows
            // frame 299 and a request for -5 shows frame 0.
            ApplyFrame(Mathf.Clamp(targetFrame, 0, Track.LastFrame), false);
        }

        public void StepFrame(int delta)
        {
            if (_mode.Value == TimelineMode.BattlePlaying || Track.FrameCount == 0) return;
            // Moves relative to the displayed frame, not the committed one: with frame 40 shown
            // and delta -1, it scrubs to 39.
            ScrubToFrame(_displayFrame.Value + delta);
        }

        public void TogglePreviewPlayPause()
        {
            if (_mode.Value == TimelineMode.BattlePlaying || Track.FrameCount == 0) return;
            if (_mode.Value == TimelineMode.PreviewPlaying)
            {
                StopPreviewLoop();
                _mode.Value = TimelineMode.Scrubbing;
            }
            else if (Track.LastFrame > _committedFrame.Value)
            {
                // Preview always restarts from the committed frame, not the displayed one, and
                // loops to the end of the track. If there are no frames past the committed frame,
                // nothing starts and the mode is left as it was.
                StartPreviewLoop(_committedFrame.Value, Track.LastFrame, _battleLoopCt);
            }
        }

        public void ReturnToCommittedFrame()
        {
            if (_mode.Value == TimelineMode.BattlePlaying || Track.FrameCount == 0) return;
            StopPreviewLoop();
            ApplyFrame(_committedFrame.Value, false);
            // Snaps the view back to the committed frame and returns the mode to Deciding, which
            // ends any scrub or preview.
            _mode.Value = TimelineMode.Deciding;
        }

        /// <summary>
        /// The order of the entities list fixes the slot indices for the whole battle. The loop
        /// ends on cancellation, or when no living slot is ready or idle at the committed frame.
        /// </summary>
        public async UniTask RunBattleLoopAsync(List<EntityProperties> entities, CancellationToken ctx)
        {
            _battleLoopCt = ctx;
            _entities = entities.ToArray();
            _simulator.BindEntities(_entities);

            // Every slot starts with a None action, so GetReadySlotsAt counts each living entity
            // as needing a decision in the first round.
            var initialSlots = new EntityActionSlotSnapshot[_entities.Length];
            for (int i = 0; i < _entities.Length; i++)
                initialSlots[i] = EntityActionSlotSnapshot.CreateNone(0);

            // Frame zero has a ready mask of 0UL and empty event and hitbox arrays.
            var frameZero = _simulator.CaptureCurrentFrame(0, 0, initialSlots, 0UL, Array.Empty<TimelineEvent>(), Array.Empty<FrameHitboxVisual>());
            Track.Initialize(frameZero);
            _committedFrame.Value = 0;
            _displayFrame.Value = 0;
            _maxFrame.Value = 0;

            // These bindings and the event subscription are disposed when the method exits,
            // including on cancellation.
            using var uiBinding = _timelinePanel.BindTimeline(this);
            using var hpBinding = _healthPanelsHolder.BindToTimeline(this);
            using var vfxSub = _onRealEvent.Subscribe(HandleRealEvent);

            try
            {
                while (!ctx.IsCancellationRequested)
                {
                    var readySlots = Track.GetReadySlotsAt(_committedFrame.Value);
                    // If no living entity is ready or idle, nothing can be decided, so the loop
                    // ends.
                    if (readySlots.Count == 0) break;

                    await DecideActionsForSlots(readySlots, ctx);

                    // After every ready slot has decided, the track is rebaked once more without
                    // ghost recording and with preview visuals off.
                    _previewVisualsEnabled = false;
                    HideAllPreviewVisuals();
                    RebakeFromCommitted(false);

                    int nextPauseFrame = Track.FindNextPauseFrame(_committedFrame.Value);
                    // A pause frame that is not past the committed frame, for example when the
                    // committed frame already equals LastFrame, plays nothing; the loop waits one
                    // Update and asks again.
                    if (nextPauseFrame <= _committedFrame.Value)
                    {
                        await UniTask.Yield(PlayerLoopTiming.Update, ctx);
                        continue;
                    }

                    // Plays from the frame after the committed frame through the pause frame
                    // inclusive. For example, committed frame 120 and pause frame 180 plays frames
                    // 121 to 180.
                    await PlayBakedRangeAsync(_committedFrame.Value + 1, nextPauseFrame, ctx);
                    // Puts the simulation back in sync with the committed snapshot, which is where
                    // playback stopped, before the next decisions.
                    _simulator.RestoreSimulationToWorld(Track.GetFrame(_committedFrame.Value));
                }
            }
            finally
            {
                // Runs on normal exit and on cancellation, so no preview, hitbox drawing or
                // non-Idle mode is left behind.
                StopPreviewLoop();
                HideAllPreviewVisuals();
                HitboxDrawer.Clear();
                _mode.Value = TimelineMode.Idle;
            }
        }

        /// <summary>
        /// Fixed-step playback. Each Update adds real time, capped at 0.1 s and scaled by
        /// PlaybackSpeed, to an accumulator that is spent in TickDelta steps. A one-second hitch
        /// therefore advances at most six frames at speed 1, and a 0.05 s Update advances about
        /// three.
        /// </summary>
        private async UniTask PlayBakedRangeAsync(int startFrame, int endFrame, CancellationToken ctx)
        {
            StopPreviewLoop();
            _previewVisualsEnabled = false;
            HideAllPreviewVisuals();
            _mode.Value = TimelineMode.BattlePlaying;

            float accumulator = 0f;
            int frame = startFrame;
            while (frame <= endFrame && !ctx.IsCancellationRequested)
            {
                await UniTask.Yield(PlayerLoopTiming.Update, ctx);
                accumulator += Mathf.Min(Time.unscaledDeltaTime, 0.1f) * PlaybackSpeed;
                while (accumulator >= TickDelta && frame <= endFrame && !ctx.IsCancellationRequested)
                {
                    accumulator -= TickDelta;
                    // The committed frame moves with each played frame, and events are emitted
                    // because playOneShotVfx is true.
                    _committedFrame.Value = frame;
                    ApplyFrame(frame, true);
                    frame++;
                }
            }
        }

        private async UniTask DecideActionsForSlots(List<int> readySlots, CancellationToken ctx)
        {
            _mode.Value = TimelineMode.Deciding;
            // OrderBy is stable, so non-Good slots (key 0) decide before Good slots (key 1), and
            // each group keeps its original order.
            var orderedSlots = readySlots.OrderBy(slot => _entities[slot].TeamData.Team == EntityTeam.Good ? 1 : 0).ToList();

            foreach (var slotIndex in orderedSlots)
            {
                // Each slot decides against the committed snapshot, restored to the world and
                // shown, so the previous slot's preview does not carry over.
                _simulator.RestoreSimulationToWorld(Track.GetFrame(_committedFrame.Value));
                ApplyFrame(_committedFrame.Value, false);

                var chosenSlot = await DecideForSingleSlot(slotIndex, ctx);
                // The choice is written straight into the committed frame's snapshot and the track
                // is rebaked, so later slots in the same round see it.
                Track.GetFrame(_committedFrame.Value).Entities[slotIndex].ActionSlot = chosenSlot;
                RebakeFromCommitted(false);
            }
        }

        private async UniTask<EntityActionSlotSnapshot> DecideForSingleSlot(int slotIndex, CancellationToken ctx)
        {
            var entity = _entities[slotIndex];

            // ChaoticEvil slots use the enemy decider named in their team data, Good slots ask the
            // player, and any other team gets a None action.
            if (entity.TeamData.Team == EntityTeam.ChaoticEvil)
            {
                var (enemyRes, enemyData) = await _enemyDeciders[entity.TeamData.DeciderType].DecideEnemy(ctx, entity, _battleActions);
                // EstimatedEndFrame is the committed frame plus the action's TotalFrames, so
                // committed frame 200 with a 45-frame action gives 245. The last completed type
                // carries over from the committed slot.
                return new EntityActionSlotSnapshot
                {
                    ActionType = enemyRes.ActionType,
                    DecisionResult = enemyRes,
                    ActionData = enemyData,
                    LastCompletedActionType = Track.GetFrame(_committedFrame.Value).Entities[slotIndex].ActionSlot.LastCompletedActionType,
                    ActionStartFrame = _committedFrame.Value,
                    EstimatedEndFrame = _committedFrame.Value + enemyData.TotalFrames
                };
            }

            if (entity.TeamData.Team == EntityTeam.Good)
                return await DecideForPlayerSlot(slotIndex, ctx);

            return EntityActionSlotSnapshot.CreateNone(_committedFrame.Value);
        }

        /// <summary>
        /// The outer loop opens the action panel and waits for an action type. The inner loop lets
        /// that type's decider pick targets and rebakes a preview for each intermediate result. It
        /// runs until the decider returns a final result, or cancels back to the panel.
        /// </summary>
        private async UniTask<EntityActionSlotSnapshot> DecideForPlayerSlot(int slotIndex, CancellationToken ctx)
        {
            var entity = _entities[slotIndex];
            var lastCompleted = Track.GetFrame(_committedFrame.Value).Entities[slotIndex].ActionSlot.LastCompletedActionType;

            _decisionPanel.SetEntityInfo(entity.battleActionTypes);
            _timelinePanel.SetPreviousActionText(lastCompleted.ToString());

            _previewVisualsEnabled = true;
            // Before any choice, the track is rebaked with ghosts from the committed state, and
            // the committed frame is shown with preview visuals on.
            RebakeFromCommitted(true);
            ApplyFrame(_committedFrame.Value, playOneShotVfx: false);

            // This is null when the camera is not in battle mode, and then the battleDeciding flag
            // is simply not set.
            var combatState = _cameraStateMachine.CurrentBaseState as CameraBattleModeState;

            while (!ctx.IsCancellationRequested)
            {
                Cursor.lockState = CursorLockMode.Confined;
                if (combatState != null) combatState.battleDeciding = true;

                await _decisionPanel.Open(ctx);
                var decidedType = await _decisionPanel.GetDecision(ctx);

                // Choosing None from the panel reopens it.
                if (decidedType == BattleActionType.None) continue;

                var deciderType = _battleActions[decidedType].DeciderType;
                var decider = _battleActionDeciders[deciderType];

                // Any preview is cleared and the committed world is shown before the decider is
                // mounted on the entity.
                StopPreviewLoop();
                _simulator.RestoreSimulationToWorld(Track.GetFrame(_committedFrame.Value));
                ApplyFrame(_committedFrame.Value, false);

                decider.MountDecider(entity);
                // Until the decider returns its first Deciding result, the cursor is locked and
                // battleDeciding is false. After that, the cursor is confined and the flag is
                // true.
                bool waitingForFirstTarget = true;

                try
                {
                    while (!ctx.IsCancellationRequested)
                    {
                        Cursor.lockState = waitingForFirstTarget ? CursorLockMode.Locked : CursorLockMode.Confined;
                        if (combatState != null) combatState.battleDeciding = !waitingForFirstTarget;

                        await _decisionPanel.Close(ctx);
                        var decisionResult = await decider.GetDecision();
                        // The result's type is overwritten with the panel choice, so the slot's
                        // ActionType always matches the chosen action.
                        decisionResult.ActionType = decidedType;

                        StopPreviewLoop();
                        // Every result is evaluated from the committed world state, which undoes
                        // any earlier preview.
                        _simulator.RestoreSimulationToWorld(Track.GetFrame(_committedFrame.Value));

                        // Cancel goes back to the action panel: the preview is rebaked without the
                        // candidate, the committed frame is shown, and the break leads to the
                        // finally block and the outer loop.
                        if (decisionResult.ResultCode == BattleActionDecisionResultCode.CancelDecision)
                        {
                            RebakeFromCommitted(true);
                            ApplyFrame(_committedFrame.Value, false);
                            break;
                        }

                        // The action turns this entity and result into frame data, and its
                        // TotalFrames sets the estimated end, for example committed frame 60 plus
                        // 30 frames gives 90.
                        var actionData = _battleActions[decidedType].MountAndGetFrames(entity, decisionResult);
                        var candidateSlot = new EntityActionSlotSnapshot
                        {
                            ActionType = decidedType,
                            DecisionResult = decisionResult,
                            ActionData = actionData,
                            LastCompletedActionType = lastCompleted,
                            ActionStartFrame = _committedFrame.Value,
                            EstimatedEndFrame = _committedFrame.Value + actionData.TotalFrames
                        };

                        // Deciding is a provisional pick. The candidate is baked in as an override
                        // for this slot only, the preview loops from the committed frame to the
                        // end, and the decider is asked again. Any other result code is final, and
                        // the candidate is returned.
                        if (decisionResult.ResultCode == BattleActionDecisionResultCode.Deciding)
                        {
                            waitingForFirstTarget = false;
                            _previewVisualsEnabled = true;
                            RebakeFromCommitted(true, slotIndex, candidateSlot);
                            StartPreviewLoop(_committedFrame.Value, Track.LastFrame, ctx);
                        }
                        else
                        {
                            _previewVisualsEnabled = false;
                            HideAllPreviewVisuals();
                            return candidateSlot;
                        }
                    }
                }
                finally
                {
                    // Runs on every exit from the inner loop, including return, break and
                    // exceptions, so the decider is unmounted each time.
                    StopPreviewLoop();
                    decider.UnmountDecider();
                }
            }

            // Reached only when the token stops the loops; the None slot keeps the last completed
            // type.
            return EntityActionSlotSnapshot.CreateNone(_committedFrame.Value, lastCompleted);
        }

        /// <summary>
        /// Passes the optional override for one slot through to the simulator's bake from the
        /// committed frame. It then publishes the new last frame and the rebaked track.
        /// </summary>
        private void RebakeFromCommitted(bool recordGhosts, int overrideSlot = -1, EntityActionSlotSnapshot? overrideAction = null)
        {
            _simulator.BakeFrom(Track, _committedFrame.Value, recordGhosts, overrideSlot, overrideAction);
            _maxFrame.Value = Track.LastFrame;
            _onTrackRebaked.OnNext(Track);
        }

        private void StartPreviewLoop(int startFrame, int endFrame, CancellationToken battleCtx)
        {
            StopPreviewLoop();
            // Any running preview is stopped first. An empty range leaves the mode untouched and
            // starts nothing.
            if (endFrame <= startFrame) return;

            _mode.Value = TimelineMode.PreviewPlaying;
            _previewLoopCts = CancellationTokenSource.CreateLinkedTokenSource(battleCtx);
            // The loop is not awaited. It ends only through this token source, which
            // StopPreviewLoop or the battle token cancels.
            RunPreviewPlaybackAsync(startFrame, endFrame, _previewLoopCts.Token).Forget();
        }

        /// <summary>
        /// Uses the same fixed-step accumulator as battle playback, but wraps back to startFrame
        /// and never changes the committed frame or emits events. With start 100 and end 160 it
        /// shows frames 101 to 160, then 100, then 101 again, and so on.
        /// </summary>
        private async UniTaskVoid RunPreviewPlaybackAsync(int startFrame, int endFrame, CancellationToken ctx)
        {
            float accumulator = 0f;
            int current = startFrame;
            while (!ctx.IsCancellationRequested)
            {
                // Cancellation ends the loop quietly, since nothing awaits this task to observe an
                // exception.
                bool canceled = await UniTask.Yield(PlayerLoopTiming.Update, ctx).SuppressCancellationThrow();
                if (canceled) break;
                accumulator += Mathf.Min(Time.unscaledDeltaTime, 0.1f) * PlaybackSpeed;
                while (accumulator >= TickDelta && !ctx.IsCancellationRequested)
                {
                    accumulator -= TickDelta;
                    current++;
                    if (current > endFrame) current = startFrame;
                    ApplyFrame(current, false);
                }
            }
        }

        private void StopPreviewLoop()
        {
            // Does nothing when no preview is running. Otherwise it cancels, disposes and clears
            // the source, so the next start creates a fresh one.
            if (_previewLoopCts == null) return;
            _previewLoopCts.Cancel();
            _previewLoopCts.Dispose();
            _previewLoopCts = null;
        }

        /// <summary>
        /// GetFrame clamps the request, so the displayed frame is the snapshot's own Frame rather
        /// than the argument. It pushes the snapshot to the world, updates every entity's preview
        /// visuals, and redraws only this frame's hitboxes.
        /// </summary>
        private void ApplyFrame(int frame, bool playOneShotVfx)
        {
            var snapshot = Track.GetFrame(frame);
            _simulator.ApplyVisualFrameToWorld(snapshot);
            _displayFrame.Value = snapshot.Frame;

            for (int i = 0; i < _entities.Length; i++)
            {
                _entities[i].EntityPreviewVisuals?.UpdateForTimelineFrame(
                    snapshot.Frame,
                    _committedFrame.Value,
                    snapshot.InterruptionStage,
                    _previewVisualsEnabled);
            }

            // Drawing is cleared on every applied frame, so hitboxes from earlier frames never
            // pile up.
            HitboxDrawer.Clear();
            if (snapshot.HitboxVisuals is { } hitboxes)
            {
                for (int i = 0; i < hitboxes.Length; i++)
                    HitboxDrawer.DrawMatrix(hitboxes[i].Matrix, hitboxes[i].Color);
            }

            // Events go to OnRealEvent only when the caller asks for one-shot effects, which only
            // battle playback does.
            if (playOneShotVfx && snapshot.Events is { Length: > 0 })
            {
                for (int i = 0; i < snapshot.Events.Length; i++)
                    _onRealEvent.OnNext(snapshot.Events[i]);
            }
        }

        private void HandleRealEvent(TimelineEvent ev)
        {
            // Only HitLanded events emit particles, at the event's world position and with no
            // rotation.
            if (ev.EventType == TimelineEventType.HitLanded)
            {
                _particleService.EmitOneShot(new ParticlePartitionIDPair(ParticlePartition.HitParticles, 0), 15, ev.WorldPosition, Quaternion.identity);
            }
        }

        private void HideAllPreviewVisuals()
        {
            // Does nothing before a battle has bound its entities.
            if (_entities == null) return;
            for (int i = 0; i < _entities.Length; i++)
                _entities[i].EntityPreviewVisuals?.HidePreviewState();
        }

        public void Dispose()
        {
            // Stops the preview and clears the hitboxes before disposing every reactive source;
            // the track itself is left unchanged.
            StopPreviewLoop();
            HitboxDrawer.Clear();
            _displayFrame.Dispose();
            _committedFrame.Dispose();
            _maxFrame.Dispose();
            _mode.Dispose();
            _onTrackRebaked.Dispose();
            _onRealEvent.Dispose();
        }
    }
}
