/*
 * Starts a battle when Unity calls Start and runs it until this object is destroyed.
 * RunBattleAsync builds the camera state, the hit particle service and the marker manager from the
 * serialized fields, gathers four actions, two player deciders and one enemy decider, and passes
 * them all to a BattleTimeline. It publishes that timeline through Timeline, waits for the
 * timeline panel to open and then runs the battle loop over the scene's entities.
 */
using System.Collections.Generic;
using System.Threading;
using Code.Game.OfficeGame.BattleMode;
using Code.Infrastructure.Camera;
using Code.Infrastructure.Particles;
using Code.Infrastructure.Utils;
using Code.OfficeGame.BattleMode.Actions;
using Code.OfficeGame.BattleMode.Actions.AI;
using Code.OfficeGame.BattleMode.Actions.Deciders;
using Code.OfficeGame.BattleMode.Actions.Player;
using Code.OfficeGame.BattleMode.Health;
using Code.OfficeGame.BattleMode.Marker;
using Code.OfficeGame.BattleMode.Timeline;
using Code.OfficeGame.BattleMode.UI;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Code.OfficeGame.BattleMode
{
    /// <summary>
    /// The battle scene's start: builds the battle from the scene's references and runs it until
    /// this object is destroyed.
    /// </summary>
    public class BattleModeBootstrap : MonoBehaviour
    {
        [SerializeField] private List<EntityProperties> entities;
        [SerializeField] private BattleTimelinePanel timelinePanel;
        [SerializeField] private BattleActionDecisionPanel decisionPanel;
        [SerializeField] private HealthPanelsHolder healthPanelsHolder;
        [SerializeField] private PlayerDecisionMarkerConfig playerDecisionMarkerConfig;
        [SerializeField] private BattleActionParameters[] battleActionParameters;
        [SerializeField] private ParticleSystem[] hitParticles;

        /// <summary>
        /// Null until RunBattleAsync has built the timeline; ExampleScene.Status reads it for the
        /// mode.
        /// </summary>
        public BattleTimeline Timeline { get; private set; }

        private void Start()
        {
            // The destroy token cancels both awaits in RunBattleAsync when this object is
            // destroyed.
            RunBattleAsync(destroyCancellationToken).Forget();
        }

        private async UniTaskVoid RunBattleAsync(CancellationToken ct)
        {
            var cameraStateMachine = new CameraStateMachine(new CameraBattleModeState());
            var particleService = new ParticleService(new Dictionary<ParticlePartition, ParticleSystem[]>
            {
                [ParticlePartition.HitParticles] = hitParticles
            });
            var markerManager = new MarkerManager(new SingleConfig<PlayerDecisionMarkerConfig>(playerDecisionMarkerConfig));

            BattleAction[] actions =
            {
                new BattleActionNone(),
                new BattleActionMove(),
                new BattleActionWait(),
                new BattleActionStugger(new MultipleConfig<BattleActionParameters>(battleActionParameters))
            };
            BattleActionDecider[] deciders =
            {
                new AsIsBattleActionDecider(),
                new PositionBattleActionDecider(markerManager)
            };
            EnemyDecider[] enemyDeciders = { new WaitEnemyDecider() };

            // Disposed when the method leaves, whether the loop ends, throws or is cancelled.
            using var timeline = new BattleTimeline(timelinePanel, actions, deciders, enemyDeciders, decisionPanel,
                healthPanelsHolder, cameraStateMachine, particleService);
            Timeline = timeline;

            // The battle loop starts only after the panel has finished opening.
            await timelinePanel.Open(ct);
            await timeline.RunBattleLoopAsync(entities, ct);
        }
    }
}
