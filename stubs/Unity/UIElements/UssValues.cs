// Stand-in for the Unity engine: reading USS values: an inline `style="..."` attribute of UXML set onto IStyle
// (lengths in px or %, numbers, colours, keywords, enum values such as `display: none`; one- to four-value
// margin, padding and border shorthands).
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Splits an inline style on semicolons and colons, spreads the margin, padding, border-width,
    /// border-color and border-radius shorthands over four sides or corners in CSS order, and sets
    /// each IStyle property by reflection after turning its kebab-case name into camelCase. Unity's
    /// own parser reads every USS property type, but here only lengths, floats, colours, enums and
    /// the initial, auto and none keywords are read. Any other value, any unknown property and any
    /// parse error is logged as a warning and skipped.
    /// </summary>
    static class UssValues
    {
        public static string Camel(string kebab)
        {
            var sb = new StringBuilder();
            bool up = false;
            foreach (char c in kebab.TrimStart('-'))
            {
                if (c == '-') { up = true; continue; }
                sb.Append(up ? char.ToUpperInvariant(c) : c);
                up = false;
            }
            return sb.ToString();
        }

        public static string Kebab(string camel) => string.Concat(camel.Select((c, i) => char.IsUpper(c) ? (i > 0 ? "-" : "") + char.ToLowerInvariant(c) : c.ToString()));

        static readonly string[] s_sides = { "Top", "Right", "Bottom", "Left" };
        static readonly string[] s_corners = { "TopLeft", "TopRight", "BottomRight", "BottomLeft" };

        public static void ApplyInline(IStyle style, string css)
        {
            foreach (var decl in css.Split(';'))
            {
                int colon = decl.IndexOf(':');
                if (colon < 0) continue;
                string prop = decl.Substring(0, colon).Trim(), value = decl.Substring(colon + 1).Trim();
                string[] parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                string[] Four() => parts.Length switch
                {
                    1 => new[] { parts[0], parts[0], parts[0], parts[0] },
                    2 => new[] { parts[0], parts[1], parts[0], parts[1] },
                    3 => new[] { parts[0], parts[1], parts[2], parts[1] },
                    _ => parts.Take(4).ToArray(),
                };
                switch (prop)
                {
                    case "margin": case "padding":
                        { var v = Four(); for (int i = 0; i < 4; i++) Set(style, prop + s_sides[i], v[i]); break; }
                    case "border-width": case "border-color":
                        { var v = Four(); string kind = prop == "border-width" ? "Width" : "Color"; for (int i = 0; i < 4; i++) Set(style, "border" + s_sides[i] + kind, v[i]); break; }
                    case "border-radius":
                        { var v = Four(); for (int i = 0; i < 4; i++) Set(style, "border" + s_corners[i] + "Radius", v[i]); break; }
                    default: Set(style, Camel(prop), value); break;
                }
            }
        }

        static void Set(IStyle style, string name, string value)
        {
            var p = typeof(IStyle).GetProperty(name);
            if (p == null) { Debug.LogWarning($"UXML style: unknown property {name}"); return; }
            try { p.SetValue(style, Parse(p.PropertyType, value)); }
            catch (Exception e) { Debug.LogWarning($"UXML style: {name}: {value}: {e.Message}"); }
        }

        static object Parse(Type type, string v)
        {
            StyleKeyword? keyword = v switch { "initial" => StyleKeyword.Initial, "auto" => StyleKeyword.Auto, "none" => StyleKeyword.None, _ => null };
            if (type == typeof(StyleLength))
            {
                if (keyword != null) return new StyleLength(keyword.Value);
                return v.EndsWith("%") ? new StyleLength(Length.Percent(Number(v.TrimEnd('%')))) : new StyleLength(Number(v.Replace("px", "")));
            }
            if (type == typeof(StyleFloat)) return keyword != null ? new StyleFloat(keyword.Value) : new StyleFloat(Number(v.Replace("px", "")));
            if (type == typeof(StyleColor)) return keyword != null ? new StyleColor(keyword.Value) : new StyleColor(ParseColor(v));
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(StyleEnum<>))
            {
                var enumType = type.GetGenericArguments()[0];
                string name = v.Replace("-", "");
                if (Enum.GetNames(enumType).Any(n => n.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    return Activator.CreateInstance(type, Enum.Parse(enumType, name, true));
                return Activator.CreateInstance(type, keyword ?? throw new FormatException("unknown value"));
            }
            if (keyword != null) return Activator.CreateInstance(type, keyword.Value);
            throw new FormatException("value not read by the stand-in");
        }

        static float Number(string s) => float.Parse(s.Trim(), CultureInfo.InvariantCulture);

        public static Color ParseColor(string v)
        {
            v = v.Trim();
            if (v.StartsWith("rgb"))
            {
                var n = v.Substring(v.IndexOf('(') + 1).TrimEnd(')').Split(',').Select(Number).ToArray();
                return new Color(n[0] / 255f, n[1] / 255f, n[2] / 255f, n.Length > 3 ? n[3] : 1f);
            }
            if (v.StartsWith("#") && v.Length == 4) v = "#" + string.Concat(v.Skip(1).Select(c => $"{c}{c}"));
            if (ColorUtility.TryParseHtmlString(v, out var color)) return color;
            return v switch
            {
                "white" => Color.white, "black" => Color.black, "red" => Color.red, "green" => Color.green, "blue" => Color.blue,
                "yellow" => Color.yellow, "transparent" or "clear" => Color.clear,
                _ => throw new FormatException("unknown colour " + v),
            };
        }
    }
}
