/*
 * These tests drive the example scene through its text commands and check what the timeline panel
 * reports: the frame and mode as you scrub, step and play, the event stripes after a rebake, and
 * the panel's slide when it opens and closes. Each test starts from World.Start, which clears the
 * shared static scene and lets one second of frames pass.
 */
using System.Linq;
using Code.OfficeGame.BattleMode.Timeline;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Code.Tests
{
    public class TimelinePanelTests
    {
        [Fact]
        public void PanelScrubsStepsPlaysReturnsAndIsIgnoredDuringPlayback()
        {
            var scene = World.Start();
            var timeline = scene.Bootstrap.Timeline;

            // A scrub past the end clamps to the last frame, 120. A forward step from there stays
            // at 120.
            Assert.StartsWith("frame 50 / 120 | mode Scrubbing", scene.Execute("scrub 50"));
            Assert.StartsWith("frame 120 / 120", scene.Execute("scrub 500"));
            Assert.StartsWith("frame 119 / 120", scene.Execute("back"));
            Assert.StartsWith("frame 120 / 120", scene.Execute("fwd"));
            Assert.StartsWith("frame 120 / 120", scene.Execute("fwd"));
            // Play from the last frame starts the preview again at frame 1. The next ten frames
            // carry it to 11. A second play returns to Scrubbing, and later frames then leave the
            // frame where it is.
            Assert.StartsWith("frame 1 / 120 | mode PreviewPlaying", scene.Execute("play"));
            Assert.StartsWith("frame 11 / 120 | mode PreviewPlaying", scene.Execute("frames 10"));
            Assert.StartsWith("frame 11 / 120 | mode Scrubbing", scene.Execute("play"));
            Assert.StartsWith("frame 11 / 120 | mode Scrubbing", scene.Execute("frames 10"));
            Assert.StartsWith("frame 0 / 120 | mode Deciding", scene.Execute("commit"));

            // Once a decision starts the battle, each Execute still lets one frame pass but the
            // panel ignores the command. That is why four commands add exactly four frames and the
            // scrub that follows reads playing + 5.
            scene.Execute("act Wait");
            scene.Execute("frames 10");
            var playing = timeline.DisplayFrame.CurrentValue;
            foreach (var command in new[] { "back", "play", "commit", "fwd" })
                scene.Execute(command);
            Assert.Equal(playing + 4, timeline.DisplayFrame.CurrentValue);
            Assert.Equal(TimelineMode.BattlePlaying, timeline.Mode.CurrentValue);
            Assert.StartsWith($"frame {playing + 5} / 120", scene.Execute("scrub 3"));

            scene.Execute("frames 120");
            Assert.Equal(120, timeline.CommittedFrame.CurrentValue);
            // Committed frame 120 puts the commit line at anchor 0.5 of the strip.
            Assert.Equal(0.5f, scene.CommitLine.anchorMin.x);
        }

        [Fact]
        public void EachRebakeReplacesTheEventStripes()
        {
            var scene = World.Start();
            // Reads the colour of the i-th stripe image under the stripes container.
            Color Stripe(int i) => scene.EventStripes.GetChild(i).GetComponent<Image>().color;

            // Before any decision there is a single yellow stripe, anchored at the strip's right
            // end (x = 1).
            Assert.Equal(1, scene.EventStripes.childCount);
            Assert.Equal(new Color(1f, 0.85f, 0.2f, 0.95f), Stripe(0));
            Assert.Equal(1f, ((RectTransform)scene.EventStripes.GetChild(0)).anchorMin.x);

            scene.Execute("act Move");
            scene.Execute("point 3 0");

            // The stripe's anchor is its completion frame divided by 120. An action ending at
            // frame 60, for example, would sit at 0.5.
            var completed = scene.Bootstrap.Timeline.Track.FindActionEndFrameForSlot(0, 0);
            Assert.Equal(2, scene.EventStripes.childCount);
            Assert.Equal(new Color(1f, 0.85f, 0.2f, 0.95f), Stripe(0));
            Assert.Equal(completed / 120f, ((RectTransform)scene.EventStripes.GetChild(0)).anchorMin.x);
            Assert.Equal(new Color(1f, 0.55f, 0.2f, 0.95f), Stripe(1));
        }

        [Fact]
        public void OpenAndCloseSlideThePanel()
        {
            var scene = World.Start();
            var panel = (RectTransform)scene.TimelinePanel.transform;

            // Close slides the panel upward over about thirty frames, ending at y = 120, and then
            // deactivates it.
            scene.TimelinePanel.Close().Forget();
            scene.Step(10);
            Assert.InRange(panel.anchoredPosition.y, -120f, 60f);
            scene.Step(20);
            Assert.Equal(120f, panel.anchoredPosition.y);
            Assert.False(scene.TimelinePanel.gameObject.activeSelf);

            // Open reactivates the panel at once and places it at y = -120, below its rest
            // position. It then slides up to 0.
            scene.TimelinePanel.Open().Forget();
            Assert.True(scene.TimelinePanel.gameObject.activeSelf);
            Assert.Equal(-120f, panel.anchoredPosition.y);
            scene.Step(30);
            Assert.Equal(0f, panel.anchoredPosition.y);
        }
    }
}
