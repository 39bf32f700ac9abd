using System.Collections.Generic;
using System.Linq;
using Code.Example;
using Code.Infrastructure.Utils;
using Code.OfficeGame.BattleMode.Actions;
using UnityEngine;
using Xunit;

// The stand-in engine keeps its scene, its frame queue and its motors in static state, as one
// running game does: tests run one at a time, each on a cleared scene.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Code.Tests
{
    public static class World
    {
        /// <summary>
        /// Destroys every object an earlier test left and lets one frame pass, so that what they
        /// awaited ends.
        /// </summary>
        public static void Reset()
        {
            foreach (var go in Object.FindObjectsOfType<GameObject>(true)) Object.Destroy(go);
            PlayerLoop.Step(1f / ExampleScene.FramesPerSecond);
            Input.mousePosition = Vector3.zero;
        }

        /// <summary>
        /// The example host's scene, started and given one second, as the host does.
        /// </summary>
        public static ExampleScene Start()
        {
            Reset();
            var scene = new ExampleScene();
            scene.Step(ExampleScene.FramesPerSecond);
            return scene;
        }

        /// <summary>
        /// The four real actions, as the start makes them, with a caller's actions in their place.
        /// </summary>
        public static Dictionary<BattleActionType, BattleAction> Actions(params BattleAction[] callersActions)
        {
            var stugger = ScriptableObject.CreateInstance<BattleActionParameters>();
            stugger.ActionType = BattleActionType.Stugger;
            stugger.AnimationClip = new AnimationClip { name = "Stugger" };
            stugger.TotalFrames = 30;
            stugger.TransitionFrames = 10;
            var actions = new BattleAction[]
            {
                new BattleActionNone(), new BattleActionMove(), new BattleActionWait(),
                new BattleActionStugger(new MultipleConfig<BattleActionParameters>(new[] { stugger }))
            }.ToDictionary(a => a.ActionType);
            foreach (var action in callersActions) actions[action.ActionType] = action;
            return actions;
        }
    }
}
