/*
 * Builds a 3D preview window that docks beside the appearance editor panel, and adds window
 * controls for opacity and UI scale whose values are saved through BepInEx config entries.
 * CreateStorageLabelPreview builds a wood panel with day/night and surroundings toggles and hands
 * a viewport and a status label to StorageMeshViewer. BuildWindowChrome adds the two sliders and
 * records the base alpha of each Image that opacity should dim. Every LateUpdate reapplies
 * opacity, refits the panel to the screen and docks the preview to the panel's scale and position.
 * Opacity always multiplies the recorded base alpha, never the current one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
namespace DynamicStorageMaterials;

public sealed partial class MaterialsAppearanceEditor : MonoBehaviour
{
    private readonly List<Selectable> editControls = new();
    private readonly List<Selectable> appearanceControls = new();
    private readonly List<Selectable> hostControls = new();
    private readonly List<Button> assignmentControls = new();
    /// <summary>
    /// Actions that re-sync toggle highlighting with the viewer state; the day/night and
    /// surroundings syncs are registered here so they can be re-run later.
    /// </summary>
    private readonly List<Action> refreshChoices = new();
    private string category = "";
    private string search = "";
    private string customId = "";
    private string pendingMaterial = "";
    private readonly List<Action> resultRefresh = new();
    private readonly List<GameObject> categoryRows = new();
    private readonly Dictionary<RectTransform, Vector2> browserFollowingRows = new();
    private readonly List<Font> labelFonts = new();
    private readonly List<string> labelFontNames = new();
    /// <summary>
    /// Cached rounded percentages behind the scale caption; -1 can never equal a real value
    /// (requested is at least 65, effective at least 1), so the caption is always written on the
    /// first fit.
    /// </summary>
    private int requestedScalePercent = -1;
    private int effectiveScalePercent = -1;
    /// <summary>
    /// Panel scale captured when a mouse drag on the scale slider starts; FitWindowToScreen keeps
    /// this scale until the button is released.
    /// </summary>
    private float scaleDuringDrag = 1f;
    /// <summary>
    /// Base alpha per Image, recorded once, so repeated opacity passes do not compound: a base of
    /// .8 at opacity .5 always gives .4.
    /// </summary>
    private readonly Dictionary<Image, float> windowImageAlpha = new();
    private string displayedWarning = "";
    private static readonly string[] Finishes = {
        "As Material", "Matte", "Satin", "Glossy", "Metallic",
        "Polished Metal", "Debug Emissive"
    };

    /// <summary>
    /// Item names are split on single spaces, so no name in a string here may contain a space; the
    /// last entry uses a collection literal because its names do.
    /// </summary>
    private static readonly Dictionary<string, string[]> Categories = new()
    {
        {"Fabrics & fibres", (
            "LinenThread JuteRed JuteBlue NornThread Leatherstraps WolfHairBundle ElakingHairBundle")
            .Split(' ')},
        {"Animal parts", (
            "AskBladder Bilebag BjornPaw UndeadBjornRibcage BoneFragments CharredBone Charredskull Feathers " +
            "LeatherScraps WolfFang Chitin SerpentScale WolfClaw Carapace Mandible MorgenHeart MorgenSinew " +
            "BonemawSerpentScale BonemawSerpentTooth MooseSinew MoleClaws CelestialFeather GiantBloodSack HatefulBlood")
            .Split(' ')},
        {"Stones & crystals", (
            "Stone Coal BlackMarble Grausten Coins Flint Obsidian Crystal SulfurStone Ice GemstoneBlue " +
            "GemstoneGreen GemstoneRed ProustitePowder FrozenFuel MemorialCoal")
            .Split(' ')},
        {"Cores & magic", (
            "GreydwarfEye SurtlingCore FreezeGland BlackCore FrostCore Eitr Wisp MoltenCore FaderEmber " +
            "OrbFrostFire OrbThunderBlood Ectoplasm")
            .Split(' ')},
        {"Plants & resins", (
            "Resin Needle Softtissue Root Tar WrithanRoots CharcoalResin OozeMork")
            .Split(' ')},
        {"Crafted parts", "Chain Components CharredCogwheel CeramicPlate".Split(' ')},
        {"Wood & bark", MaterialExpansionCatalog.Wood},
        {"Seeds & boss items", ["Seeds", "Boss Rewards"]}
    };

    /// <summary>
    /// Nine captions; the first eight follow the order of Categories and the ninth describes
    /// entries added by prefab ID.
    /// </summary>
    private static readonly string[] CategoryExamples = [
        "Thread, jute, straps", "Claws, scales, feathers", "Flint, crystal, ice",
        "Cores, wisps, essences", "Resin, roots, tar", "Chains, nails, springs",
        "Logs and bark bundles", "Seeds, offerings, rewards", "Added by prefab ID"];

    /// <summary>
    /// Viewer state is created only if missing, so Night and Surroundings survive a rebuild of the
    /// preview window.
    /// </summary>
    private void CreateStorageLabelPreview()
    {
        storageViewerState ??= new StorageViewerState();

        storageLabelPreview = GUIManager.Instance.CreateWoodpanel(panel.transform.parent,
            new Vector2(.5f, .5f), new Vector2(.5f, .5f),
            Vector2.zero, 380, 620);
        // Inserting at the panel's index pushes the panel one later, so the panel draws on top
        // where the two overlap.
        storageLabelPreview.transform.SetSiblingIndex(panel.transform.GetSiblingIndex());
        SyncViewerDock();
        // Includes inactive images. BuildWindowChrome clears this dictionary, so it has to run
        // before this method or the preview stops following the opacity slider.
        foreach (var image in storageLabelPreview.GetComponentsInChildren<Image>(true))
            windowImageAlpha[image] = image.color.a;
        storageLabelPreview.name = "DynamicStorageMaterialsGlobalViewerUI";
        UiFactory.Label("Preview", storageLabelPreview.transform,
            new Vector2(0, 277), 342, 36, 24, TextAnchor.MiddleLeft, GUIManager.Instance.ValheimBeige, true
        ).raycastTarget = false;

        labelPreviewPlacement = UiFactory.Label("", storageLabelPreview.transform,
            new Vector2(0, 244), 342, 24, 14, TextAnchor.MiddleLeft,
            HelpColour, false);
        labelPreviewPlacement.raycastTarget = false;

        // Day and Night write both the viewer state and the label draft, then update the placement
        // text at once instead of waiting for the timed refresh.
        var day = UiFactory.CleanButton("Day", storageLabelPreview.transform, new Vector2(-116, 211),
            108, 34, () => { storageViewerState.Night = false; storageLabelDraft.Night = false; RenderStorageLabelPreview(); });
        var night = UiFactory.CleanButton("Night", storageLabelPreview.transform, new Vector2(0, 211),
            108, 34, () => { storageViewerState.Night = true; storageLabelDraft.Night = true; RenderStorageLabelPreview(); });
        Button fit = UiFactory.CleanButton("Fit view", storageLabelPreview.transform,
            new Vector2(116, 211), 108, 34, () => { if (storageMeshViewer) storageMeshViewer.FitView(); });
        foreach (var button in new[] { day, night, fit })
            BorderButton(button, new Color(.72f, .52f, .24f, .96f));
        // Highlights whichever of Day or Night matches the state; run now for the initial look and
        // kept in refreshChoices for later re-syncs.
        Action daySelection = () =>
        {
            SetChoiceState(day, !storageViewerState.Night);
            SetChoiceState(night, storageViewerState.Night);
        };
        daySelection();
        refreshChoices.Add(daySelection);

        // The caption starts empty; surroundingsSelection fills it in. The policy owns the toggle,
        // the state copies its result, and the camera is refitted afterwards.
        Button surroundingsButton = UiFactory.CleanButton("", storageLabelPreview.transform,
            new Vector2(0, 169), 342, 32, () =>
        {
            storageViewerPolicy.ToggleScene();
            storageViewerState.Surroundings = storageViewerPolicy.Scene;
            if (storageMeshViewer) storageMeshViewer.FitView();
        });
        BorderButton(surroundingsButton, new Color(.72f, .52f, .24f, .96f));
        Action surroundingsSelection = () =>
        {
            // The action stays in refreshChoices after creation, so it checks that the button
            // still exists before touching it.
            if (!surroundingsButton) return;
            surroundingsButton.GetComponentInChildren<Text>().text = "Surroundings: " + (storageViewerState.Surroundings ? "On" : "Off");
            SetChoiceState(surroundingsButton, storageViewerState.Surroundings);
        };
        surroundingsSelection();
        refreshChoices.Add(surroundingsSelection);

        Text previewStatus = UiFactory.Label("Preparing preview…", storageLabelPreview.transform,
            new Vector2(0, -279), 342, 38, 12, TextAnchor.MiddleLeft,
            GUIManager.Instance.ValheimBeige, false);
        previewStatus.raycastTarget = false;

        storageViewerViewport = UiFactory.Empty("StorageViewerViewport", storageLabelPreview.transform,
            new Vector2(0, -18), 342, 330);
        var viewport = storageViewerViewport.AddComponent<RawImage>();
        viewport.color = Color.white; viewport.raycastTarget = true;
        storageMeshViewer = storageViewerViewport.AddComponent<StorageMeshViewer>();
        // The name is passed as a lambda, so the viewer reads the current material and style each
        // time it calls it, not a copy taken now.
        storageMeshViewer.Initialize(target, storageViewerState, () => CurrentMaterialName + "/" + LabelStorageStyle, previewStatus);

        UiFactory.Block("PreviewDivider", storageLabelPreview.transform, new Vector2(0, -197), 342, 1,
            new Color(.72f, .52f, .24f, .7f)).GetComponent<Image>().raycastTarget = false;
        UiFactory.Label("Drag to rotate · Scroll to zoom", storageLabelPreview.transform,
            new Vector2(0, -218), 342, 24, 13, TextAnchor.MiddleCenter, HelpColour, false).raycastTarget = false;
        UiFactory.Label("Gold arrow · Your position", storageLabelPreview.transform,
            new Vector2(0, -241), 342, 22, 12, TextAnchor.MiddleCenter, GUIManager.Instance.ValheimBeige, false).raycastTarget = false;
        ApplyWindowOpacity();
    }

    /// <summary>
    /// Copies the panel's scale and places the preview 670 units right and 30 down, scaled with the
    /// panel; at scale .8 the offset is (536, -24).
    /// </summary>
    private void SyncViewerDock()
    {
        if (!panel || !storageLabelPreview) return;
        storageLabelPreview.transform.localScale = panel.transform.localScale;
        storageLabelPreview.GetComponent<RectTransform>().anchoredPosition = panel.GetComponent<RectTransform>().anchoredPosition
            + new Vector2(670, -30) * panel.transform.localScale.x;
    }

    private void UpdateStorageLabelPreviewUI()
    {
        // Throttled to four refreshes a second of unscaled time, so a zero time scale does not
        // stop it.
        if (!storageLabelPreview || Time.unscaledTime < labelNextRefresh) return;
        labelNextRefresh = Time.unscaledTime + .25f;
        RenderStorageLabelPreview();
    }

    private void RenderStorageLabelPreview()
    {
        if (!storageLabelPreview || !labelPreviewPlacement || storageLabelDraft == null) return;
        labelPreviewPlacement.text = CurrentMaterialName + " · " + LabelStorageStyle;
    }

    /// <summary>
    /// The config entries are bound only when still null, so rebuilding the chrome reuses them.
    /// Caches and drag flags are reset, and alpha is re-recorded from scratch.
    /// </summary>
    private void BuildWindowChrome()
    {
        windowOpacity ??= DynamicStorageMaterialsPlugin.Current.Config.Bind("Appearance Editor",
            "Window Opacity", 1.0f, new ConfigDescription(
                "Client-local window background opacity. Moon is more transparent; sun is opaque. " +
                "Text, icons, scrollbar and opacity control stay readable. Minimum 25%.",
                new AcceptableValueRange<float>(.25f, 1.0f)));
        windowScale ??= DynamicStorageMaterialsPlugin.Current.Config
            .Bind("Appearance Editor", "UI Scale", 1.0f, new ConfigDescription(
                "Client-local editor and preview size." +
                "100% preserves the original size." +
                "65–150%, limited to fit your screen. Does not resize placed pieces or world labels.",
                new AcceptableValueRange<float>(.65f, 1.5f)));

        windowChrome = UiFactory.Empty("WindowControls", panel.transform,
            new Vector2(220, 195), 440, 42);
        opacityChrome = UiFactory.Empty("WindowOpacity", windowChrome.transform,
            new Vector2(-112, 0), 210, 42);
        UiFactory.Label("Window opacity", opacityChrome.transform, new Vector2(0, 20),
            210, 18, 12, TextAnchor.MiddleCenter, GUIManager.Instance.ValheimBeige, false).raycastTarget = false;
        OpacityIcon(false, new Vector2(-94, 0));
        OpacityIcon(true, new Vector2(94, 0));
        // The start value is clamped in case the config file holds an out-of-range value.
        UiFactory.CleanSlider(opacityChrome.transform, Vector2.zero, 150,
            .25f, 1, Mathf.Clamp(windowOpacity.Value, .25f, 1), false, value =>
        { windowOpacity.Value = value; ApplyWindowOpacity(); });

        scaleChrome = UiFactory.Empty("WindowScale", windowChrome.transform, new Vector2(112, 0), 210, 42);
        scaleCaption = UiFactory.Label("UI scale", scaleChrome.transform, new Vector2(0, 20), 210, 18, 12,
            TextAnchor.MiddleCenter, GUIManager.Instance.ValheimBeige, false);
        scaleCaption.raycastTarget = false;
        requestedScalePercent = effectiveScalePercent = -1;
        scaleDragActive = captionPendingRelease = false;
        ScaleIcon(false, new Vector2(-94, 0)); ScaleIcon(true, new Vector2(94, 0));
        UiFactory.CleanSlider(scaleChrome.transform, Vector2.zero, 150, .65f, 1.5f,
            RequestedWindowScale(), false, value =>
            {
                // The first change while the left button is held starts a drag and freezes the
                // current panel scale. Changes made without the mouse take effect immediately.
                // LateUpdate ends the drag on release.
                if (Input.GetMouseButton(0) && !scaleDragActive)
                { scaleDuringDrag = panel.transform.localScale.x; scaleDragActive = true; }
                windowScale.Value = value; FitWindowToScreen(); SyncViewerDock();
            });

        windowImageAlpha.Clear();
        // Scrollbars, the chrome itself and three named icon objects are left out, so opacity
        // never dims them.
        foreach (var image in panel.GetComponentsInChildren<Image>(true))
            if (!image.GetComponentInParent<Scrollbar>(true) &&
                !image.transform.IsChildOf(windowChrome.transform) &&
                image.gameObject.name != "MaterialsIcon" &&
                image.gameObject.name != "MaterialItemIcon" &&
                image.gameObject.name != "LockCriterionIcon")
                windowImageAlpha[image] = image.color.a;
        ApplyWindowOpacity();
        FitWindowToScreen();
        SyncViewerDock();
    }

    private void ApplyWindowOpacity()
    {
        // Falls back to full opacity before the config is bound; the clamp keeps at least 25% even
        // if the stored value is lower.
        float alpha = windowOpacity == null ? 1 : Mathf.Clamp(windowOpacity.Value, .25f, 1);
        foreach (var pair in windowImageAlpha)
            if (pair.Key)
            {
                var color = pair.Key.color;
                color.a = pair.Value * alpha;
                pair.Key.color = color;
            }
    }

    /// <summary>
    /// Refitting every frame corrects the window after screen or canvas changes, and keeps the
    /// preview docked while the panel moves.
    /// </summary>
    private void LateUpdate()
    {
        if (!panel) return;
        // End the drag once the mouse button is released.
        if (scaleDragActive && !Input.GetMouseButton(0)) scaleDragActive = false;
        ApplyWindowOpacity();
        FitWindowToScreen();
        SyncViewerDock();
    }

    private Camera WindowCamera()
    {
        // Returns null for overlay canvases; RectTransformUtility then treats the points as plain
        // screen pixels.
        Canvas canvas = GUIManager.CustomGUIFront.GetComponentInParent<Canvas>();
        Canvas root = canvas ? canvas.rootCanvas : null;
        return root && root.renderMode != RenderMode.ScreenSpaceOverlay ? root.worldCamera : null;
    }

    /// <summary>
    /// Projects unit canvas vectors to screen to get pixels per canvas unit, then caps the
    /// requested scale so the window fits within 90% of the screen. Example at 1920x1080, one pixel
    /// per unit, preview open: width limit 1728/(892+540) ≈ 1.207, height limit 972/815 ≈ 1.193, so
    /// a 150% request becomes 119%.
    /// </summary>
    private void FitWindowToScreen()
    {
        if (!panel || Screen.width <= 0 || Screen.height <= 0) return;
        var canvasRect = panel.transform.parent as RectTransform;
        if (!canvasRect) return;
        Camera camera = WindowCamera();
        Vector2 originPixel = RectTransformUtility.WorldToScreenPoint(camera,
            canvasRect.TransformPoint(Vector3.zero));
        float pixelPerCanvasUnitX = Vector2.Distance(originPixel,
            RectTransformUtility.WorldToScreenPoint(camera, canvasRect.TransformPoint(Vector3.right)));
        float pixelPerCanvasUnitY = Vector2.Distance(originPixel,
            RectTransformUtility.WorldToScreenPoint(camera, canvasRect.TransformPoint(Vector3.up)));
        // Right edge in unscaled panel units: 892 with the preview docked, 532 without.
        float rightExtent = (storageLabelPreview ? 446f + 446f : 226f + 306f);
        float unscaledHeight = 815f;
        float uiScale = RequestedWindowScale();
        // During a drag the frozen scale is used, so only the caption changes until release.
        float scale = Mathf.Min(scaleDragActive ? scaleDuringDrag : uiScale,
            Screen.width * .9f / ((rightExtent + 540) * Mathf.Max(.001f, pixelPerCanvasUnitX)),
            Screen.height * .9f / (unscaledHeight * Mathf.Max(.001f, pixelPerCanvasUnitY)));
        panel.transform.localScale = Vector3.one * Mathf.Max(.01f, scale);
        int requestedPercent = Mathf.RoundToInt(uiScale * 100);
        int effectivePercent = Mathf.RoundToInt(Mathf.Max(.01f, scale) * 100);
        // The caption is rewritten only when a rounded percent or the drag state changes, e.g. "UI
        // scale 150% (fit 119%)".
        if (scaleCaption && (requestedPercent != requestedScalePercent
                || effectivePercent != effectiveScalePercent
                || captionPendingRelease != scaleDragActive))
        {
            scaleCaption.text = "UI scale " + requestedPercent + "%" +
                (scaleDragActive ? " (release)" :
                effectivePercent < requestedPercent ? " (fit " + effectivePercent + "%)" : "");
            requestedScalePercent = requestedPercent;
            effectiveScalePercent = effectivePercent;
            captionPendingRelease = scaleDragActive;
        }

        // Screen corners of the window in local units, from (-500,-355) to (rightExtent,394); these
        // bounds must stay in step with the widths used for the fit above.
        Vector2 minimum = RectTransformUtility.WorldToScreenPoint(camera,
            panel.transform.TransformPoint(new Vector3(-500, -355, 0)));
        Vector2 maximum = RectTransformUtility.WorldToScreenPoint(camera,
            panel.transform.TransformPoint(new Vector3(rightExtent, 394, 0)));
        Vector2 requiredShift = Vector2.zero;
        const float safeEdge = 16;
        // Keeps a 16 px margin; if the window overflows both sides, the left and bottom edges win.
        if (minimum.x < safeEdge) requiredShift.x = safeEdge - minimum.x;
        else if (maximum.x > Screen.width - safeEdge) requiredShift.x = Screen.width - safeEdge - maximum.x;
        if (minimum.y < safeEdge) requiredShift.y = safeEdge - minimum.y;
        else if (maximum.y > Screen.height - safeEdge) requiredShift.y = Screen.height - safeEdge - maximum.y;
        if (requiredShift.sqrMagnitude > .01f)
        {
            // Turns the pixel shift into canvas units by projecting the pivot before and after the
            // shift. If either conversion fails, the panel is not moved.
            Vector2 pivotPixel = RectTransformUtility.WorldToScreenPoint(camera, panel.transform.position);
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, pivotPixel,
                    camera, out Vector2 before)
                && RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, pivotPixel + requiredShift,
                    camera, out Vector2 after))
                panel.GetComponent<RectTransform>().anchoredPosition += after - before;
        }
    }

    /// <summary>
    /// NaN or infinite config values fall back to 100%.
    /// </summary>
    private float RequestedWindowScale() => windowScale == null || float.IsNaN(windowScale.Value) ||
        float.IsInfinity(windowScale.Value) ? 1 : Mathf.Clamp(windowScale.Value, .65f, 1.5f);

    /// <summary>
    /// Draws the icon once and caches it: a square outline with a 2 px border and a title-bar line
    /// four rows below its top edge, spanning pixels 4–27 for large and 10–21 for small.
    /// </summary>
    private void ScaleIcon(bool large, Vector2 position)
    {
        Sprite sprite = large ? largeWindowIcon : smallWindowIcon;
        if (!sprite)
        {
            var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            var pixels = new Color[32 * 32];
            int edge = large ? 4 : 10, far = 31 - edge;
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
            {
                bool frame = x >= edge && x <= far && y >= edge && y <= far
                    && (x < edge + 2 || x > far - 2 || y < edge + 2 || y > far - 2 || y == far - 4);
                pixels[y * 32 + x] = frame ? Color.white : Color.clear;
            }
            texture.SetPixels(pixels); texture.Apply();
            sprite = Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(.5f, .5f));
            if (large) largeWindowIcon = sprite; else smallWindowIcon = sprite;
        }
        var frameImage = UiFactory.Block(large ? "ScaleLargeWindow" : "ScaleSmallWindow",
            scaleChrome.transform, position, 24, 24, GUIManager.Instance.ValheimBeige)
            .GetComponent<Image>();
        frameImage.sprite = sprite; frameImage.raycastTarget = false;
    }

    /// <summary>
    /// Draws the icon once and caches it. The sun is a disc of radius 7 plus a ring between radii
    /// 10 and 14, kept only where |sin(4θ)| &lt; .25, which gives beams every 45°. The moon is a
    /// radius-11 disc minus a radius-10 disc offset by (5, 3).
    /// </summary>
    private void OpacityIcon(bool sun, Vector2 position)
    {
        Sprite sprite = sun ? sunIcon : moonIcon;
        if (!sprite)
        {
            var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            { filterMode = FilterMode.Point };
            var pixels = new Color[32 * 32];
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
            {
                float dx = x - 15.5f, dy = y - 15.5f, d2 = dx * dx + dy * dy;
                bool ink;
                if (sun)
                {
                    float rays = Mathf.Abs(Mathf.Sin(Mathf.Atan2(dy, dx) * 4)); // eight sparse beams
                    ink = d2 <= 49 || (d2 >= 100 && d2 <= 196 && rays < .25f);
                }
                else // incomplete crescent with only a small inner bite
                {
                    ink = d2 <= 121 && (dx - 5) * (dx - 5) + (dy - 3) * (dy - 3) > 100;
                }
                pixels[y * 32 + x] = ink ? Color.white : Color.clear;
            }
            texture.SetPixels(pixels); texture.Apply();
            sprite = Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(.5f, .5f));
            if (sun) sunIcon = sprite; else moonIcon = sprite;
        }
        var image = UiFactory.Block(sun ? "OpacitySun" : "OpacityMoon", opacityChrome.transform,
            position, 24, 24, GUIManager.Instance.ValheimBeige)
            .GetComponent<Image>();
        image.sprite = sprite;
        image.raycastTarget = false;
    }

}
