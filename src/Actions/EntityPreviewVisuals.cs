/*
 * Changes how an entity looks while the timeline is viewed past its committed frame. It recolors
 * the entity's own renderers with a preview material tinted by interruption stage, and shows
 * pooled, static ghost copies of earlier poses. Awake caches the renderers and their original
 * shared materials and builds one hidden ghost root per stage. BakeGhostAtStage captures the
 * current skinned pose into a slot, and UpdateForTimelineFrame shows each baked slot once the
 * viewed frame passes its trigger frame. It restores the original look whenever the view is not in
 * the future. ClearAllGhosts and HidePreviewState reset this state, and OnDestroy frees the baked
 * meshes and ghost roots.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Code.OfficeGame.BattleMode.Actions
{
    public class EntityPreviewVisuals : MonoBehaviour
    {
        /// <summary>
        /// Size of the ghost pool; BakeGhostAtStage ignores stage indexes outside 0 to 4.
        /// </summary>
        public const int MaxGhostStages = 5;

        [Header("Материалы MKToon")]
        [SerializeField] private Material snapshotGhostMaterial;    
        [SerializeField] private Material activePreviewMaterial;    

        private static readonly int AlbedoColorId = Shader.PropertyToID("_AlbedoColor");
        private static readonly int BaseColorId   = Shader.PropertyToID("_BaseColor");
        private static readonly int RimColorId    = Shader.PropertyToID("_RimColor");

        [Header("Цвета проекции по стадиям прерываний")]
        [SerializeField] private Color[] stageProjectionTints = new Color[]
        {
            new Color(0.55f, 0.85f, 1.0f, 1f), 
            new Color(1.0f, 0.85f, 0.35f, 1f), 
            new Color(1.0f, 0.55f, 0.25f, 1f), 
            new Color(0.95f, 0.3f, 0.5f, 1f)   
        };

        [Header("Цвета статичных слепков")]
        [SerializeField] private Color defaultGhostTint = new Color(0.6f, 0.85f, 1f, 0.35f);
        [SerializeField] private Color completedActorGhostColor = new Color(0.2f, 1f, 0.45f, 0.65f);

        private SkinnedMeshRenderer[] _skinnedRenderers;
        private MeshRenderer[] _meshRenderers;
        
        /// <summary>
        /// Filled once in Awake from both skinned and plain mesh renderers; HidePreviewLook
        /// restores from it.
        /// </summary>
        private readonly Dictionary<Renderer, Material[]> _originalMaterials = new();

        private GhostSlot[] _ghostSlots;
        private MaterialPropertyBlock _propBlock;
        /// <summary>
        /// These two fields let ApplyPreviewLook skip reassigning materials while the stage is
        /// unchanged; -1 means no stage is applied.
        /// </summary>
        private bool _isPreviewLookApplied;
        private int _currentAppliedStage = -1;

        private void Awake()
        {
            _propBlock = new MaterialPropertyBlock();
            
            _skinnedRenderers = GetComponentsInChildren<SkinnedMeshRenderer>();
            _meshRenderers = GetComponentsInChildren<MeshRenderer>();

            foreach (var r in _skinnedRenderers) _originalMaterials[r] = r.sharedMaterials;
            foreach (var r in _meshRenderers) _originalMaterials[r] = r.sharedMaterials;

            InitializeGhostPool();
        }

        private void InitializeGhostPool()
        {
            _ghostSlots = new GhostSlot[MaxGhostStages];

            for (var i = 0; i < MaxGhostStages; i++)
            {
                // Ghost roots are created without a parent, so a baked ghost stays where it was
                // captured while the entity moves on.
                var ghostRoot = new GameObject($"{gameObject.name}_GhostStage_{i}");
                ghostRoot.SetActive(false);

                // One ghost part per SkinnedMeshRenderer; plain MeshRenderers get no ghost part.
                var partsCount = _skinnedRenderers.Length;
                var slot = new GhostSlot
                {
                    Root = ghostRoot,
                    BakedMeshes = new Mesh[partsCount],
                    Filters = new MeshFilter[partsCount],
                    Renderers = new MeshRenderer[partsCount]
                };

                for (var j = 0; j < partsCount; j++)
                {
                    var partGo = new GameObject($"Part_{j}");
                    partGo.transform.SetParent(ghostRoot.transform, false);

                    var mf = partGo.AddComponent<MeshFilter>();
                    var mr = partGo.AddComponent<MeshRenderer>();

                    mr.shadowCastingMode = ShadowCastingMode.Off;

                    // Each part owns its own mesh, which BakeMesh overwrites in place on every
                    // bake; OnDestroy destroys it.
                    var baked = new Mesh { name = $"BakedGhost_{i}_{j}" };
                    mf.sharedMesh = baked;

                    slot.BakedMeshes[j] = baked;
                    slot.Filters[j] = mf;
                    slot.Renderers[j] = mr;
                }

                _ghostSlots[i] = slot;
            }
        }

       
        /// <summary>
        /// Resets the slots but keeps their meshes and renderers for reuse; a TriggerFrame of
        /// int.MaxValue makes viewFrame &gt; TriggerFrame never true.
        /// </summary>
        public void ClearAllGhosts()
        {
            if (_ghostSlots == null) return;

            foreach (var slot in _ghostSlots)
            {
                slot.IsActiveInBake = false;
                slot.TriggerFrame = int.MaxValue;
                if (slot.Root != null) slot.Root.SetActive(false);
            }
        }

        /// <summary>
        /// Returns silently without a ghost material or with an out-of-range stage; baking a stage
        /// again overwrites its previous snapshot. Awake must have run so the slots exist.
        /// </summary>
        public void BakeGhostAtStage(int stageIndex, int triggerFrame, bool isCompletingActor)
        {
            if (snapshotGhostMaterial == null || stageIndex >= MaxGhostStages || stageIndex < 0) return;

            var slot = _ghostSlots[stageIndex];
            slot.TriggerFrame = triggerFrame;
            slot.IsActiveInBake = true;

            // The root takes the entity's pose, then each part takes the world pose of its source
            // skinned renderer.
            slot.Root.transform.SetPositionAndRotation(transform.position, transform.rotation);

            var ghostColor = isCompletingActor 
                ? completedActorGhostColor 
                : GetStageColor(stageIndex, defaultGhostTint.a);

            for (var i = 0; i < _skinnedRenderers.Length; i++)
            {
                var srcSkinned = _skinnedRenderers[i];
                srcSkinned.BakeMesh(slot.BakedMeshes[i]);

                var ghostFilter = slot.Filters[i];
                ghostFilter.transform.SetPositionAndRotation(srcSkinned.transform.position, srcSkinned.transform.rotation);

                // At least one material slot is filled even if the baked mesh reports no
                // submeshes.
                int subMeshCount = Mathf.Max(1, slot.BakedMeshes[i].subMeshCount);
                var matsArray = new Material[subMeshCount];
                for (var m = 0; m < subMeshCount; m++) matsArray[m] = snapshotGhostMaterial;
                slot.Renderers[i].sharedMaterials = matsArray;

                // Reads the existing block first so that only the two color properties are
                // replaced.
                slot.Renderers[i].GetPropertyBlock(_propBlock);
                _propBlock.SetColor(AlbedoColorId, ghostColor);
                _propBlock.SetColor(BaseColorId, ghostColor);
                slot.Renderers[i].SetPropertyBlock(_propBlock);
            }
            
            // Baking leaves the ghost hidden; UpdateForTimelineFrame decides when it appears.
            slot.Root.SetActive(false);
        }

        
        /// <summary>
        /// With committed frame 100 and view frame 130, a ghost triggered at 120 is shown and one
        /// triggered at 140 stays hidden; the test is strict, so at view frame 120 that ghost is
        /// still hidden.
        /// </summary>
        public void UpdateForTimelineFrame(int viewFrame, int committedFrame, int interruptionStage, bool showPreviewVisuals)
        {
            var isInFuture = showPreviewVisuals && viewFrame > committedFrame;

            if (!isInFuture)
            {
                HidePreviewLook();
                // Ghosts are hidden but keep their bake data, so they reappear when the view moves
                // back into the future.
                for (var i = 0; i < _ghostSlots.Length; i++)
                {
                    if (_ghostSlots[i].Root.activeSelf) _ghostSlots[i].Root.SetActive(false);
                }
                return;
            }

            ApplyPreviewLook(interruptionStage);

            for (var i = 0; i < _ghostSlots.Length; i++)
            {
                var slot = _ghostSlots[i];
                var shouldShow = slot.IsActiveInBake && viewFrame > slot.TriggerFrame;

                if (slot.Root.activeSelf != shouldShow)
                    slot.Root.SetActive(shouldShow);
            }
        }

        public void HidePreviewState()
        {
            ClearAllGhosts();
            HidePreviewLook();
        }

        //Включение проекционной схемы окраски

        private void ApplyPreviewLook(int stage)
        {
            // Repeated calls with the same stage do nothing after the first.
            if (_isPreviewLookApplied && _currentAppliedStage == stage)
                return;

            _isPreviewLookApplied = true;
            _currentAppliedStage = stage;

            var previewColor = GetStageColor(stage);

            foreach (var (renderer, originalMats) in _originalMaterials)
            {
                if (renderer == null) continue;

                if (activePreviewMaterial != null)
                {
                    // The array matches the original submesh count so every slot uses the preview
                    // material; without a preview material only the tint is applied.
                    var previewMats = new Material[originalMats.Length];
                    for (var i = 0; i < previewMats.Length; i++) previewMats[i] = activePreviewMaterial;
                    renderer.sharedMaterials = previewMats;
                }

                renderer.GetPropertyBlock(_propBlock);
                _propBlock.SetColor(AlbedoColorId, previewColor);
                // Color times float scales all four channels, so stage 0 gives a rim of (0.825,
                // 1.275, 1.5, 1.5), with channels above 1.
                _propBlock.SetColor(RimColorId, previewColor * 1.5f);
                renderer.SetPropertyBlock(_propBlock);
            }
        }

        private void HidePreviewLook()
        {
            // Only undoes a look that ApplyPreviewLook actually applied.
            if (!_isPreviewLookApplied)
                return;

            _isPreviewLookApplied = false;
            _currentAppliedStage = -1;

            foreach (var (renderer, originalMats) in _originalMaterials)
            {
                // A renderer destroyed since Awake compares equal to null in Unity and is skipped.
                if (renderer == null) continue;

                if (activePreviewMaterial != null) renderer.sharedMaterials = originalMats;
                // Passing null clears the property block, which removes the preview tint.
                renderer.SetPropertyBlock(null);
            }
        }

        /// <summary>
        /// Ghost colors pass an alpha override, while the preview look keeps the tint's own alpha.
        /// </summary>
        private Color GetStageColor(int stage, float? alphaOverride = null)
        {
            var color = stageProjectionTints[Mathf.Clamp(stage, 0, stageProjectionTints.Length - 1)];
            if (alphaOverride.HasValue) color.a = alphaOverride.Value;
            return color;
        }

        /// <summary>
        /// Ghost roots are not children of this object, so they are destroyed explicitly to avoid
        /// leaving them in the scene.
        /// </summary>
        private void OnDestroy()
        {
            if (_ghostSlots == null) return;
            foreach (var slot in _ghostSlots)
            {
                if (slot == null) continue;
                foreach (var mesh in slot.BakedMeshes)
                    if (mesh != null) Destroy(mesh);
                if (slot.Root != null) Destroy(slot.Root);
            }
        }
        
        /// <summary>
        /// A class rather than a struct, so changes made through a local slot variable update the
        /// pooled slot itself.
        /// </summary>
        private sealed class GhostSlot
        {
            public GameObject Root;
            public Mesh[] BakedMeshes;
            public MeshFilter[] Filters;
            public MeshRenderer[] Renderers;
            public bool IsActiveInBake;
            /// <summary>
            /// int.MaxValue keeps an unbaked slot hidden for every view frame.
            /// </summary>
            public int TriggerFrame = int.MaxValue;
        }
    }
}
