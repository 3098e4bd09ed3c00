using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DynamicStorageMaterials;

/// <summary>
/// Builds the plain UI controls of the appearance editor and the quick-build hint. Every control
/// is a GameObject with a RectTransform anchored at the centre of its parent and placed by
/// position and size, so callers lay out rows by coordinates alone.
/// </summary>
internal static class UiFactory
{
    internal static readonly Color ButtonColour = new(.13f, .12f, .11f, .96f);
    internal static readonly Color ButtonTextColour = new(.93f, .90f, .84f);
    internal static readonly Color FieldColour = new(.07f, .07f, .08f, .96f);
    internal static readonly Color Accent = new(.94f, .67f, .27f);
    private static readonly Color Muted = new(.60f, .60f, .62f);

    internal static GameObject Empty(string name, Transform parent, Vector2 position, float width, float height)
    {
        GameObject item = new GameObject(name, typeof(RectTransform));
        item.layer = parent.gameObject.layer;
        item.transform.SetParent(parent, false);
        RectTransform rect = item.GetComponent<RectTransform>();
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(.5f, .5f);
        rect.anchoredPosition = position;
        rect.sizeDelta = new Vector2(width, height);
        return item;
    }

    internal static GameObject Block(string name, Transform parent, Vector2 position, float width, float height, Color colour)
    {
        GameObject item = Empty(name, parent, position, width, height);
        item.AddComponent<Image>().color = colour;
        return item;
    }

    /// <summary>
    /// A frame of four edge strips drawn inside the given rectangle. The middle stays open, so
    /// content placed in the box shows through and keeps its clicks.
    /// </summary>
    internal static GameObject OutlineBox(string name, Transform parent, Vector2 position, float width, float height, Color colour, float thickness)
    {
        GameObject box = Empty(name, parent, position, width, height);
        Edge(box.transform, new Vector2(0f, (height - thickness) / 2f), width, thickness, colour);
        Edge(box.transform, new Vector2(0f, (thickness - height) / 2f), width, thickness, colour);
        Edge(box.transform, new Vector2((thickness - width) / 2f, 0f), thickness, height, colour);
        Edge(box.transform, new Vector2((width - thickness) / 2f, 0f), thickness, height, colour);
        return box;
    }

    private static void Edge(Transform box, Vector2 position, float width, float height, Color colour) =>
        Block("Edge", box, position, width, height, colour).GetComponent<Image>().raycastTarget = false;

    internal static Text Label(string text, Transform parent, Vector2 position, float width, float height,
        int size = 16, TextAnchor alignment = TextAnchor.MiddleLeft, Color? colour = null, bool bold = false)
    {
        Text label = Empty("Label", parent, position, width, height).AddComponent<Text>();
        label.font = bold ? GUIManager.Instance.AveriaSerifBold : GUIManager.Instance.AveriaSerif;
        label.fontSize = size;
        label.alignment = alignment;
        label.color = colour ?? Color.white;
        label.text = text;
        return label;
    }

    /// <summary>
    /// A flat filled button with a centred caption. The caption is the button's only Text at
    /// build time, so callers find it with GetComponentInChildren.
    /// </summary>
    internal static Button CleanButton(string text, Transform parent, Vector2 position, float width, float height, Action action, bool bold = false)
    {
        GameObject item = Block("Button", parent, position, width, height, ButtonColour);
        Button button = item.AddComponent<Button>();
        button.targetGraphic = item.GetComponent<Image>();
        button.onClick.AddListener(() => action());
        Label(text, item.transform, Vector2.zero, width - 12f, height, height < 34f ? 14 : 15, TextAnchor.MiddleCenter, ButtonTextColour, bold)
            .raycastTarget = false;
        return button;
    }

