/*
 * Bakes short two-entity battles directly through BattleSimulator: each test mounts decided
 * actions into frame 0 of a fresh track, bakes forward, then reads poses and events back from the
 * recorded frames. The Bake helper fixes the set-up order: reset World, create the Player at the
 * origin and the Enemy six units ahead facing back, step one frame, wire actions and simulator
 * together, bind both entities and capture frame 0. Decide, Wait and Move write straight into
 * frame 0, so they belong between construction and BakeFrom.
 */
using System;
using System.Collections.Generic;
using Code.Example;
using Code.Game.OfficeGame.Entities;
using Code.OfficeGame.BattleMode;
using Code.OfficeGame.BattleMode.Actions;
using Code.OfficeGame.BattleMode.Timeline;
using UnityEngine;
using Xunit;

namespace Code.Tests
{
    public class BattleSimulatorTests
    {
        internal sealed class Bake
        {
            public readonly EntityProperties Player;
            public readonly EntityProperties Enemy;
            public readonly Dictionary<BattleActionType, BattleAction> Actions;
            public readonly BattleSimulator Simulator;
            public readonly BattleTimelineTrack Track = new();

            public Bake(params BattleAction[] callersActions)
            {
                World.Reset();
                Player = ExampleScene.CreateEntity("Player", Vector3.zero, Quaternion.identity, EntityTeam.Good);
                Enemy = ExampleScene.CreateEntity("Enemy", new Vector3(0f, 0f, 6f), Quaternion.Euler(0f, 180f, 0f), EntityTeam.ChaoticEvil);
                // The first frame runs Start, which hands each movement controller to its motor.
                PlayerLoop.Step(1f / 60f);

                Actions = World.Actions(callersActions);
                // The simulator is built from the action table, and then each action is handed
                // that simulator, which closes the loop; the simulator has to exist first, so
                // these two steps cannot swap.
                Simulator = new BattleSimulator(Actions);
                foreach (var action in Actions.Values) action.SetSimulationContext(Simulator);
                Simulator.BindEntities(new[] { Player, Enemy });
                // One None slot per bound entity, in Player then Enemy order, so frame 0 starts
                // with nothing decided until Decide replaces an entry.
                var empty = new[] { EntityActionSlotSnapshot.CreateNone(0), EntityActionSlotSnapshot.CreateNone(0) };
                Track.Initialize(Simulator.CaptureCurrentFrame(0, 0, empty, 0UL, Array.Empty<TimelineEvent>(), Array.Empty<FrameHitboxVisual>()));
            }

            public BattleActionData Decide(int slot, BattleActionDecisionResult result)
            {
                var entity = slot == 0 ? Player : Enemy;
                // The action is looked up by the result's type, so a type missing from Actions
                // throws KeyNotFoundException. Because the action starts at frame 0, its estimated
                // end frame is simply TotalFrames.
                var data = Actions[result.ActionType].MountAndGetFrames(entity, result);
                Track.GetFrame(0).Entities[slot].ActionSlot = new EntityActionSlotSnapshot
                {
                    ActionType = result.ActionType, DecisionResult = result, ActionData = data,
                    EstimatedEndFrame = data.TotalFrames
                };
                return data;
            }

            public BattleActionData Wait(int slot) => Decide(slot, new AsIsBattleActionDeciderResult
            {
                ActionType = BattleActionType.Wait, ResultCode = BattleActionDecisionResultCode.Decided
            });

            public BattleActionData Move(int slot, Vector3 target, Quaternion facing) => Decide(slot, new PositionBattleActionDeciderResult
            {
                ActionType = BattleActionType.Move, Position = target, Rotation = facing,
                ResultCode = BattleActionDecisionResultCode.Decided
            });

            public EntityFrameSnapshot At(int frame, int slot) => Track.GetFrame(frame).Entities[slot];
        }

