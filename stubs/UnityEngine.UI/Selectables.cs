// Stand-in for Unity UI: the controls (Selectable, Button, Toggle, Slider, Scrollbar, Dropdown, InputField, ScrollRect). They hold their values and raise their events; the *WithoutNotify setters raise none.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f), pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f), colorMultiplier = 1f, fadeDuration = 0.1f
        };
    }

    [RequireComponent(typeof(RectTransform))]
    public partial class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        [SerializeField] bool m_Interactable = true;
        [SerializeField] Graphic m_TargetGraphic;
        /// <summary>
        /// transition and colors are only stored and never reach targetGraphic: there is no tint or
        /// sprite swap, unlike Unity, which applies the color block to the graphic whenever the
        /// control's state changes.
        /// </summary>
        [SerializeField] Transition m_Transition = Transition.ColorTint;
        [SerializeField] ColorBlock m_Colors = ColorBlock.defaultColorBlock;

        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public Graphic targetGraphic { get => m_TargetGraphic; set => m_TargetGraphic = value; }
        public Image image { get => m_TargetGraphic as Image; set => m_TargetGraphic = value; }
        public Transition transition { get => m_Transition; set => m_Transition = value; }
        public ColorBlock colors { get => m_Colors; set => m_Colors = value; }

        /// <summary>
        /// Only the flag is read here; in Unity this also returns false when a parent CanvasGroup
        /// blocks interaction.
        /// </summary>
        public virtual bool IsInteractable() => m_Interactable;
        // A pointer click reaches a control only while it is active and interactable.
        protected bool Clickable(PointerEventData eventData) => eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable();
    }

    public partial class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        public virtual void OnPointerClick(PointerEventData eventData) { if (Clickable(eventData)) m_OnClick.Invoke(); }
    }

    public partial class Toggle : Selectable, IPointerClickHandler
    {
        public enum ToggleTransition { None, Fade }
        public class ToggleEvent : UnityEvent<bool> { }

        [SerializeField] bool m_IsOn;
        public ToggleTransition toggleTransition = ToggleTransition.Fade;
        /// <summary>
        /// graphic and toggleTransition are never applied, so switching isOn does not show, hide or
        /// fade graphic as it does in Unity.
        /// </summary>
        public Graphic graphic;
        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn { get => m_IsOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);
        void Set(bool value, bool notify)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            if (notify) onValueChanged.Invoke(value);
        }

        public virtual void OnPointerClick(PointerEventData eventData) { if (Clickable(eventData)) isOn = !isOn; }
    }

    // The value is clamped to [minValue, maxValue] and rounded when wholeNumbers; changing a bound re-applies that
    // (and raises onValueChanged if the value moves).
    public partial class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class SliderEvent : UnityEvent<float> { }

        [SerializeField] float m_MinValue, m_MaxValue = 1f, m_Value;
        [SerializeField] bool m_WholeNumbers;
        [SerializeField] SliderEvent m_OnValueChanged = new SliderEvent();
        [SerializeField] RectTransform m_FillRect, m_HandleRect;
        [SerializeField] Direction m_Direction;

        public RectTransform fillRect { get => m_FillRect; set { m_FillRect = value; UpdateVisuals(); } }
        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }
        public Direction direction { get => m_Direction; set { m_Direction = value; UpdateVisuals(); } }

        public float minValue { get => m_MinValue; set { if (m_MinValue == value) return; m_MinValue = value; Set(m_Value, true); } }
        public float maxValue { get => m_MaxValue; set { if (m_MaxValue == value) return; m_MaxValue = value; Set(m_Value, true); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { if (m_WholeNumbers == value) return; m_WholeNumbers = value; Set(m_Value, true); } }
        public virtual float value { get => m_Value; set => Set(value, true); }
        public float normalizedValue
        {
            get => Mathf.Approximately(m_MinValue, m_MaxValue) ? 0f : Mathf.InverseLerp(m_MinValue, m_MaxValue, m_Value);
            set => this.value = Mathf.Lerp(m_MinValue, m_MaxValue, value);
        }
        public SliderEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);
        protected virtual void Set(float input, bool sendCallback)
        {
            float v = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            if (m_WholeNumbers) v = Mathf.Round(v);
            if (m_Value == v) return;
            m_Value = v;
            UpdateVisuals();
            if (sendCallback) m_OnValueChanged.Invoke(v);
        }

        // The fill spans its area up to the value and the handle sits at it, through their anchors along the slider's axis.
        void UpdateVisuals()
        {
            int axis = m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft ? 0 : 1;
            bool reverse = m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;
            float n = normalizedValue;
            if (m_FillRect)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                if (reverse) min[axis] = 1f - n; else max[axis] = n;
                m_FillRect.anchorMin = min; m_FillRect.anchorMax = max;
            }
            if (m_HandleRect)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                min[axis] = max[axis] = reverse ? 1f - n : n;
                m_HandleRect.anchorMin = min; m_HandleRect.anchorMax = max;
            }
        }
    }

    public partial class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class ScrollEvent : UnityEvent<float> { }

        [SerializeField] float m_Value, m_Size = 0.2f;
        [SerializeField] int m_NumberOfSteps;
        [SerializeField] ScrollEvent m_OnValueChanged = new ScrollEvent();
        /// <summary>
        /// handleRect and direction are only stored; neither value nor size moves or sizes the
        /// handle, which Unity does by setting the handle's anchors.
        /// </summary>
        public RectTransform handleRect;
        public Direction direction;

        // Between 0 and 1, snapped to numberOfSteps when there are more than one.
        public float value
        {
            get { float v = m_Value; if (m_NumberOfSteps > 1) v = Mathf.Round(v * (m_NumberOfSteps - 1)) / (m_NumberOfSteps - 1); return v; }
            set => Set(value, true);
        }
        public float size { get => m_Size; set => m_Size = Mathf.Clamp01(value); }
        public int numberOfSteps { get => m_NumberOfSteps; set => m_NumberOfSteps = value; }
        public ScrollEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);
        void Set(float input, bool sendCallback)
        {
            float before = value;
            m_Value = Mathf.Clamp01(input);
            if (before != value && sendCallback) m_OnValueChanged.Invoke(value);
        }
    }

    public partial class Dropdown : Selectable, IPointerClickHandler
    {
        public class OptionData
        {
            public string text { get; set; }
            public Sprite image { get; set; }
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
            public OptionData(string text, Sprite image) { this.text = text; this.image = image; }
        }
        public class DropdownEvent : UnityEvent<int> { }

        [SerializeField] List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] int m_Value;
        [SerializeField] DropdownEvent m_OnValueChanged = new DropdownEvent();
        public RectTransform template;
        public Text captionText, itemText;
        public Image captionImage, itemImage;

        public List<OptionData> options { get => m_Options; set { m_Options = value; RefreshShownValue(); } }
        // Setting a different index (clamped to the options) shows it and raises onValueChanged.
        public int value { get => m_Value; set => Set(value, true); }
        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public bool IsExpanded { get; private set; }

        public void SetValueWithoutNotify(int input) => Set(input, false);
        void Set(int input, bool sendCallback)
        {
            if (m_Options.Count == 0) return;
            input = Mathf.Clamp(input, 0, m_Options.Count - 1);
            if (input == m_Value) return;
            m_Value = input;
            RefreshShownValue();
            if (sendCallback) m_OnValueChanged.Invoke(m_Value);
        }

        // The caption shows the selected option.
        public void RefreshShownValue()
        {
            var data = m_Options.Count > 0 ? m_Options[Mathf.Clamp(m_Value, 0, m_Options.Count - 1)] : null;
            if (captionText) captionText.text = data?.text ?? "";
            if (captionImage) { captionImage.sprite = data?.image; captionImage.enabled = captionImage.sprite != null; }
        }

        public void AddOptions(List<OptionData> options) { m_Options.AddRange(options); RefreshShownValue(); }
        public void AddOptions(List<string> options) { foreach (var o in options) m_Options.Add(new OptionData(o)); RefreshShownValue(); }
        public void ClearOptions() { m_Options.Clear(); m_Value = 0; RefreshShownValue(); }

        // The option list is only a state here: shown until Hide.
        public void Show() { if (IsActive() && IsInteractable()) IsExpanded = true; }
        public void Hide() => IsExpanded = false;

        public virtual void OnPointerClick(PointerEventData eventData) { if (Clickable(eventData)) Show(); }
    }

    // Text set through `text` is cleaned for the line type, filtered by the content type's validation and cut to
    // characterLimit, then shown in textComponent (the placeholder shows while it is empty) and raises onValueChanged.
    // Focus is a state: ActivateInputField focuses, DeactivateInputField unfocuses and raises onEndEdit.
    public partial class InputField : Selectable, IPointerClickHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public enum CharacterValidation { None, Integer, Decimal, Alphanumeric, Name, EmailAddress }
        public class SubmitEvent : UnityEvent<string> { }
        public class EndEditEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] string m_Text = "";
        [SerializeField] Text m_TextComponent;
        [SerializeField] Graphic m_Placeholder;
        [SerializeField] ContentType m_ContentType;
        [SerializeField] LineType m_LineType;
        [SerializeField] CharacterValidation m_CharacterValidation;
        [SerializeField] int m_CharacterLimit;
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] EndEditEvent m_OnEndEdit = new EndEditEvent();
        /// <summary>
        /// Nothing in this stub raises onSubmit and no typing is read while focused; in Unity,
        /// pressing Enter in a single-line field raises it.
        /// </summary>
        [SerializeField] SubmitEvent m_OnSubmit = new SubmitEvent();
        bool m_Focused;

        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);
        public Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
        public ContentType contentType { get => m_ContentType; set { m_ContentType = value; EnforceContentType(); } }
        public LineType lineType { get => m_LineType; set => m_LineType = value; }
        public CharacterValidation characterValidation { get => m_CharacterValidation; set => m_CharacterValidation = value; }
        public int characterLimit { get => m_CharacterLimit; set => m_CharacterLimit = Math.Max(0, value); }
        public bool multiLine => m_LineType != LineType.SingleLine;
        public bool readOnly { get; set; }
        public bool isFocused => m_Focused;
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public EndEditEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public SubmitEvent onSubmit { get => m_OnSubmit; set => m_OnSubmit = value; }

        public void ActivateInputField() { if (IsActive() && IsInteractable()) m_Focused = true; }
        public void DeactivateInputField()
        {
            if (!m_Focused) return;
            m_Focused = false;
            m_OnEndEdit.Invoke(m_Text);
        }
        public virtual void OnPointerClick(PointerEventData eventData) { if (Clickable(eventData)) ActivateInputField(); }
        void OnDisable() => m_Focused = false;

        void SetText(string value, bool sendCallback)
        {
            value = (value ?? "").Replace("\0", "");
            if (m_LineType == LineType.SingleLine) value = value.Replace("\n", "").Replace("\t", "");
            var kept = new System.Text.StringBuilder();
            foreach (char c in value)
            {
                if (m_CharacterLimit > 0 && kept.Length >= m_CharacterLimit) break;
                if (Accepts(kept, c)) kept.Append(c);
            }
            string result = kept.ToString();
            if (result == m_Text) return;
            m_Text = result;
            UpdateLabel();
            if (sendCallback) m_OnValueChanged.Invoke(m_Text);
        }

        bool Accepts(System.Text.StringBuilder sofar, char c)
        {
            switch (m_CharacterValidation)
            {
                case CharacterValidation.Integer: return char.IsDigit(c) || c == '-' && sofar.Length == 0;
                case CharacterValidation.Decimal: return char.IsDigit(c) || c == '-' && sofar.Length == 0 || c == '.' && sofar.ToString().IndexOf('.') < 0;
                case CharacterValidation.Alphanumeric: return char.IsLetterOrDigit(c);
                // Name keeps letters, spaces, apostrophes and hyphens as they are; Unity's name
                // validation also capitalizes the first letter of each word and rejects repeated
                // separators.
                case CharacterValidation.Name: return char.IsLetter(c) || c == ' ' || c == '\'' || c == '-';
                // Any number of '@' pass here, while Unity's email validation accepts only one and
                // no two dots in a row.
                case CharacterValidation.EmailAddress: return char.IsLetterOrDigit(c) || "@.!#$%&'*+-/=?^_`{|}~".IndexOf(c) >= 0;
                default: return true;
            }
        }

        void EnforceContentType()
        {
            switch (m_ContentType)
            {
                case ContentType.Standard: case ContentType.Autocorrected: m_CharacterValidation = CharacterValidation.None; return;
                case ContentType.Custom: return;
            }
            m_LineType = LineType.SingleLine;
            m_CharacterValidation = m_ContentType switch
            {
                ContentType.IntegerNumber => CharacterValidation.Integer,
                ContentType.Pin => CharacterValidation.Integer,
                ContentType.DecimalNumber => CharacterValidation.Decimal,
                ContentType.Alphanumeric => CharacterValidation.Alphanumeric,
                ContentType.Name => CharacterValidation.Name,
                ContentType.EmailAddress => CharacterValidation.EmailAddress,
                _ => CharacterValidation.None
            };
        }

        void UpdateLabel()
        {
            if (m_TextComponent)
                m_TextComponent.text = m_ContentType == ContentType.Password || m_ContentType == ContentType.Pin ? new string('*', m_Text.Length) : m_Text;
            if (m_Placeholder) m_Placeholder.enabled = m_Text.Length == 0;
        }
    }

    // The normalized positions are measured from the content's corners in the viewport's space (0 = content's
    // bottom/left edge at the viewport's, 1 = its top/right edge at the viewport's); setting one moves the content
    // and raises onValueChanged. Scrollbars set here follow and drive the position.
    [RequireComponent(typeof(RectTransform))]
    public partial class ScrollRect : UIBehaviour, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        [SerializeField] RectTransform m_Viewport;
        [SerializeField] Scrollbar m_HorizontalScrollbar, m_VerticalScrollbar;
        [SerializeField] ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();
        public RectTransform content;
        public bool horizontal = true, vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;

        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public Scrollbar horizontalScrollbar { get => m_HorizontalScrollbar; set => Link(ref m_HorizontalScrollbar, value, SetHorizontalFromBar); }
        public Scrollbar verticalScrollbar { get => m_VerticalScrollbar; set => Link(ref m_VerticalScrollbar, value, SetVerticalFromBar); }
        public ScrollRectEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        /// <summary>
        /// velocity is only stored: no inertia moves the content between frames, unlike Unity.
        /// </summary>
        public Vector2 velocity { get; set; }

        public float horizontalNormalizedPosition { get => Normalized(0); set => SetNormalized(value, 0); }
        public float verticalNormalizedPosition { get => Normalized(1); set => SetNormalized(value, 1); }
        public Vector2 normalizedPosition
        {
            get => new Vector2(Normalized(0), Normalized(1));
            set { SetNormalized(value.x, 0); SetNormalized(value.y, 1); }
        }

        public void StopMovement() => velocity = Vector2.zero;

        // The wheel moves the content by scrollDelta × scrollSensitivity (up scrolls toward the top); unless
        // movement is unrestricted, it stays within the scroll range.
        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || !content) return;
            var delta = new Vector2(data.scrollDelta.x, -data.scrollDelta.y);
            if (vertical && !horizontal) { if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x; delta.x = 0f; }
            if (horizontal && !vertical) { if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y; delta.y = 0f; }
            var before = content.anchoredPosition;
            content.anchoredPosition = before + delta * scrollSensitivity;
            if (movementType != MovementType.Unrestricted)
                for (int axis = 0; axis < 2; axis++)
                {
                    Measure(axis, out float viewMin, out float viewSize, out float contentMin, out float contentSize);
                    // Here both Elastic and Clamped keep the content inside the range straight
                    // away; in Unity only Clamped does, and Elastic content may pass the edge and
                    // spring back over the following frames.
                    if (contentSize <= viewSize) Move(axis, Axis(before, axis) - Axis(content.anchoredPosition, axis), false);
                    else { float n = Normalized(axis); if (n < 0f || n > 1f) SetNormalized(Mathf.Clamp01(n), axis, false); }
                }
            if (content.anchoredPosition != before) Moved();
        }

        RectTransform ViewRect => m_Viewport ? m_Viewport : (RectTransform)transform;

        void Measure(int axis, out float viewMin, out float viewSize, out float contentMin, out float contentSize)
        {
            var view = ViewRect.rect;
            viewMin = axis == 0 ? view.xMin : view.yMin;
            viewSize = axis == 0 ? view.width : view.height;
            contentMin = contentSize = 0f;
            if (!content) return;
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            float min = float.PositiveInfinity, max = float.NegativeInfinity;
            foreach (var corner in corners)
            {
                float p = Axis(ViewRect.InverseTransformPoint(corner), axis);
                min = Mathf.Min(min, p); max = Mathf.Max(max, p);
            }
            contentMin = min; contentSize = max - min;
        }

        float Normalized(int axis)
        {
            Measure(axis, out float viewMin, out float viewSize, out float contentMin, out float contentSize);
            if (contentSize <= viewSize) return viewMin > contentMin ? 1f : 0f;
            return (viewMin - contentMin) / (contentSize - viewSize);
        }

        void SetNormalized(float value, int axis, bool notify = true)
        {
            if (!content) return;
            Measure(axis, out float viewMin, out float viewSize, out float contentMin, out float contentSize);
            float target = viewMin - value * (contentSize - viewSize);
            if (Mathf.Abs(target - contentMin) <= 0.01f) return;
            Move(axis, target - contentMin, notify);
        }

        void Move(int axis, float offset, bool notify)
        {
            var p = content.anchoredPosition;
            if (axis == 0) p.x += offset; else p.y += offset;
            content.anchoredPosition = p;
            if (axis == 0) velocity = new Vector2(0f, velocity.y); else velocity = new Vector2(velocity.x, 0f);
            if (notify) Moved();
        }

        void Moved()
        {
            // Only the scrollbars' values follow here; Unity also sets each bar's size from the
            // share of the content that the viewport shows.
            if (m_HorizontalScrollbar) m_HorizontalScrollbar.SetValueWithoutNotify(Normalized(0));
            if (m_VerticalScrollbar) m_VerticalScrollbar.SetValueWithoutNotify(Normalized(1));
            m_OnValueChanged.Invoke(normalizedPosition);
        }

        void SetHorizontalFromBar(float value) => SetNormalized(value, 0);
        void SetVerticalFromBar(float value) => SetNormalized(value, 1);
        static void Link(ref Scrollbar field, Scrollbar value, UnityAction<float> listener)
        {
            if (field) field.onValueChanged.RemoveListener(listener);
            field = value;
            if (field) field.onValueChanged.AddListener(listener);
        }
        static float Axis(Vector3 v, int axis) => axis == 0 ? v.x : v.y;
    }
}
