// Stand-in for the Unity engine: UI Toolkit's PanelSettings, ThemeStyleSheet and the text settings asset: plain values.
namespace UnityEngine.UIElements
{
    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }
    public enum PanelScreenMatchMode { MatchWidthOrHeight, Shrink, Expand }
    public enum PanelRenderMode { ScreenSpaceOverlay, WorldSpace }

    public class PanelSettings : ScriptableObject
    {
        public float sortingOrder;
        public PanelScaleMode scaleMode = PanelScaleMode.ConstantPhysicalSize;
        public PanelScreenMatchMode screenMatchMode;
        public PanelRenderMode renderMode;
        public Vector2Int referenceResolution = new Vector2Int(1920, 1080);
        public float match;
        public float scale = 1f;
        public ThemeStyleSheet themeStyleSheet;
        public PanelTextSettings textSettings;
    }

    public class ThemeStyleSheet : StyleSheet { }

    public class PanelTextSettings : TextCore.Text.TextSettings { }
}

namespace UnityEngine.TextCore.Text
{
    public class TextSettings : ScriptableObject { }
    public class FontAsset : ScriptableObject
    {
        // A dynamic font adds any glyph asked for: every character counts as present.
        public bool HasCharacter(uint character, bool searchFallbacks = false, bool tryAddCharacter = false) => true;
    }
}
