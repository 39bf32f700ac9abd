/*
 * Takes the place of the Wait action with one whose length the caller chooses for each entity.
 * When its frames run out, it finishes and runs an optional callback with the simulation context.
 * Hit builds a hit that forces the defender into a 30-frame stagger. StartTimeline removes the
 * example scene's own start and builds a BattleTimeline with one AsIs decider and the Wait enemy
 * decider. It starts that timeline's loop without awaiting it, steps two frames and returns the
 * timeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Code.Example;
using Code.Game.OfficeGame.BattleMode;
using Code.Infrastructure.Camera;
using Code.Infrastructure.Particles;
using Code.OfficeGame.BattleMode;
using Code.OfficeGame.BattleMode.Actions;
using Code.OfficeGame.BattleMode.Actions.AI;
using Code.OfficeGame.BattleMode.Actions.Deciders;
using Code.OfficeGame.BattleMode.HitBoxes;
using Code.OfficeGame.BattleMode.Timeline;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Code.Tests
{
    /// <summary>
    /// A caller's action, in the place of Wait: it lasts the frames given for its entity, then
    /// calls onEnd with the simulation context, as an attack would.
    /// </summary>
    internal sealed class TestAction : BattleAction
    {
        /// <summary>
        /// Called at each mount, so each entity can have its own length.
        /// </summary>
        private readonly Func<EntityProperties, int> _frames;
        private readonly Action<IBattleSimulationContext, EntityProperties> _onEnd;

        public TestAction(Func<EntityProperties, int> frames, Action<IBattleSimulationContext, EntityProperties> onEnd = null)
        {
            _frames = frames;
            _onEnd = onEnd;
        }

        /// <summary>
        /// Reporting Wait makes World.Actions store this action under the Wait key, so
        /// WaitEnemyDecider, which looks up Wait, mounts it.
        /// </summary>
        public override BattleActionType ActionType => BattleActionType.Wait;
        public override DeciderType DeciderType => DeciderType.AsIs;

        public override BattleActionData MountAndGetFrames(EntityProperties entity, BattleActionDecisionResult result)
        {
            var frames = _frames(entity);
            return new WaitBattleActionData { WaitFrames = frames, TotalFrames = frames };
        }

        public override void Tick(float tickDelta, EntityProperties entity, BattleActionDecisionResult result, BattleActionData data)
        {
            // Worked example: WaitFrames 3 leaves 2 and 1 after the first two ticks and finishes
            // on the third. A value of 0 or less finishes on the first tick, because the decrement
            // already brings it to 0 or below.
            if (--((WaitBattleActionData)data).WaitFrames > 0) return;
            data.Finished = true;
            // The callback runs in the tick that finishes the action. It gets the context given
            // through SetSimulationContext, which is null if that was never called.
            _onEnd?.Invoke(SimulationContext, entity);
        }

        public override void Finish(EntityProperties entity, BattleActionData actionData, BattleActionDecisionResult result)
        {
        }

        /// <summary>
        /// A hit that forces the defender into a stagger with knockback.
        /// </summary>
        public static EntityAttackedData Hit(int damage, Vector3 knockback) => new()
        {
            Damage = damage,
            ForcedDecisionResult = new AsIsBattleActionDeciderResult
            {
                ActionType = BattleActionType.Stugger, ResultCode = BattleActionDecisionResultCode.Decided
            },
            ForcedActionData = new StuggerActionData
            {
                TotalFrames = 30, KnockbackDistance = knockback.magnitude, KnockbackSpeed = 6f,
                KnockbackDirection = knockback.normalized
            }
        };

        /// <summary>
        /// The example scene with the caller's actions in a timeline of its own, in place of the
        /// start's, run until the timeline panel is destroyed.
        /// </summary>
        public static BattleTimeline StartTimeline(ExampleScene scene, IEnumerable<EntityProperties> entities, BattleAction action)
        {
            UnityEngine.Object.Destroy(scene.Bootstrap.gameObject);
            var timeline = new BattleTimeline(scene.TimelinePanel, World.Actions(action).Values, new BattleActionDecider[] { new AsIsBattleActionDecider() },
                new EnemyDecider[] { new WaitEnemyDecider() }, scene.DecisionPanel, scene.HealthPanels,
                new CameraStateMachine(new CameraBattleModeState()),
                new ParticleService(new Dictionary<ParticlePartition, ParticleSystem[]> { [ParticlePartition.HitParticles] = new[] { scene.HitParticles } }));
            scene.TimelinePanel.gameObject.SetActive(true);
            // The loop is fire-and-forget; the panel's destroy token is what ends it, for example
            // when World.Reset destroys every object.
            timeline.RunBattleLoopAsync(entities.ToList(), scene.TimelinePanel.destroyCancellationToken).Forget();
            // Stepping two frames lets the loop start running before the caller gets the timeline.
            scene.Step(2);
            return timeline;
        }
    }
}
