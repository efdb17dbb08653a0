// Stand-in for the Unity engine: UI Toolkit's controls: TextElement, Label, Button (with Clickable), the value fields
// (BaseField<T>, Toggle, Slider, SliderInt, TextField, DropdownField), ScrollView with its Scrollers, TemplateContainer,
// Box and ListView. Values are real: setting one sends ChangeEvent<T> when it changes; a click or a submit presses a
// button and flips a toggle.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement, INotifyValueChanged<string>
    {
        string m_text = "";
        public TextElement() { AddToClassList("unity-text-element"); }
        public virtual string text
        {
            get => m_text;
            set => ((INotifyValueChanged<string>)this).value = value;
        }
        string INotifyValueChanged<string>.value
        {
            get => m_text;
            set
            {
                value ??= "";
                if (m_text == value) return;
                var old = m_text;
                m_text = value;
                SendEvent(ChangeEvent<string>.GetPooled(old, value));
            }
        }
        public void SetValueWithoutNotify(string newValue) => m_text = newValue ?? "";
        public bool enableRichText { get; set; } = true;
        public bool parseEscapeSequences { get; set; }
        public bool displayTooltipWhenElided { get; set; } = true;
    }

    public class Label : TextElement
    {
        public Label() : this(string.Empty) { }
        public Label(string text) { AddToClassList("unity-label"); this.text = text; }
    }

    public class Clickable
    {
        public event Action clicked;
        public event Action<EventBase> clickedWithEventInfo;
        public Clickable(Action handler) { clicked += handler; }
        internal void Invoke(EventBase evt)
        {
            clickedWithEventInfo?.Invoke(evt);
            clicked?.Invoke();
        }
    }

    public class Button : TextElement
    {
        public Button() : this(null) { }
        public Button(Action clickEvent)
        {
            AddToClassList("unity-button");
            clickable = new Clickable(clickEvent);
            focusable = true;
        }
        public Clickable clickable { get; set; }
        public event Action clicked { add => clickable.clicked += value; remove => clickable.clicked -= value; }

        internal override void DefaultAction(EventBase evt)
        {
            if (evt is NavigationSubmitEvent && enabledInHierarchy) clickable?.Invoke(evt);
        }
    }

    public class BindableElement : VisualElement
    {
        public string bindingPath { get; set; }
    }

    public abstract class BaseField<TValueType> : BindableElement, INotifyValueChanged<TValueType>
    {
        protected TValueType m_Value;
        readonly Label m_label = new Label { name = "unity-label" };
        public static readonly string ussClassName = "unity-base-field";

        protected BaseField(string label)
        {
            AddToClassList(ussClassName);
            focusable = true;
            m_label.AddToClassList(ussClassName + "__label");
            this.label = label;
        }

        public Label labelElement => m_label;
        public string label
        {
            get => m_label.text;
            set
            {
                m_label.text = value ?? "";
                if (string.IsNullOrEmpty(value)) m_label.RemoveFromHierarchy();
                else if (m_label.hierarchy.parent != this) hierarchy.Insert(0, m_label);
            }
        }

        public virtual TValueType value
        {
            get => m_Value;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(m_Value, value)) return;
                var old = m_Value;
                SetValueWithoutNotify(value);
                if (EqualityComparer<TValueType>.Default.Equals(old, m_Value)) return;
                SendEvent(ChangeEvent<TValueType>.GetPooled(old, m_Value));
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => m_Value = newValue;
    }

    public class Toggle : BaseField<bool>
    {
        public Toggle() : this(null) { }
        public Toggle(string label) : base(label) { AddToClassList("unity-toggle"); }
        /// <summary>
        /// Stored only: no text label is added beside the checkmark, while in Unity setting this
        /// shows one.
        /// </summary>
        public string text { get; set; }
        /// <summary>
        /// Stored only: DefaultAction flips the value on any ClickEvent that reaches the toggle,
        /// whatever this flag says.
        /// </summary>
        public bool toggleOnLabelClick { get; set; } = true;

        internal override void DefaultAction(EventBase evt)
        {
            if ((evt is ClickEvent || evt is NavigationSubmitEvent) && enabledInHierarchy) value = !value;
        }
    }

    public enum SliderDirection { Horizontal, Vertical }

    public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        TValueType m_low, m_high;
        protected BaseSlider(string label, TValueType start, TValueType end) : base(label) { m_low = start; m_high = end; }
        public TValueType lowValue { get => m_low; set { m_low = value; SetValueWithoutNotify(m_Value); } }
        public TValueType highValue { get => m_high; set { m_high = value; SetValueWithoutNotify(m_Value); } }
        /// <summary>
        /// These four settings change neither clamping nor layout here. In Unity they set the step
        /// for track clicks, add a text input, reverse the drag direction and orient the control.
        /// </summary>
        public float pageSize { get; set; }
        public bool showInputField { get; set; }
        public bool inverted { get; set; }
        public SliderDirection direction { get; set; }
        public override void SetValueWithoutNotify(TValueType newValue)
        {
            TValueType lo = m_low.CompareTo(m_high) <= 0 ? m_low : m_high, hi = m_low.CompareTo(m_high) <= 0 ? m_high : m_low;
            base.SetValueWithoutNotify(newValue.CompareTo(lo) < 0 ? lo : newValue.CompareTo(hi) > 0 ? hi : newValue);
        }
    }

    public class Slider : BaseSlider<float>
    {
        public Slider() : this(null, 0f, 10f) { }
        public Slider(float start, float end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f) : this(null, start, end, direction, pageSize) { }
        public Slider(string label, float start = 0f, float end = 10f, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
            : base(label, start, end) { AddToClassList("unity-slider"); this.direction = direction; this.pageSize = pageSize; }
    }

    public class SliderInt : BaseSlider<int>
    {
        public SliderInt() : this(null, 0, 10) { }
        public SliderInt(int start, int end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f) : this(null, start, end, direction, pageSize) { }
        public SliderInt(string label, int start = 0, int end = 10, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
            : base(label, start, end) { AddToClassList("unity-slider-int"); this.direction = direction; this.pageSize = pageSize; }
    }

    public interface ITextEdition
    {
        string placeholder { get; set; }
        bool hidePlaceholderOnFocus { get; set; }
        int maxLength { get; set; }
        bool isReadOnly { get; set; }
    }

    public interface ITextSelection
    {
        Color cursorColor { get; set; }
        Color selectionColor { get; set; }
        int cursorIndex { get; set; }
        int selectIndex { get; set; }
        void SelectAll();
    }

    public class TextField : BaseField<string>, ITextEdition, ITextSelection
    {
        public TextField() : this(null) { }
        public TextField(string label) : this(label, -1, false, false, '*') { }
        public TextField(string label, int maxLength, bool multiline, bool isPasswordField, char maskChar) : base(label)
        {
            AddToClassList("unity-text-field");
            AddToClassList("unity-base-text-field");
            this.maxLength = maxLength; this.multiline = multiline; this.isPasswordField = isPasswordField; this.maskChar = maskChar;
            m_Value = "";
        }
        public string text { get => value; set => this.value = value; }
        public override void SetValueWithoutNotify(string newValue)
        {
            newValue ??= "";
            if (maxLength >= 0 && newValue.Length > maxLength) newValue = newValue.Substring(0, maxLength);
            base.SetValueWithoutNotify(newValue);
        }
        public int maxLength { get; set; }
        public bool multiline { get; set; }
        public bool isPasswordField { get; set; }
        public char maskChar { get; set; }
        public bool isDelayed { get; set; }
        public bool isReadOnly { get; set; }
        public bool selectAllOnFocus { get; set; } = true;
        public bool selectAllOnMouseUp { get; set; } = true;
        public bool hideSoftKeyboard { get; set; }
        public TouchScreenKeyboardType keyboardType { get; set; }
        /// <summary>
        /// Always null in this stub, whereas Unity returns the open keyboard while a field is being
        /// edited on a touch device.
        /// </summary>
        public TouchScreenKeyboard touchScreenKeyboard => null;
        public ITextEdition textEdition => this;
        public ITextSelection textSelection => this;
        public string placeholder { get; set; }
        public bool hidePlaceholderOnFocus { get; set; }
        public Color cursorColor { get; set; }
        public Color selectionColor { get; set; }
        public int cursorIndex { get; set; }
        public int selectIndex { get; set; }
        public void SelectAll() { selectIndex = 0; cursorIndex = value.Length; }
    }

    public class DropdownField : BaseField<string>
    {
        List<string> m_choices = new List<string>();
        int m_index = -1;
        public DropdownField() : this(null) { }
        public DropdownField(string label) : base(label) { AddToClassList("unity-base-popup-field"); AddToClassList("unity-popup-field"); }
        public DropdownField(List<string> choices, int defaultIndex) : this(null, choices, defaultIndex) { }
        public DropdownField(string label, List<string> choices, int defaultIndex) : this(label) { this.choices = choices; index = defaultIndex; }
        public virtual List<string> choices { get => m_choices; set => m_choices = value ?? new List<string>(); }
        public Func<string, string> formatSelectedValueCallback { get; set; }
        /// <summary>
        /// Stored only: no popup list is ever built here, so this callback is never called.
        /// </summary>
        public Func<string, string> formatListItemCallback { get; set; }
        public string text => formatSelectedValueCallback != null ? formatSelectedValueCallback(value) : value;
        public int index
        {
            get => m_index;
            set { if (value >= 0 && value < m_choices.Count) this.value = m_choices[value]; else { m_index = -1; this.value = null; } }
        }
        public override void SetValueWithoutNotify(string newValue)
        {
            m_index = newValue == null ? -1 : m_choices.IndexOf(newValue);
            base.SetValueWithoutNotify(newValue);
        }
    }

    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }
    public enum TouchScrollBehavior { Unrestricted, Elastic, Clamped }

    public class RepeatButton : TextElement
    {
        public RepeatButton() { AddToClassList("unity-repeat-button"); focusable = true; }
    }

    public class Scroller : VisualElement
    {
        public Scroller() { AddToClassList("unity-scroller"); hierarchy.Add(lowButton); hierarchy.Add(slider); hierarchy.Add(highButton); }
        public RepeatButton lowButton { get; } = new RepeatButton { name = "unity-low-button" };
        public RepeatButton highButton { get; } = new RepeatButton { name = "unity-high-button" };
        /// <summary>
        /// The range starts at 0 to float.MaxValue and is never fitted to the content, so a scroll
        /// offset is only clamped at zero. In Unity the range follows the content and viewport
        /// sizes.
        /// </summary>
        public Slider slider { get; } = new Slider(0f, float.MaxValue) { name = "unity-slider" };
        public float value { get => slider.value; set => slider.value = value; }
        public float lowValue { get => slider.lowValue; set => slider.lowValue = value; }
        public float highValue { get => slider.highValue; set => slider.highValue = value; }
    }

    public class ScrollView : VisualElement
    {
        readonly VisualElement m_content;
        public ScrollView() : this(ScrollViewMode.Vertical) { }
        public ScrollView(ScrollViewMode scrollViewMode)
        {
            AddToClassList("unity-scroll-view");
            mode = scrollViewMode;
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            m_content = new VisualElement { name = "unity-content-container", m_logicalOwner = this };
            contentViewport.AddToClassList("unity-scroll-view__content-viewport");
            m_content.AddToClassList("unity-scroll-view__content-container");
            hierarchy.Add(contentViewport);
            contentViewport.hierarchy.Add(m_content);
            hierarchy.Add(verticalScroller);
            hierarchy.Add(horizontalScroller);
            contentViewport.style.flexGrow = 1f;
        }
        public override VisualElement contentContainer => m_content;
        public VisualElement contentViewport { get; }
        public Scroller verticalScroller { get; } = new Scroller { name = "unity-vertical-scroller" };
        public Scroller horizontalScroller { get; } = new Scroller { name = "unity-horizontal-scroller" };
        /// <summary>
        /// Mode, scroller visibility, touch behaviour and wheel size are only stored: both
        /// scrollers always stay in the hierarchy, and no wheel scrolling happens. Unity shows or
        /// hides the scrollers by these settings.
        /// </summary>
        public ScrollViewMode mode { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public TouchScrollBehavior touchScrollBehavior { get; set; }
        public float mouseWheelScrollSize { get; set; } = 18f;
        public Vector2 scrollOffset
        {
            get => new Vector2(horizontalScroller.value, verticalScroller.value);
            set { horizontalScroller.value = value.x; verticalScroller.value = value.y; }
        }

        // Brings the child into view: the offset becomes its top-left within the content, when it lies outside.
        public void ScrollTo(VisualElement child)
        {
            if (child == null || !m_content.Contains(child)) throw new ArgumentException("Cannot scroll to a VisualElement that's not a child of the ScrollView content-container.");
            var view = contentViewport.layout;
            var box = child.worldBound;
            var origin = m_content.worldBound;
            float x = box.x - origin.x, y = box.y - origin.y;
            var off = scrollOffset;
            if (y < off.y || y + box.height > off.y + view.height) off.y = y;
            if (x < off.x || x + box.width > off.x + view.width) off.x = x;
            scrollOffset = off;
        }
    }

    public class TemplateContainer : BindableElement
    {
        public TemplateContainer() : this(null) { }
        public TemplateContainer(string templateId) { this.templateId = templateId; }
        public string templateId { get; }
    }

    public class Box : VisualElement
    {
        public Box() { AddToClassList("unity-box"); }
    }

    public enum SelectionType { None, Single, Multiple }

    public class ListView : BindableElement
    {
        public System.Collections.IList itemsSource { get; set; }
        public Func<VisualElement> makeItem { get; set; }
        public Action<VisualElement, int> bindItem { get; set; }
        public float fixedItemHeight { get; set; } = 22f;
        public SelectionType selectionType { get; set; } = SelectionType.Single;
        /// <summary>
        /// Stored only: setting it raises no selection change and marks no item, unlike Unity's
        /// ListView.
        /// </summary>
        public int selectedIndex { get; set; } = -1;
        // Builds one item element per entry of itemsSource.
        public void Rebuild()
        {
            Clear();
            if (itemsSource == null || makeItem == null) return;
            for (int i = 0; i < itemsSource.Count; i++) { var e = makeItem(); bindItem?.Invoke(e, i); Add(e); }
        }
        public void RefreshItems() => Rebuild();
    }
}
