/*
 * Plays the opening of a battle through ExampleScene as a player would, stepping frames and
 * sending text commands such as act, point, click, cancel and frames. It then checks the
 * timeline's mode and frames, the decision panel, the move marker and the ghost objects. Markers
 * and ghosts are found by scanning scene objects by name rather than through the timeline.
 */
using System.Linq;
using Code.Example;
using Code.OfficeGame.BattleMode.Actions;
using Code.OfficeGame.BattleMode.Actions.Player;
using Code.OfficeGame.BattleMode.Timeline;
using UnityEngine;
using Xunit;

namespace Code.Tests
{
    /// <summary>
    /// The battle from the start, driven through the example host's scene as a player would.
    /// </summary>
    public class BattleStartTests
    {
        /// <summary>
        /// Unity's FindObjectsOfType without arguments skips inactive objects, so this counts only
        /// the ghosts currently shown.
        /// </summary>
        private static int ActiveGhosts() => Object.FindObjectsOfType<GameObject>().Count(g => g.name.Contains("_GhostStage_"));

        /// <summary>
        /// The "(Clone)" suffix that Instantiate adds keeps the template marker out. includeHidden
        /// also returns inactive copies, which tells a hidden marker apart from a destroyed one.
        /// </summary>
        private static PlayerDecisionMarker[] Markers(bool includeHidden) =>
            Object.FindObjectsOfType<PlayerDecisionMarker>(includeHidden).Where(m => m.name.EndsWith("(Clone)")).ToArray();

        [Fact]
        public void StartCapturesFrameZeroLetsTheEnemyDecideAndOpensThePlayersMenu()
        {
            World.Reset();
            var scene = new ExampleScene();
            // Five frames in, the timeline panel is still below its resting height of 0; by frame
            // 60 it has arrived.
            scene.Step(5);
            var panel = (RectTransform)scene.TimelinePanel.transform;
            Assert.True(panel.anchoredPosition.y < 0f);

            scene.Step(55);

            var timeline = scene.Bootstrap.Timeline;
            Assert.Equal(0f, panel.anchoredPosition.y);
            Assert.Equal(TimelineMode.Deciding, timeline.Mode.CurrentValue);
            var frameZero = timeline.Track.GetFrame(0);
            Assert.Equal(Vector3.zero, frameZero.Entities[0].PhysicsAndVisuals.Position);
            // The Enemy's Wait is already in frame 0 while the Player's slot is still None, so the
            // enemy decides before the menu opens.
            Assert.Equal(BattleActionType.None, frameZero.Entities[0].ActionSlot.ActionType);
            Assert.Equal(BattleActionType.Wait, frameZero.Entities[1].ActionSlot.ActionType);
            Assert.True(scene.DecisionPanel.gameObject.activeSelf);
            Assert.Equal("frame 0 / 120 | mode Deciding | Player (0.00, 0.00, 0.00) hp 100 / 100 | Enemy (0.00, 0.00, 6.00) hp 100 / 100"
                + " | open timeline, menu [None Move Wait] | marker - | ghosts 0", scene.Status());
        }

        [Fact]
        public void WaitIsBakedWithTheEnemysTurnPlayedAndCommittedToThePause()
        {
            var scene = World.Start();

            scene.Execute("act Wait");
            var timeline = scene.Bootstrap.Timeline;
            Assert.Equal(TimelineMode.BattlePlaying, timeline.Mode.CurrentValue);
            Assert.False(scene.DecisionPanel.gameObject.activeSelf);
            // Bits 0 and 1 are both set because both 120-frame Waits finish together, leaving both
            // slots ready at frame 120.
            Assert.Equal(0b11UL, timeline.Track.GetFrame(120).ReadySlotsMask);
            Assert.Equal(BattleActionType.Wait, timeline.Track.GetFrame(0).Entities[0].ActionSlot.ActionType);

            // Playing 130 frames stops at the committed frame 120. There the menu reopens, the
            // Enemy has already chosen Wait again and the end moves to 240.
            scene.Execute("frames 130");

            Assert.Equal(120, timeline.CommittedFrame.CurrentValue);
            Assert.Equal(TimelineMode.Deciding, timeline.Mode.CurrentValue);
            Assert.True(scene.DecisionPanel.gameObject.activeSelf);
            Assert.Equal(BattleActionType.Wait, timeline.Track.GetFrame(120).Entities[1].ActionSlot.ActionType);
            Assert.Equal(240, timeline.MaxFrame.CurrentValue);
        }

