/*
 * Builds the label-editing section of the storage appearance window and keeps one draft label, the
 * saved label and a side preview in step. BuildStorageLabelEditor reads the draft once and lays
 * out rows of controls whose callbacks change the draft. Each callback then saves. Choices that
 * add or remove rows call Build(true), while value-only edits just re-render the preview through
 * RenderStorageLabelPreview or UpdateStorageLabelFormatting. Sliders and format buttons register
 * callbacks in refreshChoices that re-read the draft, so their shown state can be updated without
 * a rebuild. SyncStorageLabelPreview reconciles the viewer policy and state, creates or hides the
 * preview, and recreates the collapse arrow each time it runs.
 */
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace DynamicStorageMaterials
{
    public sealed partial class MaterialsAppearanceEditor : MonoBehaviour
    {
        /// <summary>
        /// Appends the label editor's rows to content. The draft is read from the target only when
        /// it is null, so a rebuild through Build(true) reuses the draft already in memory rather
        /// than re-reading it.
        /// </summary>
        private void BuildStorageLabelEditor()
        {
            if (storageLabelDraft == null)
            {
                storageLabelDraft = StorageWorldLabel.Read(target, CurrentMaterialName);
            }

            GameObject backRow = Row(42f);
            // Clears storageLabelEditing before rebuilding. SyncStorageLabelPreview reads that
            // flag when deciding whether the viewer is in label mode.
            UiFactory.CleanButton("‹ Back to this storage", backRow.transform, new Vector2(-240f, 0f), 310f, 36f, () =>
            {
                storageLabelEditing = false;
                Build(false);
            }, true);

            // Records the first child index of this editor so the loop at the end collects
            // Selectables only from rows added here.
            int labelEditorStart = content.childCount;

            Heading("Position");
            GameObject anchor = Row(42f);
            UiFactory.Label("Anchor point", anchor.transform, new Vector2(-280f, 0f), 230f, 34f, 16, TextAnchor.MiddleLeft, Color.white, true);
            // Maps dropdown position to the stored FloatingAnchor value: item 0 "On face" stores
            // 1, item 1 "Above middle" stores 0, item 2 stores 3 and item 3 stores 2.
            // Array.IndexOf reverses the mapping for display, so a stored 0 selects item 1.
            int[] anchorIndexes = { 1, 0, 3, 2 };
            UiFactory.Dropdown(anchor.transform, new Vector2(115f, 0f), 540f, new[]
            {
                "On " + LabelStorageStyle.ToLowerInvariant() + " face",
                "Above " + LabelStorageStyle.ToLowerInvariant() + " · middle",
                "Above " + LabelStorageStyle.ToLowerInvariant() + " · back",
                "Above " + LabelStorageStyle.ToLowerInvariant() + " · front"
            }, Array.IndexOf(anchorIndexes, storageLabelDraft.FloatingAnchor), (int i) =>
            {
                storageLabelDraft.FloatingAnchor = anchorIndexes[i];
                SaveStorageLabel();
                // Rebuilds because the anchor decides which rows exist: the side row, the Height
                // or Offset slider, and the direction row.
                Build(true);
            });
            // The side buttons are hidden only for a Pile whose anchor is 0 (above the middle).
            // Every other combination shows them.
            if (LabelStorageStyle != "Pile" || storageLabelDraft.FloatingAnchor != 0)
            {
                // The side returned here gets the " · Your side" suffix on its button.
                int playerSide = PlayerLabelSide();
                GameObject sideRow = Row(42f);
                for (int i = 0; i < 4; i++)
                {
                    // Copies the loop index so each click handler keeps its own side. The shared
                    // loop variable would read 4 by the time any button is clicked.
                    int choice = i;
                    Button button = UiFactory.CleanButton(
                        StorageLabelUiDraft.Sides[i] + (i == playerSide ? " · Your side" : ""),
                        sideRow.transform,
                        new Vector2(-300 + i * 200, 0f), 190f, 34f, () =>
                    {
                        storageLabelDraft.Side = choice;
                        SaveStorageLabel();
                        Build(true);
                    }, true);
                    SetChoiceState(button, i == storageLabelDraft.Side);
                }
            }
            // A non-zero anchor uses a relative Offset from -0.3 to 0.5 m. Anchor 0 (above the
            // middle) uses an absolute Height from 0.3 to 2.5 m instead.
            if (storageLabelDraft.FloatingAnchor != 0)
            {
                LabelUiFloat("Height offset", () => storageLabelDraft.Offset, v => storageLabelDraft.Offset = v, -0.3f, 0.5f, " m");
            }
            else
            {
                LabelUiFloat("Height above storage", () => storageLabelDraft.Height, v => storageLabelDraft.Height = v, 0.3f, 2.5f, " m");
            }
            LabelUiFloat("Forward / backward offset", () => storageLabelDraft.ForwardOffset, v => storageLabelDraft.ForwardOffset = v, -2f, 2f, " m");
            LabelUiFloat("Label scale", () => storageLabelDraft.Scale, v => storageLabelDraft.Scale = v, 1f, 5f, "×");

            // For storage that is not a Pile, the direction choice is hidden only when the label
            // sits on the face (anchor 1).
            if (LabelStorageStyle == "Pile" || storageLabelDraft.FloatingAnchor != 1)
            {
                GameObject directionRow = Row(44f);
                UiFactory.Label("Label direction", directionRow.transform, new Vector2(-280f, 0f), 230f, 34f, 16, TextAnchor.MiddleLeft, Color.white, true);
                // The first button writes false ("Fixed to storage") and the second writes true
                // ("Follow your view").
                LabelModeButtons(directionRow.transform, new Vector2(120f, 0f), 258f, "Fixed to storage", "Follow your view",
                    storageLabelDraft.FacePlayer, v =>
                    {
                        storageLabelDraft.FacePlayer = v;
                        SaveStorageLabel();
                        Build(true);
                    });
                Help(storageLabelDraft.FacePlayer
                    ? "Turns with your camera so the label stays facing you."
                    : "Stays at your chosen angle.", 28f);
            }
            // The tilt slider is disabled and greyed while the label follows the camera, but the
            // Tilt value stays in the draft untouched.
            LabelUiFloat("Tilt upward", () => storageLabelDraft.Tilt, v => storageLabelDraft.Tilt = v, 0f, 60f, "°",
                enabled: !storageLabelDraft.FollowsCamera(LabelStorageStyle));
            if (storageLabelDraft.FollowsCamera(LabelStorageStyle))
            {
                Help("Tilt is ignored while following your view. Your saved angle is kept.", 26f);
            }

            Heading("Visibility");
            GameObject fadeRow = Row(36f);
            // Either toggle direction also sets Fade to true, then rebuilds so the two distance
            // sliders appear or vanish.
            UiFactory.CleanToggle("Fade with distance", fadeRow.transform, new Vector2(-190f, 0f), 390f,
                storageLabelDraft.DistanceFade, v =>
                {
                    storageLabelDraft.DistanceFade = v;
                    storageLabelDraft.Fade = true;
                    SaveStorageLabel();
                    Build(true);
                });
            if (storageLabelDraft.DistanceFade)
            {
                // Each setter writes its value and then calls ClampDistances on the pair.
                // LabelUiFloat re-reads through get() afterwards, so the shown number reflects any
                // adjustment ClampDistances makes.
                LabelUiFloat("Visible up to", () => storageLabelDraft.Far, v => { storageLabelDraft.Far = v; storageLabelDraft.ClampDistances(); }, 2f, 20f, " m");
                LabelUiFloat("Fully visible within", () => storageLabelDraft.Near, v => { storageLabelDraft.Near = v; storageLabelDraft.ClampDistances(); }, 1f, 19f, " m");
                Help("Hidden beyond the outer distance. Fades smoothly as you approach.", 30f);
            }

            Heading("Label text");
            GameObject textRow = Row(46f);
            textRow.name = "StorageLabelTextEditor";
            // Typing marks the text custom, saves and re-renders the preview without calling
            // Build, so the input field is not recreated on each keystroke.
            labelTextInput = UiFactory.InputField(textRow.transform, new Vector2(-82f, 0f), 626f, "Label text",
                InputField.ContentType.Standard, v =>
                {
                    storageLabelDraft.Text = v;
                    storageLabelDraft.CustomText = true;
                    SaveStorageLabel();
                    RenderStorageLabelPreview();
                });
            labelTextInput.GetComponent<RectTransform>().sizeDelta = new Vector2(626f, 40f);
            labelTextInput.lineType = InputField.LineType.MultiLineSubmit;
            // Limits the label to 100 characters. Turning rich text off makes the field show typed
            // tags literally instead of styling them.
            labelTextInput.characterLimit = 100;
            labelTextInput.textComponent.supportRichText = false;
            // Fills the field without firing the change callback, so opening the editor does not
            // mark the text as custom.
            labelTextInput.SetTextWithoutNotify(storageLabelDraft.ResolvedText(CurrentMaterialName));
            // Clears CustomText and puts the material name back as the text, then rebuilds so the
            // field shows it.
            UiFactory.CleanButton("Reset name", textRow.transform, new Vector2(317f, 0f), 146f, 36f, () =>
            {
                storageLabelDraft.CustomText = false;
                storageLabelDraft.Text = CurrentMaterialName;
                SaveStorageLabel();
                Build(true);
            }, true);
            // Insets the text 12 px left and right and 8 px top and bottom inside the field.
            labelTextInput.textComponent.rectTransform.offsetMin = new Vector2(12f, 8f);
            labelTextInput.textComponent.rectTransform.offsetMax = new Vector2(-12f, -8f);

            // Fills the font lists on first use so the dropdown below has its three names.
            PrepareStorageLabelFonts();
            GameObject formatRow = Row(72f);
            formatRow.name = "StorageLabelFormattingToolbar";
            UiFactory.Label("Font", formatRow.transform, new Vector2(-315f, 24f), 150f, 20f, 13, TextAnchor.MiddleLeft, null, false);
            // The draft's Font index is passed straight in as the selection. Picking a font
            // rebuilds because fontSupportsEffects and the missing-character warning depend on the
            // font.
            UiFactory.Dropdown(formatRow.transform, new Vector2(-315f, -10f), 150f, labelFontNames.ToArray(), storageLabelDraft.Font, i =>
            {
                storageLabelDraft.Font = i;
                UpdateStorageLabelFormatting();
                Build(true);
            });

            UiFactory.Label("Size", formatRow.transform, new Vector2(-185f, 24f), 80f, 20f, 13, TextAnchor.MiddleLeft, null, false);
            // A stored size not in this list makes IndexOf return -1. Mathf.Max turns that into
            // item 0 ("16") for display, and the draft stays unchanged until the user picks a
            // size.
            int[] sizes = { 16, 18, 20, 22, 24, 28, 32, 36 };
            UiFactory.Dropdown(formatRow.transform, new Vector2(-185f, -10f), 82f,
                sizes.Select(i => i.ToString()).ToArray(),
                Mathf.Max(0, Array.IndexOf(sizes, storageLabelDraft.Size)),
                index =>
                {
                    storageLabelDraft.Size = sizes[index];
                    UpdateStorageLabelFormatting();
                });
            // Bold, italic and underline toggles save and re-render through
            // UpdateStorageLabelFormatting. Their highlight is set when built and by their
            // refreshChoices entries.
            LabelFormatButton("B", formatRow.transform, new Vector2(-66f, -10f), () => storageLabelDraft.Bold, v => storageLabelDraft.Bold = v);
            LabelFormatButton("I", formatRow.transform, new Vector2(-24f, -10f), () => storageLabelDraft.Italic, v => storageLabelDraft.Italic = v);
            LabelFormatButton("U", formatRow.transform, new Vector2(18f, -10f), () => storageLabelDraft.Underline, v => storageLabelDraft.Underline = v);

            UiFactory.Label("Alignment", formatRow.transform, new Vector2(230f, 24f), 282f, 20f, 13, TextAnchor.MiddleLeft, null, false);
            UiFactory.Dropdown(formatRow.transform, new Vector2(230f, -10f), 282f, new[] { "Left", "Centre", "Right" }, storageLabelDraft.Alignment,
                index =>
                {
                    storageLabelDraft.Alignment = index;
                    UpdateStorageLabelFormatting();
                });
            GameObject colourRow = Row(42f);
            // The swatch is only a display, so raycastTarget is turned off to keep it from
            // catching clicks meant for nearby controls.
            Image colourSwatch = UiFactory.Block("LabelColourSwatch", colourRow.transform, new Vector2(-360f, 0f), 38f, 28f, StorageLabelColour)
                .GetComponent<Image>();
            colourSwatch.raycastTarget = false;
            Button colourMenu = UiFactory.CleanButton(labelColourExpanded ? "Hide colour picker ‹" : "Change text colour ›", colourRow.transform,
                new Vector2(-180f, 0f), 294f, 34f, () =>
                {
                    labelColourExpanded = !labelColourExpanded;
                    Build(true);
                }, true);
            // The name "StorageLabelDisclosure" keeps this button out of editControls in the final
            // loop.
            colourMenu.gameObject.name = "StorageLabelDisclosure";
            // Colour picks call UpdateStorageLabelFormatting instead of rebuilding, so this
            // callback finds the swatch by name and re-applies the current colour.
            refreshChoices.Add(() =>
            {
                Image hiddenSwatch = colourRow.transform.Find("LabelColourSwatch")?.GetComponent<Image>();
                if (hiddenSwatch) hiddenSwatch.color = StorageLabelColour;
            });
            if (labelColourExpanded)
            {
                BuildStorageColourPicker();
            }

            Heading("Icon & count");
            GameObject visualRow = Row(36f);
            UiFactory.CleanToggle("Show item icon", visualRow.transform, new Vector2(-190f, 0f), 390f,
                storageLabelDraft.Icon, v =>
                {
                    storageLabelDraft.Icon = v;
                    SaveStorageLabel();
                    Build(true);
                });
            UiFactory.CleanToggle("Show count", visualRow.transform, new Vector2(210f, 0f), 360f,
                storageLabelDraft.Count, v =>
                {
                    storageLabelDraft.Count = v;
                    SaveStorageLabel();
                    Build(true);
                });
            // The placement row appears when either the icon or the count is shown. The icon size
            // slider appears only when the icon itself is shown.
            if (storageLabelDraft.Icon || storageLabelDraft.Count)
            {
                GameObject iconRow = Row(42f);
                UiFactory.Label("Position beside label", iconRow.transform, new Vector2(-280f, 0f), 230f, 34f, 16,
                    TextAnchor.MiddleLeft, Color.white, true);
                UiFactory.Dropdown(iconRow.transform, new Vector2(115f, 0f), 540f,
                    new[] { "Left", "Right", "Above", "Below" }, storageLabelDraft.IconPlacement, i =>
                    {
                        storageLabelDraft.IconPlacement = i;
                        SaveStorageLabel();
                        RenderStorageLabelPreview();
                    });
                if (storageLabelDraft.Icon)
                {
                    LabelUiFloat("Icon size", () => storageLabelDraft.IconScale, v => storageLabelDraft.IconScale = v, 0.5f, 3f, "×");
                }
            }
            Heading("Readability");
            // Effect support depends on both the chosen font and the label's plain text. The
            // result disables the bright, outline and halo toggles, but their stored values are
            // kept.
            bool fontSupportsEffects = StorageLabelFontAssets.Available(
                StorageWorldLabel.FontFor(storageLabelDraft.Font), storageLabelDraft.Font, storageLabelDraft.PlainText);
            GameObject readabilityRow = Row(36f);
            Selectable brightButton = UiFactory.CleanToggle("Bright in the dark", readabilityRow.transform, new Vector2(-190f, 0f), 390f, storageLabelDraft.EmitLight, v =>
            {
                storageLabelDraft.EmitLight = v;
                UpdateStorageLabelFormatting();
            });
            brightButton.interactable = fontSupportsEffects;
            Selectable outlineButton = UiFactory.CleanToggle("Dark outline", readabilityRow.transform, new Vector2(210f, 0f), 360f, storageLabelDraft.Outline, v =>
            {
                storageLabelDraft.Outline = v;
                UpdateStorageLabelFormatting();
            });
            outlineButton.interactable = fontSupportsEffects;
            GameObject visualMore = Row(40f);
            Button effectsButton = UiFactory.CleanButton(labelEffectsExpanded ? "Fewer effects ‹" : "More effects ›",
                visualMore.transform, new Vector2(-240f, 0f), 310f, 34f, () =>
                {
                    labelEffectsExpanded = !labelEffectsExpanded;
                    Build(true);
                }, true);
            // Named like the colour disclosure so the final loop leaves it out of editControls.
            effectsButton.gameObject.name = "StorageLabelDisclosure";
            if (labelEffectsExpanded)
            {
                GameObject extraRow = Row(36f);
                UiFactory.CleanToggle("Boost brightness", extraRow.transform, new Vector2(-190f, 0f), 390f,
                    storageLabelDraft.HDR, v =>
                    {
                        storageLabelDraft.HDR = v;
                        SaveStorageLabel();
                        Build(true);
                    });
                Selectable haloButton = UiFactory.CleanToggle("Text halo", extraRow.transform, new Vector2(210f, 0f), 360f,
                    storageLabelDraft.TextHalo, v => { storageLabelDraft.TextHalo = v; SaveStorageLabel(); Build(true); });
                haloButton.interactable = fontSupportsEffects;
                if (storageLabelDraft.Icon)
                {
                    GameObject iconEffectsRow = Row(36f);
                    UiFactory.CleanToggle("Icon glow", iconEffectsRow.transform, new Vector2(-190f, 0f), 390f,
                        storageLabelDraft.IconGlow, v =>
                        {
                            storageLabelDraft.IconGlow = v;
                            UpdateStorageLabelFormatting();
                        });
                    UiFactory.CleanToggle("Icon halo", iconEffectsRow.transform, new Vector2(210f, 0f), 360f,
                        storageLabelDraft.IconHalo, v => { storageLabelDraft.IconHalo = v; SaveStorageLabel(); Build(true); });
                }
                if (storageLabelDraft.HDR)
                {
                    LabelUiFloat("Brightness boost", () => storageLabelDraft.LightStrength, v => storageLabelDraft.LightStrength = v, 0f, 100f, "%");
                }
                // A halo strength slider is needed if the text has a halo, or if an icon is shown
                // with its own halo.
                if (storageLabelDraft.TextHalo || (storageLabelDraft.Icon && storageLabelDraft.IconHalo))
                {
                    LabelUiFloat("Halo strength", () => storageLabelDraft.HaloStrength, v => storageLabelDraft.HaloStrength = v, 0f, 100f, "%");
                }
                Help("Boost and halos work best with darker colours. No nearby surfaces are lit.", 30f);
            }
            if (!fontSupportsEffects)
            {
                Help("This font does not support text outline or halo. Choose another font to use them.", 34f);
            }
            if (fontSupportsEffects)
            {
                TMPro.TMP_FontAsset renderedFont = StorageLabelFontAssets.For(
                    StorageWorldLabel.FontFor(storageLabelDraft.Font), storageLabelDraft.Font, storageLabelDraft.PlainText);
                // Warns when the font that will actually render the label lacks glyphs for some of
                // the plain text.
                if (renderedFont && !renderedFont.HasCharacters(storageLabelDraft.PlainText))
                    Help("Some characters are unavailable. Try another font.", 30f);
            }

            // Renders the preview with save set to false, so building the editor alone never
            // writes the label.
            UpdateStorageLabelFormatting(false);
            // Collects every interactable Selectable in this editor's rows except the disclosure
            // buttons. Controls disabled above, such as the tilt slider while following the view,
            // are left out.
            for (int i = labelEditorStart; i < content.childCount; i++)
            {
                editControls.AddRange(content.GetChild(i).GetComponentsInChildren<Selectable>(true)
                    .Where(c => c.interactable && c.gameObject.name != "StorageLabelDisclosure"));
            }
        }

        /// <summary>
        /// Adds a titled slider row with a value readout formatted to two decimals plus a suffix;
        /// for example 1.5 with " m" shows "1.50 m". Each move writes through set, re-reads through
        /// get so any clamping shows, saves and re-renders. A disabled row greys every Text in it.
        /// The refresh callback checks the slider still exists, because rows destroyed by a rebuild
        /// leave their callbacks behind.
        /// </summary>
        private void LabelUiFloat(string title, Func<float> get, Action<float> set, float min, float max, string suffix, bool enabled = true)
        {
            GameObject row = Row(44f);
            UiFactory.Label(title, row.transform, new Vector2(-285f, 0f), 250f, 32f, 15, TextAnchor.MiddleLeft, Color.white, true);
            Text value = UiFactory.Label(get().ToString("0.00") + suffix, row.transform, new Vector2(316f, 0f), 146f, 30f, 14, TextAnchor.MiddleRight, GUIManager.Instance.ValheimBeige, false);
            Slider slider = UiFactory.CleanSlider(row.transform, new Vector2(40f, 0f), 330f, min, max, get(), false, v =>
            {
                set(v);
                value.text = get().ToString("0.00") + suffix;
                SaveStorageLabel();
                RenderStorageLabelPreview();
            });
            slider.interactable = enabled;
            if (!enabled)
            {
                foreach (Text label in row.GetComponentsInChildren<Text>())
                {
                    label.color = new Color(0.6f, 0.61f, 0.62f);
                }
            }
            refreshChoices.Add(() =>
            {
                if (slider)
                {
                    slider.SetValueWithoutNotify(get());
                    value.text = get().ToString("0.00") + suffix;
                }
            });
        }

        /// <summary>
        /// Lays out two choice buttons around centre, offset by half of (width + 4) to leave a 4 px
        /// gap. With width 258 and centre x 120, the offset is 131, giving x = -11 for the off
        /// button and x = 251 for the on button. Both buttons are bordered, highlighted to match
        /// selected and added to editControls here.
        /// </summary>
        private void LabelModeButtons(Transform parent, Vector2 centre, float width, string off, string on, bool selected, Action<bool> change)
        {
            for (int i = 0; i < 2; i++)
            {
                bool choice = i == 1;
                Button button = UiFactory.CleanButton(choice ? on : off, parent,
                    centre + new Vector2((i == 0 ? -1 : 1) * (width + 4f) * 0.5f, 0f), width, 36f,
                    () => change(choice), true);
                BorderButton(button, ChoiceBorder);
                SetChoiceState(button, selected == choice);
                editControls.Add(button);
            }
        }

        /// <summary>
        /// A click flips the flag through get and set, then saves and re-renders. The highlight is
        /// applied now and again whenever refreshChoices runs.
        /// </summary>
        private void LabelFormatButton(string caption, Transform parent, Vector2 position, Func<bool> get, Action<bool> set)
        {
            Button button = UiFactory.CleanButton(caption, parent, position, 36f, 36f, () =>
            {
                set(!get());
                UpdateStorageLabelFormatting();
            }, true);
            refreshChoices.Add(() => SetChoiceState(button, get()));
            SetChoiceState(button, get());
        }

        /// <summary>
        /// Runs only while labelFonts is empty, so fonts and names are added once. Positions 0 to 2
        /// in both lists line up with StorageWorldLabel.FontFor(0..2).
        /// </summary>
        private void PrepareStorageLabelFonts()
        {
            if (labelFonts.Count != 0) return;
            for (int i = 0; i < 3; i++)
            {
                labelFonts.Add(StorageWorldLabel.FontFor(i));
            }
            labelFontNames.AddRange(new[] { "Game serif", "Runic", "Clean" });
        }

        /// <summary>
        /// When the editor is not the owner or the save is rejected, the draft is thrown away and
        /// re-read from the target, so the controls and preview fall back to the stored label. A
        /// status message explains the failure.
        /// </summary>
        private void SaveStorageLabel()
        {
            if (!Owner || !StorageWorldLabel.Save(target, storageLabelDraft))
            {
                storageLabelDraft = StorageWorldLabel.Read(target, CurrentMaterialName);
                if (status)
                    status.text = "Label could not be saved: this storage is no longer owned by you.";
            }
        }
        /// <summary>
        /// Builds a saturation and brightness plane with a selection box, a hue strip under a hue
        /// slider, and a large selected-colour block, then hands them all to a StorageColourPicker.
        /// The picker is given the current label colour, a callback that stores new colours, and a
        /// delegate that reports ownership.
        /// </summary>
        private void BuildStorageColourPicker()
        {
            Heading("Text colour");
            GameObject colourRow = Row(188f);
            GameObject plane = UiFactory.Empty("ColourSaturationBrightness", colourRow.transform, new Vector2(-140f, 12f), 400f, 132f);
            RawImage image = plane.AddComponent<RawImage>();
            image.raycastTarget = true;
            RectTransform colourSelector = UiFactory.OutlineBox("ColourSelection", plane.transform, Vector2.zero, 12f, 12f, Color.white, 2f)
                .GetComponent<RectTransform>();
            RawImage hueImage = UiFactory.Empty("ColourHue", colourRow.transform, new Vector2(-140f, -69f), 400f, 18f)
                .AddComponent<RawImage>();
            Slider hueSlider = UiFactory.CleanSlider(colourRow.transform, new Vector2(-140f, -69f), 400f, 0f, 1f, 0f, false, _ => { });
            // Makes every image of the hue slider except its target graphic fully transparent, so
            // the hue strip behind shows through.
            foreach (Image handle in hueSlider.GetComponentsInChildren<Image>(true))
            {
                if (handle != hueSlider.targetGraphic) handle.color = new Color(0f, 0f, 0f, 0f);
            }
            Image selectedColour = UiFactory.Block("SelectedColour", colourRow.transform, new Vector2(240f, 18f), 140f, 100f, StorageLabelColour)
                .GetComponent<Image>();
            selectedColour.raycastTarget = false;
            UiFactory.Label("Selected colour", colourRow.transform, new Vector2(240f, -46f), 180f, 30f, 14,
                TextAnchor.MiddleCenter, GUIManager.Instance.ValheimBeige, false);
            StorageColourPicker colourPicker = plane.AddComponent<StorageColourPicker>();
            colourPicker.Initialize(image, hueSlider, hueImage, selectedColour, colourSelector, StorageLabelColour,
                colour =>
                {
                    // Stores six hex digits with no '#' and no alpha; for example pure red becomes
                    // "FF0000". StorageLabelColour adds the '#' back when parsing.
                    storageLabelDraft.Colour = ColorUtility.ToHtmlStringRGB(colour);
                    UpdateStorageLabelFormatting();
                }, () => Owner);
        }
        /// <summary>
        /// A stored value that does not parse as a colour shows as ValheimBeige.
        /// </summary>
        private Color StorageLabelColour => ColorUtility.TryParseHtmlString("#" + storageLabelDraft.Colour, out Color c) ? c : GUIManager.Instance.ValheimBeige;
        /// <summary>
        /// Clamps the stored index into range, so Font 7 with three fonts uses index 2. With no
        /// fonts prepared, the result is AveriaSerif.
        /// </summary>
        private Font StorageLabelFont => labelFonts.Count == 0 ? GUIManager.Instance.AveriaSerif : labelFonts[Mathf.Clamp(storageLabelDraft.Font, 0, labelFonts.Count - 1)];
        /// <summary>
        /// Combines bold and italic into one FontStyle. Underline has no FontStyle value and is not
        /// reflected here.
        /// </summary>
        private FontStyle StorageLabelFontStyle => storageLabelDraft.Bold
            ? (storageLabelDraft.Italic ? FontStyle.BoldAndItalic : FontStyle.Bold)
            : (storageLabelDraft.Italic ? FontStyle.Italic : FontStyle.Normal);
        /// <summary>
        /// Maps 0 to left and 2 to right. Any other stored value, including 1, centres the text.
        /// </summary>
        private TextAnchor StorageLabelAlignment => storageLabelDraft.Alignment switch
        {
            0 => TextAnchor.MiddleLeft,
            2 => TextAnchor.MiddleRight,
            _ => TextAnchor.MiddleCenter
        };
        /// <summary>
        /// Resets the input field's text to a fixed plain style: AveriaSerif, 18, white,
        /// left-aligned. The draft's font, size, colour and alignment therefore show only in the
        /// preview. Saving is optional, but the preview is always re-rendered.
        /// </summary>
        private void UpdateStorageLabelFormatting(bool save = true)
        {
            if (labelTextInput && storageLabelDraft != null)
            {
                Text label = labelTextInput.textComponent;
                label.font = GUIManager.Instance.AveriaSerif;
                label.fontStyle = FontStyle.Normal;
                label.fontSize = 18;
                label.color = Color.white;
                label.alignment = TextAnchor.MiddleLeft;
            }
            if (save) SaveStorageLabel();
            RenderStorageLabelPreview();
        }

        /// <summary>
        /// Tears everything down when there is no panel. Otherwise the policy is created on first
        /// use from the stored preference. Label mode is on only while the label editor is open on
        /// page 0.
        /// </summary>
        private void SyncStorageLabelPreview()
        {
            if (!panel)
            {
                HideStorageLabelPreview();
                return;
            }
            storageViewerPolicy ??= new StorageViewerPolicy(StorageViewerPreference.Hidden);
            storageViewerPolicy.SetLabelMode(storageLabelEditing && selectedPage == 0);
            // EnterLabel and LeaveLabel run only when label mode actually changes, not on every
            // sync.
            bool enteringLabelMode = storageViewerPolicy.LabelMode && !storageViewerState.IncludeLabel;
            if (enteringLabelMode) storageViewerState.EnterLabel();
            else if (!storageViewerPolicy.LabelMode && storageViewerState.IncludeLabel) storageViewerState.LeaveLabel();
            storageViewerState.IncludeLabel = storageViewerPolicy.LabelMode;
            // A change of surroundings asks the viewer to refit its framing.
            if (storageViewerState.Surroundings != storageViewerPolicy.Scene)
            {
                storageViewerState.Surroundings = storageViewerPolicy.Scene;
                storageViewerState.FitRequested = true;
            }
            // A preview parented somewhere other than beside the panel is discarded. Unless the
            // viewer is collapsed, a fresh preview is then created.
            if (storageLabelPreview && storageLabelPreview.transform.parent != panel.transform.parent) HideStorageLabelPreview();
            if (storageViewerCollapsed) HideStorageLabelPreview();
            else if (!storageLabelPreview) CreateStorageLabelPreview();
            // The mesh view is refitted only on the sync that enters label mode.
            if (enteringLabelMode && storageMeshViewer) storageMeshViewer.FitView();
            // The old arrow's images are removed from windowImageAlpha before it is destroyed, so
            // the opacity map does not keep entries for destroyed images.
            if (storageViewerArrow)
            {
                foreach (Image image in storageViewerArrow.GetComponentsInChildren<Image>(true)) windowImageAlpha.Remove(image);
                storageViewerArrow.SetActive(false);
                Destroy(storageViewerArrow);
            }
            // The arrow sits at x 516 when collapsed and 876 when expanded. A click toggles
            // visibility, stores the hidden flag in StorageViewerPreference and runs this sync
            // again.
            Button arrow = UiFactory.CleanButton(storageViewerCollapsed ? "›" : "‹", panel.transform,
                new Vector2(storageViewerCollapsed ? 516f : 876f, 0f), 32f, 68f,
                () =>
                {
                    storageViewerPolicy.ToggleVisible();
                    StorageViewerPreference.Hidden = storageViewerPolicy.Hidden;
                    SyncStorageLabelPreview();
                }, true);
            // The arrow is disabled during label mode, so the preview cannot be collapsed while
            // the label is being edited.
            arrow.interactable = !storageViewerPolicy.LabelMode;
            storageViewerArrow = arrow.gameObject;
            storageViewerArrow.name = "StorageViewerSideArrow";
            BorderButton(arrow, new Color(0.72f, 0.52f, 0.24f, .96f));
            // Registers the new arrow's images with their current alpha so ApplyWindowOpacity can
            // fade them with the window.
            foreach (Image image in storageViewerArrow.GetComponentsInChildren<Image>(true)) windowImageAlpha[image] = image.color.a;
            RenderStorageLabelPreview();
            ApplyWindowOpacity();
            FitWindowToScreen();
        }

        /// <summary>
        /// Disposes the mesh viewer and removes the preview's images from windowImageAlpha. The
        /// preview is deactivated before Destroy so it disappears at once, since Destroy takes
        /// effect at the end of the frame. The references are then cleared so the next sync creates
        /// a new preview.
        /// </summary>
        private void HideStorageLabelPreview()
        {
            if (storageMeshViewer) storageMeshViewer.DisposeViewer();
            storageMeshViewer = null;
            if (storageLabelPreview)
            {
                foreach (Image image in storageLabelPreview.GetComponentsInChildren<Image>(true)) windowImageAlpha.Remove(image);
                storageLabelPreview.SetActive(false);
                Destroy(storageLabelPreview);
            }
            storageLabelPreview = null;
            labelPreviewPlacement = null;
        }
    }
}