    /// <summary>
    /// A frameless button whose caption fills its height, for symbols such as the close cross.
    /// </summary>
    internal static Button Button(string text, Transform parent, Vector2 position, float width, float height, Action action, bool bold = false)
    {
        Button button = CleanButton(text, parent, position, width, height, action, bold);
        button.GetComponent<Image>().color = Color.clear;
        Text caption = button.GetComponentInChildren<Text>();
        caption.fontSize = Mathf.RoundToInt(height * .7f);
        caption.color = GUIManager.Instance.ValheimBeige;
        return button;
    }

    /// <summary>
    /// A tab is a bold button with an accent line along its bottom edge. The line shows only on the
    /// selected tab.
    /// </summary>
    internal static GameObject CleanTab(string text, Transform parent, Vector2 position, float width, float height, Action action)
    {
        Button tab = CleanButton(text, parent, position, width, height, action, true);
        tab.gameObject.name = "Tab";
        Block("Underline", tab.transform, new Vector2(0f, 1.5f - height / 2f), width, 3f, Accent)
            .GetComponent<Image>().raycastTarget = false;
        return tab.gameObject;
    }

    /// <summary>
    /// A check box with its caption to the right. A clear backing image spans the whole width, so a
    /// click on the caption also switches the toggle. The starting value is set without raising
    /// the change event.
    /// </summary>
    internal static Toggle CleanToggle(string text, Transform parent, Vector2 position, float width, bool value, Action<bool> changed)
    {
        GameObject item = Block("Toggle", parent, position, width, 34f, Color.clear);
        Image box = Block("Box", item.transform, new Vector2(12f - width / 2f, 0f), 24f, 24f, FieldColour).GetComponent<Image>();
        Image check = Block("Checkmark", box.transform, Vector2.zero, 14f, 14f, Accent).GetComponent<Image>();
        check.raycastTarget = false;
        Label(text, item.transform, new Vector2(18f, 0f), width - 36f, 34f).raycastTarget = false;
        Toggle toggle = item.AddComponent<Toggle>();
        toggle.targetGraphic = box;
        toggle.graphic = check;
        toggle.SetIsOnWithoutNotify(value);
        toggle.onValueChanged.AddListener(on => changed(on));
        return toggle;
    }

    /// <summary>
    /// A horizontal slider. The callback is added as given, so a caller can later remove and re-add
    /// the same delegate. Range and starting value are set before it is attached, so building
    /// raises no change.
    /// </summary>
    internal static Slider CleanSlider(Transform parent, Vector2 position, float width, float min, float max, float value, bool wholeNumbers, UnityAction<float> changed)
    {
        GameObject item = Empty("Slider", parent, position, width, 24f);
        Block("Background", item.transform, Vector2.zero, width, 6f, FieldColour);
        // The slider sets the fill's and handle's anchors from its value; the areas keep half a
        // handle free at each end so the handle stays inside the track.
        Transform fillArea = Empty("Fill Area", item.transform, Vector2.zero, width - 14f, 6f).transform;
        RectTransform fill = Block("Fill", fillArea, Vector2.zero, 0f, 0f, new Color(.72f, .52f, .24f)).GetComponent<RectTransform>();
        Transform handleArea = Empty("Handle Slide Area", item.transform, Vector2.zero, width - 14f, 22f).transform;
        Image handle = Block("Handle", handleArea, Vector2.zero, 14f, 0f, Accent).GetComponent<Image>();
        Slider slider = item.AddComponent<Slider>();
        slider.fillRect = fill;
        slider.handleRect = handle.rectTransform;
        slider.targetGraphic = handle;
        slider.minValue = min;
        slider.maxValue = max;
        slider.wholeNumbers = wholeNumbers;
        slider.SetValueWithoutNotify(value);
        slider.onValueChanged.AddListener(changed);
        return slider;
    }