        [Fact]
        public void MoveIsPreviewedWhilePointingAndWalkedOnceClicked()
        {
            var scene = World.Start();
            var timeline = scene.Bootstrap.Timeline;
            var body = scene.Player.GetComponentInChildren<SkinnedMeshRenderer>();

            // After choosing Move, the marker exists but stays hidden until a point command.
            scene.Execute("act Move");
            Assert.Empty(Markers(false));
            Assert.Single(Markers(true));
            scene.Execute("point 3 0");

            Assert.Equal(TimelineMode.PreviewPlaying, timeline.Mode.CurrentValue);
            Assert.Equal(new Vector3(3f, 0f, 0f), Markers(false).Single().transform.position);
            Assert.True(timeline.Track.GetFrame(30).Entities[0].PhysicsAndVisuals.Position.x > 1.5f);
            // The preview bakes ahead (frame 30 is already past x 1.5), yet frame 0 keeps None, so
            // nothing is committed before the click.
            Assert.Equal(BattleActionType.None, timeline.Track.GetFrame(0).Entities[0].ActionSlot.ActionType);
            // During the preview the live Player follows the display frame, each of the two
            // entities shows a ghost and the body wears the preview material.
            scene.Execute("frames 20");
            Assert.Equal(20, timeline.DisplayFrame.CurrentValue);
            Assert.True(scene.Player.transform.position.x > 1f);
            Assert.Equal(2, ActiveGhosts());
            Assert.Equal("PreviewPlaceholder", body.sharedMaterials[0].name);

            // Clicking commits the move: the marker is gone even among hidden objects, the ghosts
            // vanish, the material returns and the Move plays out within 60 frames.
            scene.Execute("click");
            Assert.Empty(Markers(true));
            Assert.Equal(TimelineMode.BattlePlaying, timeline.Mode.CurrentValue);
            Assert.Equal(0, ActiveGhosts());
            Assert.Equal("Placeholder", body.sharedMaterials[0].name);
            scene.Execute("frames 60");

            Assert.Equal(TimelineMode.Deciding, timeline.Mode.CurrentValue);
            Assert.InRange(scene.Player.transform.position.x, 2.85f, 3f);
            Assert.True(Quaternion.Angle(scene.Player.transform.rotation, Quaternion.LookRotation(Vector3.right)) < 0.5f);
            Assert.Equal(BattleActionType.Move, timeline.Track.GetFrame(0).Entities[0].ActionSlot.ActionType);
        }

        [Fact]
        public void CancelAndNoneGoBackToTheMenu()
        {
            var scene = World.Start();

            scene.Execute("act Move");
            scene.Execute("point 2 2");
            // Cancel discards the preview: the menu comes back, the marker is gone and the live
            // Player is returned to the origin.
            scene.Execute("cancel");
            Assert.True(scene.DecisionPanel.gameObject.activeSelf);
            Assert.Empty(Markers(true));
            Assert.Equal(Vector3.zero, scene.Player.transform.position);

            // None keeps the menu open without committing anything; the committed frame and the
            // slot stay at 0 and None.
            scene.Execute("act None");
            Assert.True(scene.DecisionPanel.gameObject.activeSelf);
            Assert.Equal(0, scene.Bootstrap.Timeline.CommittedFrame.CurrentValue);
            Assert.Equal(BattleActionType.None, scene.Bootstrap.Timeline.Track.GetFrame(0).Entities[0].ActionSlot.ActionType);
        }
    }
}
