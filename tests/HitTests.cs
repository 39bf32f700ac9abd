/*
 * Checks hit resolution with a TestAction whose callback lands attacks at frame 5. The tests cover
 * damage after attack and defence effects, stagger with knockback, death, dropped attacks, and hit
 * particles that appear only during committed playback, not during preview or scrubbing. The first
 * test runs through ExampleScene and its text commands; the others bake through
 * BattleSimulatorTests.Bake via EnemyStruck.
 */
using System;
using System.Linq;
using Code.Example;
using Code.OfficeGame.BattleMode;
using Code.OfficeGame.BattleMode.Actions;
using Code.OfficeGame.BattleMode.Effects;
using Code.OfficeGame.BattleMode.HitBoxes;
using Code.OfficeGame.BattleMode.Timeline;
using UnityEngine;
using Xunit;

namespace Code.Tests
{
    public class HitTests
    {
        [Fact]
        public void HitsChangeHealthStaggerWithKnockbackAndEmitParticlesOnlyInPlayback()
        {
            World.Reset();
            var scene = new ExampleScene();
            // The Player deals damage ×2 and +3, and the Enemy has defence −5. So the Player's
            // 10-point hit on the Enemy lands as 18, which matches 10 × 2 + 3 − 5, while the
            // Enemy's unmodified hit on the Player stays 10.
            scene.Player.Effects.Add(new AttackEffect { Multiplier = 2f });
            scene.Player.Effects.Add(new AttackEffect { Flat = 3 });
            scene.Enemy.Effects.Add(new DefenseEffect { Flat = -5 });
            var timeline = TestAction.StartTimeline(scene, new[] { scene.Player, scene.Enemy }, new TestAction(_ => 5, (context, attacker) =>
            {
                // Each side strikes the other's torso at its current position, pushing along the
                // attacker-to-defender direction.
                var defender = attacker == scene.Player ? scene.Enemy : scene.Player;
                var position = defender.KinematicCharacterMotor.TransientPosition;
                context.SubmitAttack(attacker.GetEntityId(), defender.GetEntityId(), HitBoxPartType.Torso, position,
                    TestAction.Hit(10, (position - attacker.KinematicCharacterMotor.TransientPosition).normalized));
            }));

            // SlotIndex is the struck entity's slot: slot 0 here is the Player taking the Enemy's
            // 10.
            Assert.Contains(timeline.Track.AllEvents, e => e.EventType == TimelineEventType.HitLanded && e.SlotIndex == 0 && e.Value == 10);
            // Preview playback past frame 5 emits no particles.
            scene.Execute("scrub 20");
            scene.Execute("play");
            scene.Execute("frames 20");
            Assert.Equal(0, scene.HitParticles.particleCount);

            scene.Execute("act Wait");
            scene.Execute("frames 40");

            // Committed playback through frame 5 emits the 30 particles, and the pause settles at
            // frame 35.
            Assert.Equal(30, scene.HitParticles.particleCount);
            Assert.Equal(35, timeline.CommittedFrame.CurrentValue);
            var hits = timeline.Track.AllEvents.Where(e => e.EventType == TimelineEventType.HitLanded && e.Frame == 5);
            Assert.Equal(new[] { (1, 18), (0, 10) }, hits.Select(e => (e.SlotIndex, e.Value)));
            Assert.Equal(2, timeline.Track.AllEvents.Count(e => e.EventType == TimelineEventType.Staggered && e.Frame == 5));
            var frame = timeline.Track.GetFrame(35);
            // Health drops 100 − 18 = 82 and 100 − 10 = 90. Each defender is knocked one unit back
            // along the hit direction: the Enemy from z 6 to 7, the Player from 0 to −1.
            Assert.Equal(82, frame.Entities[1].PhysicsAndVisuals.CurrentHealth.CurrentHealth);
            Assert.True(Vector3.Distance(frame.Entities[1].PhysicsAndVisuals.Position, new Vector3(0f, 0f, 7f)) < 0.01f);
            Assert.True(Vector3.Distance(frame.Entities[0].PhysicsAndVisuals.Position, new Vector3(0f, 0f, -1f)) < 0.01f);
            Assert.Contains("Player (0.00, 0.00, -1.00) hp 90 / 100 | Enemy (0.00, 0.00, 7.00) hp 82 / 100", scene.Status());

            // Scrubbing back to frame 3 restores the recorded health and positions but leaves the
            // emitted particles alone.
            scene.Execute("scrub 3");
            Assert.Contains("hp 100 / 100 | Enemy (0.00, 0.00, 6.00) hp 100 / 100", scene.Status());
            Assert.Equal(30, scene.HitParticles.particleCount);
        }

        private static BattleSimulatorTests.Bake EnemyStruck(Func<EntityId, (EntityId Defender, EntityAttackedData Hit)[]> hits)
        {
            // bake starts as null so the lambda can capture it; the callback reads bake.Enemy only
            // while baking, after the constructor has assigned it.
            BattleSimulatorTests.Bake bake = null;
            bake = new BattleSimulatorTests.Bake(new TestAction(_ => 5, (context, attacker) =>
            {
                foreach (var (defender, hit) in hits(bake.Enemy.GetEntityId()))
                    context.SubmitAttack(attacker.GetEntityId(), defender, HitBoxPartType.Head, Vector3.zero, hit);
            }));
            // The Player waits and the Enemy walks away toward z 9, so the Enemy is mid-move when
            // struck.
            bake.Wait(0);
            bake.Move(1, new Vector3(0f, 0f, 9f), Quaternion.identity);
            bake.Simulator.BakeFrom(bake.Track, 0, recordGhosts: false);
            return bake;
        }

        [Fact]
        public void AKilledDefenderGetsAnEmptySlotAndIsAskedNoMore()
        {
            // A 1000-point hit kills at frame 5: there is no stagger, the bake stops there, the
            // Enemy's health ends at 0 with a None slot, and only slot 0 stays ready.
            var bake = EnemyStruck(enemy => new[] { (enemy, TestAction.Hit(1000, Vector3.forward)) });

            var died = Assert.Single(bake.Track.AllEvents, e => e.EventType == TimelineEventType.EntityDied);
            Assert.Equal((5, 1), (died.Frame, died.SlotIndex));
            Assert.DoesNotContain(bake.Track.AllEvents, e => e.EventType == TimelineEventType.Staggered);
            Assert.Equal(5, bake.Track.LastFrame);
            Assert.Equal(BattleActionType.None, bake.At(5, 1).ActionSlot.ActionType);
            Assert.Equal(0, bake.At(5, 1).PhysicsAndVisuals.CurrentHealth.CurrentHealth);
            Assert.Equal(new[] { 0 }, bake.Track.GetReadySlotsAt(5));
        }

        [Fact]
        public void AttacksOnUnknownIdsAndRepeatedAttacksAreDropped()
        {
            var hit = TestAction.Hit(10, Vector3.forward);
            // The same hit is sent twice, plus one on id −1; only one HitLanded survives, so
            // health goes 100 − 10 = 90.
            var bake = EnemyStruck(enemy => new[] { (enemy, hit), (enemy, hit), (new EntityId(-1), TestAction.Hit(10, Vector3.forward)) });

            Assert.Single(bake.Track.AllEvents, e => e.EventType == TimelineEventType.HitLanded);
            Assert.Equal(90, bake.At(5, 1).PhysicsAndVisuals.CurrentHealth.CurrentHealth);
        }
    }
}