    /// <summary>
    /// A dropdown with a hidden list template. A choice reaches the callback through
    /// StorageDropdownCommit, one frame later and after the list has closed, so a callback that
    /// rebuilds the window does not destroy the list while it is still handling the click.
    /// </summary>
    internal static Dropdown Dropdown(Transform parent, Vector2 position, float width, string[] options, int index, Action<int> changed)
    {
        GameObject item = Block("Dropdown", parent, position, width, 34f, FieldColour);
        Text caption = Label("", item.transform, new Vector2(-12f, 0f), width - 48f, 34f, 15, TextAnchor.MiddleLeft, ButtonTextColour);
        caption.raycastTarget = false;
        Label("▾", item.transform, new Vector2(width / 2f - 16f, 0f), 24f, 34f, 16, TextAnchor.MiddleCenter, Accent).raycastTarget = false;

        // The open list is a scroll view below the field holding one item: a toggle with a
        // background, a check mark and a caption. The dropdown copies the item once per option.
        GameObject template = Block("Template", item.transform, Vector2.zero, 0f, 0f, new Color(.06f, .06f, .07f, .98f));
        RectTransform templateRect = template.GetComponent<RectTransform>();
        templateRect.anchorMin = Vector2.zero;
        templateRect.anchorMax = new Vector2(1f, 0f);
        templateRect.pivot = new Vector2(.5f, 1f);
        templateRect.anchoredPosition = new Vector2(0f, -2f);
        templateRect.sizeDelta = new Vector2(0f, 220f);
        RectTransform viewport = Stretch(Empty("Viewport", template.transform, Vector2.zero, 0f, 0f), 0f, 0f, 12f, 0f);
        RectTransform list = TopStretch(Empty("Content", viewport, Vector2.zero, 0f, 0f), 30f);
        GameObject option = Empty("Item", list, Vector2.zero, 0f, 30f);
        RectTransform optionRect = option.GetComponent<RectTransform>();
        optionRect.anchorMin = new Vector2(0f, .5f);
        optionRect.anchorMax = new Vector2(1f, .5f);
        optionRect.sizeDelta = new Vector2(0f, 30f);
        Image optionBackground = Stretch(Block("Item Background", option.transform, Vector2.zero, 0f, 0f, ButtonColour), 0f, 0f, 0f, 0f)
            .GetComponent<Image>();
        Text optionCheck = Label("✓", option.transform, new Vector2(14f - (width - 12f) / 2f, 0f), 20f, 30f, 15, TextAnchor.MiddleCenter, Accent);
        optionCheck.raycastTarget = false;
        Text optionLabel = Label("", option.transform, new Vector2(10f, 0f), width - 60f, 30f, 15, TextAnchor.MiddleLeft, ButtonTextColour);
        optionLabel.raycastTarget = false;
        Toggle optionToggle = option.AddComponent<Toggle>();
        optionToggle.targetGraphic = optionBackground;
        optionToggle.graphic = optionCheck;
        VerticalScroll(template, viewport, list);
        template.SetActive(false);

        Dropdown dropdown = item.AddComponent<Dropdown>();
        dropdown.targetGraphic = item.GetComponent<Image>();
        dropdown.template = templateRect;
        dropdown.captionText = caption;
        dropdown.itemText = optionLabel;
        dropdown.AddOptions(new List<string>(options));
        dropdown.SetValueWithoutNotify(Mathf.Clamp(index, 0, Mathf.Max(0, options.Length - 1)));
        dropdown.RefreshShownValue();
        StorageDropdownCommit commit = item.AddComponent<StorageDropdownCommit>();
        commit.Initialize(dropdown, value => changed(value));
        dropdown.onValueChanged.AddListener(commit.Queue);
        return dropdown;
    }

