/*
 * These tests check the frame rules of BattleTimelineTrack: clamping, truncation, the search for
 * pause and action-end frames, and which slots count as ready. They also check that action slot
 * clones are deep copies and that decision results restore only from snapshots of their own
 * subtype. The helpers build small tracks with hand-set ready masks and no battle logic.
 */
using System;
using Code.OfficeGame.BattleMode;
using Code.OfficeGame.BattleMode.Actions;
using Code.OfficeGame.BattleMode.Health;
using Code.OfficeGame.BattleMode.Timeline;
using UnityEngine;
using Xunit;

namespace Code.Tests
{
    public class TrackRulesTests
    {
        /// <summary>
        /// Every frame built here carries exactly one ActionCompleted event at its own frame
        /// number. Event counts therefore always equal frame counts.
        /// </summary>
        private static BattleFrameSnapshot Frame(int frame, ulong ready = 0UL, params EntityFrameSnapshot[] entities)
        {
            return new BattleFrameSnapshot
            {
                Frame = frame, ReadySlotsMask = ready, Entities = entities,
                Events = new[] { new TimelineEvent(frame, 0, new EntityId(1), TimelineEventType.ActionCompleted, 1) }
            };
        }

        /// <summary>
        /// Starts from frame 0 and appends frames 1 to frames - 1. A frame missing from the ready
        /// list matches no tuple, so Array.Find returns the default tuple and its mask is 0. For
        /// example, Track(10, (3, 2UL)) gives frame 3 the mask 2 and every other frame 0.
        /// </summary>
        private static BattleTimelineTrack Track(int frames, params (int Frame, ulong Ready)[] ready)
        {
            var track = new BattleTimelineTrack();
            track.Initialize(Frame(0));
            for (int f = 1; f < frames; f++)
                track.AppendFrame(Frame(f, Array.Find(ready, r => r.Frame == f).Ready));
            return track;
        }

        /// <summary>
        /// Builds an entity with the given health out of 100 and an action slot set to the given
        /// action type.
        /// </summary>
        private static EntityFrameSnapshot Entity(int health, BattleActionType action)
        {
            var slot = EntityActionSlotSnapshot.CreateNone(0);
            slot.ActionType = action;
            var entity = new EntityFrameSnapshot { ActionSlot = slot };
            entity.PhysicsAndVisuals.CurrentHealth = new HealthData { CurrentHealth = health, MaxHealth = 100 };
            return entity;
        }

        [Fact]
        public void FramesClampToTheTrack()
        {
            var track = Track(10);

            // GetFrame clamps its index to the stored range: 25 reads frame 9 and -3 reads frame
            // 0. A track that was never initialized throws instead.
            Assert.Equal(9, track.GetFrame(25).Frame);
            Assert.Equal(0, track.GetFrame(-3).Frame);
            Assert.Throws<InvalidOperationException>(() => new BattleTimelineTrack().GetFrame(0));
        }

        [Fact]
        public void TruncationDropsLaterFramesAndTheirEvents()
        {
            var track = Track(10);

            // TruncateAfter(4) keeps frames 0 to 4, so five frames and five events remain.
            track.TruncateAfter(4);

            Assert.Equal(5, track.FrameCount);
            Assert.Equal(5, track.AllEvents.Count);
            Assert.All(track.AllEvents, e => Assert.True(e.Frame <= 4));
        }

        [Fact]
        public void NextPauseIsTheNextReadyFrameOrTheLast()
        {
            var track = Track(10, (3, 2UL), (6, 1UL));

            // The next pause is the first later frame whose mask is nonzero, or the last frame if
            // there is none. Slot 0 is bit 0, so its action ends at frame 6 (mask 1). Frame 3's
            // mask 2 is bit 1, which belongs to slot 1. Searching for slot 1 after frame 6 finds
            // no set bit and falls back to frame 9.
            Assert.Equal(3, track.FindNextPauseFrame(0));
            Assert.Equal(6, track.FindNextPauseFrame(3));
            Assert.Equal(9, track.FindNextPauseFrame(6));
            Assert.Equal(6, track.FindActionEndFrameForSlot(0, 0));
            Assert.Equal(9, track.FindActionEndFrameForSlot(6, 1));
        }

