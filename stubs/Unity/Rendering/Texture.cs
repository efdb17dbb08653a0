// Stand-in for the Unity engine: Texture, Texture2D, Sprite and ImageConversion. Plain: a texture
// keeps its size, settings and pixels; nothing is uploaded or drawn. LoadImage reads the size from a
// PNG or JPEG header and refuses anything else, as the game's image checks need.
using System;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20 }

    public class Texture : Object
    {
        internal int m_width, m_height;
        public int width => m_width;
        public int height => m_height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        internal Color[] m_pixels;
        static Texture2D s_white, s_black, s_gray, s_normal;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_width = width; m_height = height; format = textureFormat;
            m_pixels = new Color[width * height];
        }

        public TextureFormat format { get; }
        public bool isReadable { get; private set; } = true;

        public static Texture2D whiteTexture => s_white ??= Filled("UnityWhite", Color.white);
        public static Texture2D blackTexture => s_black ??= Filled("UnityBlack", Color.black);
        public static Texture2D grayTexture => s_gray ??= Filled("UnityGrey", new Color(0.5f, 0.5f, 0.5f, 0.5f));
        public static Texture2D normalTexture => s_normal ??= Filled("UnityNormalMap", new Color(0.5f, 0.5f, 1f, 0.5f));
        static Texture2D Filled(string name, Color c)
        {
            var t = new Texture2D(4, 4) { name = name };
            Array.Fill(t.m_pixels, c);
            return t;
        }

        public void SetPixels(Color[] colors) => Array.Copy(colors, m_pixels, Math.Min(colors.Length, m_pixels.Length));
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < colors.Length && i < m_pixels.Length; i++) m_pixels[i] = colors[i]; }
        /// <summary>
        /// Does nothing here, so the raw data never reaches the pixels, while Unity copies it into
        /// the texture.
        /// </summary>
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct { }
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }

        internal void Resize(int width, int height) { m_width = width; m_height = height; m_pixels = new Color[width * height]; }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || !ImageSize(data, out int w, out int h) || w <= 0 || h <= 0) return false;
            // Only the size comes from the header: the texture is resized and its pixels are left
            // at the default colour, while Unity decodes the image into them; the format also
            // stays as the texture was created, whereas Unity changes it to suit the loaded image.
            tex.Resize(w, h);
            tex.Apply(false, markNonReadable);
            return true;
        }

        static int BE16(byte[] d, int i) => d[i] << 8 | d[i + 1];

        static bool ImageSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G' && d[12] == 'I' && d[13] == 'H' && d[14] == 'D' && d[15] == 'R')
            {
                w = BE16(d, 16) << 16 | BE16(d, 18);
                h = BE16(d, 20) << 16 | BE16(d, 22);
                return true;
            }
            if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return false;
            for (int i = 2; i + 9 < d.Length;)
            {
                if (d[i] != 0xFF) return false;
                byte marker = d[i + 1];
                if (marker == 0xFF) { i++; continue; }
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    h = BE16(d, i + 5); w = BE16(d, i + 7);
                    return true;
                }
                i += 2 + BE16(d, i + 2);
            }
            return false;
        }
    }

    public sealed class Sprite : Object
    {
        Sprite() { }
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }
}
