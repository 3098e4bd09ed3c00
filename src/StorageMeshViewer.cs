/*
 * Renders a live 3D preview of a storage piece into a RawImage, using a hidden, manually driven
 * camera placed far from the world at StagePosition. Initialize builds the camera, render texture,
 * lights and an on-image player marker. LateUpdate then renders at about 12 frames per second: it
 * re-collects the piece's meshes every 0.2 s or on a fit request, and nearby building and terrain
 * meshes every second while surroundings are on. Captured geometry is kept in piece-local space,
 * and StageMatrix maps it onto the stage using the centre and radius held in the shared
 * StorageViewerState. Drag and scroll input edit that state and force an immediate render. Any
 * exception marks the viewer failed and releases its resources; DisposeViewer and OnDestroy
 * release them once.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System;
using System.Collections.Generic;

namespace DynamicStorageMaterials
{
    /// <summary>
    /// Initialize must run before anything is drawn, because source, state and camera are only set
    /// there; until then the null checks in LateUpdate keep it idle. The drag and scroll handlers
    /// only react when the pointer events reach this object.
    /// </summary>
    internal sealed class StorageMeshViewer : MonoBehaviour, IBeginDragHandler, IDragHandler, IScrollHandler
    {
        /// <summary>
        /// The camera's culling mask, every preview light's culling mask and every
        /// Graphics.DrawMesh call use this one layer, so the preview camera renders only what this
        /// viewer queues.
        /// </summary>
        private const int PreviewLayer = 31;
        /// <summary>
        /// The stage origin. The camera orbits it, the fixed lights are offset from it, and
        /// StageMatrix moves the framed model's centre onto it.
        /// </summary>
        private static readonly Vector3 StagePosition = new Vector3(0f, 10000f, 0f);
        /// <summary>
        /// A pool of lights that mirror the piece's own point lights. It grows in UpdateModelLights
        /// and is never shrunk while the viewer lives. The lights are children of rig, so
        /// destroying rig destroys them.
        /// </summary>
        private readonly List<Light> modelLights = new List<Light>();
        /// <summary>
        /// Rebuilt on each Capture. Each entry draws one mesh with its materials, with the mesh
        /// stored in piece-local space.
        /// </summary>
        private readonly List<DrawPacket> packets = new List<DrawPacket>();
        /// <summary>
        /// Surrounding building and terrain meshes from CaptureContext, capped at 96 entries.
        /// </summary>
        private readonly List<DrawPacket> contextPackets = new List<DrawPacket>();
        /// <summary>
        /// Reused result buffer for Physics.OverlapSphereNonAlloc; any hits beyond 256 are dropped.
        /// It is cleared after each use so it keeps no references to colliders.
        /// </summary>
        private readonly Collider[] contextHits = new Collider[256];
        /// <summary>
        /// One reusable Mesh per skinned renderer, re-baked on every capture. Entries whose
        /// renderer was not seen in the latest capture are destroyed and removed.
        /// </summary>
        private readonly Dictionary<SkinnedMeshRenderer, Mesh> baked =
            new Dictionary<SkinnedMeshRenderer, Mesh>();
        private Transform source;
        private StorageViewerState state;
        private Func<string> frameKey;
        private RawImage image;
        private Text status;
        private Camera camera;
        private GameObject rig;
        private RenderTexture texture;
        private Light keyLight;
        private Light fillLight;
        /// <summary>
        /// These three are unscaled-time deadlines. Setting any of them to 0 makes the matching
        /// step run on the next LateUpdate.
        /// </summary>
        private float nextCapture;
        private float nextRender;
        private float nextContextCapture;
        private StorageViewerArrowGraphic playerArrow;
        private Text playerCaption;
        /// <summary>
        /// Set only by DisposeViewer. failed is set separately by Fail, and either flag stops
        /// LateUpdate.
        /// </summary>
        private bool disposed;
        private bool failed;

        /// <summary>
        /// Builds every preview resource inside one try block. If any step throws, everything
        /// created so far is released and the viewer stays in the failed state. The caption text is
        /// also used for status messages.
        /// </summary>
        internal void Initialize(Transform target, StorageViewerState view,
            Func<string> key, Text caption)
        {
            source = target;
            state = view;
            frameKey = key;
            status = caption;
            image = GetComponent<RawImage>();
            // ARGB32 is the fallback texture format below, so without it no render target can be
            // made at all.
            if (!SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGB32))
            {
                Fail("3D preview unavailable on this device.");
                return;
            }
            try
            {
                rig = new GameObject("DSM_StorageViewerCameraOnly");
                // HideAndDontSave keeps the rig and its children out of the hierarchy and out of
                // saved scenes. They are removed only by the Destroy calls in DisposeResources.
                rig.hideFlags = HideFlags.HideAndDontSave;
                rig.transform.position = StagePosition;
                GameObject cameraObj = new GameObject("PreviewCamera");
                cameraObj.hideFlags = HideFlags.HideAndDontSave;
                cameraObj.transform.SetParent(rig.transform, false);
                camera = cameraObj.AddComponent<Camera>();
                // The camera stays disabled and is rendered explicitly by camera.Render in Render,
                // so it draws only when the throttle in LateUpdate allows.
                camera.enabled = false;
                camera.cullingMask = 1 << PreviewLayer;
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.fieldOfView = 35f;
                // The aspect is fixed here instead of being taken from the texture, and Render
                // passes it to state.ProjectedDistance to choose the camera distance.
                camera.aspect = 1.0363636f;
                camera.nearClipPlane = .02f;
                camera.farClipPlane = 100f;
                camera.useOcclusionCulling = false;
                camera.allowHDR = true;
                camera.allowMSAA = false;
                camera.renderingPath = RenderingPath.Forward;
                // 640x618 with a 24-bit depth buffer. A half-float colour format is used when
                // available, to go with allowHDR; otherwise it falls back to the ARGB32 format
                // checked above.
                texture = new RenderTexture(640, 618, 24,
                    SystemInfo.SupportsRenderTextureFormat(
                        RenderTextureFormat.ARGBHalf) ?
                        RenderTextureFormat.ARGBHalf :
                        RenderTextureFormat.ARGB32);
                texture.name = "DSM_StorageViewerRT";
                texture.hideFlags = HideFlags.HideAndDontSave;
                // A failed Create is turned into an exception so the catch below runs its normal
                // cleanup.
                if (!texture.Create())
                {
                    throw new InvalidOperationException(
                        "Render target creation failed");
                }
                camera.targetTexture = texture;
                image.texture = texture;
                keyLight = MakeLight("PreviewKey");
                fillLight = MakeLight("PreviewFill");
                // The arrow and its caption are children of the image, so their anchored positions
                // are relative to the preview. raycastTarget is false on both so they never block
                // drags on the image.
                GameObject playerSide = new GameObject("ViewerPlayerSide",
                    typeof(RectTransform));
                playerSide.transform.SetParent(image.transform, false);
                playerArrow = playerSide.AddComponent<
                    StorageViewerArrowGraphic>();
                playerArrow.color = new Color(1f, .68f, .16f, 1f);
                playerArrow.raycastTarget = false;
                playerArrow.rectTransform.sizeDelta = new Vector2(24f, 30f);
                GameObject playerLabel = new GameObject(
                    "ViewerPlayerSideCaption", typeof(RectTransform));
                playerLabel.transform.SetParent(image.transform, false);
                playerCaption = playerLabel.AddComponent<Text>();
                // The caption reuses the status label's font when one was given, otherwise Unity's
                // built-in Arial.
                playerCaption.font = caption ? caption.font :
                    Resources.GetBuiltinResource<Font>("Arial.ttf");
                playerCaption.fontSize = 11;
                playerCaption.fontStyle = FontStyle.Bold;
                playerCaption.alignment = TextAnchor.MiddleCenter;
                playerCaption.color = playerArrow.color;
                playerCaption.raycastTarget = false;
                playerCaption.rectTransform.sizeDelta = new Vector2(90f, 18f);
                Outline playerOutline = playerLabel.AddComponent<Outline>();
                playerOutline.effectColor = Color.black;
                playerOutline.effectDistance = new Vector2(1f, -1f);
                // Both stay hidden until UpdatePlayerSide finds a visible spot for them.
                playerArrow.gameObject.SetActive(false);
                playerLabel.SetActive(false);
                // A state that already holds a frame keeps its current view. Only a fresh state is
                // fitted, which also picks the label side facing the player.
                if (!state.HasFrame) FitView();
            }
            catch (Exception ex)
            {
                // failed stays true after this, so LateUpdate never touches the released resources
                // again.
                Fail("3D preview could not start.");
                Jotunn.Logger.LogError(
                    "Materials 3D preview: " + ex.Message);
                DisposeResources();
            }
        }

        /// <summary>
        /// Creates a disabled point light under the rig that lights only the preview layer. Render
        /// enables these lights just for the duration of camera.Render.
        /// </summary>
        private Light MakeLight(string name)
        {
            GameObject lightObj = new GameObject(name);
            lightObj.hideFlags = HideFlags.HideAndDontSave;
            lightObj.transform.SetParent(rig.transform, false);
            Light result = lightObj.AddComponent<Light>();
            result.type = LightType.Point;
            result.shadows = LightShadows.None;
            result.cullingMask = 1 << PreviewLayer;
            result.renderMode = LightRenderMode.ForcePixel;
            result.enabled = false;
            return result;
        }

        private void LateUpdate()
        {
            // Nothing runs while the image is inactive, so a hidden preview costs no captures or
            // renders.
            if (disposed || failed || !source || !camera || !texture ||
                !image || !image.gameObject.activeInHierarchy)
            {
                return;
            }
            float now = Time.unscaledTime;
            if (now < nextRender) return;
            // Throttles rendering to at most 12 frames per second. For example, a render at now =
            // 5.00 s blocks the next one until about 5.083 s, unless input resets nextRender to 0.
            nextRender = now + 1f / 12f;
            try
            {
                // A pending fit request forces a capture regardless of the timer, so the new frame
                // is measured on this pass.
                if (now >= nextCapture || state.FitRequested)
                {
                    Capture();
                    nextCapture = now + .2f;
                }
                if (state.Surroundings && now >= nextContextCapture)
                {
                    CaptureContext();
                    nextContextCapture = now + 1f;
                }
                Render();
            }
            catch (Exception ex)
            {
                // A runtime failure also releases everything. The message tells the player that
                // only the preview stopped.
                Fail("3D preview unavailable; storage is unchanged.");
                Jotunn.Logger.LogError(
                    "Materials 3D preview stopped: " + ex.Message);
                DisposeResources();
            }
        }

        /// <summary>
        /// Collects the piece's visible meshes as draw packets in piece-local space, measures their
        /// combined bounds, and re-frames the shared state when the structural key changes or a fit
        /// is requested. It then mirrors the piece's point lights onto the stage.
        /// </summary>
        private void Capture()
        {
            packets.Clear();
            // Inverse of the piece's position and rotation, without scale. Multiplying world
            // matrices by it gives geometry relative to the piece.
            Matrix4x4 toPiece = Matrix4x4.TRS(source.position,
                source.rotation, Vector3.one).inverse;
            // Maps each renderer in an LOD group to whether it belongs to level 0. A renderer
            // listed in several levels keeps the value from the last level it appears in.
            // Renderers outside any LOD group get no entry and are always kept.
            Dictionary<Renderer, bool> primaryLod =
                new Dictionary<Renderer, bool>();
            foreach (LODGroup lodGroup in source.GetComponentsInChildren<LODGroup>(false))
            {
                LOD[] levels = lodGroup.GetLODs();
                for (int i = 0; i < levels.Length; i++)
                {
                    foreach (Renderer renderer in levels[i].renderers)
                    {
                        if (renderer) primaryLod[renderer] = i == 0;
                    }
                }
            }
            HashSet<SkinnedMeshRenderer> used =
                new HashSet<SkinnedMeshRenderer>();
            Bounds measured = default(Bounds);
            bool haveBounds = false;
            List<Renderer> renderers = new List<Renderer>(
                source.GetComponentsInChildren<Renderer>(false));
            StorageWorldLabel label = source.GetComponent<StorageWorldLabel>();
            // The world label can add its renderers to the list, so the label can appear in the
            // preview too.
            if (label) label.AppendRenderers(renderers);
            foreach (Renderer renderer in renderers)
            {
                // Skips renderers that would not show in the world: disabled, forced off,
                // shadow-only, or on inactive objects.
                if (!renderer.enabled || renderer.forceRenderingOff ||
                    renderer.shadowCastingMode ==
                        UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly ||
                    !renderer.gameObject.activeInHierarchy)
                {
                    continue;
                }
                bool include;
                if (primaryLod.TryGetValue(renderer, out include) && !include)
                    continue;
                Mesh mesh = null;
                // Only MeshRenderer and SkinnedMeshRenderer are drawn. Any other renderer type
                // fails both casts and is skipped in the else branch.
                MeshRenderer meshRenderer = renderer as MeshRenderer;
                if (meshRenderer)
                {
                    MeshFilter filter =
                        meshRenderer.GetComponent<MeshFilter>();
                    mesh = filter ? filter.sharedMesh : null;
                }
                else
                {
                    SkinnedMeshRenderer skinned =
                        renderer as SkinnedMeshRenderer;
                    if (!skinned || !skinned.sharedMesh) continue;
                    used.Add(skinned);
                    // The cached mesh is re-baked on every capture, so the preview follows the
                    // skinned mesh's current pose without allocating a new Mesh each time.
                    if (!baked.TryGetValue(skinned, out mesh))
                    {
                        mesh = new Mesh();
                        mesh.name = "DSM_ViewerBakedMesh";
                        mesh.hideFlags = HideFlags.HideAndDontSave;
                        baked[skinned] = mesh;
                    }
                    skinned.BakeMesh(mesh);
                }
                // Meshes with no submeshes, non-finite bounds, or extents of 10000 or more are
                // left out of both drawing and framing.
                if (!mesh || mesh.subMeshCount == 0 ||
                    !ValidBounds(mesh.bounds))
                {
                    continue;
                }
                Matrix4x4 localMatrix = toPiece * renderer.transform
                    .localToWorldMatrix;
                if (!ValidPoint(localMatrix.MultiplyPoint3x4(mesh.bounds.center)))
                    continue;
                Material[] materials = renderer.sharedMaterials;
                if (materials.Length == 0) continue;
                // Per-submesh property blocks are fetched for up to min(submeshes, materials)
                // slots. An empty per-material block falls back to the renderer-wide block.
                MaterialPropertyBlock sharedBlock =
                    new MaterialPropertyBlock();
                renderer.GetPropertyBlock(sharedBlock);
                int count = Math.Min(mesh.subMeshCount, materials.Length);
                MaterialPropertyBlock[] blocks =
                    new MaterialPropertyBlock[count];
                for (int i = 0; i < count; i++)
                {
                    MaterialPropertyBlock specific =
                        new MaterialPropertyBlock();
                    renderer.GetPropertyBlock(specific, i);
                    blocks[i] = specific.isEmpty ? sharedBlock : specific;
                }
                DrawPacket packet = new DrawPacket
                {
                    Mesh = mesh,
                    Matrix = localMatrix,
                    Materials = materials,
                    Blocks = blocks
                };
                Matrix4x4 labelLocal;
                Vector3 labelPivot;
                float labelScale;
                // For billboarded label parts, the packet keeps the pivot and the label's local
                // matrix so Render can face them toward the camera. localMatrix is rebuilt with
                // the same orbit rotation that places the camera, so the bounds measured below
                // match what will be drawn.
                if (label && label.PreviewBillboard(renderer, out labelLocal,
                    out labelPivot, out labelScale))
                {
                    packet.Billboard = true;
                    packet.LabelLocal = labelLocal;
                    packet.LabelPivot = toPiece.MultiplyPoint3x4(labelPivot);
                    packet.LabelScale = labelScale;
                    localMatrix = Matrix4x4.TRS(packet.LabelPivot,
                        Quaternion.Euler(state.Pitch, state.Yaw, 0f),
                        Vector3.one * labelScale) * labelLocal;
                }
                packets.Add(packet);
                // The three low bits of corner pick the sign on each axis. For example, corner 5
                // (binary 101) is centre + (+x, -y, +z) extents. Non-finite corners are skipped.
                // The first valid corner seeds a zero-size bounds.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = localMatrix.MultiplyPoint3x4(
                        mesh.bounds.center + Vector3.Scale(mesh.bounds.extents,
                        new Vector3((corner & 1) == 0 ? -1 : 1,
                        (corner & 2) == 0 ? -1 : 1,
                        (corner & 4) == 0 ? -1 : 1)));
                    if (!ValidPoint(point)) continue;
                    if (!haveBounds)
                    {
                        measured = new Bounds(point, Vector3.zero);
                        haveBounds = true;
                    }
                    else measured.Encapsulate(point);
                }
                // Capture stops after 1024 packets, and any remaining renderers are ignored.
                if (packets.Count >= 1024) break;
            }
            // Keys are collected first and removed afterwards, because the dictionary cannot be
            // changed while it is being enumerated.
            List<SkinnedMeshRenderer> obsolete =
                new List<SkinnedMeshRenderer>();
            foreach (KeyValuePair<SkinnedMeshRenderer, Mesh> pair in baked)
            {
                if (!used.Contains(pair.Key))
                {
                    if (pair.Value) Destroy(pair.Value);
                    obsolete.Add(pair.Key);
                }
            }
            foreach (SkinnedMeshRenderer key in obsolete) baked.Remove(key);
            // With nothing measurable, the framing and lights from the previous successful capture
            // are left untouched.
            if (!haveBounds)
            {
                if (status) status.text = "Waiting for visible storage meshes…";
                return;
            }
            // A change in this key forces a re-frame. It combines the caller's key with the
            // surroundings and label toggles, so flipping either toggle re-measures the view.
            string structuralKey = frameKey == null ? "" : frameKey();
            structuralKey += "/scene=" + state.Surroundings +
                "/label=" + state.IncludeLabel;
            if (!state.HasFrame || state.FitRequested ||
                state.FrameKey != structuralKey)
            {
                // The radius is the half-diagonal of the measured bounds, at least 0.01, and the
                // extents are stored relative to it. For example, extents (1, 0.5, 0) give a
                // radius of about 1.118, ExtentX of about 0.894 and ExtentY of about 0.447.
                state.CentreX = measured.center.x;
                state.CentreY = measured.center.y;
                state.CentreZ = measured.center.z;
                state.Radius = Mathf.Max(.01f, measured.extents.magnitude);
                state.ExtentX = measured.extents.x / state.Radius;
                state.ExtentY = measured.extents.y / state.Radius;
                state.ExtentZ = measured.extents.z / state.Radius;
                state.HasFrame = true;
                state.FitRequested = false;
                state.FrameKey = structuralKey;
            }
            UpdateModelLights(toPiece);
            if (status) status.text = "";
        }

        /// <summary>
        /// Gathers nearby building pieces and terrain within StorageViewerSceneMath.CaptureRadius
        /// as static MeshRenderer packets in piece-local space. Each packet is tagged with whether
        /// it is a wall and with its centre, which Render uses for cut-away.
        /// </summary>
        private void CaptureContext()
        {
            contextPackets.Clear();
            Matrix4x4 toPiece = Matrix4x4.TRS(source.position,
                source.rotation, Vector3.one).inverse;
            // The query uses every layer (~0) and ignores trigger colliders.
            int count = Physics.OverlapSphereNonAlloc(source.position, StorageViewerSceneMath.CaptureRadius,
                contextHits, ~0, QueryTriggerInteraction.Ignore);
            HashSet<Transform> roots = new HashSet<Transform>();
            for (int i = 0; i < count && contextPackets.Count < 96; i++)
            {
                Collider collider = contextHits[i];
                // Each slot is cleared as it is read, and the whole buffer is cleared again at the
                // end, because the loop can stop early once 96 packets exist.
                contextHits[i] = null;
                if (!collider) continue;
                Piece hitPiece = collider.GetComponentInParent<Piece>();
                Transform root = null;
                bool wall = false;
                if (hitPiece)
                {
                    // Skips the previewed piece itself, anything nested inside it or containing
                    // it, and pieces that StorageViewerSceneMath.BuildingSurface rejects by object
                    // name. BuildingSurface also reports whether the piece counts as a wall.
                    if (hitPiece.transform == source ||
                        hitPiece.transform.IsChildOf(source) ||
                        source.IsChildOf(hitPiece.transform) ||
                        !StorageViewerSceneMath.BuildingSurface(hitPiece.gameObject.name, out wall))
                    {
                        continue;
                    }
                    root = hitPiece.transform;
                }
                else
                {
                    // A collider with no Piece parent is used only if it belongs to terrain;
                    // anything else is ignored.
                    Heightmap terrain = collider.GetComponentInParent<Heightmap>();
                    if (terrain) root = terrain.transform;
                }
                // roots.Add returns false for a root already seen, so a piece hit by several
                // colliders is captured once.
                if (!root || !roots.Add(root)) continue;
                Dictionary<Renderer, bool> primaryLod =
                    new Dictionary<Renderer, bool>();
                foreach (LODGroup lodGroup in root.GetComponentsInChildren<LODGroup>(false))
                {
                    LOD[] levels = lodGroup.GetLODs();
                    for (int level = 0; level < levels.Length; level++)
                        foreach (Renderer renderer in levels[level].renderers)
                            if (renderer) primaryLod[renderer] = level == 0;
                }
                foreach (MeshRenderer renderer in
                    root.GetComponentsInChildren<MeshRenderer>(false))
                {
                    bool include;
                    if (!renderer.enabled || renderer.forceRenderingOff ||
                        !renderer.gameObject.activeInHierarchy ||
                        renderer.shadowCastingMode ==
                            UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly ||
                        primaryLod.TryGetValue(renderer, out include) && !include)
                    {
                        continue;
                    }
                    // Uses the renderer's world bounds, so large pieces count as nearby when any
                    // part of them is within CaptureRadius of the storage piece.
                    if (Vector3.Distance(renderer.bounds.ClosestPoint(
                        source.position), source.position) > StorageViewerSceneMath.CaptureRadius)
                    {
                        continue;
                    }
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    Mesh mesh = filter ? filter.sharedMesh : null;
                    if (!mesh || mesh.subMeshCount == 0 ||
                        !ValidBounds(mesh.bounds)) continue;
                    Matrix4x4 matrix = toPiece *
                        renderer.transform.localToWorldMatrix;
                    Vector3 point = matrix.MultiplyPoint3x4(mesh.bounds.center);
                    if (!ValidPoint(point)) continue;
                    Material[] materials = renderer.sharedMaterials;
                    int blockCount = Math.Min(mesh.subMeshCount,
                        materials.Length);
                    if (blockCount == 0) continue;
                    MaterialPropertyBlock shared =
                        new MaterialPropertyBlock();
                    renderer.GetPropertyBlock(shared);
                    MaterialPropertyBlock[] blocks =
                        new MaterialPropertyBlock[blockCount];
                    for (int block = 0; block < blockCount; block++)
                    {
                        MaterialPropertyBlock specific =
                            new MaterialPropertyBlock();
                        renderer.GetPropertyBlock(specific, block);
                        blocks[block] = specific.isEmpty ? shared : specific;
                    }
                    // Centre is the mesh bounds centre in piece space. Render maps it to the stage
                    // to decide whether a wall is cut away.
                    contextPackets.Add(new DrawPacket
                    {
                        Mesh = mesh,
                        Matrix = matrix,
                        Materials = materials,
                        Blocks = blocks,
                        Wall = wall,
                        Centre = point
                    });
                    if (contextPackets.Count >= 96) break;
                }
            }
            Array.Clear(contextHits, 0, contextHits.Length);
        }

        /// <summary>
        /// StorageViewerState.Finite is applied to each of the three components; a point is valid
        /// only if all pass.
        /// </summary>
        private static bool ValidPoint(Vector3 value)
        {
            return StorageViewerState.Finite(value.x) &&
                StorageViewerState.Finite(value.y) &&
                StorageViewerState.Finite(value.z);
        }

        /// <summary>
        /// Also rejects extents of magnitude 10000 or more, which keeps runaway meshes out of
        /// framing.
        /// </summary>
        private static bool ValidBounds(Bounds value)
        {
            return ValidPoint(value.center) && ValidPoint(value.extents) &&
                value.extents.magnitude < 10000f;
        }

        /// <summary>
        /// Applied right to left: move the framed centre to the origin, divide by the radius, then
        /// move to StagePosition. For example, with radius 2 and centre (0, 1, 0), the point (0, 3,
        /// 0) becomes (0, 2, 0), then (0, 1, 0), then StagePosition + (0, 1, 0).
        /// </summary>
        private Matrix4x4 StageMatrix
        {
            get
            {
                return Matrix4x4.TRS(StagePosition, Quaternion.identity,
                    Vector3.one) *
                    Matrix4x4.Scale(Vector3.one /
                    Mathf.Max(.01f, state.Radius)) *
                    Matrix4x4.Translate(-new Vector3(state.CentreX,
                    state.CentreY, state.CentreZ));
            }
        }

        /// <summary>
        /// Copies up to 8 enabled point lights from the piece onto pooled stage lights, converting
        /// their positions with StageMatrix. The label's preview light is inserted first, so it is
        /// kept when the cap is hit.
        /// </summary>
        private void UpdateModelLights(Matrix4x4 toPiece)
        {
            int used = 0;
            Matrix4x4 toStage = StageMatrix * toPiece;
            List<Light> sourceLights = new List<Light>(
                source.GetComponentsInChildren<Light>(false));
            StorageWorldLabel label = source.GetComponent<StorageWorldLabel>();
            if (label && label.PreviewLight)
                sourceLights.Insert(0, label.PreviewLight);
            foreach (Light light in sourceLights)
            {
                if (!light.enabled || !light.gameObject.activeInHierarchy ||
                    light.type != LightType.Point) continue;
                if (used == 8) break;
                if (used >= modelLights.Count)
                    modelLights.Add(MakeLight("PreviewMaterialLight"));
                Light mirrored = modelLights[used++];
                mirrored.transform.position =
                    toStage.MultiplyPoint3x4(light.transform.position);
                mirrored.color = light.color;
                mirrored.intensity = Mathf.Clamp(light.intensity, 0f, 8f);
                // Dividing the range by the radius matches the stage's scale. For example, a range
                // of 4 on a piece with radius 2 becomes 2, which is then clamped to between 0.05
                // and 8.
                mirrored.range = Mathf.Clamp(light.range / state.Radius,
                    .05f, 8f);
            }
            // Unused pool lights get intensity 0 so that Render's intensity check leaves them off.
            for (int i = used; i < modelLights.Count; i++)
            {
                modelLights[i].intensity = 0f;
                modelLights[i].enabled = false;
            }
        }

        /// <summary>
        /// Places the orbit camera, queues every packet on the preview layer for this camera only,
        /// and renders once. The finally block turns all preview lights off and restores
        /// RenderTexture.active even if drawing throws.
        /// </summary>
        private void Render()
        {
            // The camera distance comes from the state, using the normalised extents and the
            // camera's aspect. offset is reused below for the wall cut-away.
            float distance = state.ProjectedDistance(camera.aspect,
                state.ExtentX, state.ExtentY, state.ExtentZ);
            Vector3 offset = Quaternion.Euler(state.Pitch, state.Yaw, 0f) *
                new Vector3(0f, 0f, -distance);
            camera.transform.position = StagePosition + offset;
            camera.transform.LookAt(StagePosition);
            camera.backgroundColor = state.Night ?
                new Color(.025f, .035f, .06f, 1f) :
                new Color(.14f, .16f, .18f, 1f);
            keyLight.transform.position = StagePosition +
                new Vector3(-2f, 3f, -3f);
            keyLight.range = 12f;
            keyLight.color = new Color(1f, .91f, .78f);
            keyLight.intensity = state.Night ? .06f : 2.4f;
            fillLight.transform.position = StagePosition +
                new Vector3(3f, 1f, 2f);
            fillLight.range = 12f;
            fillLight.color = new Color(.7f, .82f, 1f);
            fillLight.intensity = state.Night ? .025f : 1.2f;
            RenderTexture previous = RenderTexture.active;
            try
            {
                keyLight.enabled = fillLight.enabled = true;
                foreach (Light light in modelLights)
                {
                    if (light) light.enabled = light.intensity > 0f;
                }
                Matrix4x4 stageMatrix = StageMatrix;
                foreach (DrawPacket packet in packets)
                {
                    if (!packet.Mesh) continue;
                    // Billboards are rebuilt each frame from the camera's rotation so the label
                    // faces the viewer. Their scale is divided by the radius to match the rest of
                    // the stage.
                    Matrix4x4 matrix = packet.Billboard ?
                        Matrix4x4.TRS(stageMatrix.MultiplyPoint3x4(
                            packet.LabelPivot), camera.transform.rotation,
                            Vector3.one * (packet.LabelScale /
                            Mathf.Max(.01f, state.Radius))) *
                        packet.LabelLocal : stageMatrix * packet.Matrix;
                    // Blocks.Length is min(submeshes, materials), so the submesh index and
                    // material index stay in step. Null material slots are skipped.
                    for (int block = 0; block < packet.Blocks.Length; block++)
                    {
                        if (!packet.Materials[block]) continue;
                        Graphics.DrawMesh(packet.Mesh, matrix,
                            packet.Materials[block], PreviewLayer, camera,
                            block, packet.Blocks[block],
                            UnityEngine.Rendering.ShadowCastingMode.Off,
                            false, null,
                            UnityEngine.Rendering.LightProbeUsage.Off);
                    }
                }
                if (state.Surroundings)
                {
                    foreach (DrawPacket packet in contextPackets)
                    {
                        if (!packet.Mesh) continue;
                        Vector3 offsetFromSource = stageMatrix.MultiplyPoint3x4(
                            packet.Centre) - StagePosition;
                        // Wall cut-away is decided on the horizontal plane: the wall's offset from
                        // the stage centre and the camera's offset are both flattened to y = 0 and
                        // passed to StorageViewerSceneMath.CutAway.
                        if (packet.Wall && StorageViewerSceneMath.CutAway(
                            offsetFromSource.x, 0f, offsetFromSource.z,
                            offset.x, 0f, offset.z)) continue;
                        for (int block = 0; block < packet.Blocks.Length; block++)
                        {
                            if (!packet.Materials[block]) continue;
                            Graphics.DrawMesh(packet.Mesh, stageMatrix *
                                packet.Matrix, packet.Materials[block],
                                PreviewLayer, camera, block,
                                packet.Blocks[block],
                                UnityEngine.Rendering.ShadowCastingMode.Off,
                                false, null,
                                UnityEngine.Rendering.LightProbeUsage.Off);
                        }
                    }
                }
                // Renders the meshes queued above. Because each DrawMesh call named this camera,
                // no other camera draws them.
                camera.Render();
                UpdatePlayerSide();
            }
            finally
            {
                if (keyLight) keyLight.enabled = false;
                if (fillLight) fillLight.enabled = false;
                foreach (Light light in modelLights)
                    if (light) light.enabled = false;
                RenderTexture.active = previous;
            }
        }

        /// <summary>
        /// Places the arrow and caption over the preview at the player's side of the piece,
        /// pointing toward the item centre. Both are hidden whenever no valid spot on the screen is
        /// found.
        /// </summary>
        private void UpdatePlayerSide()
        {
            if (!playerArrow || !playerCaption) return;
            bool visible = false;
            Player player = Player.m_localPlayer;
            if (player && state.HasFrame)
            {
                Matrix4x4 toSource = Matrix4x4.TRS(source.position,
                    source.rotation, Vector3.one).inverse;
                Vector3 local = toSource.MultiplyPoint3x4(
                    player.transform.position);
                float x;
                float y;
                float z;
                bool clamped;
                // With surroundings shown, the marker uses the full frame radius. Otherwise it
                // uses 85% of the piece radius, kept between 0.2 and that frame radius.
                float markerRadius = state.Surroundings ? StorageViewerSceneMath.FrameRadius :
                    Mathf.Clamp(state.Radius * .85f, .2f, StorageViewerSceneMath.FrameRadius);
                if (StorageViewerSceneMath.PlayerSide(local.x, local.y, local.z,
                    markerRadius, out x, out y, out z, out clamped))
                {
                    Vector3 anchor = new Vector3(x,
                        state.Surroundings ? y : state.CentreY, z);
                    Vector3 viewport = camera.WorldToViewportPoint(
                        StageMatrix.MultiplyPoint3x4(anchor));
                    Vector3 itemViewport = camera.WorldToViewportPoint(
                        StageMatrix.MultiplyPoint3x4(new Vector3(0f,
                        state.CentreY, 0f)));
                    // viewport.z > 0 means the anchor is in front of the camera. Points behind it
                    // would project mirrored, so they hide the marker.
                    if (viewport.z > 0f && ValidPoint(viewport) &&
                        ValidPoint(itemViewport))
                    {
                        Vector2 size = image.rectTransform.rect.size;
                        // Converts viewport coordinates to pixels from the image centre, kept 28
                        // px in from the sides and 34 px in from the top and bottom. For example,
                        // on a 300 px wide image, viewport x = 1.2 gives 210, which is clamped to
                        // 122.
                        Vector2 anchored = new Vector2(
                            Mathf.Clamp((viewport.x - .5f) * size.x,
                            -size.x * .5f + 28f, size.x * .5f - 28f),
                            Mathf.Clamp((viewport.y - .5f) * size.y,
                            -size.y * .5f + 34f, size.y * .5f - 34f));
                        Vector2 toCentre = new Vector2(
                            (itemViewport.x - .5f) * size.x,
                            (itemViewport.y - .5f) * size.y) - anchored;
                        playerArrow.rectTransform.anchoredPosition = anchored;
                        // Rotates the arrow by the on-screen angle from the marker to the item
                        // centre, less 90 degrees.
                        playerArrow.rectTransform.localRotation =
                            Quaternion.Euler(0f, 0f, Mathf.Atan2(toCentre.y,
                            toCentre.x) * Mathf.Rad2Deg - 90f);
                        // PlayerSide's clamped output selects the "Your side" caption; otherwise
                        // the caption reads "You".
                        playerCaption.text = clamped ? "Your side" : "You";
                        playerCaption.rectTransform.anchoredPosition =
                            anchored + new Vector2(0f, -23f);
                        // Moving both to the end of the sibling order draws them above any other
                        // children of the image.
                        playerArrow.transform.SetAsLastSibling();
                        playerCaption.transform.SetAsLastSibling();
                        visible = true;
                    }
                }
            }
            playerArrow.gameObject.SetActive(visible);
            playerCaption.gameObject.SetActive(visible);
        }

        public void OnBeginDrag(PointerEventData data)
        {
            data.useDragThreshold = false;
        }

        /// <summary>
        /// Only a left-button drag orbits the view. Clearing nextRender shows the change on the
        /// next LateUpdate, and the event is marked used for every button.
        /// </summary>
        public void OnDrag(PointerEventData data)
        {
            if (state != null && data.button == PointerEventData.InputButton.Left)
            {
                state.Orbit(data.delta.x, data.delta.y);
                nextRender = 0f;
            }
            data.Use();
        }

        /// <summary>
        /// Vertical scroll is passed to state.Scroll, followed by an immediate render.
        /// </summary>
        public void OnScroll(PointerEventData data)
        {
            if (state != null)
            {
                state.Scroll(data.scrollDelta.y);
                nextRender = 0f;
            }
            data.Use();
        }

        /// <summary>
        /// Resets the view through state.Fit, then chooses the label side nearest the player. The
        /// player's position is moved into piece space and the display rotation about Y is undone
        /// before StorageLabelPlacement.ClosestSide is asked for the side. Both timers are cleared
        /// so capture and render happen next frame.
        /// </summary>
        internal void FitView()
        {
            if (state == null) return;
            state.Fit();
            Player player = Player.m_localPlayer;
            if (source && player)
            {
                Matrix4x4 toSource = Matrix4x4.TRS(source.position,
                    source.rotation, Vector3.one).inverse;
                Vector3 local = toSource.MultiplyPoint3x4(
                    player.transform.position);
                float rotation = DisplayRotation();
                Vector3 faced = Quaternion.Inverse(Quaternion.Euler(0f,
                    rotation, 0f)) * local;
                state.FitLabelSide(StorageLabelPlacement.ClosestSide(
                    faced.x, faced.z), rotation);
            }
            nextRender = nextCapture = 0f;
        }

        /// <summary>
        /// Uses the live-tuned rotation when the piece has both the appearance and storage
        /// components. Otherwise it uses the placed editor rotation, or 0 when neither is present.
        /// </summary>
        private float DisplayRotation()
        {
            MaterialBarrelAppearance appearance = source ?
                source.GetComponent<MaterialBarrelAppearance>() : null;
            MaterialBarrelStorage piece = source ?
                source.GetComponent<MaterialBarrelStorage>() : null;
            PlacedAppearance placed = source ?
                source.GetComponent<PlacedAppearance>() : null;
            if (!appearance || !piece)
                return placed ? placed.EditorRotation : 0f;
            return MaterialLiveTuning.Effective(piece.Assignment,
                appearance.Read()).Rotation;
        }

        /// <summary>
        /// Applies an explicit side with the current display rotation and refreshes on the next
        /// frame.
        /// </summary>
        internal void FitLabelSide(int side)
        {
            if (state == null) return;
            state.FitLabelSide(side, DisplayRotation());
            nextRender = nextCapture = 0f;
        }

        /// <summary>
        /// Requests a re-fit, because the structural key built in Capture also changes with this
        /// flag. All three timers are cleared, and stale context packets are dropped when
        /// surroundings are turned off.
        /// </summary>
        internal void ToggleSurroundings()
        {
            if (state == null) return;
            state.Surroundings = !state.Surroundings;
            state.FitRequested = true;
            nextRender = nextCapture = nextContextCapture = 0f;
            if (!state.Surroundings) contextPackets.Clear();
        }

        /// <summary>
        /// After this, LateUpdate does nothing, and the image is tinted dark with the message shown
        /// in the status text.
        /// </summary>
        private void Fail(string message)
        {
            failed = true;
            if (status) status.text = message;
            if (image) image.color = new Color(.04f, .06f, .08f, 1f);
        }

        /// <summary>
        /// The disposed flag makes repeated calls, such as from OnDestroy after an explicit
        /// dispose, do nothing.
        /// </summary>
        internal void DisposeViewer()
        {
            if (disposed) return;
            disposed = true;
            DisposeResources();
        }

        private void OnDestroy()
        {
            DisposeViewer();
        }

        /// <summary>
        /// Safe to run more than once, since every step checks for null or empties a collection.
        /// Destroying rig also destroys the camera and every pooled light, because they are its
        /// children. That is why modelLights is only cleared here.
        /// </summary>
        private void DisposeResources()
        {
            if (camera)
            {
                camera.enabled = false;
                camera.targetTexture = null;
            }
            if (image) image.texture = null;
            if (keyLight) keyLight.enabled = false;
            if (fillLight) fillLight.enabled = false;
            foreach (Light light in modelLights)
            {
                if (light) light.enabled = false;
            }
            if (rig)
            {
                rig.SetActive(false);
                UnityEngine.Object.Destroy(rig);
            }
            rig = null;
            camera = null;
            modelLights.Clear();
            if (texture)
            {
                // The GPU buffer is released before the texture object is destroyed.
                texture.Release();
                UnityEngine.Object.Destroy(texture);
            }
            texture = null;
            foreach (KeyValuePair<SkinnedMeshRenderer, Mesh> pair in baked)
            {
                if (pair.Value) UnityEngine.Object.Destroy(pair.Value);
            }
            baked.Clear();
            packets.Clear();
            contextPackets.Clear();
            Array.Clear(contextHits, 0, contextHits.Length);
            if (playerArrow)
            {
                playerArrow.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(playerArrow.gameObject);
            }
            playerArrow = null;
            if (playerCaption)
            {
                playerCaption.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(playerCaption.gameObject);
            }
            playerCaption = null;
        }

        /// <summary>
        /// One queued mesh with its transform and per-submesh materials and blocks. Wall and Centre
        /// are set only for context packets; the Billboard and Label fields are set only for label
        /// parts captured in Capture.
        /// </summary>
        private sealed class DrawPacket
        {
            internal Mesh Mesh;
            internal Matrix4x4 Matrix;
            internal Material[] Materials;
            internal MaterialPropertyBlock[] Blocks;
            internal bool Wall;
            internal Vector3 Centre;
            internal bool Billboard;
            internal Matrix4x4 LabelLocal;
            internal Vector3 LabelPivot;
            internal float LabelScale;
        }
    }
}
