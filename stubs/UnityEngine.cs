// Stand-in for the Unity engine's runtime services (frame loop, time, input, logging, camera,
// animation, rendering, physics, navigation): plain; nothing is drawn, posed or collided.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // The host's frame: one Step is one Unity frame, run synchronously on the caller's thread.
    public static class PlayerLoop
    {
        internal static readonly List<MonoBehaviour> pendingStarts = new List<MonoBehaviour>();
        internal static List<Action> yields = new List<Action>();

        // Sets the time, runs pending Start methods, advances LitMotion motions, resumes what awaited
        // UniTask.Yield before this step, then clears the pressed mouse buttons.
        public static void Step(float deltaSeconds)
        {
            Time.deltaTime = Time.unscaledDeltaTime = deltaSeconds;
            Time.frameCount++;
            var starts = pendingStarts.ToArray();
            pendingStarts.Clear();
            foreach (var mb in starts)
            {
                if (mb != null && !mb.isActiveAndEnabled) pendingStarts.Add(mb);
                else if (mb != null) Messages.Send(mb, "Start");
            }
            LitMotion.LMotion.Update(deltaSeconds);
            var resumed = yields;
            yields = new List<Action>();
            foreach (var continuation in resumed) continuation();
            Input.pressed.Clear();
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<int> pressed = new HashSet<int>();

        public static Vector3 mousePosition { get; set; }
        public static bool GetMouseButtonDown(int button) => pressed.Contains(button);

        // Host side: the button reads as pressed during the next PlayerLoop.Step only.
        public static void PressMouseButton(int button) => pressed.Add(button);
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine("Log: " + message);
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        /// <summary>
        /// Every level goes to standard error with a prefix, unlike Unity, which writes to its
        /// Console window and log file.
        /// </summary>
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }

    // Looks straight down: screen x and y are world x and z.
    public class Camera : Behaviour
    {
        private static Camera _main;

        /// <summary>
        /// Creates a camera when there is none, unlike Unity, where this is null unless an enabled
        /// camera is tagged MainCamera.
        /// </summary>
        public static Camera main => _main != null ? _main : _main = new GameObject("Main Camera").AddComponent<Camera>();
        public Ray ScreenPointToRay(Vector3 position) => new Ray(new Vector3(position.x, 100f, position.y), Vector3.down);
    }

    public struct AnimatorStateInfo
    {
        public int shortNameHash;
        public float normalizedTime;
    }

    // Keeps what it is told and poses nothing; a state's time counts seconds since it was entered.
    public class Animator : Behaviour
    {
        private Dictionary<int, float> _floats = new Dictionary<int, float>();
        private AnimatorStateInfo _state;

        public bool applyRootMotion { get; set; }

        // FNV-1a of the string's UTF-16 code units: the same in every run.
        public static int StringToHash(string name)
        {
            var h = 2166136261u;
            foreach (var ch in name) h = (h ^ ch) * 16777619u;
            return (int)h;
        }

        public void SetFloat(int id, float value) => _floats[id] = value;
        public float GetFloat(int id) => _floats.TryGetValue(id, out var v) ? v : 0f;
        /// <summary>
        /// Switches at once with time 0 and ignores the duration, unlike Unity, which blends into
        /// the state over that many seconds.
        /// </summary>
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration) => Play(stateHashName, -1, 0f);
        public void Update(float deltaTime) => _state.normalizedTime += deltaTime;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => _state;

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = 0f) =>
            _state = new AnimatorStateInfo { shortNameHash = stateNameHash, normalizedTime = normalizedTime };
    }

    public class AnimationClip : Object
    {
    }

    public class Shader : Object
    {
        /// <summary>
        /// Returns a new shader for any name, unlike Unity, which returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        /// <summary>
        /// Reuses the animator hash, so an ID is the same in every run, whereas Unity's property
        /// IDs may differ between runs.
        /// </summary>
        public static int PropertyToID(string name) => Animator.StringToHash(name);
    }

    public class Material : Object
    {
        public Material()
        {
        }

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; set; }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();

        public bool isEmpty => _colors.Count == 0;
        public void SetColor(int nameID, Color value) => _colors[nameID] = value;
        public Color GetColor(int nameID) => _colors.TryGetValue(nameID, out var c) ? c : Color.clear;
        public void Clear() => _colors.Clear();

        internal MaterialPropertyBlock CopyTo(MaterialPropertyBlock target)
        {
            target.Clear();
            foreach (var pair in _colors) target._colors[pair.Key] = pair.Value;
            return target;
        }
    }

    public class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();

        public int subMeshCount { get; set; } = 1;
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }
    }

    public class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();
        private MaterialPropertyBlock _block;

        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set => _materials = new[] { value }; }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            _block?.CopyTo(dest);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => _block = properties?.CopyTo(new MaterialPropertyBlock());
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        public void BakeMesh(Mesh mesh)
        {
            // Copies the shared mesh as it is, unlike Unity, which bakes the vertices in the
            // renderer's current skinned pose.
            mesh.vertices = sharedMesh?.vertices ?? Array.Empty<Vector3>();
            mesh.subMeshCount = sharedMesh?.subMeshCount ?? 1;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class ParticleSystem : Component
    {
        public int particleCount { get; private set; }
        /// <summary>
        /// Only adds to the count, which never falls, whereas in Unity particles die after their
        /// lifetime and the count drops.
        /// </summary>
        public void Emit(int count) => particleCount += count;
    }

    public static class Physics
    {
        public static void Simulate(float step)
        {
        }

        public static void SyncTransforms()
        {
        }
    }

    public class Collider : Component
    {
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
        public bool hit;
        public float distance;
    }

    public enum NavMeshPathStatus
    {
        PathComplete,
        PathPartial,
        PathInvalid
    }

    public class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = Array.Empty<Vector3>();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    // An open floor at height 0 with no obstacles: a point within maxDistance of it samples to the
    // point on the floor below or above it, and every straight line on it is free.
    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            var onFloor = Mathf.Abs(sourcePosition.y) <= maxDistance;
            hit = new NavMeshHit { position = new Vector3(sourcePosition.x, 0f, sourcePosition.z), hit = onFloor };
            return onFloor;
        }

        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = targetPosition, distance = Vector3.Distance(sourcePosition, targetPosition) };
            return false;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }
}