    /// <summary>
    /// A single-line text field. Its text and placeholder are stretched inside the field with
    /// fixed insets, so a caller may resize the field or change the insets afterwards. The
    /// callback, when given, receives every change of the text.
    /// </summary>
    internal static InputField InputField(Transform parent, Vector2 position, float width, string placeholder,
        InputField.ContentType contentType = UnityEngine.UI.InputField.ContentType.Standard, Action<string> changed = null)
    {
        GameObject item = Block("InputField", parent, position, width, 36f, FieldColour);
        Text text = Label("", item.transform, Vector2.zero, 0f, 0f, 16, TextAnchor.MiddleLeft, Color.white);
        Stretch(text.gameObject, 10f, 4f, 10f, 4f);
        text.supportRichText = false;
        text.raycastTarget = false;
        Text hint = Label(placeholder, item.transform, Vector2.zero, 0f, 0f, 16, TextAnchor.MiddleLeft, Muted);
        Stretch(hint.gameObject, 10f, 4f, 10f, 4f);
        hint.fontStyle = FontStyle.Italic;
        hint.raycastTarget = false;
        InputField field = item.AddComponent<InputField>();
        field.targetGraphic = item.GetComponent<Image>();
        field.textComponent = text;
        field.placeholder = hint;
        field.contentType = contentType;
        if (changed != null) field.onValueChanged.AddListener(value => changed(value));
        return field;
    }

    /// <summary>
    /// A vertical scroll view: a clipping "Viewport" holding a "Content" rect that is anchored to
    /// the top and as wide as the viewport, with a scrollbar along the right edge. Callers size the
    /// content's height to what they place in it.
    /// </summary>
    internal static GameObject CleanScrollView(Transform parent, Vector2 position, float width, float height, float contentHeight)
    {
        GameObject item = Empty("ScrollView", parent, position, width, height);
        // The clear viewport image catches drags and the wheel over empty parts of the page.
        RectTransform viewport = Stretch(Block("Viewport", item.transform, Vector2.zero, 0f, 0f, Color.clear), 0f, 0f, 14f, 0f);
        RectTransform content = TopStretch(Empty("Content", viewport, Vector2.zero, 0f, 0f), contentHeight);
        VerticalScroll(item, viewport, content);
        return item;
    }

    /// <summary>
    /// Makes item a vertical scroll view of content, clipped by viewport, with a scrollbar along
    /// the right edge of item.
    /// </summary>
    private static void VerticalScroll(GameObject item, RectTransform viewport, RectTransform content)
    {
        viewport.gameObject.AddComponent<RectMask2D>();
        ScrollRect scroll = item.AddComponent<ScrollRect>();
        scroll.content = content;
        scroll.viewport = viewport;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.verticalScrollbar = VerticalScrollbar(item.transform);
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 30f;
    }

    private static Scrollbar VerticalScrollbar(Transform parent)
    {
        GameObject item = Block("Scrollbar", parent, Vector2.zero, 10f, 0f, FieldColour);
        RectTransform rect = item.GetComponent<RectTransform>();
        rect.anchorMin = new Vector2(1f, 0f);
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(1f, .5f);
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = new Vector2(10f, 0f);
        RectTransform area = Stretch(Empty("Sliding Area", item.transform, Vector2.zero, 0f, 0f), 0f, 0f, 0f, 0f);
        Image handle = Block("Handle", area, Vector2.zero, 0f, 0f, new Color(.72f, .52f, .24f, .9f)).GetComponent<Image>();
        Scrollbar bar = item.AddComponent<Scrollbar>();
        bar.handleRect = handle.rectTransform;
        bar.targetGraphic = handle;
        bar.direction = Scrollbar.Direction.BottomToTop;
        return bar;
    }

    /// <summary>
    /// Anchors a rect to all four edges of its parent, inset by the given margins.
    /// </summary>
    private static RectTransform Stretch(GameObject item, float left, float bottom, float right, float top)
    {
        RectTransform rect = item.GetComponent<RectTransform>();
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(left, bottom);
        rect.offsetMax = new Vector2(-right, -top);
        return rect;
    }

    /// <summary>
    /// Anchors a rect to the top edge of its parent at full width, growing downwards.
    /// </summary>
    private static RectTransform TopStretch(GameObject item, float height)
    {
        RectTransform rect = item.GetComponent<RectTransform>();
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(.5f, 1f);
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = new Vector2(0f, height);
        return rect;
    }
}
