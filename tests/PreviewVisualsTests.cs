/*
 * Checks how a preview shows its stages. Ghost objects appear as the view is scrubbed past each
 * stage and vanish at frame 0. Bodies and ghosts are tinted through MaterialPropertyBlock colours
 * that follow the stage and clamp past the third. Ghosts are found by name, and tints are read
 * back from each renderer's property block.
 */
using System.Linq;
using Code.Example;
using Code.Game.OfficeGame.Entities;
using Code.OfficeGame.BattleMode;
using Code.OfficeGame.BattleMode.Actions;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Code.Tests
{
    public class PreviewVisualsTests
    {
        /// <summary>
        /// Reads the tint from the renderer's property block, not its material, so an untinted body
        /// reads as default.
        /// </summary>
        private static readonly int AlbedoColorId = Shader.PropertyToID("_AlbedoColor");

        private static Color Albedo(Renderer renderer)
        {
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            return block.GetColor(AlbedoColorId);
        }

        private static GameObject[] Ghosts() =>
            Object.FindObjectsOfType<GameObject>().Where(g => g.name.Contains("_GhostStage_")).ToArray();

        private static Renderer Ghost(string name) =>
            Ghosts().Single(g => g.name == name).GetComponentInChildren<MeshRenderer>();

        [Fact]
        public void GhostsShowOnceTheViewPassesThemAndTheTintFollowsTheStage()
        {
            var scene = World.Start();
            var body = scene.Player.GetComponentInChildren<SkinnedMeshRenderer>();
            scene.Execute("act Move");
            scene.Execute("point 3 0");
            scene.Execute("play");
            var completed = scene.Bootstrap.Timeline.Track.FindActionEndFrameForSlot(0, 0);

            // One frame into the preview, each entity has a stage-0 ghost, and the Player's body
            // takes the stage-0 tint and the preview material.
            scene.Execute("scrub 1");
            Assert.Equal(new[] { "Enemy_GhostStage_0", "Player_GhostStage_0" }, Ghosts().Select(g => g.name).OrderBy(n => n));
            Assert.Equal(new Color(0.55f, 0.85f, 1f, 1f), Albedo(body));
            Assert.Equal("PreviewPlaceholder", body.sharedMaterials[0].name);

            scene.Execute($"scrub {completed}");
            Assert.Equal(2, Ghosts().Length);
            // The stage-1 ghosts appear only one frame past the Player's move end, not at it. The
            // body then takes the stage-1 tint, and the two entities' stage-1 ghosts differ in
            // colour and alpha.
            scene.Execute($"scrub {completed + 1}");
            Assert.Equal(4, Ghosts().Length);
            Assert.Equal(new Color(1f, 0.85f, 0.35f, 1f), Albedo(body));
            Assert.Equal(new Color(0.2f, 1f, 0.45f, 0.65f), Albedo(Ghost("Player_GhostStage_1")));
            Assert.Equal(new Color(1f, 0.85f, 0.35f, 0.35f), Albedo(Ghost("Enemy_GhostStage_1")));

            scene.Execute("scrub 0");
            Assert.Empty(Ghosts());
            Assert.Equal("Placeholder", body.sharedMaterials[0].name);
            Assert.Equal(default, Albedo(body));
        }

        [Fact]
        public void StagesPastTheLastClampTheirColoursAndGhostsStopAtStageFour()
        {
            World.Reset();
            var scene = new ExampleScene();
            // TestAction gives each entity (index + 1) × 10 frames, from 10 for the Player up to
            // 60 for Enemy5; the four added enemies stand at x 4 to 10.
            var entities = new[] { scene.Player, scene.Enemy }.Concat(Enumerable.Range(2, 4).Select(i =>
                ExampleScene.CreateEntity($"Enemy{i}", new Vector3(i * 2f, 0f, 6f), Quaternion.identity, EntityTeam.ChaoticEvil))).ToList();
            TestAction.StartTimeline(scene, entities, new TestAction(entity => (entities.IndexOf(entity) + 1) * 10));
            var body = scene.Enemy.GetComponentInChildren<SkinnedMeshRenderer>();

            var stripes = Enumerable.Range(0, scene.EventStripes.childCount)
                .Select(i => scene.EventStripes.GetChild(i).GetComponent<Image>().color).ToArray();
            var third = new Color(0.95f, 0.3f, 0.5f, 0.95f);
            // There are five stripes: the first two have their own colours and every later one
            // repeats the third.
            Assert.Equal(new[] { new Color(1f, 0.85f, 0.2f, 0.95f), new Color(1f, 0.55f, 0.2f, 0.95f), third, third, third }, stripes);
            scene.Execute("scrub 59");
            // At frame 59 the Enemy's body shows the clamped third colour at full alpha, and each
            // of the six entities has five ghosts.
            Assert.Equal(new Color(0.95f, 0.3f, 0.5f, 1f), Albedo(body));
            Assert.Equal(6 * 5, Ghosts().Length);
        }
    }
}
