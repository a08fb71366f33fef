/*
 * Builds ghost previews of blueprint pieces and keeps their look in step with which pieces are
 * ready and with the mesh-merge setting. CollectEntry turns each piece into an Entry of Parts, one
 * per renderer, and groups mergeable mesh renderers into Batches by cell and first material.
 * Prepare then creates combined Outputs objects for batches of at least eight members. Refresh
 * swaps parts between original materials and transparent or dithered ghosts, and re-combines
 * affected batches so ready and pending pieces draw from separate merged meshes. If combining
 * fails, the original renderers stay enabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace Homestead
{
    internal sealed class ZoneBlueprintPlanPreview : MonoBehaviour
    {
        /// <summary>
        /// Batches or output groups with fewer members or sources than this stay as separate
        /// renderers; Prepare and Outputs.Replace both check it.
        /// </summary>
        private const int MinimumBatchSize = 8;
        /// <summary>
        /// Caps the vertices of one mergeable mesh and the running total of a batch, keeping a
        /// combined mesh within the default 16-bit index format of a new Mesh.
        /// </summary>
        private const int MaxVertices = 65534;
        /// <summary>
        /// Property id shared by the dithered ghost materials and the per-renderer property blocks
        /// that carry each entry's dither offset.
        /// </summary>
        private static readonly int PieceDither = Shader.PropertyToID("_PieceDither");
        private readonly List<Entry> _entries = new List<Entry>();
        private readonly List<Batch> _batches = new List<Batch>();
        /// <summary>
        /// Batches whose members changed ready state during the current Refresh; cleared at its
        /// end.
        /// </summary>
        private readonly HashSet<Batch> _dirty = new HashSet<Batch>();
        /// <summary>
        /// Ghosts are cached per source material, so parts sharing a material share one ghost;
        /// SetColor recolors them and OnDestroy destroys them.
        /// </summary>
        private readonly Dictionary<Material, Material> _ghosts = new Dictionary<Material, Material>();
        private readonly Dictionary<Material, Material> _ditheredGhosts = new Dictionary<Material, Material>();
        /// <summary>
        /// Per-source dither offsets collected by RefreshOutputs in the same order as the combine
        /// inputs, then expanded per vertex into _vertexOffsets by WriteDitherOffsets.
        /// </summary>
        private readonly List<Vector2> _inputOffsets = new List<Vector2>();
        private readonly List<Vector2> _vertexOffsets = new List<Vector2>();
        private MaterialPropertyBlock _ditherProperties;
        /// <summary>
        /// Single ghost used for every null source material.
        /// </summary>
        private Material _missingSourceGhost;
        private Color _color;
        /// <summary>
        /// Merge setting as last applied by Refresh; SettingsMatch compares it with the live
        /// config.
        /// </summary>
        private bool _meshMergeEnabled;
        private bool _placementPreview;
        /// <summary>
        /// While this is set and merging is off, every entry counts as ready, so the store preview
        /// shows original materials until LockStorePreview clears it.
        /// </summary>
        private bool _movingStorePreview;
        /// <summary>
        /// Only previews built by CreatePreview subscribe to the setting event, so OnDestroy
        /// unsubscribes only when this is set.
        /// </summary>
        private bool _watchingMergeSetting;

        internal bool SettingsMatch => _meshMergeEnabled == BlueprintConfig.PlanPreviewMeshMerge;

        /// <summary>
        /// The position of each load entry becomes its entry index, which is what the ready set
        /// refers to. Both output groups are prepared because this preview can hold ready and
        /// pending pieces at once; SetReady then applies the first state.
        /// </summary>
        internal void Initialize(
            List<ZoneBlueprintCommands.BlueprintLoadEntry> entries, HashSet<int> ready, Color color)
        {
            _color = color;
            // Open batches keyed by cell and first material, shared across all entries so nearby
            // pieces from different entries can merge.
            Dictionary<(Vector3Int, Material), List<Batch>> layouts = new Dictionary<(Vector3Int, Material), List<Batch>>();
            foreach (ZoneBlueprintCommands.BlueprintLoadEntry entry in entries)
            {
                CollectEntry(ZoneBlueprintVisuals.CreateEntryVisual(
                    entry.Entry, entry.Prefab, transform), layouts);
            }

            foreach (Batch batch in _batches)
            {
                batch.Prepare(true, true);
            }

            SetReady(ready);
        }

        internal static GameObject CreateStorePreview(
            ZoneBlueprintFile blueprint, string objectName, bool moving)
        {
            return CreatePreview(blueprint, objectName, false, moving);
        }

        internal static GameObject CreatePlacementPreview(
            ZoneBlueprintFile blueprint, string objectName)
        {
            return CreatePreview(blueprint, objectName, true, false);
        }

        /// <summary>
        /// Clones the blueprint's visual root and treats each direct child as one entry. A
        /// placement preview counts every entry as ready, so only the ready output group is built;
        /// a store preview builds only the pending group.
        /// </summary>
        private static GameObject CreatePreview(
            ZoneBlueprintFile blueprint, string objectName, bool placement, bool movingStore)
        {
            GameObject clone = ZoneBlueprintVisuals.CreateBlueprintVisualRoot(blueprint, objectName);
            ZoneBlueprintPlanPreview preview = clone.AddComponent<ZoneBlueprintPlanPreview>();
            preview._placementPreview = placement;
            preview._movingStorePreview = movingStore;
            preview._color = Color.white;
            Dictionary<(Vector3Int, Material), List<Batch>> layouts = new Dictionary<(Vector3Int, Material), List<Batch>>();
            foreach (Transform child in clone.transform)
            {
                preview.CollectEntry(child.gameObject, layouts);
            }

            foreach (Batch batch in preview._batches)
            {
                batch.Prepare(placement, !placement);
            }

            preview.Refresh(null);
            // Subscribed after the first Refresh, so _meshMergeEnabled already holds the applied
            // setting when OnMergeChanged compares it.
            BlueprintConfig.PlanPreviewMeshMergeChanged += preview.OnMergeChanged;
            preview._watchingMergeSetting = true;
            return clone;
        }

        /// <summary>
        /// Clearing the moving state changes readiness only when merging is off, since only then
        /// did it force every entry ready; a pending setting change is applied at the same time.
        /// </summary>
        internal void LockStorePreview()
        {
            _movingStorePreview = false;
            if (!_meshMergeEnabled || !SettingsMatch) Refresh(null);
        }

        /// <summary>
        /// Events that leave the setting at its last applied value are ignored.
        /// </summary>
        private void OnMergeChanged(object sender, EventArgs args)
        {
            if (!SettingsMatch) Refresh(null);
        }

        /// <summary>
        /// An Entry is added even when the visual is missing, so entry indices stay aligned with
        /// the indices in the ready set.
        /// </summary>
        private void CollectEntry(GameObject visual, Dictionary<(Vector3Int, Material), List<Batch>> layouts)
        {
            Entry entry = new Entry(_entries.Count);
            _entries.Add(entry);
            if (!visual) return;
            Vector3 localPosition = visual.transform.localPosition;
            // Cells are 16 wide, 8 high and 16 deep in the root's local space; a piece at (17, 9,
            // -1) falls in cell (1, 1, -1), and only pieces in the same cell can share a batch.
            Vector3Int chunk = new Vector3Int(
                Mathf.FloorToInt(localPosition.x / 16f),
                Mathf.FloorToInt(localPosition.y / 8f),
                Mathf.FloorToInt(localPosition.z / 16f));
            // Every renderer becomes a Part so its materials can be swapped, but only mesh
            // renderers with a filter that pass CanMerge join a batch.
            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
            {
                Part part = new Part(entry, renderer);
                entry.Parts.Add(part);

                if (!(renderer is MeshRenderer) || !renderer.TryGetComponent(out MeshFilter filter)) continue;
                Mesh mesh = filter.sharedMesh;
                Matrix4x4 matrix = renderer.transform.localToWorldMatrix;
                // CanMerge checks the transform relative to the preview root, while batches work
                // with world matrices.
                if (!CanMerge(mesh, part.Materials, transform.worldToLocalMatrix * matrix)) continue;

                (Vector3Int, Material) key = (chunk, part.Materials[0]);
                if (!layouts.TryGetValue(key, out List<Batch> candidates))
                {
                    layouts.Add(key, candidates = new List<Batch>());
                }

                Batch batch = null;
                // Searches from the newest candidate backwards and takes the first whose vertex
                // budget, material list and relative transform accept the mesh.
                for (int i = candidates.Count - 1; i >= 0; i--)
                {
                    if (candidates[i].CanAdd(mesh, part.Materials, matrix))
                    {
                        batch = candidates[i];
                        break;
                    }
                }

                if (batch == null)
                {
                    // A new batch's output space is this renderer's local space; the combined
                    // meshes are later parented to this first member.
                    batch = new Batch(part.Materials, renderer.transform.worldToLocalMatrix);
                    candidates.Add(batch);
                    _batches.Add(batch);
                }

                batch.Add(part, mesh);
            }
        }

        internal void SetReady(HashSet<int> ready)
        {
            Refresh(ready);
        }

        /// <summary>
        /// Recomputes each entry's ready state and reassigns materials only for entries whose state
        /// or merge mode changed. It then re-combines every batch when the merge setting flipped,
        /// or only the dirty ones otherwise. A null ready set leaves entries pending unless the
        /// preview flags force them ready.
        /// </summary>
        private void Refresh(HashSet<int> ready)
        {
            bool meshMergeEnabled = BlueprintConfig.PlanPreviewMeshMerge;
            bool mergeChanged = meshMergeEnabled != _meshMergeEnabled;
            // Dithering is used only when merging is on and this is not a placement preview; a
            // null shader here means transparent ghosts.
            Shader ditherShader = meshMergeEnabled && !_placementPreview
                ? ZoneBlueprintDitherShader.Get() : null;
            _meshMergeEnabled = meshMergeEnabled;
            for (int i = 0; i < _entries.Count; i++)
            {
                Entry entry = _entries[i];
                bool ownerReady = _placementPreview
                    || (_movingStorePreview && !meshMergeEnabled)
                    || ready != null && ready.Contains(i);
                // Entry.Ready starts null, so every entry counts as changed on the first Refresh.
                bool stateChanged = entry.Ready != ownerReady;
                // Ready entries keep their original materials in either merge mode, so they are
                // skipped when only the setting changed; pending entries are revisited because
                // their ghost kind depends on it.
                if (!stateChanged && (ownerReady || !mergeChanged)) continue;
                // True only for a pending-to-ready change, which restores the originals; a first
                // Refresh that finds an entry ready leaves its untouched materials as they are.
                bool restoreOriginals = ownerReady && entry.Ready == false;
                entry.Ready = ownerReady;

                foreach (Part part in entry.Parts)
                {
                    if (restoreOriginals)
                    {
                        part.Renderer.sharedMaterials = part.Materials;
                    }
                    else if (!ownerReady && (stateChanged || part.Batch != null))
                    {
                        if (part.Batch != null)
                        {
                            // Batched parts take the batch's shared ghost array, dithered when a
                            // shader is available, matching what the pending combined mesh uses.
                            part.Renderer.sharedMaterials = part.Batch.GetPendingMaterials(this, ditherShader);
                            // A batch without a pending output group never combines, so each
                            // renderer needs its own dither offset from a property block.
                            if (ditherShader && !part.Batch.HasOutputs)
                            {
                                part.ApplyDitherOffset(this);
                            }
                        }
                        else
                        {
                            part.Renderer.sharedMaterials = part.Pending ?? (part.Pending = Array.ConvertAll(
                                part.Materials, GhostFor));
                        }
                    }
                    // When the setting flipped, every batch is refreshed below anyway; with
                    // merging off, outputs stay inactive and need no rebuild.
                    if (stateChanged && meshMergeEnabled && !mergeChanged
                        && part.Batch != null)
                    {
                        _dirty.Add(part.Batch);
                    }
                }
            }

            IEnumerable<Batch> batches = mergeChanged ? _batches : _dirty;
            foreach (Batch batch in batches)
            {
                // The shader is passed as a flag: a non-null shader turns the pending combined
                // meshes on.
                batch.Refresh(this, meshMergeEnabled, ditherShader);
            }

            _dirty.Clear();
        }

        /// <summary>
        /// Transparent ghost per source material, created on first use with the current color and
        /// reused afterwards.
        /// </summary>
        private Material GhostFor(Material source)
        {
            if (!source)
            {
                return _missingSourceGhost ?? (_missingSourceGhost =
                    ZoneBlueprintGhostOwner.CreateGhostMaterial(null, _color));
            }
            if (!_ghosts.TryGetValue(source, out Material ghost))
            {
                _ghosts.Add(source, ghost = ZoneBlueprintGhostOwner.CreateGhostMaterial(source, _color));
            }

            return ghost;
        }

        /// <summary>
        /// Sources here come from batches, whose materials CanMerge has checked are non-null. The
        /// material's own dither vector has a third component of one, while ApplyDitherOffset
        /// writes zero there per renderer, along with the entry offset.
        /// </summary>
        private Material DitherFor(Material source, Shader shader)
        {
            if (_ditheredGhosts.TryGetValue(source, out Material ghost)) return ghost;

            ghost = new Material(shader) { name = "HomesteadDither_" + source.name, color = _color };
            ghost.SetVector(PieceDither, new Vector4(0f, 0f, 1f, 0f));
            ZoneBlueprintGhostOwner.CopyGhostAlbedo(source, ghost);
            _ditheredGhosts.Add(source, ghost);
            return ghost;
        }

        /// <summary>
        /// Recolors cached ghosts in place, so renderers and Pending arrays that reference them
        /// follow without reassignment; ghosts created later take the color from _color.
        /// </summary>
        internal void SetColor(Color color)
        {
            if (_color.Equals(color)) return;
            _color = color;
            foreach (Material ghost in _ghosts.Values)
            {
                ghost.color = color;
            }

            foreach (Material ghost in _ditheredGhosts.Values)
            {
                ghost.color = color;
            }

            if (_missingSourceGhost)
            {
                _missingSourceGhost.color = color;
            }
        }

        /// <summary>
        /// Releases combined meshes and every ghost material this preview created; the original
        /// piece materials are left alone.
        /// </summary>
        private void OnDestroy()
        {
            if (_watchingMergeSetting)
            {
                BlueprintConfig.PlanPreviewMeshMergeChanged -= OnMergeChanged;
            }

            foreach (Batch batch in _batches)
            {
                batch.ReleaseMeshes();
            }

            foreach (Material ghost in _ghosts.Values)
            {
                Destroy(ghost);
            }

            foreach (Material ghost in _ditheredGhosts.Values)
            {
                Destroy(ghost);
            }

            if (_missingSourceGhost)
            {
                Destroy(_missingSourceGhost);
            }
        }

        /// <summary>
        /// One blueprint piece, identified by its position in _entries.
        /// </summary>
        private sealed class Entry
        {
            internal readonly Vector2 DitherOffset;
            /// <summary>
            /// Null until the first Refresh, then true for ready (original materials) and false for
            /// pending (ghosts).
            /// </summary>
            internal bool? Ready;
            internal readonly List<Part> Parts = new List<Part>();
            internal Entry(int index)
            {
                // Multiplies the index by a fixed odd constant and keeps the top 4 bits of the
                // 32-bit product, giving 0 to 15. Index 0 gives 0, index 1 gives 9, and index 2
                // gives 3.
                int hash = unchecked(index * (int)0x9e3779b9) >>> 28;
                // The low two bits give x and the high two bits give y, each from 0 to 3; 9
                // becomes (1, 2) and 3 becomes (3, 0).
                DitherOffset = new Vector2(hash & 3, hash >> 2);
            }
        }

        /// <summary>
        /// One renderer of an entry; Materials holds the renderer's original materials, captured at
        /// collection time.
        /// </summary>
        private sealed class Part
        {
            internal readonly Entry Entry;
            internal readonly Renderer Renderer;
            internal readonly Material[] Materials;
            /// <summary>
            /// Lazily built ghost array for unbatched parts, reused across state changes.
            /// </summary>
            internal Material[] Pending;
            internal Batch Batch;
            private bool _hasDitherOffset;

            internal Part(Entry entry, Renderer renderer)
            {
                Entry = entry;
                Renderer = renderer;
                Materials = renderer.sharedMaterials;
            }

            /// <summary>
            /// Writes the entry offset once per part. The block is shared across the preview and is
            /// read back from the renderer first, so other properties on it are kept.
            /// </summary>
            internal void ApplyDitherOffset(ZoneBlueprintPlanPreview preview)
            {
                if (_hasDitherOffset) return;
                MaterialPropertyBlock properties = preview._ditherProperties
                    ?? (preview._ditherProperties = new MaterialPropertyBlock());
                Renderer.GetPropertyBlock(properties);
                Vector2 offset = Entry.DitherOffset;
                properties.SetVector(PieceDither, new Vector4(offset.x, offset.y, 0f, 0f));
                Renderer.SetPropertyBlock(properties);
                _hasDitherOffset = true;
            }
        }

        /// <summary>
        /// Mesh parts sharing a material list, a cell and a transform compatible with the first
        /// member's local space. It owns one output group for ready members and one for pending
        /// members.
        /// </summary>
        private sealed class Batch
        {
            private readonly List<(Part, Mesh)> _members = new List<(Part, Mesh)>();
            private readonly List<CombineInstance> _inputs = new List<CombineInstance>();
            private readonly Material[] _materials;
            private readonly Matrix4x4 _worldToOutput;
            private Material[] _transparentMaterials;
            private Material[] _ditheredMaterials;
            private Outputs _readyOutputs;
            private Outputs _pendingOutputs;
            private int _vertices;
            internal bool HasOutputs => _pendingOutputs != null;
            /// <summary>
            /// Stays empty for batches too small to prepare; Prepare fills it with each member's
            /// world matrix mapped into output space.
            /// </summary>
            private Matrix4x4[] _transforms = Array.Empty<Matrix4x4>();

            internal Batch(Material[] materials, Matrix4x4 worldToOutput)
            {
                _materials = materials;
                _worldToOutput = worldToOutput;
            }

            /// <summary>
            /// Accepts a mesh only if the vertex total stays within MaxVertices, the materials
            /// match slot by slot, and the mapping into output space is a rotation with uniform
            /// positive scale. Column squared lengths must agree, and dot products must stay near
            /// zero, within 0.01% of the squared scale. A piece at twice the first member's size
            /// has squared length 4 and tolerance 0.0004 and passes; one stretched along a single
            /// axis fails.
            /// </summary>
            internal bool CanAdd(Mesh mesh, Material[] materials, Matrix4x4 sourceMatrix)
            {
                if (_vertices + mesh.vertexCount > MaxVertices || _materials.Length != materials.Length)
                    return false;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (_materials[i] != materials[i]) return false;
                }

                Matrix4x4 outputMatrix = _worldToOutput * sourceMatrix;
                Vector3 axisA = outputMatrix.GetColumn(0), axisB = outputMatrix.GetColumn(1), axisC = outputMatrix.GetColumn(2);
                float scale = axisA.sqrMagnitude, error = scale * 0.0001f;
                return scale > 0f && ZoneTransformPayload.IsFinite(scale) && outputMatrix.determinant > 0f
                    && Mathf.Abs(axisB.sqrMagnitude - scale) <= error
                    && Mathf.Abs(axisC.sqrMagnitude - scale) <= error
                    && Mathf.Abs(Vector3.Dot(axisA, axisB)) <= error
                    && Mathf.Abs(Vector3.Dot(axisA, axisC)) <= error
                    && Mathf.Abs(Vector3.Dot(axisB, axisC)) <= error;
            }

            internal void Add(Part part, Mesh mesh)
            {
                _members.Add((part, mesh));
                part.Batch = this;
                _vertices += mesh.vertexCount;
            }

            /// <summary>
            /// Arrays are cached per batch, so all pending members share one array.
            /// </summary>
            internal Material[] GetPendingMaterials(ZoneBlueprintPlanPreview preview, Shader shader)
            {
                if (!shader)
                {
                    return _transparentMaterials ?? (_transparentMaterials =
                        Array.ConvertAll(_materials, preview.GhostFor));
                }
                return _ditheredMaterials ?? (_ditheredMaterials =
                    Array.ConvertAll(_materials, material => preview.DitherFor(material, shader)));
            }

            /// <summary>
            /// Batches under MinimumBatchSize get no outputs, so their members always render
            /// individually. Member transforms are captured only here, so later moves of single
            /// members do not reach the combined meshes.
            /// </summary>
            internal void Prepare(bool hasOriginalPieces, bool hasPendingPieces)
            {
                if (_members.Count < MinimumBatchSize) return;
                // Outputs are parented to the first member, whose local space is the batch output
                // space, so the merged meshes move with it.
                Transform parent = _members[0].Item1.Renderer.transform;
                _transforms = new Matrix4x4[_members.Count];
                for (int i = 0; i < _members.Count; i++)
                {
                    Part part = _members[i].Item1;
                    _transforms[i] = _worldToOutput * part.Renderer.transform.localToWorldMatrix;
                }

                if (hasOriginalPieces) _readyOutputs = new Outputs(parent, _materials, "HomesteadPlanBatch");
                if (hasPendingPieces) _pendingOutputs = new Outputs(parent, _materials, "HomesteadPendingBatch");
            }

            /// <summary>
            /// Rebuilds the ready group with original materials when merging is on, and the pending
            /// group with dithered materials when dithering is on. Each member renderer is then
            /// enabled only while its group's combined mesh is not showing.
            /// </summary>
            internal void Refresh(ZoneBlueprintPlanPreview preview, bool mergeEnabled, bool dither)
            {
                if (_readyOutputs == null && _pendingOutputs == null) return;
                if (_readyOutputs != null)
                {
                    RefreshOutputs(_readyOutputs, mergeEnabled, true, _materials);
                }
                if (_pendingOutputs != null)
                {
                    // _ditheredMaterials stays null until GetPendingMaterials has run with a
                    // shader, which leaves the pending group inactive.
                    RefreshOutputs(_pendingOutputs, dither, false, _ditheredMaterials, preview);
                }
                foreach ((Part part, _) in _members)
                {
                    bool ready = part.Entry.Ready.GetValueOrDefault();
                    part.Renderer.enabled = ready ? !(_readyOutputs?.Active ?? false)
                        : !(_pendingOutputs?.Active ?? false);
                    // Pending members drawn individually with dithered materials, after a failed
                    // combine or with too few sources, need their own offsets.
                    if (!ready && dither && _pendingOutputs?.Active != true)
                    {
                        part.ApplyDitherOffset(preview);
                    }
                }
            }

            /// <summary>
            /// Collects members whose ready state matches the group, with offsets added in the same
            /// order to the preview's list so WriteDitherOffsets can pair them. A disabled group,
            /// missing materials or an earlier failure gives an empty list, which Replace treats as
            /// switching the group off.
            /// </summary>
            private void RefreshOutputs(Outputs outputs, bool enabled, bool ready,
                Material[] materials, ZoneBlueprintPlanPreview dither = null)
            {
                _inputs.Clear();
                if (dither != null) dither._inputOffsets.Clear();
                if (enabled && materials != null && !outputs.Failed)
                {
                    for (int i = 0; i < _members.Count; i++)
                    {
                        (Part part, Mesh mesh) = _members[i];
                        if (part.Entry.Ready != ready) continue;
                        _inputs.Add(new CombineInstance { mesh = mesh, transform = _transforms[i] });
                        dither?._inputOffsets.Add(part.Entry.DitherOffset);
                    }
                }
                outputs.Replace(_inputs, materials, dither);
            }

            internal void ReleaseMeshes()
            {
                _readyOutputs?.ReleaseMeshes();
                _pendingOutputs?.ReleaseMeshes();
            }
        }

        /// <summary>
        /// One child object per material slot, each holding the combined mesh of that submesh
        /// across all sources.
        /// </summary>
        private sealed class Outputs
        {
            private readonly MeshFilter[] _filters;
            private readonly MeshRenderer[] _renderers;
            private readonly Mesh[] _meshes;
            internal bool Active { get; private set; }
            /// <summary>
            /// Set after any combine error and never cleared, so the group stays off and its
            /// members keep rendering individually.
            /// </summary>
            internal bool Failed { get; private set; }

            internal Outputs(Transform parent, Material[] materials, string name)
            {
                _filters = new MeshFilter[materials.Length];
                _renderers = new MeshRenderer[materials.Length];
                _meshes = new Mesh[materials.Length];
                for (int i = 0; i < materials.Length; i++)
                {
                    GameObject output = new GameObject(name);
                    output.transform.SetParent(parent, false);
                    _filters[i] = output.AddComponent<MeshFilter>();
                    _renderers[i] = output.AddComponent<MeshRenderer>();
                    _renderers[i].sharedMaterial = materials[i];
                    _renderers[i].shadowCastingMode = ShadowCastingMode.Off;
                    _renderers[i].receiveShadows = false;
                    // Outputs start hidden until Replace builds meshes for them.
                    _renderers[i].enabled = false;
                }
            }

            /// <summary>
            /// Drops the current meshes first. For each slot, it combines that submesh of every
            /// source into a single-submesh mesh and checks that its index count equals the sum of
            /// the sources' counts. Renderers turn on only after all slots succeed.
            /// </summary>
            internal void Replace(List<CombineInstance> sources, Material[] materials, ZoneBlueprintPlanPreview dither)
            {
                if (Active) ReleaseMeshes();
                if (sources.Count < MinimumBatchSize || materials == null) return;
                try
                {
                    CombineInstance[] inputs = sources.ToArray();
                    for (int i = 0; i < _filters.Length; i++)
                    {
                        // Summed as ulong so the expected total cannot overflow before the
                        // comparison.
                        ulong indices = 0;
                        for (int j = 0; j < inputs.Length; j++)
                        {
                            // The same input array is reused for every slot, so each slot rewrites
                            // the submesh index of all inputs.
                            inputs[j].subMeshIndex = i;
                            indices += inputs[j].mesh.GetIndexCount(i);
                        }
                        Mesh output = _meshes[i] = new Mesh { name = "Homestead plan preview" };
                        // Merges submeshes into one and applies each input's transform, without
                        // lightmap data.
                        output.CombineMeshes(inputs, true, true, false);
                        if (output.subMeshCount != 1 || output.GetIndexCount(0) != indices)
                            throw new InvalidOperationException(
                                "The combined preview mesh has missing indices.");
                        dither?.WriteDitherOffsets(output, inputs, i);
                        _filters[i].sharedMesh = output;
                    }
                    for (int i = 0; i < _renderers.Length; i++)
                    {
                        _renderers[i].sharedMaterial = materials[i];
                        _renderers[i].enabled = true;
                    }

                    Active = true;
                }
                catch (Exception ex)
                {
                    // The failed group stays inactive, so Batch.Refresh re-enables its member
                    // renderers.
                    Failed = true;
                    ReleaseMeshes();
                    HomesteadPlugin.HomesteadLogger?.LogWarning(
                        "Keeping original plan preview renderers: " + ex.Message);
                }
            }

            /// <summary>
            /// Hides each output and destroys the meshes it created; the output objects stay in
            /// place for later rebuilds.
            /// </summary>
            internal void ReleaseMeshes()
            {
                for (int i = 0; i < _meshes.Length; i++)
                {
                    if (_renderers[i]) _renderers[i].enabled = false;
                    Mesh mesh = _meshes[i];
                    if (!mesh) continue;
                    if (_filters[i]) _filters[i].sharedMesh = null;
                    Destroy(mesh);
                    _meshes[i] = null;
                }
                Active = false;
            }
        }

        /// <summary>
        /// Accepts only readable meshes of 1 to MaxVertices vertices with one non-empty triangle
        /// submesh per material. The transform relative to the preview root must be a valid TRS
        /// with a positive determinant. Materials must sit in the geometry queue range and use the
        /// piece shader or the Standard shader in opaque mode (_Mode 0).
        /// </summary>
        private static bool CanMerge(
            Mesh mesh, Material[] materials, Matrix4x4 matrix)
        {
            if (!mesh || !mesh.isReadable || mesh.vertexCount == 0
                || mesh.vertexCount > MaxVertices
                || materials.Length == 0 || mesh.subMeshCount != materials.Length)
                return false;

            if (!matrix.ValidTRS() || !(matrix.determinant > 0f))
                return false;

            for (int i = 0; i < materials.Length; i++)
            {
                Material material = materials[i];
                if (!material || !material.shader
                    || material.renderQueue > (int)RenderQueue.GeometryLast
                    || mesh.GetTopology(i) != MeshTopology.Triangles
                    || mesh.GetIndexCount(i) == 0)
                    return false;
                string shader = material.shader.name;
                if (shader != "Custom/Piece"
                    && !(shader == "Standard" && material.GetFloat("_Mode") == 0f))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Repeats each source's entry offset once per vertex of its submesh in this slot and
        /// stores the result in UV channel 3. Sources with 4 and 6 vertices and offsets (1, 2) and
        /// (3, 0) give 10 entries; a count that differs from the combined mesh throws, making
        /// Replace fall back.
        /// </summary>
        private void WriteDitherOffsets(Mesh output, CombineInstance[] sources, int slot)
        {
            _vertexOffsets.Clear();
            for (int i = 0; i < sources.Length; i++)
            {
                int vertexCount = sources[i].mesh.GetSubMesh(slot).vertexCount;
                Vector2 offset = _inputOffsets[i];
                for (int j = 0; j < vertexCount; j++) _vertexOffsets.Add(offset);
            }

            if (_vertexOffsets.Count != output.vertexCount)
                throw new InvalidOperationException(
                    "The combined preview mesh has unexpected vertex ranges.");
            output.SetUVs(3, _vertexOffsets);
        }
    }

    /// <summary>
    /// Loads the dither shader once, from an asset bundle embedded for the current desktop
    /// platform; a null result makes previews use transparent ghosts.
    /// </summary>
    internal static class ZoneBlueprintDitherShader
    {
        private static AssetBundle _bundle;
        private static Shader _shader;
        private static bool _attempted;

        internal static Shader Get()
        {
            // Failures are remembered too, so a missing or unsupported shader is not retried on
            // every Refresh.
            if (_attempted) return _shader;
            _attempted = true;
            try
            {
                string runtime;
                switch (Application.platform)
                {
                    case RuntimePlatform.WindowsPlayer:
                    case RuntimePlatform.WindowsEditor:
                        runtime = "StandaloneWindows64";
                        break;
                    case RuntimePlatform.OSXPlayer:
                    case RuntimePlatform.OSXEditor:
                        runtime = "StandaloneOSX";
                        break;
                    case RuntimePlatform.LinuxPlayer:
                    case RuntimePlatform.LinuxEditor:
                        runtime = "StandaloneLinux64";
                        break;
                    default:
                        throw new NotSupportedException(Application.platform.ToString());
                }
                using Stream stream = typeof(ZoneBlueprintDitherShader).Assembly.GetManifestResourceStream(
                    "Homestead.PlanPreview." + runtime + ".bundle")
                    ?? throw new FileNotFoundException(runtime);
                using MemoryStream memory = new MemoryStream();
                stream.CopyTo(memory);
                _bundle = AssetBundle.LoadFromMemory(memory.ToArray());
                Shader shader = _bundle ? _bundle.LoadAsset<Shader>("assets/planpreviewdither.shader") : null;
                if (!shader || !shader.isSupported)
                    throw new NotSupportedException("Shader unavailable on " +
                        SystemInfo.graphicsDeviceType);
                _shader = shader;
            }
            catch (Exception ex)
            {
                // Unload(true) also destroys anything loaded from the bundle, so no partly loaded
                // shader remains.
                if (_bundle) _bundle.Unload(true);
                _bundle = null;
                HomesteadPlugin.HomesteadLogger.LogWarning(
                    "Using transparent blueprint ghosts: " + ex.Message);
            }

            return _shader;
        }

        /// <summary>
        /// Unload(false) frees the bundle but keeps the loaded shader alive for materials still
        /// using it; clearing _attempted lets the next Get load it again.
        /// </summary>
        internal static void Shutdown()
        {
            if (_bundle) _bundle.Unload(false);
            _bundle = null;
            _shader = null;
            _attempted = false;
        }
    }
}
