// Stand-in for the Unity engine: UI Toolkit's IResolvedStyle, computed from the element's inline style (style sheets are
// not applied), inherited text values from the parent, and sizes from the element's plain layout.
namespace UnityEngine.UIElements
{
    public interface IResolvedStyle
    {
        DisplayStyle display { get; }
        Visibility visibility { get; }
        Position position { get; }
        float opacity { get; }
        float width { get; }
        float height { get; }
        float left { get; }
        float top { get; }
        float right { get; }
        float bottom { get; }
        StyleFloat minWidth { get; }
        StyleFloat minHeight { get; }
        StyleFloat maxWidth { get; }
        StyleFloat maxHeight { get; }
        float marginLeft { get; }
        float marginTop { get; }
        float marginRight { get; }
        float marginBottom { get; }
        float paddingLeft { get; }
        float paddingTop { get; }
        float paddingRight { get; }
        float paddingBottom { get; }
        float borderLeftWidth { get; }
        float borderTopWidth { get; }
        float borderRightWidth { get; }
        float borderBottomWidth { get; }
        Color borderLeftColor { get; }
        Color borderTopColor { get; }
        Color borderRightColor { get; }
        Color borderBottomColor { get; }
        float borderTopLeftRadius { get; }
        float borderTopRightRadius { get; }
        float borderBottomRightRadius { get; }
        float borderBottomLeftRadius { get; }
        float flexGrow { get; }
        float flexShrink { get; }
        FlexDirection flexDirection { get; }
        Align alignItems { get; }
        Justify justifyContent { get; }
        Color color { get; }
        Color backgroundColor { get; }
        Background backgroundImage { get; }
        Color unityBackgroundImageTintColor { get; }
        StyleEnum<ScaleMode> unityBackgroundScaleMode { get; }
        float fontSize { get; }
        Font unityFont { get; }
        FontDefinition unityFontDefinition { get; }
        FontStyle unityFontStyleAndWeight { get; }
        TextAnchor unityTextAlign { get; }
        WhiteSpace whiteSpace { get; }
        Color unityTextOutlineColor { get; }
        float unityTextOutlineWidth { get; }
        float letterSpacing { get; }
        float wordSpacing { get; }
        Translate translate { get; }
        Rotate rotate { get; }
        Scale scale { get; }
    }

