// Stand-in for the Unity engine: UI Toolkit's style values (StyleLength, StyleFloat, StyleColor, StyleEnum<T>,
// StyleBackground ..., Length, Translate/Rotate/Scale, Angle, TimeValue) and the style enums. Values are kept as set.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    // Null first, so a style that was never set (a default value) reads as Null.
    public enum StyleKeyword { Null, Undefined, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum Overflow { Visible, Hidden }
    public enum WhiteSpace { Normal, NoWrap, Pre, PreWrap }
    public enum PickingMode { Position, Ignore }
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum AngleUnit { Degree, Gradian, Radian, Turn }
    public enum TimeUnit { Second, Millisecond }

    public struct Length : IEquatable<Length>, IComparable<Length>
    {
        public float value;
        public LengthUnit unit;
        internal bool auto;
        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; auto = false; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static Length Auto() => new Length { auto = true };
        public bool IsAuto() => auto;
        public static implicit operator Length(float value) => new Length(value);
        public static bool operator ==(Length a, Length b) => a.Equals(b);
        public static bool operator !=(Length a, Length b) => !a.Equals(b);
        public bool Equals(Length o) => value == o.value && unit == o.unit && auto == o.auto;
        public override bool Equals(object o) => o is Length l && Equals(l);
        public override int GetHashCode() => value.GetHashCode() ^ (int)unit;
        public int CompareTo(Length o) => value.CompareTo(o.value);
        public override string ToString() => auto ? "auto" : unit == LengthUnit.Percent ? value + "%" : value + "px";
        internal float Resolve(float of) => unit == LengthUnit.Percent ? of * value / 100f : value;
    }

    public struct Angle : IEquatable<Angle>
    {
        float m_value; AngleUnit m_unit;
        public Angle(float value) : this(value, AngleUnit.Degree) { }
        public Angle(float value, AngleUnit unit) { m_value = value; m_unit = unit; }
        public float value { get => m_value; set => m_value = value; }
        public AngleUnit unit { get => m_unit; set => m_unit = value; }
        public static Angle Degrees(float value) => new Angle(value);
        public static Angle Radians(float value) => new Angle(value, AngleUnit.Radian);
        public float ToDegrees() => m_unit switch
        {
            AngleUnit.Radian => m_value * 180f / MathF.PI,
            AngleUnit.Gradian => m_value * 0.9f,
            AngleUnit.Turn => m_value * 360f,
            _ => m_value,
        };
        public float ToRadians() => ToDegrees() * MathF.PI / 180f;
        public static implicit operator Angle(float value) => new Angle(value);
        public bool Equals(Angle o) => ToDegrees() == o.ToDegrees();
        public override bool Equals(object o) => o is Angle a && Equals(a);
        public override int GetHashCode() => ToDegrees().GetHashCode();
    }

    public struct TimeValue
    {
        public float value; public TimeUnit unit;
        public TimeValue(float value) : this(value, TimeUnit.Second) { }
        public TimeValue(float value, TimeUnit unit) { this.value = value; this.unit = unit; }
        public static implicit operator TimeValue(float value) => new TimeValue(value);
    }

    public struct Translate
    {
        public Length x, y; public float z;
        public Translate(Length x, Length y) : this(x, y, 0f) { }
        public Translate(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Translate None() => default;
    }

    public struct Rotate
    {
        public Angle angle; public Vector3 axis;
        public Rotate(Angle angle) { this.angle = angle; axis = new Vector3(0f, 0f, 1f); }
        public static Rotate None() => default;
    }

    public struct Scale
    {
        public Vector3 value;
        public Scale(Vector2 scale) { value = new Vector3(scale.x, scale.y, 1f); }
        public Scale(Vector3 scale) { value = scale; }
        public static Scale None() => new Scale(new Vector3(1f, 1f, 1f));
    }

    public struct Background
    {
        public Texture2D texture; public Sprite sprite; public VectorImage vectorImage;
        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
        public static Background FromSprite(Sprite s) => new Background { sprite = s };
        public static Background FromVectorImage(VectorImage v) => new Background { vectorImage = v };
        
    }

    public struct FontDefinition
    {
        public Font font; public TextCore.Text.FontAsset fontAsset;
        public static FontDefinition FromFont(Font f) => new FontDefinition { font = f };
        public static FontDefinition FromSDFFont(TextCore.Text.FontAsset f) => new FontDefinition { fontAsset = f };
    }

    /// <summary>
    /// Empty in this stub: it carries no size or shape data, unlike Unity's VectorImage, which
    /// holds the vector geometry and its width and height.
    /// </summary>
    public class VectorImage : ScriptableObject { }

    // One shape for every StyleX: a value or a keyword. An inline style that was never set reads as Null.
    public struct StyleLength : IEquatable<StyleLength>
    {
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { value = v; keyword = v.auto ? StyleKeyword.Auto : StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
        public static bool operator ==(StyleLength a, StyleLength b) => a.Equals(b);
        public static bool operator !=(StyleLength a, StyleLength b) => !a.Equals(b);
        public bool Equals(StyleLength o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object o) => o is StyleLength s && Equals(s);
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleFloat : IEquatable<StyleFloat>
    {
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword k) { value = 0f; keyword = k; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
        public static bool operator ==(StyleFloat a, StyleFloat b) => a.Equals(b);
        public static bool operator !=(StyleFloat a, StyleFloat b) => !a.Equals(b);
        public bool Equals(StyleFloat o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object o) => o is StyleFloat s && Equals(s);
        public override int GetHashCode() => value.GetHashCode();
    }

    /// <summary>
    /// Unlike Unity's StyleInt, this one has no == or != and no IEquatable. So == on two StyleInt
    /// values does not compile, and Equals(object) falls back to the runtime's field-by-field
    /// comparison of value and keyword.
    /// </summary>
    public struct StyleInt
    {
        public int value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleInt(int v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleInt(StyleKeyword k) { value = 0; keyword = k; }
        public static implicit operator StyleInt(int v) => new StyleInt(v);
        public static implicit operator StyleInt(StyleKeyword k) => new StyleInt(k);
    }

    public struct StyleColor : IEquatable<StyleColor>
    {
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
        public static bool operator ==(StyleColor a, StyleColor b) => a.Equals(b);
        public static bool operator !=(StyleColor a, StyleColor b) => !a.Equals(b);
        public bool Equals(StyleColor o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object o) => o is StyleColor s && Equals(s);
        public override int GetHashCode() => value.GetHashCode();
    }

    public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);
        public bool Equals(StyleEnum<T> o) => keyword == o.keyword && EqualityComparer<T>.Default.Equals(value, o.value);
        public override bool Equals(object o) => o is StyleEnum<T> s && Equals(s);
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    /// <summary>
    /// StyleBackground and every StyleX after it in this namespace likewise lack the ==, != and
    /// IEquatable that Unity's versions provide. Equals(object) compares fields, so for StyleList
    /// two separate lists with the same items are not equal.
    /// </summary>
    public struct StyleBackground
    {
        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) { }
        public StyleBackground(Sprite v) : this(Background.FromSprite(v)) { }
        public StyleBackground(VectorImage v) : this(Background.FromVectorImage(v)) { }
        public StyleBackground(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(Texture2D v) => new StyleBackground(v);
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
    }

    public struct StyleTranslate
    {
        public Translate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
        public static implicit operator StyleTranslate(StyleKeyword k) => new StyleTranslate(k);
    }

    public struct StyleRotate
    {
        public Rotate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleRotate(Rotate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleRotate(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
        public static implicit operator StyleRotate(StyleKeyword k) => new StyleRotate(k);
    }

    public struct StyleScale
    {
        public Scale value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleScale(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
        public static implicit operator StyleScale(StyleKeyword k) => new StyleScale(k);
    }

    public struct StyleFont
    {
        public Font value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFont(Font v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFont(StyleKeyword k) { value = null; keyword = k; }
        public static implicit operator StyleFont(Font v) => new StyleFont(v);
        public static implicit operator StyleFont(StyleKeyword k) => new StyleFont(k);
    }

    public struct StyleFontDefinition
    {
        public FontDefinition value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFontDefinition(FontDefinition v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFontDefinition(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleFontDefinition(FontDefinition v) => new StyleFontDefinition(v);
        public static implicit operator StyleFontDefinition(StyleKeyword k) => new StyleFontDefinition(k);
    }

    public struct StyleList<T>
    {
        public List<T> value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleList(List<T> v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleList(StyleKeyword k) { value = null; keyword = k; }
        public static implicit operator StyleList<T>(List<T> v) => new StyleList<T>(v);
        public static implicit operator StyleList<T>(StyleKeyword k) => new StyleList<T>(k);
    }
}

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
}