        /// <summary>
        /// The Player walks three units along +x to face right while the Enemy waits. The checks
        /// cover both end frames, the arrival pose, a point about halfway, and that baking leaves
        /// the live motor at its start.
        /// </summary>
        [Fact]
        public void BakesWaitAndMoveFromFrameZeroAndPutsTheWorldBack()
        {
            var bake = new Bake();
            var facing = Quaternion.LookRotation(Vector3.right);
            var planned = bake.Move(0, new Vector3(3f, 0f, 0f), facing).TotalFrames;
            bake.Wait(1);

            bake.Simulator.BakeFrom(bake.Track, 0, recordGhosts: false);

            Assert.Equal(120, bake.Track.FindActionEndFrameForSlot(0, 1));
            Assert.Contains(bake.Track.AllEvents, e => e.Frame == 120 && e.SlotIndex == 1 && e.EventType == TimelineEventType.ActionCompleted);
            var moveEnd = bake.Track.FindActionEndFrameForSlot(0, 0);
            Assert.InRange(moveEnd, planned - 1, planned + 1);
            var arrived = bake.At(moveEnd, 0).PhysicsAndVisuals;
            Assert.InRange(Vector3.Distance(arrived.Position, new Vector3(3f, 0f, 0f)), 0f, 0.15f);
            Assert.True(Quaternion.Angle(arrived.Rotation, facing) < 0.5f);
            // moveEnd / 2 is integer division, so an end at frame 61 checks frame 30. Being within
            // 0.2 of (1.5, 0, 0) there means the walk covers about half its distance in half its
            // frames.
            Assert.True(Vector3.Distance(bake.At(moveEnd / 2, 0).PhysicsAndVisuals.Position, new Vector3(1.5f, 0f, 0f)) < 0.2f);

            Assert.Equal(Vector3.zero, bake.Player.KinematicCharacterMotor.TransientPosition);
            Assert.Equal(Quaternion.identity, bake.Player.KinematicCharacterMotor.TransientRotation);
        }

        /// <summary>
        /// Only the Player decides; the Enemy keeps its None slot and has no animator, and the
        /// Player's Wait must still end at frame 120.
        /// </summary>
        [Fact]
        public void BakesBesideAnEntityWithoutAnAnimator()
        {
            var bake = new Bake();
            bake.Enemy.animator = null;
            bake.Wait(0);

            bake.Simulator.BakeFrom(bake.Track, 0, recordGhosts: false);

            Assert.Equal(120, bake.Track.FindActionEndFrameForSlot(0, 0));
        }

        /// <summary>
        /// A target 0.1 away counts as already reached, so the move becomes an 8-frame, 90-degree
        /// turn that leaves the position exactly at the origin. At frame 4 the body is still more
        /// than 30 degrees off, so the turn is spread over the frames.
        /// </summary>
        [Fact]
        public void MoveWithinStoppingDistanceTurnsInPlace()
        {
            var bake = new Bake();
            var facing = Quaternion.Euler(0f, 90f, 0f);
            var data = (MovementBattleActionData)bake.Move(0, new Vector3(0.1f, 0f, 0f), facing);

            bake.Simulator.BakeFrom(bake.Track, 0, recordGhosts: false);

            Assert.True(data.IsRotateOnly);
            Assert.Equal(8, data.TotalFrames);
            var turned = bake.At(bake.Track.FindActionEndFrameForSlot(0, 0), 0).PhysicsAndVisuals;
            Assert.Equal(Vector3.zero, turned.Position);
            Assert.True(Quaternion.Angle(turned.Rotation, facing) < 0.5f);
            Assert.True(Quaternion.Angle(bake.At(4, 0).PhysicsAndVisuals.Rotation, facing) > 30f);
        }

        /// <summary>
        /// A target five units up cannot be reached, so mounting reports the action finished with
        /// zero frames and nothing is baked past frame 0.
        /// </summary>
        [Fact]
        public void MoveToUnreachableTargetEndsAtOnce()
        {
            var bake = new Bake();
            var data = bake.Move(0, new Vector3(3f, 5f, 0f), Quaternion.identity);

            bake.Simulator.BakeFrom(bake.Track, 0, recordGhosts: false);

            Assert.True(data.Finished);
            Assert.Equal(0, data.TotalFrames);
            Assert.Equal(0, bake.Track.LastFrame);
        }
    }
}