    sealed class ResolvedStyle : IResolvedStyle
    {
        readonly VisualElement e;
        public ResolvedStyle(VisualElement element) { e = element; }
        IStyle s => e.style;
        float W => e.hierarchy.parent?.layout.width ?? 0f;
        float H => e.hierarchy.parent?.layout.height ?? 0f;
        static float F(StyleFloat v, float d) => v.keyword == StyleKeyword.Undefined ? v.value : d;
        /// <summary>
        /// A keyword such as auto gives 0 here, so an auto margin reads as 0, unlike Unity, which
        /// reports the margin the layout computed.
        /// </summary>
        static float L(StyleLength v, float of) => v.keyword == StyleKeyword.Undefined ? v.value.Resolve(of) : 0f;
        static Color C(StyleColor v, Color d) => v.keyword == StyleKeyword.Undefined ? v.value : d;
        static T E<T>(StyleEnum<T> v, T d) where T : struct, System.IConvertible => v.keyword == StyleKeyword.Undefined ? v.value : d;
        public DisplayStyle display => E(s.display, DisplayStyle.Flex);
        public Visibility visibility => s.visibility.keyword == StyleKeyword.Undefined ? s.visibility.value : e.hierarchy.parent?.resolvedStyle.visibility ?? Visibility.Visible;
        public Position position => E(s.position, Position.Relative);
        public float opacity => F(s.opacity, 1f);
        public float width => e.layout.width;
        public float height => e.layout.height;
        public float left => e.layout.x;
        public float top => e.layout.y;
        public float right => L(s.right, W);
        public float bottom => L(s.bottom, H);
        public StyleFloat minWidth => L(s.minWidth, W);
        public StyleFloat minHeight => L(s.minHeight, H);
        public StyleFloat maxWidth => s.maxWidth.keyword == StyleKeyword.Undefined ? L(s.maxWidth, W) : StyleKeyword.None;
        public StyleFloat maxHeight => s.maxHeight.keyword == StyleKeyword.Undefined ? L(s.maxHeight, H) : StyleKeyword.None;
        public float marginLeft => L(s.marginLeft, W);
        public float marginTop => L(s.marginTop, W);
        public float marginRight => L(s.marginRight, W);
        public float marginBottom => L(s.marginBottom, W);
        public float paddingLeft => L(s.paddingLeft, W);
        public float paddingTop => L(s.paddingTop, W);
        public float paddingRight => L(s.paddingRight, W);
        public float paddingBottom => L(s.paddingBottom, W);
        public float borderLeftWidth => F(s.borderLeftWidth, 0f);
        public float borderTopWidth => F(s.borderTopWidth, 0f);
        public float borderRightWidth => F(s.borderRightWidth, 0f);
        public float borderBottomWidth => F(s.borderBottomWidth, 0f);
        public Color borderLeftColor => C(s.borderLeftColor, default);
        public Color borderTopColor => C(s.borderTopColor, default);
        public Color borderRightColor => C(s.borderRightColor, default);
        public Color borderBottomColor => C(s.borderBottomColor, default);
        public float borderTopLeftRadius => L(s.borderTopLeftRadius, W);
        public float borderTopRightRadius => L(s.borderTopRightRadius, W);
        public float borderBottomRightRadius => L(s.borderBottomRightRadius, W);
        public float borderBottomLeftRadius => L(s.borderBottomLeftRadius, W);
        public float flexGrow => F(s.flexGrow, 0f);
        public float flexShrink => F(s.flexShrink, 1f);
        public FlexDirection flexDirection => E(s.flexDirection, FlexDirection.Column);
        public Align alignItems => E(s.alignItems, Align.Stretch);
        public Justify justifyContent => E(s.justifyContent, Justify.FlexStart);
        public Color color => s.color.keyword == StyleKeyword.Undefined ? s.color.value : e.hierarchy.parent?.resolvedStyle.color ?? new Color(0f, 0f, 0f, 1f);
        public Color backgroundColor => C(s.backgroundColor, default);
        public Background backgroundImage => s.backgroundImage.keyword == StyleKeyword.Undefined ? s.backgroundImage.value : default;
        public Color unityBackgroundImageTintColor => C(s.unityBackgroundImageTintColor, new Color(1f, 1f, 1f, 1f));
        public StyleEnum<ScaleMode> unityBackgroundScaleMode => E(s.unityBackgroundScaleMode, ScaleMode.StretchToFill);
        public float fontSize => s.fontSize.keyword == StyleKeyword.Undefined ? s.fontSize.value.value : e.hierarchy.parent?.resolvedStyle.fontSize ?? 12f;
        public Font unityFont => s.unityFont.keyword == StyleKeyword.Undefined ? s.unityFont.value : e.hierarchy.parent?.resolvedStyle.unityFont;
        public FontDefinition unityFontDefinition => s.unityFontDefinition.keyword == StyleKeyword.Undefined ? s.unityFontDefinition.value : e.hierarchy.parent?.resolvedStyle.unityFontDefinition ?? default;
        public FontStyle unityFontStyleAndWeight => s.unityFontStyleAndWeight.keyword == StyleKeyword.Undefined ? s.unityFontStyleAndWeight.value : e.hierarchy.parent?.resolvedStyle.unityFontStyleAndWeight ?? FontStyle.Normal;
        public TextAnchor unityTextAlign => s.unityTextAlign.keyword == StyleKeyword.Undefined ? s.unityTextAlign.value : e.hierarchy.parent?.resolvedStyle.unityTextAlign ?? TextAnchor.UpperLeft;
        public WhiteSpace whiteSpace => s.whiteSpace.keyword == StyleKeyword.Undefined ? s.whiteSpace.value : e.hierarchy.parent?.resolvedStyle.whiteSpace ?? WhiteSpace.Normal;
        public Color unityTextOutlineColor => C(s.unityTextOutlineColor, default);
        public float unityTextOutlineWidth => F(s.unityTextOutlineWidth, 0f);
        public float letterSpacing => L(s.letterSpacing, 0f);
        public float wordSpacing => L(s.wordSpacing, 0f);
        public Translate translate => s.translate.keyword == StyleKeyword.Undefined ? s.translate.value : default;
        public Rotate rotate => s.rotate.keyword == StyleKeyword.Undefined ? s.rotate.value : default;
        public Scale scale => s.scale.keyword == StyleKeyword.Undefined ? s.scale.value : Scale.None();
    }
}
