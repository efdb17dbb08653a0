// Stand-in for the Unity engine: Shader, Material and MaterialPropertyBlock. Plain: they keep the
// values the game sets (by property id) and hand them back; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4, Int = 5 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
}

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        static readonly PropertyValues s_globals = new PropertyValues();

        Shader(string name) { this.name = name; }

        /// <summary>
        /// This stub always answers true; Unity answers whether the shader can run on the current
        /// graphics hardware.
        /// </summary>
        public bool isSupported => true;
        /// <summary>
        /// This stub's shaders declare no properties, so the count is always 0 and any index given
        /// to GetPropertyName or GetPropertyType throws. Unity reports the properties the shader
        /// declares.
        /// </summary>
        public int GetPropertyCount() => 0;
        public string GetPropertyName(int index) => throw new ArgumentOutOfRangeException(nameof(index));
        public Rendering.ShaderPropertyType GetPropertyType(int index) => throw new ArgumentOutOfRangeException(nameof(index));

        // The engine's and the render pipeline's own shaders are there; the game's own shaders are
        // project assets, which are not written, so Find hands back null for them.
        public static Shader Find(string name)
        {
            if (name == null) return null;
            bool builtIn = name.StartsWith("Universal Render Pipeline/") || name.StartsWith("Hidden/") || name.StartsWith("Sprites/")
                || name.StartsWith("Unlit/") || name.StartsWith("UI/") || name.StartsWith("Legacy Shaders/") || name == "Standard";
            return builtIn ? new Shader(name) : null;
        }

        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out var id)) s_ids[name] = id = s_ids.Count + 1;
                return id;
            }
        }

        public static void SetGlobalFloat(string name, float value) => s_globals.Set(PropertyToID(name), value);
        public static void SetGlobalFloat(int id, float value) => s_globals.Set(id, value);
        public static void SetGlobalVector(string name, Vector4 value) => s_globals.Set(PropertyToID(name), value);
        public static void SetGlobalVector(int id, Vector4 value) => s_globals.Set(id, value);
        public static void SetGlobalColor(string name, Color value) => s_globals.Set(PropertyToID(name), value);
        public static void SetGlobalColor(int id, Color value) => s_globals.Set(id, value);
        public static void SetGlobalTexture(string name, Texture value) => s_globals.Set(PropertyToID(name), value);
        public static void SetGlobalTexture(int id, Texture value) => s_globals.Set(id, value);
        public static void SetGlobalVectorArray(string name, Vector4[] values) => s_globals.Set(PropertyToID(name), values?.ToArray());
        public static void SetGlobalVectorArray(int id, Vector4[] values) => s_globals.Set(id, values?.ToArray());
        public static void SetGlobalVectorArray(int id, List<Vector4> values) => s_globals.Set(id, values?.ToArray());
        public static void SetGlobalVectorArray(string name, List<Vector4> values) => s_globals.Set(PropertyToID(name), values?.ToArray());
        public static float GetGlobalFloat(string name) => s_globals.GetFloat(PropertyToID(name));
        public static float GetGlobalFloat(int id) => s_globals.GetFloat(id);
        public static Vector4 GetGlobalVector(string name) => s_globals.GetVector(PropertyToID(name));
        public static Vector4 GetGlobalVector(int id) => s_globals.GetVector(id);
        public static Vector4[] GetGlobalVectorArray(string name) => (s_globals.Get(PropertyToID(name)) as Vector4[])?.ToArray();
        public static Vector4[] GetGlobalVectorArray(int id) => (s_globals.Get(id) as Vector4[])?.ToArray();
    }

    // The values set on a material, a property block or the globals, by property id.
    internal sealed class PropertyValues
    {
        readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

        internal bool isEmpty => m_values.Count == 0;
        internal void Set(int id, object value) => m_values[id] = value;
        internal object Get(int id) => m_values.TryGetValue(id, out var v) ? v : null;
        internal bool Has(int id) => m_values.ContainsKey(id);
        internal bool Has<T>(int id) => Get(id) is T;
        internal void Clear() => m_values.Clear();
        internal void CopyFrom(PropertyValues other) { m_values.Clear(); foreach (var kv in other.m_values) m_values[kv.Key] = kv.Value; }
        internal float GetFloat(int id) => Get(id) switch { float f => f, int i => i, _ => 0f };
        internal int GetInt(int id) => Get(id) switch { int i => i, float f => (int)f, _ => 0 };
        internal Vector4 GetVector(int id) => Get(id) switch { Vector4 v => v, Color c => new Vector4(c.r, c.g, c.b, c.a), _ => Vector4.zero };
        internal Color GetColor(int id) => Get(id) switch { Color c => c, Vector4 v => new Color(v.x, v.y, v.z, v.w), _ => new Color(0f, 0f, 0f, 0f) };
    }

    public class Material : Object
    {
        [SerializeField] Shader m_shader;
        readonly PropertyValues m_values = new PropertyValues();
        readonly HashSet<string> m_keywords = new HashSet<string>();
        readonly Dictionary<int, Vector4> m_st = new Dictionary<int, Vector4>();
        int m_renderQueue = -1;

        public Material(Shader shader)
        {
            if (shader is null) throw new ArgumentNullException(nameof(shader));
            m_shader = shader;
            name = shader.name;
        }
        public Material(Material source)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            m_shader = source.m_shader;
            name = source.name;
            m_values.CopyFrom(source.m_values);
            m_keywords.UnionWith(source.m_keywords);
            foreach (var kv in source.m_st) m_st[kv.Key] = kv.Value;
            m_renderQueue = source.m_renderQueue;
        }

        public Shader shader { get => m_shader; set => m_shader = value; }
        public bool enableInstancing { get; set; }
        /// <summary>
        /// An unset queue (-1) reads as 2000 here whatever the shader is. In Unity, a material
        /// without its own queue reports its shader's queue, such as 3000 for a shader tagged
        /// Transparent.
        /// </summary>
        public int renderQueue { get => m_renderQueue < 0 ? 2000 : m_renderQueue; set => m_renderQueue = value; }
        /// <summary>
        /// Here color and mainTexture are tied only to _Color and _MainTex. Unity first uses the
        /// property the shader marks as its main color or main texture, so under a shader that
        /// names these differently the stub reads another value.
        /// </summary>
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public string[] shaderKeywords { get => m_keywords.ToArray(); set { m_keywords.Clear(); if (value != null) m_keywords.UnionWith(value); } }

        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);

        // A plain shader declares nothing: a material has the properties that hold a value.
        public bool HasProperty(string name) => m_values.Has(Shader.PropertyToID(name));
        public bool HasProperty(int id) => m_values.Has(id);

        public void SetFloat(string name, float value) => m_values.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => m_values.Set(id, value);
        public void SetInt(string name, int value) => m_values.Set(Shader.PropertyToID(name), value);
        public void SetInt(int id, int value) => m_values.Set(id, value);
        public void SetColor(string name, Color value) => m_values.Set(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => m_values.Set(id, value);
        public void SetVector(string name, Vector4 value) => m_values.Set(Shader.PropertyToID(name), value);
        public void SetVector(int id, Vector4 value) => m_values.Set(id, value);
        public void SetTexture(string name, Texture value) => m_values.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => m_values.Set(id, value);
        public void SetTextureScale(string name, Vector2 value) => SetTextureScale(Shader.PropertyToID(name), value);
        public void SetTextureScale(int id, Vector2 value) { var st = ST(id); m_st[id] = new Vector4(value.x, value.y, st.z, st.w); }
        public void SetTextureOffset(string name, Vector2 value) => SetTextureOffset(Shader.PropertyToID(name), value);
        public void SetTextureOffset(int id, Vector2 value) { var st = ST(id); m_st[id] = new Vector4(st.x, st.y, value.x, value.y); }

        public float GetFloat(string name) => m_values.GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => m_values.GetFloat(id);
        public int GetInt(string name) => m_values.GetInt(Shader.PropertyToID(name));
        public int GetInt(int id) => m_values.GetInt(id);
        public Color GetColor(string name) => m_values.GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => m_values.GetColor(id);
        public Vector4 GetVector(string name) => m_values.GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int id) => m_values.GetVector(id);
        public Texture GetTexture(string name) => m_values.Get(Shader.PropertyToID(name)) as Texture;
        public Texture GetTexture(int id) => m_values.Get(id) as Texture;
        public Vector2 GetTextureScale(string name) => GetTextureScale(Shader.PropertyToID(name));
        public Vector2 GetTextureScale(int id) { var st = ST(id); return new Vector2(st.x, st.y); }
        public Vector2 GetTextureOffset(string name) => GetTextureOffset(Shader.PropertyToID(name));
        public Vector2 GetTextureOffset(int id) { var st = ST(id); return new Vector2(st.z, st.w); }
        Vector4 ST(int id) => m_st.TryGetValue(id, out var st) ? st : new Vector4(1f, 1f, 0f, 0f);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyValues m_values = new PropertyValues();

        public bool isEmpty => m_values.isEmpty;
        public void Clear() => m_values.Clear();
        public bool HasProperty(string name) => m_values.Has(Shader.PropertyToID(name));
        public bool HasProperty(int id) => m_values.Has(id);
        public bool HasFloat(string name) => m_values.Has<float>(Shader.PropertyToID(name));
        public bool HasFloat(int id) => m_values.Has<float>(id);
        public bool HasColor(int id) => m_values.Has<Color>(id);
        public bool HasVector(int id) => m_values.Has<Vector4>(id);

        public void SetFloat(string name, float value) => m_values.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => m_values.Set(id, value);
        public void SetInt(string name, int value) => m_values.Set(Shader.PropertyToID(name), (float)value);
        public void SetInt(int id, int value) => m_values.Set(id, (float)value);
        public void SetColor(string name, Color value) => m_values.Set(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => m_values.Set(id, value);
        public void SetVector(string name, Vector4 value) => m_values.Set(Shader.PropertyToID(name), value);
        public void SetVector(int id, Vector4 value) => m_values.Set(id, value);
        public void SetTexture(string name, Texture value) => m_values.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => m_values.Set(id, value);

        public float GetFloat(string name) => m_values.GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => m_values.GetFloat(id);
        public int GetInt(string name) => m_values.GetInt(Shader.PropertyToID(name));
        public int GetInt(int id) => m_values.GetInt(id);
        public Color GetColor(string name) => m_values.GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => m_values.GetColor(id);
        public Vector4 GetVector(string name) => m_values.GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int id) => m_values.GetVector(id);
        public Texture GetTexture(string name) => m_values.Get(Shader.PropertyToID(name)) as Texture;
        public Texture GetTexture(int id) => m_values.Get(id) as Texture;
    }
}
