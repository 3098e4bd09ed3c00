/*
 * Draws a floating label for a networked storage piece, built from a settings string kept on the
 * piece's ZDO. The static helpers read, test and write that string, and Save also adds the
 * component and queues a refresh. Update polls every half second, or sooner when a refresh is
 * queued, and compares identity keys to decide between a full rebuild and an effects-only update.
 * It then refreshes the item count, layout and placement. LateUpdate fades the label by distance
 * to the local player and turns camera-following styles toward the camera. Clear destroys the
 * render object, the owned materials and meshes, and the halo lease.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace DynamicStorageMaterials;

internal sealed class StorageWorldLabel : MonoBehaviour
{
    /// <summary>
    /// ZDO string key for the encoded label settings, used by Read, HasSaved, Save and Update
    /// alike.
    /// </summary>
    private const string Key = "DSM.Label.V1";
    private readonly List<StorageLabelText> outlines = new();
    private readonly List<Renderer> iconOutlines = new();
    /// <summary>
    /// Every material made by OwnMaterial is recorded here so Clear can destroy it.
    /// </summary>
    private readonly List<Material> ownedMaterials = new();
    /// <summary>
    /// Root of the label renderers, created as a scene root rather than a child of this piece, and
    /// null whenever no label is shown.
    /// </summary>
    private GameObject? visual;
    private StorageLabelText? title;
    private StorageLabelText? count;
    private Mesh? iconMesh;
    private Mesh? haloMesh;
    private Renderer? iconHalo;
    private StorageLabelIconHalo.Lease? haloLease;
    private Renderer? icon;
    private Renderer? underline;
    private Renderer? countUnderline;
    /// <summary>
    /// Settings currently displayed; null until Update first decodes the stored string.
    /// </summary>
    private StorageLabelUiDraft? state;
    /// <summary>
    /// Overwritten by StorageLabelLayout.ArrangeGroup in RefreshLayout; Position uses layoutHeight
    /// to keep a floating label clear of the bounds.
    /// </summary>
    private float layoutWidth = 0.94f;
    private float layoutHeight = 0.4f;
    /// <summary>
    /// Unscaled time before which Update skips polling, unless a refresh is queued.
    /// </summary>
    private float nextCheck;
    /// <summary>
    /// Key of every setting that needs new child objects; any change to it forces Clear and Build.
    /// </summary>
    private string geometryIdentity = "";
    /// <summary>
    /// Save requests a refresh here and Update takes it, so a saved change shows without waiting
    /// for the next poll.
    /// </summary>
    private readonly AppearanceRefreshQueue refresh = new();
    internal Light? PreviewLight => null;
    private Camera? labelCamera;
    /// <summary>
    /// Last processed raw|style|group key; resetting it to empty forces the next poll to decode
    /// again.
    /// </summary>
    private string identity = "";
    private string style;
    private string group;
    /// <summary>
    /// A value of -1 makes the next LateUpdate differ by more than .005, so SetAlpha always runs
    /// after a build or an effects change.
    /// </summary>
    private float lastAlpha = -1f;
    private MaterialBarrelAppearance? barrel;
    private PlacedAppearance? legacy;

    /// <summary>
    /// Adds at most one label per piece, and only off a headless build and when the piece has a
    /// valid ZNetView with a ZDO; later calls return early.
    /// </summary>
    internal static void Ensure(Transform piece)
    {
        if (GUIManager.IsHeadless() || !piece || piece.GetComponent<StorageWorldLabel>()) return;
        var z = piece.GetComponent<ZNetView>();
        if (z && z.IsValid() && z.GetZDO() != null)
            _ = piece.gameObject.AddComponent<StorageWorldLabel>();
    }
    /// <summary>
    /// With no valid ZDO the codec gets an empty string; name and
    /// StorageLabelStandardNames.Contains go straight to StorageLabelCodec.Decode.
    /// </summary>
    internal static StorageLabelUiDraft Read(Transform piece, string name)
    {
        var z = piece ? piece.GetComponent<ZNetView>() : null;
        return StorageLabelCodec.Decode(z && z.IsValid() && z.GetZDO() != null ? z.GetZDO().GetString(Key, "") : "", name, StorageLabelStandardNames.Contains);
    }
    /// <summary>
    /// True only when a non-empty settings string is stored.
    /// </summary>
    internal static bool HasSaved(Transform piece)
    {
        var z = piece ? piece.GetComponent<ZNetView>() : null;
        return z && z.IsValid() && z.GetZDO() != null && !string.IsNullOrEmpty(z.GetZDO().GetString(Key, ""));
    }
    /// <summary>
    /// Only the ZDO owner can write; otherwise it returns false and changes nothing. After writing,
    /// it ensures the component exists and queues a refresh at the current unscaled time.
    /// </summary>
    internal static bool Save(Transform piece, StorageLabelUiDraft draft)
    {
        var z = piece ? piece.GetComponent<ZNetView>() : null;
        if (!z || !z.IsValid() || !z.IsOwner() || z.GetZDO() == null) return false;
        z.GetZDO().Set(Key, StorageLabelCodec.Encode(draft));
        Ensure(piece);
        var visual = piece.GetComponent<StorageWorldLabel>();
        if (visual) visual.refresh.Request(Time.unscaledTime);
        return true;
    }
    private void Awake()
    {
        barrel = GetComponent<MaterialBarrelAppearance>();
        legacy = GetComponent<PlacedAppearance>();
    }
    private void Update()
    {
        // A queued refresh runs only once TryTake allows it; without one, work happens at most
        // every half second.
        if (refresh.Pending)
        {
            if (!refresh.TryTake(Time.unscaledTime)) return;
        }
        else if (Time.unscaledTime < nextCheck)
            return;
        nextCheck = Time.unscaledTime + .5f;
        var z = GetComponent<ZNetView>();
        // Without a usable network view the label is torn down and the identity forgotten, so a
        // later valid ZDO is decoded afresh.
        if (!z || !z.IsValid() || z.GetZDO() == null) { Clear(); identity = ""; return; }
        var raw = z.GetZDO().GetString(Key, "");
        if (string.IsNullOrEmpty(raw))
        {
            if (visual) Clear();
            identity = "";
            return;
        }
        var storage = GetComponent<MaterialBarrelStorage>();
        // Group comes from the storage assignment, then the legacy material id, then empty; style
        // falls back to "Pile" when neither appearance component is present.
        group = storage ? storage.Assignment : legacy ? legacy.EditorMaterialId : "";
        style = barrel ? barrel.Read().Style : legacy ? legacy.EditorStyle : "Pile";
        // Style and group are part of the key, so changing the material or style re-processes even
        // when the stored string is the same.
        var currentIdentity = raw + "|" + style + "|" + group;
        if (currentIdentity != identity)
        {
            var previous = state;
            state = StorageLabelCodec.Decode(raw, MaterialTrialCatalog.Name(group), StorageLabelStandardNames.Contains);
            // An identity that starts with raw| means only style or group changed. If the previous
            // text was not custom, the title follows the new group's name. For example, a group
            // change from A to B with the same raw string gives Text = Name(B).
            if (previous != null && !previous.CustomText && identity.StartsWith(raw + "|", System.StringComparison.Ordinal))
            {
                state.CustomText = false;
                state.Text = MaterialTrialCatalog.Name(group);
            }
            // EmitLight, HDR, TextHalo, LightStrength, HaloStrength, colour and placement fields
            // are left out, so changing them never rebuilds the children.
            var geometry = style + "|" + group + "|" + state.PlainText + "|" + state.Font + "|" + state.Size + "|" + state.Bold + "|" + state.Italic + "|" + state.Underline + "|" + state.Icon + "|" + state.Count + "|" + state.Outline + "|" + state.IconHalo + "|" + state.IconGlow + "|" + state.Alignment;
            if (!state.Enabled)
            {
                Clear();
                geometryIdentity = "";
            }
            else if (!visual || geometry != geometryIdentity)
            {
                Clear();
                geometryIdentity = geometry;
                Build();
            }
            else
            {
                // Only the effect fields are re-applied to the existing texts; resetting lastAlpha
                // lets the next LateUpdate re-apply colour, which is in neither key.
                if (previous == null || previous.EmitLight != state.EmitLight || previous.HDR != state.HDR || previous.TextHalo != state.TextHalo || previous.LightStrength != state.LightStrength || previous.HaloStrength != state.HaloStrength)
                {
                    title!.SetEffects(state.EmitLight, state.HDR, state.TextHalo, state.Outline, state.LightStrength, state.HaloStrength);
                    count!.SetEffects(state.EmitLight, state.HDR, state.TextHalo, state.Outline, state.LightStrength, state.HaloStrength);
                }
                lastAlpha = -1f;
            }
            identity = currentIdentity;
        }
        if (!visual) return;
        // The count is the sum of stack sizes in the container inventory, or 0 without a
        // container, and the text is assigned only when it differs.
        if (count && state.Count)
        {
            var container = GetComponent<Container>();
            var inventory = container ? container.GetInventory() : null;
            var value = (inventory == null ? 0 : System.Linq.Enumerable.Sum(inventory.GetAllItems(), item => item == null ? 0 : item.m_stack)).ToString();
            if (count!.Text != value)
                count.Text = value;
        }
        // Layout and placement run on every processed poll, because text width, renderer bounds
        // and tuning rotation can change without any settings change.
        RefreshLayout();
        Position();
    }
    /// <summary>
    /// Creates the children in a fixed order: texts, icon, icon outline, halo, underlines, then
    /// layout, placement and full opacity. The outline and halo need the icon renderer, so they
    /// come after it.
    /// </summary>
    private void Build()
    {
        visual = new("DSM_StorageLabelRenderOnly")
        {
            hideFlags = HideFlags.DontSave | HideFlags.DontSaveInEditor | HideFlags.DontSaveInBuild,
            layer = gameObject.layer
        };
        lastAlpha = -1f;
        var font = FontFor(state!.Font);
        // Without a font the new root is cleared at once, and a rebuild waits until the identity
        // changes again.
        if (!font) { Clear(); return; }
        title = MakeText("LabelText", state.PlainText, font, state.Size, state.Bold, state.Italic);
        // These starting positions are replaced by RefreshLayout at the end of Build.
        title.transform.localPosition = new(state.Icon ? .10f : 0f, state.Count ? .07f : 0f, -.022f);
        // The count text is always created, but hidden when Count is off, because RefreshLayout
        // needs both texts to run.
        count = MakeText("LabelCount", "0", font, state.Size, state.Bold, state.Italic);
        count.gameObject.SetActive(state.Count);
        count.transform.localPosition = new(state.Icon ? .10f : 0f, -.115f, -.023f);
        var iconSprite = IconFor(group);
        if (state.Icon && iconSprite)
        {
            // GetOuterUV returns the sprite's rectangle in its texture as (xMin, yMin, xMax,
            // yMax), so the 0.15-unit quad samples only that sprite.
            var o = UnityEngine.Sprites.DataUtility.GetOuterUV(iconSprite);
            iconMesh = new() { name = "DSM_LabelIconQuad" };
            iconMesh.vertices = new[] { new Vector3(-.075f, -.075f, 0f), new Vector3(-.075f, .075f, 0f), new Vector3(.075f, .075f, 0f), new Vector3(.075f, -.075f, 0f) };
            iconMesh.uv = new[] { new Vector2(o.x, o.y), new Vector2(o.x, o.w), new Vector2(o.z, o.w), new Vector2(o.z, o.y) };
            iconMesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            iconMesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            iconMesh.RecalculateNormals();
            iconMesh.RecalculateBounds();
            var mat = OwnMaterial("UI/Default", iconSprite.texture, Color.white);
            if (mat)
            {
                var go = Child("LabelIcon");
                go.transform.localPosition = new(-.35f, 0f, -.023f);
                go.AddComponent<MeshFilter>().sharedMesh = iconMesh;
                icon = go.AddComponent<MeshRenderer>();
                // Render queues 3098 for the halo, 3099 for the outline and 3100 for the icon draw
                // the halo first and the icon last. The z offsets -.021, -.022 and -.023 follow
                // the same order.
                mat.renderQueue = 3100;
                icon.sharedMaterial = mat;
                icon.sortingOrder = 2;
                icon.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }
        // Four black copies share one material and iconMesh, offset by .002 left, right, down and
        // up; RefreshLayout relies on this index order.
        if (state.Outline && icon)
        {
            var mat = OwnMaterial("UI/Default", iconSprite.texture, Color.black);
            if (mat)
                foreach (var off in new[] { new Vector2(-.002f, 0), new Vector2(.002f, 0), new Vector2(0, -.002f), new Vector2(0, .002f) })
                {
                    var go = Child("LabelIconOutline");
                    go.transform.localPosition = new(-.35f + off.x, off.y, -.022f);
                    go.AddComponent<MeshFilter>().sharedMesh = iconMesh;
                    var renderer = go.AddComponent<MeshRenderer>();
                    mat.renderQueue = 3099;
                    renderer.sharedMaterial = mat;
                    renderer.sortingOrder = 1;
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    iconOutlines.Add(renderer);
                }
        }
        if (state.IconHalo && icon)
        {
            // The lease is held until Clear even when it yields no texture and no halo renderer is
            // made.
            haloLease = StorageLabelIconHalo.Acquire(iconSprite);
            var haloTexture = haloLease?.Texture;
            var material = haloTexture ? OwnMaterial("UI/Default", haloTexture, Colour()) : null;
            if (material)
            {
                // The halo quad is 0.2 units across against the icon's 0.15 and uses the full 0..1
                // UV range of the halo texture.
                haloMesh = new() { name = "DSM_LabelIconHaloQuad", hideFlags = HideFlags.DontSave | HideFlags.DontSaveInEditor | HideFlags.DontSaveInBuild };
                haloMesh.vertices = new[] { new Vector3(-.10f, -.10f, 0f), new Vector3(-.10f, .10f, 0f), new Vector3(.10f, .10f, 0f), new Vector3(.10f, -.10f, 0f) };
                haloMesh.uv = new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) };
                haloMesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                haloMesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
                haloMesh.RecalculateNormals();
                haloMesh.RecalculateBounds();
                var go = Child("LabelIconHalo");
                go.transform.localPosition = new(-.35f, 0f, -.021f);
                go.AddComponent<MeshFilter>().sharedMesh = haloMesh;
                iconHalo = go.AddComponent<MeshRenderer>();
                material.renderQueue = 3098;
                iconHalo.sharedMaterial = material;
                iconHalo.sortingOrder = 0;
                iconHalo.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }
        // The underlines are the board mesh squashed into thin bars; RefreshLayout later sets
        // their real position and width.
        if (state.Underline)
        {
            var mat = OwnMaterial("Unlit/Color", null, Colour());
            if (mat)
            {
                var go = Child("LabelUnderline");
                go.transform.localPosition = new(state.Icon ? .10f : 0f, -.027f, -.024f);
                go.transform.localScale = new(state.Icon ? .45f : .58f, .002f, .001f);
                go.AddComponent<MeshFilter>().sharedMesh = MaterialBarrelAppearance.GetBoardMesh();
                underline = go.AddComponent<MeshRenderer>();
                underline.sharedMaterial = mat;
                underline.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // The count underline exists only when both Underline and Count are on, and it has no
            // transform until RefreshLayout places it.
            if (state.Count)
            {
                var countMaterial = OwnMaterial("Unlit/Color", null, Colour());
                if (countMaterial)
                {
                    var go = Child("LabelCountUnderline");
                    go.AddComponent<MeshFilter>().sharedMesh = MaterialBarrelAppearance.GetBoardMesh();
                    countUnderline = go.AddComponent<MeshRenderer>();
                    countUnderline.sharedMaterial = countMaterial;
                    countUnderline.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
            }
        }
        RefreshLayout();
        Position();
        SetAlpha(1f);
    }
    /// <summary>
    /// worldPositionStays is false, so local positions set later are relative to the label root;
    /// this needs visual, so it is only called from Build.
    /// </summary>
    private GameObject Child(string name)
    {
        var go = new GameObject(name) { layer = gameObject.layer };
        go.transform.SetParent(visual!.transform, false);
        return go;
    }
    /// <summary>
    /// Returns null when the shader is missing, and every caller then skips that part of the label.
    /// </summary>
    private Material? OwnMaterial(string shaderName, Texture? texture, Color colour)
    {
        var shader = Shader.Find(shaderName);
        if (!shader) return null;
        var material = new Material(shader)
        {
            name = "DSM_LabelOwnedMaterial",
            hideFlags = HideFlags.DontSave | HideFlags.DontSaveInEditor | HideFlags.DontSaveInBuild,
            color = colour
        };
        // Sets the UI shader's z-test property to LessEqual so the icon is depth-tested against
        // the world.
        if (shaderName == "UI/Default") material.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
        if (texture) material.mainTexture = texture;
        ownedMaterials.Add(material);
        return material;
    }
    private StorageLabelText MakeText(string name, string value, Font font, int size, bool bold, bool italic)
    {
        var text = Child(name).AddComponent<StorageLabelText>();
        // Bold and italic map onto one FontStyle, for example both true gives BoldAndItalic.
        var style = bold ? italic ? FontStyle.BoldAndItalic : FontStyle.Bold : italic ? FontStyle.Italic : FontStyle.Normal;
        var isCounter = name == "LabelCount";
        // The only difference between the counter and the title here is the last argument: .08 for
        // the counter and .45 for the title.
        text.Initialize(font, size, style, state!.Alignment, StorageLabelLayout.MaxTextWidth, .16f, value, state.Font, isCounter ? .08f : .45f);
        text.Colour = Colour();
        text.SetEffects(state.EmitLight, state.HDR, state.TextHalo, state.Outline, state.LightStrength, state.HaloStrength);
        return text;
    }
    private void RefreshLayout()
    {
        // Needs both texts; ArrangeGroup then computes the group size and every element centre
        // from their measured sizes.
        if (!title || !count) return;
        title.RebuildIfNeeded();
        count.RebuildIfNeeded();
        title.SetContentWidth(title.NaturalWidth);
        count.SetContentWidth(count.NaturalWidth);
        count.transform.localScale = Vector3.one;
        StorageLabelLayout.ArrangeGroup(
            title.LayoutWidth, title.LayoutHeight, count.LayoutWidth, count.LayoutHeight,
            icon != null, state!.Count, state.IconPlacement, state.IconScale,
            out layoutWidth, out layoutHeight, out var titleX, out var titleY,
            out var countX, out var countY, out var iconX, out var iconY);
        title.transform.localPosition = new(titleX, titleY, -.022f);
        count.transform.localPosition = new(countX, countY, -.023f);
        if (icon)
        {
            icon.transform.localPosition = new(iconX, iconY, -.023f);
            icon.transform.localScale = Vector3.one * state.IconScale;
        }
        for (var i = 0; i < iconOutlines.Count; i++)
        {
            var outline = iconOutlines[i];
            if (!outline) continue;
            var off = i switch { 0 => new Vector2(-.002f, 0f), 1 => new Vector2(.002f, 0f), 2 => new Vector2(0f, -.002f), _ => new Vector2(0f, .002f) };
            // Outline offsets are scaled by IconScale so the black rim stays proportional; for
            // example, IconScale 2 moves each copy .004 away.
            outline.transform.localPosition = new(iconX + off.x * state.IconScale, iconY + off.y * state.IconScale, -.022f);
            outline.transform.localScale = Vector3.one * state.IconScale;
        }
        if (iconHalo)
        {
            iconHalo.transform.localPosition = new(iconX, iconY, -.021f);
            iconHalo.transform.localScale = Vector3.one * state.IconScale;
        }
        if (underline)
        {
            // Each underline sits .018 below the bottom of its text block and is as wide as it.
            // For example, titleY 0 with LayoutHeight .16 gives y = -.098.
            underline.transform.localPosition = new(titleX, titleY - title.LayoutHeight * .5f - .018f, -.024f);
            underline.transform.localScale = new(title.LayoutWidth, .002f, .001f);
        }
        if (countUnderline)
        {
            countUnderline.transform.localPosition = new(countX, countY - count.LayoutHeight * .5f - .018f, -.024f);
            countUnderline.transform.localScale = new(count.LayoutWidth, .002f, .001f);
        }
    }
    /// <summary>
    /// The stored colour has no leading '#'; when it fails to parse, a fixed pale gold is used.
    /// </summary>
    private Color Colour() => ColorUtility.TryParseHtmlString("#" + state!.Colour, out var c) ? c : new Color(.94f, .84f, .58f);
    private void Position()
    {
        if (!visual) return;
        // The tuning rotation is the barrel's effective rotation, the legacy editor rotation, or
        // 0.
        var rotation = barrel ? MaterialLiveTuning.Effective(group, barrel.Read()).Rotation : legacy ? legacy.EditorRotation : 0f;
        var point = transform.position + Vector3.up * state!.Height;
        // Side 1 gives -90, 2 gives 180, 3 gives 90, and any other value gives 0. The floating
        // branch replaces this with the angle from Floating.
        float sideAngle = state.Side == 1 ? -90 : state.Side == 2 ? 180 : state.Side == 3 ? 90 : 0;
        if (state.FloatingAnchor == 0)
        {
            // Anchor 0 centres the label over the world bounds of visible renderers, Height above
            // their top, or at the pivot plus Height when none are found.
            if (VisibleBounds(out var bodyBounds)) point = new(bodyBounds.center.x, bodyBounds.max.y + state.Height, bodyBounds.center.z);
        }
        else
        {
            Bounds localBounds;
            if (style != "Pile" && barrel)
            {
                var effective = MaterialLiveTuning.Effective(group, barrel.Read());
                localBounds = barrel.ReferenceBodyBounds(style);
                // The body box is rescaled by the live tuning. For example, min.y 0, size.y 1,
                // PropScale 1.2, PropHeight .5 and HeightOffset .1 give centre y .4 and height .6.
                localBounds.center = new(0f, localBounds.min.y + localBounds.size.y * effective.PropScale * effective.PropHeight * .5f + effective.HeightOffset, 0f);
                localBounds.size = Vector3.Scale(localBounds.size, new(effective.PropScale, effective.PropScale * effective.PropHeight, effective.PropScale));
            }
            else if (style != "Pile" && legacy)
                localBounds = legacy.LabelContainerBounds;
            else
            {
                if (!VisibleLocalBounds(rotation, out localBounds))
                    localBounds = new(Vector3.zero, Vector3.one);
            }
            // The gap is .04 plus half the scaled layout height, so a taller label sits further
            // out.
            StorageLabelPlacement.Floating(state.FloatingAnchor, state.Side, localBounds.min.x, localBounds.max.x, localBounds.min.y, localBounds.max.y, localBounds.min.z, localBounds.max.z, state.Offset, .04f + layoutHeight * .5f * state.Scale, out var x, out var y, out var z, out sideAngle);
            // Floating works in the frame rotated by the tuning rotation, so its point is rotated
            // back and then taken to world space.
            point = transform.TransformPoint(Quaternion.Euler(0f, rotation, 0f) * new Vector3(x, y, z));
        }
        StorageLabelPlacement.Forward(state!.Side, state.ForwardOffset, out var forwardX, out var forwardZ);
        // The forward offset is applied in the piece's frame turned by the tuning rotation, after
        // either anchor mode.
        point += transform.rotation * Quaternion.Euler(0f, rotation, 0f) * new Vector3(forwardX, 0f, forwardZ);
        visual!.transform.position = point;
        // Rotation combines the piece rotation, the tuning rotation, the side angle and the
        // style's tilt; LateUpdate overrides it for camera-following styles.
        visual.transform.rotation = transform.rotation * Quaternion.Euler(0f, rotation + sideAngle, 0f) * Quaternion.Euler(state.EffectiveTilt(style), 0f, 0f);
        visual.transform.localScale = Vector3.one * state.Scale;
    }
    /// <summary>
    /// Builds one box in the piece's local frame with the tuning rotation removed. Each enabled
    /// mesh contributes the eight corners of its own mesh bounds, so the box is axis-aligned in
    /// that frame.
    /// </summary>
    private bool VisibleLocalBounds(float rotation, out Bounds bounds)
    {
        bounds = default;
        var found = false;
        var toLocal = Matrix4x4.Rotate(Quaternion.Inverse(Quaternion.Euler(0f, rotation, 0f))) * transform.worldToLocalMatrix;
        foreach (var renderer in GetComponentsInChildren<MeshRenderer>(false))
        {
            if (!renderer.enabled || renderer.forceRenderingOff) continue;
            var filter = renderer.GetComponent<MeshFilter>();
            if (!filter || !filter.sharedMesh) continue;
            var meshBounds = filter.sharedMesh.bounds;
            var matrix = toLocal * renderer.transform.localToWorldMatrix;
            for (var i = 0; i < 8; i++)
            {
                // The bits of i pick the sign per axis; for example i = 5 (binary 101) gives +x,
                // -y, +z.
                var point = matrix.MultiplyPoint3x4(meshBounds.center + Vector3.Scale(meshBounds.extents, new((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                if (!found) { bounds = new(point, Vector3.zero); found = true; }
                else bounds.Encapsulate(point);
            }
        }
        return found;
    }
    /// <summary>
    /// A world-space union of the renderer boxes; unlike VisibleLocalBounds it also skips renderers
    /// inactive in the hierarchy.
    /// </summary>
    private bool VisibleBounds(out Bounds bounds)
    {
        bounds = default;
        var found = false;
        foreach (var renderer in GetComponentsInChildren<MeshRenderer>(false))
        {
            if (!renderer.enabled || !renderer.gameObject.activeInHierarchy || renderer.forceRenderingOff) continue;
            if (!found) { bounds = renderer.bounds; found = true; }
            else bounds.Encapsulate(renderer.bounds);
        }
        return found;
    }
    private void LateUpdate()
    {
        if (!visual || state == null) return;
        var alpha = 1f;
        var player = Player.m_localPlayer;
        // Alpha comes from the codec using the distance to the local player; with no local player
        // it is 0, which hides the label.
        alpha = player ? StorageLabelCodec.Alpha(state, Vector3.Distance(player.transform.position, transform.position)) : 0f;
        if (state!.FollowsCamera(style))
        {
            if (!labelCamera)
            {
                var camera = GameCamera.instance;
                // The camera is looked up once and cached, with Camera.main as the fallback.
                labelCamera = camera ? camera.GetComponent<Camera>() : Camera.main;
            }
            if (labelCamera) visual.transform.rotation = labelCamera!.transform.rotation;
        }
        // Activation is toggled only when it changes, and SetAlpha runs only when alpha moves by
        // more than .005.
        if (visual.activeSelf != alpha > 0f) visual.SetActive(alpha > 0f);
        if (Mathf.Abs(alpha - lastAlpha) > .005f) SetAlpha(alpha);
    }
    /// <summary>
    /// Applies the alpha to the texts, underlines and black outlines. The icon is tinted grey by a
    /// brightness capped at 1.35. The halo takes the label colour times the brightness, with alpha
    /// scaled by HaloStrength as a percentage. For example, alpha .8 with HaloStrength 50 gives .4,
    /// and 0 when IconGlow is off.
    /// </summary>
    private void SetAlpha(float alpha)
    {
        lastAlpha = alpha;
        var colour = Colour();
        colour.a = alpha;
        if (title) title!.Colour = colour;
        if (count) count!.Colour = colour;
        foreach (var outline in outlines) if (outline) outline.Colour = new(0f, 0f, 0f, alpha);
        if (icon && icon!.sharedMaterial)
        {
            var brightness = Mathf.Min(1.35f, StorageLabelEffectMath.Brightness(state!.HDR && state.IconGlow, state.LightStrength));
            icon.sharedMaterial.color = new(brightness, brightness, brightness, alpha);
        }
        foreach (var outline in iconOutlines)
            if (outline && outline!.sharedMaterial) outline.sharedMaterial.color = new Color(0f, 0f, 0f, alpha);
        if (iconHalo && iconHalo!.sharedMaterial)
        {
            var glow = Colour();
            var intensity = StorageLabelEffectMath.Brightness(state!.HDR, state.LightStrength);
            glow.r *= intensity;
            glow.g *= intensity;
            glow.b *= intensity;
            glow.a = state.IconGlow ? alpha * state.HaloStrength / 100f : 0f;
            iconHalo.sharedMaterial.color = glow;
        }
        if (underline && underline!.sharedMaterial) underline.sharedMaterial.color = colour;
        if (countUnderline && countUnderline!.sharedMaterial) countUnderline.sharedMaterial.color = colour;
    }
    /// <summary>
    /// True only for renderers inside the current label hierarchy.
    /// </summary>
    internal bool Owns(Renderer renderer) =>
        visual && renderer && renderer.transform.IsChildOf(visual!.transform);
    /// <summary>
    /// For camera-following labels, gives the renderer's matrix relative to the label root, the
    /// root position and the label scale. Otherwise it returns false with identity outputs.
    /// </summary>
    internal bool PreviewBillboard(Renderer renderer, out Matrix4x4 local, out Vector3 pivot, out float scale)
    {
        local = Matrix4x4.identity;
        pivot = Vector3.zero;
        scale = 1f;
        if (!Owns(renderer) || state == null || !state.FollowsCamera(style)) return false;
        local = visual!.transform.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
        pivot = visual.transform.position;
        scale = state.Scale;
        return true;
    }
    /// <summary>
    /// Adds only active mesh renderers, and nothing while the label is hidden.
    /// </summary>
    internal void AppendRenderers(List<Renderer> list)
    {
        if (visual && visual!.activeInHierarchy)
            list.AddRange(visual.GetComponentsInChildren<MeshRenderer>(false));
    }
    /// <summary>
    /// Choice 1 searches loaded fonts for "norse" in the name and choice 2 for
    /// AveriaSansLibre-Regular. Any other choice, or a failed search, uses AveriaSerif. It returns
    /// null before GUIManager exists.
    /// </summary>
    internal static Font? FontFor(int choice)
    {
        if (GUIManager.Instance == null) return null;
        if (choice == 1)
        {
            var norse = System.Linq.Enumerable.FirstOrDefault(Resources.FindObjectsOfTypeAll<Font>(), f => f && f.name.IndexOf("norse", System.StringComparison.OrdinalIgnoreCase) >= 0);
            if (norse) return norse;
        }
        if (choice == 2)
        {
            var averia = System.Linq.Enumerable.FirstOrDefault(Resources.FindObjectsOfTypeAll<Font>(), f => f && f.name.IndexOf("AveriaSansLibre-Regular", System.StringComparison.OrdinalIgnoreCase) >= 0);
            if (averia) return averia;
        }
        return GUIManager.Instance.AveriaSerif;
    }
    /// <summary>
    /// A mixed id yields the first member that has an icon, found recursively. A plain id yields
    /// the item prefab's first icon, or null without ObjectDB, prefab or icons.
    /// </summary>
    private static Sprite? IconFor(string id)
    {
        if (MaterialAdmissionPolicy.IsMixed(id))
        {
            foreach (var member in MaterialAdmissionPolicy.Members(id))
            {
                var icon = IconFor(member);
                if (icon) return icon;
            }
            return null;
        }
        var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(id) : null;
        var item = prefab ? prefab!.GetComponent<ItemDrop>() : null;
        var icons = item ? item!.m_itemData?.m_shared?.m_icons : null;
        return icons == null || icons.Length == 0 ? null : icons[0];
    }
    private void Clear()
    {
        if (visual)
        {
            // The root is hidden first because Destroy takes effect later, so it cannot show for
            // the rest of the frame.
            visual.SetActive(false);
            Destroy(visual);
        }
        haloLease?.Dispose();
        haloLease = null;
        // Nulling the references makes every later visual, icon and underline check fail, so
        // repeated calls are harmless.
        visual = null;
        title = count = null;
        iconHalo = null;
        icon = underline = countUnderline = null;
        outlines.Clear();
        iconOutlines.Clear();
        foreach (var material in ownedMaterials)
            if (material) Destroy(material);
        ownedMaterials.Clear();
        if (iconMesh) Destroy(iconMesh);
        iconMesh = null;
        if (haloMesh) Destroy(haloMesh);
        haloMesh = null;
    }
    /// <summary>
    /// The label root is not a child of this piece, so disabling the component does not hide it on
    /// its own. After re-enabling, LateUpdate reactivates it once alpha is above 0.
    /// </summary>
    private void OnDisable()
    {
        if (visual) visual!.SetActive(false);
    }
    /// <summary>
    /// The root and owned assets live outside this object's hierarchy, so they are destroyed here.
    /// </summary>
    private void OnDestroy() => Clear();
}
