// Example host: what the Unity editor and player would do for the battle scene. It builds the scene
// (two entities, the UI panels, prefabs, configs and blank placeholder materials), sets serialized
// fields as Unity's loader would, steps frames of 1/60 s, turns commands into clicks and pointer
// moves, and reads back what the stand-in UI and world show.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Code.Game.Gameplay.Player;
using Code.Game.OfficeGame.Entities;
using Code.OfficeGame.BattleMode;
using Code.OfficeGame.BattleMode.Actions;
using Code.OfficeGame.BattleMode.Actions.AI;
using Code.OfficeGame.BattleMode.Actions.Player;
using Code.OfficeGame.BattleMode.Health;
using Code.OfficeGame.BattleMode.UI;
using KinematicCharacterController;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Code.Example
{
    /// <summary>
    /// Built whole by the constructor; after that Step moves time, Execute turns a command into
    /// input and Status reads the results back, with the public properties left open for direct
    /// inspection.
    /// </summary>
    public sealed class ExampleScene
    {
        /// <summary>
        /// Step advances 1/60 s per frame, so the host's start-up Step of FramesPerSecond frames is
        /// one simulated second.
        /// </summary>
        public const int FramesPerSecond = 60;

        public EntityProperties Player { get; }
        public EntityProperties Enemy { get; }
        public BattleModeBootstrap Bootstrap { get; }
        public BattleTimelinePanel TimelinePanel { get; }
        public BattleActionDecisionPanel DecisionPanel { get; }
        public HealthPanelsHolder HealthPanels { get; }
        public RectTransform EventStripes { get; }
        public RectTransform CommitLine { get; }
        public ParticleSystem HitParticles { get; }

        private readonly Slider _slider;
        /// <summary>
        /// Keyed by the command words play, back, fwd and commit, so Execute can look a timeline
        /// command up by its own word.
        /// </summary>
        private readonly Dictionary<string, Button> _timelineButtons = new();
        /// <summary>
        /// The panel writes its frame counter here; Status reads it back for the frame field.
        /// </summary>
        private readonly TMP_Text _frameCounter;
        /// <summary>
        /// Index 0 is the player's text and index 1 the enemy's, the same order Status uses for its
        /// entity array.
        /// </summary>
        private readonly TMP_Text[] _healthTexts;
        /// <summary>
        /// Container that the decision panel fills with action buttons; MenuButtons reads its
        /// children.
        /// </summary>
        private readonly RectTransform _menuButtons;

        /// <summary>
        /// Every serialized field is set here, before any Step, because the bootstrap's Start reads
        /// them as soon as the battle begins; the bootstrap is made last so that everything it
        /// refers to already exists.
        /// </summary>
        public ExampleScene()
        {
            Player = CreateEntity("Player", new Vector3(0f, 0f, 0f), Quaternion.identity, EntityTeam.Good);
            // Six units along z and turned 180 degrees about y, so the enemy faces back toward the
            // player at the origin.
            Enemy = CreateEntity("Enemy", new Vector3(0f, 0f, 6f), Quaternion.Euler(0f, 180f, 0f), EntityTeam.ChaoticEvil);

            var canvas = new GameObject("Canvas", typeof(RectTransform));

            // Starts inactive, so Status lists the timeline as open only once something has set
            // this object active.
            var timelineGo = CreateUi("TimelinePanel", canvas.transform, new Vector2(800f, 120f));
            timelineGo.SetActive(false);
            TimelinePanel = timelineGo.AddComponent<BattleTimelinePanel>();
            _slider = CreateUi("Slider", timelineGo.transform).AddComponent<Slider>();
            // Each button's object name is the same word as its dictionary key.
            foreach (var name in new[] { "play", "back", "fwd", "commit" })
                _timelineButtons[name] = CreateUi(name, timelineGo.transform).AddComponent<Button>();
            _frameCounter = CreateUi("FrameCounter", timelineGo.transform).AddComponent<TextMeshProUGUI>();
            EventStripes = (RectTransform)CreateUi("EventStripes", timelineGo.transform).transform;
            CommitLine = (RectTransform)CreateUi("CommitLine", timelineGo.transform).transform;
            // Created with no parent, like a prefab kept apart from the scene, as the template for
            // the marker stripes.
            var stripePrefab = CreateUi("EventStripe", null).AddComponent<Image>();
            // The names given to SetField must match the component's field names exactly; a wrong
            // name throws MissingFieldException.
            SetField(TimelinePanel, "prevAction", CreateUi("PreviousAction", timelineGo.transform).AddComponent<TextMeshProUGUI>());
            SetField(TimelinePanel, "frameCounterText", _frameCounter);
            SetField(TimelinePanel, "timelineSlider", _slider);
            SetField(TimelinePanel, "playPauseButton", _timelineButtons["play"]);
            SetField(TimelinePanel, "stepBackButton", _timelineButtons["back"]);
            SetField(TimelinePanel, "stepForwardButton", _timelineButtons["fwd"]);
            SetField(TimelinePanel, "returnToCommitButton", _timelineButtons["commit"]);
            SetField(TimelinePanel, "markersContainer", EventStripes);
            SetField(TimelinePanel, "markerStripePrefab", stripePrefab);
            SetField(TimelinePanel, "commitMarkerLine", CommitLine);

            var menuGo = CreateUi("ActionMenu", canvas.transform, new Vector2(300f, 200f));
            menuGo.SetActive(false);
            DecisionPanel = menuGo.AddComponent<BattleActionDecisionPanel>();
            _menuButtons = (RectTransform)CreateUi("Buttons", menuGo.transform).transform;
            // The button template carries a Label child with text, which Label reads to match
            // buttons in the act command and to list them in Status.
            var buttonPrefab = CreateUi("ActionButton", null).AddComponent<Button>();
            CreateUi("Label", buttonPrefab.transform).AddComponent<TextMeshProUGUI>();
            SetField(DecisionPanel, "actionButtonPrefab", buttonPrefab);
            SetField(DecisionPanel, "buttonsContainer", _menuButtons);

            var healthGo = CreateUi("HealthPanels", canvas.transform);
            HealthPanels = healthGo.AddComponent<HealthPanelsHolder>();
            _healthTexts = new TMP_Text[]
            {
                CreateUi("PlayerHealth", healthGo.transform).AddComponent<TextMeshProUGUI>(),
                CreateUi("EnemyHealth", healthGo.transform).AddComponent<TextMeshProUGUI>()
            };
            SetField(HealthPanels, "healthTexts", _healthTexts);

            var markerConfig = ScriptableObject.CreateInstance<PlayerDecisionMarkerConfig>();
            markerConfig.PlayerDecisionMarkerPrefab = new GameObject("PlayerDecisionMarker").AddComponent<PlayerDecisionMarker>();
            // A prefab is an asset, not a scene object: kept inactive so that it is not shown.
            markerConfig.PlayerDecisionMarkerPrefab.gameObject.SetActive(false);
            // Stugger is the only action given parameters: 30 total frames is half a second at
            // FramesPerSecond, 10 of them transition frames.
            var stuggerParameters = ScriptableObject.CreateInstance<BattleActionParameters>();
            stuggerParameters.ActionType = BattleActionType.Stugger;
            stuggerParameters.AnimationClip = new AnimationClip { name = "Stugger" };
            stuggerParameters.TotalFrames = 30;
            stuggerParameters.TransitionFrames = 10;
            // The only particle system put in the hit partition that the bootstrap builds.
            HitParticles = new GameObject("HitParticles").AddComponent<ParticleSystem>();

            Bootstrap = new GameObject("BattleMode").AddComponent<BattleModeBootstrap>();
            // Player is listed before Enemy.
            SetField(Bootstrap, "entities", new List<EntityProperties> { Player, Enemy });
            SetField(Bootstrap, "timelinePanel", TimelinePanel);
            SetField(Bootstrap, "decisionPanel", DecisionPanel);
            SetField(Bootstrap, "healthPanelsHolder", HealthPanels);
            SetField(Bootstrap, "playerDecisionMarkerConfig", markerConfig);
            SetField(Bootstrap, "battleActionParameters", new[] { stuggerParameters });
            SetField(Bootstrap, "hitParticles", new[] { HitParticles });
        }

        /// <summary>
        /// Each pass advances one fixed frame of 1/60 s; a count of zero or less lets no time pass.
        /// </summary>
        public void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) PlayerLoop.Step(1f / FramesPerSecond);
        }

        /// <summary>
        /// Carries out one command, lets its frames pass and returns the status line, or what was
        /// wrong with the command.
        /// </summary>
        public string Execute(string command)
        {
            // words[0] is read without a check, so callers must pass a line with at least one
            // word; Program skips blank lines before calling.
            var words = command.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Every command but frames N lets one frame pass, so the input it sets is seen during
            // that step.
            var frames = 1;
            switch (words[0])
            {
                case "act" when words.Length == 2:
                    // Only while the menu is active, the first button whose label equals the word
                    // exactly is clicked, so act Move needs a button labelled Move; otherwise
                    // nothing is pressed and no frame passes.
                    var button = DecisionPanel.gameObject.activeSelf ? MenuButtons().FirstOrDefault(b => Label(b) == words[1]) : null;
                    if (button == null) return $"no menu button {words[1]}";
                    button.onClick.Invoke();
                    break;
                // X and Z are parsed with the invariant culture, so 1.5 is read the same
                // everywhere, and become the pointer's screen x and y; PositionBattleActionDecider
                // casts its ray from the main camera through this point onto the floor plane.
                case "point" when words.Length == 3 && TryNumber(words[1], out var x) && TryNumber(words[2], out var z):
                    Input.mousePosition = new Vector3(x, z, 0f);
                    break;
                // PositionBattleActionDecider takes button 0 as deciding a point and button 1 as
                // cancelling.
                case "click":
                    Input.PressMouseButton(0);
                    break;
                case "cancel":
                    Input.PressMouseButton(1);
                    break;
                // While the slider is not interactable the value is left alone, yet the command
                // still counts and one frame passes.
                case "scrub" when words.Length == 2 && int.TryParse(words[1], out var frame):
                    if (_slider.interactable) _slider.value = frame;
                    break;
                // The command word is the dictionary key, so only these four words reach the
                // indexer.
                case "back" or "fwd" or "play" or "commit":
                    _timelineButtons[words[0]].onClick.Invoke();
                    break;
                // Only a positive whole count gets here, and the when clause has already stored it
                // in frames; frames 0, a negative count or a non-number fall to the usage line.
                case "frames" when words.Length == 2 && int.TryParse(words[1], out frames) && frames > 0:
                    break;
                // Unknown words and wrong argument counts both end here, and no frame passes.
                default:
                    return "commands: act TYPE | point X Z | click | cancel | scrub N | back | fwd | play | commit | frames N";
            }
            Step(frames);
            return Status();
        }

        /// <summary>
        /// One line of what the screen shows: the frame counter, the mode, each entity with its
        /// health text, the open panels, the marker and the ghosts.
        /// </summary>
        public string Status()
        {
            // Timeline stays null until the bootstrap's battle run has built it, so the mode shows
            // as a dash before then.
            var parts = new List<string>
            {
                $"frame {_frameCounter.text}",
                $"mode {Bootstrap.Timeline?.Mode.CurrentValue.ToString() ?? "-"}"
            };
            // Same order as _healthTexts, so each entity is paired with its own health text.
            var entities = new[] { Player, Enemy };
            for (int i = 0; i < entities.Length; i++)
                parts.Add($"{entities[i].name} {entities[i].transform.position} hp {_healthTexts[i].text}");
            var open = new List<string>();
            if (TimelinePanel.gameObject.activeSelf) open.Add("timeline");
            if (DecisionPanel.gameObject.activeSelf) open.Add($"menu [{string.Join(" ", MenuButtons().Select(Label))}]");
            parts.Add($"open {(open.Count > 0 ? string.Join(", ", open) : "-")}");
            // FindObjectsOfType skips inactive objects by default, so the inactive prefab is never
            // found and a dash is shown until an active marker exists.
            var marker = Object.FindObjectsOfType<PlayerDecisionMarker>().FirstOrDefault();
            parts.Add($"marker {(marker != null ? marker.transform.position.ToString() : "-")}");
            // Ghosts are recognised only by the _GhostStage_ part of their object name, counted
            // among active objects.
            parts.Add($"ghosts {Object.FindObjectsOfType<GameObject>().Count(g => g.name.Contains("_GhostStage_"))}");
            return string.Join(" | ", parts);
        }

        /// <summary>
        /// Lazy: children are read when enumerated, in sibling order, so the result follows the
        /// panel's latest buttons.
        /// </summary>
        public IEnumerable<Button> MenuButtons()
        {
            for (int i = 0; i < _menuButtons.childCount; i++)
                yield return _menuButtons.GetChild(i).GetComponent<Button>();
        }

        /// <summary>
        /// Inactive children are searched too, and the first text component found is taken as the
        /// label.
        /// </summary>
        private static string Label(Button button) => button.GetComponentInChildren<TMP_Text>(true).text;

        /// <summary>
        /// NumberStyles.Float allows a sign, a decimal point and an exponent, so 2.5 and -1e2 are
        /// both read.
        /// </summary>
        private static bool TryNumber(string word, out float value) =>
            float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        /// <summary>
        /// An entity as the scene holds it: motor, movement, health, preview visuals and a body
        /// with its animator and a skinned mesh, drawn with blank placeholder materials.
        /// </summary>
        public static EntityProperties CreateEntity(string name, Vector3 position, Quaternion rotation, EntityTeam team)
        {
            var root = new GameObject(name);
            root.transform.SetPositionAndRotation(position, rotation);
            var body = new GameObject($"{name}Body");
            // Local placement is kept, so the body and mesh sit at the root's position and
            // rotation.
            body.transform.SetParent(root.transform, false);
            var animator = body.AddComponent<Animator>();
            var mesh = new GameObject($"{name}Mesh");
            mesh.transform.SetParent(body.transform, false);
            var skin = mesh.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = new Mesh { name = $"{name}Mesh" };
            skin.sharedMaterials = new[] { new Material { name = "Placeholder" } };

            // The motor is added before MovementController so it can be handed to it.
            var motor = root.AddComponent<KinematicCharacterMotor>();
            var movement = root.AddComponent<MovementController>();
            movement.Motor = motor;
            var visuals = root.AddComponent<EntityPreviewVisuals>();
            // These preview fields are private, so they are set the way the loader would set them.
            SetField(visuals, "snapshotGhostMaterial", new Material { name = "GhostPlaceholder" });
            SetField(visuals, "activePreviewMaterial", new Material { name = "PreviewPlaceholder" });

            var entity = root.AddComponent<EntityProperties>();
            entity.animator = animator;
            entity.EntityPreviewVisuals = visuals;
            entity.EntityHealth = root.AddComponent<EntityHealth>();
            entity.KinematicCharacterMotor = motor;
            entity.MovementController = movement;
            // Both entities get Wait, the only value EnemyDeciderTypes has; within TeamData only
            // the team differs.
            entity.TeamData = new TeamData { Team = team, DeciderType = EnemyDeciderTypes.Wait };
            // Lists None, Move and Wait; Stugger is not among them.
            entity.battleActionTypes = new List<BattleActionType> { BattleActionType.None, BattleActionType.Move, BattleActionType.Wait };
            return entity;
        }

        /// <summary>
        /// Size defaults to zero; with no parent the object stays at the root of the scene.
        /// </summary>
        private static GameObject CreateUi(string name, Transform parent, Vector2 size = default)
        {
            var go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent, false);
            ((RectTransform)go.transform).sizeDelta = size;
            return go;
        }

        /// <summary>
        /// Sets a serialized field as Unity's loader does, private ones included.
        /// </summary>
        public static void SetField(object target, string field, object value)
        {
            // GetField on a derived type does not return private fields declared in a base class,
            // so the walk climbs each base type until one declares the field; the most derived
            // match wins.
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var info = type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (info == null) continue;
                // A value of the wrong type makes SetValue throw.
                info.SetValue(target, value);
                return;
            }
            // Reached only when no type in the chain declares the field.
            throw new MissingFieldException(target.GetType().Name, field);
        }
    }
}