        [Fact]
        public void ReadySlotsSkipTheDeadAndCountEmptySlots()
        {
            var track = new BattleTimelineTrack();
            // The mask 0b0110 sets bits 1 and 2. Slot 0 is alive with action None, so it counts
            // even without its bit. Slot 1 is alive and its bit is set. Slot 2 has its bit set but
            // zero health, so it is dropped. Slot 3 is busy moving and its bit is clear. The
            // result is {0, 1}.
            track.Initialize(Frame(0, 0b0110UL,
                Entity(100, BattleActionType.None),
                Entity(100, BattleActionType.Wait),
                Entity(0, BattleActionType.None),
                Entity(50, BattleActionType.Move)));

            Assert.Equal(new[] { 0, 1 }, track.GetReadySlotsAt(0));
        }

        [Fact]
        public void SlotClonesCopyTheDecisionAndActionData()
        {
            var slot = new EntityActionSlotSnapshot
            {
                ActionType = BattleActionType.Stugger,
                DecisionResult = new AsIsBattleActionDeciderResult { ActionType = BattleActionType.Stugger },
                ActionData = new StuggerActionData { TotalFrames = 30, KnockbackDistance = 2f }
            };

            // The clone's action data and decision result are separate objects: changes to the
            // copy leave the original's knockback, Finished flag and result code untouched. A slot
            // with no action data clones to null data.
            var copy = slot.Clone();
            ((StuggerActionData)copy.ActionData).KnockbackDistance = 0f;
            copy.ActionData.Finished = true;
            copy.DecisionResult.ResultCode = BattleActionDecisionResultCode.CancelDecision;

            var original = (StuggerActionData)slot.ActionData;
            Assert.Equal(2f, original.KnockbackDistance);
            Assert.False(original.Finished);
            Assert.Equal(30, copy.ActionData.TotalFrames);
            Assert.Equal(BattleActionDecisionResultCode.Deciding, slot.DecisionResult.ResultCode);
            Assert.Null(new EntityActionSlotSnapshot().Clone().ActionData);
        }

        [Fact]
        public void DecisionSnapshotsRestoreOnlyTheirOwnSubtype()
        {
            var position = new PositionBattleActionDeciderResult
            {
                ActionType = BattleActionType.Move, Position = new Vector3(1f, 0f, 2f),
                Rotation = Quaternion.Euler(0f, 90f, 0f), ResultCode = BattleActionDecisionResultCode.Deciding
            };
            var saved = (PositionBattleActionDeciderResult)position.GetSnapshot();
            position.Position = Vector3.zero;
            position.ResultCode = BattleActionDecisionResultCode.Decided;

            // A snapshot of another subtype is ignored, so ActionType stays Move. Restoring the
            // matching saved snapshot brings back position and result code.
            position.RestoreSnapshot(new RotationBattleActionDeciderResult { ActionType = BattleActionType.Wait });
            Assert.Equal(BattleActionType.Move, position.ActionType);
            position.RestoreSnapshot(saved);
            Assert.Equal(new Vector3(1f, 0f, 2f), position.Position);
            Assert.Equal(BattleActionDecisionResultCode.Deciding, position.ResultCode);

            var frames = new FrameBattleActionDeciderResult { FrameCount = 5 };
            frames.RestoreSnapshot(new FrameBattleActionDeciderResult { FrameCount = 9 }.GetSnapshot());
            Assert.Equal(9, frames.FrameCount);
            var rotation = new RotationBattleActionDeciderResult();
            rotation.RestoreSnapshot(new RotationBattleActionDeciderResult { Rotation = saved.Rotation }.GetSnapshot());
            Assert.Equal(saved.Rotation, rotation.Rotation);

            // The as-is result takes a position snapshot's action type. A null snapshot throws
            // NullReferenceException.
            var asIs = new AsIsBattleActionDeciderResult();
            asIs.RestoreSnapshot(saved);
            Assert.Equal(BattleActionType.Move, asIs.ActionType);
            Assert.Throws<NullReferenceException>(() => asIs.RestoreSnapshot(null));
        }
    }
}
