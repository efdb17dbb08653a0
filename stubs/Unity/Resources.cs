// Stand-in for the Unity engine: Resources. It serves every `0*/Resources/` folder of the repository,
// merged as Unity merges them: a TextAsset from a text file, a ScriptableObject type from a JSON file
// of its serialized fields, a StyleSheet from USS and a VisualTreeAsset from UXML. Engine assets
// (prefabs, clips, shaders, textures) are not files here: the start registers the blank prefabs a job
// needs with Register; anything else loads as null.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> s_registered = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<(string, Type), Object> s_loaded = new Dictionary<(string, Type), Object>();
        static Dictionary<string, List<string>> s_files;

        /// Loaders of text files by extension (UI Toolkit's views and style sheets).
        public static readonly Dictionary<string, Func<string, Object>> TextLoaders = new Dictionary<string, Func<string, Object>>(StringComparer.OrdinalIgnoreCase)
        {
            [".uxml"] = UIElements.VisualTreeAsset.FromUxml,
            [".uss"] = UIElements.StyleSheet.FromUss,
        };

        /// Hands an engine asset (a blank prefab built by the start) to Resources.Load at that path.
        public static void Register(string path, Object asset) => s_registered[path.Trim('/')] = asset;

        static Dictionary<string, List<string>> Files
        {
            get
            {
                if (s_files != null) return s_files;
                s_files = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                foreach (var part in Directory.GetDirectories(Application.RootPath, "0*").OrderBy(d => d, StringComparer.Ordinal))
                {
                    var root = Path.Combine(part, "Resources");
                    if (!Directory.Exists(root)) continue;
                    foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                    {
                        if (file.EndsWith(".meta")) continue;
                        var rel = Path.GetRelativePath(root, file).Replace('\\', '/');
                        var key = rel.Substring(0, rel.Length - Path.GetExtension(rel).Length);
                        if (!s_files.TryGetValue(key, out var list)) s_files[key] = list = new List<string>();
                        list.Add(file);
                    }
                }
                return s_files;
            }
        }

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (string.IsNullOrEmpty(path)) return null;
            path = path.Trim('/');
            if (s_registered.TryGetValue(path, out var reg) && Object.IsAlive(reg))
            {
                if (systemTypeInstance.IsInstanceOfType(reg)) return reg;
                // A prefab asked for by one of its components hands back that component.
                if (reg is GameObject prefab && typeof(Component).IsAssignableFrom(systemTypeInstance) && prefab.GetComponent(systemTypeInstance) is Component c) return c;
            }
            if (!Files.TryGetValue(path, out var files)) return null;
            foreach (var file in files)
            {
                var asset = LoadFile(path, file, systemTypeInstance);
                if (asset != null) return asset;
            }
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();
        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            path = (path ?? "").Trim('/');
            var prefix = path.Length == 0 ? "" : path + "/";
            var result = new List<Object>();
            foreach (var pair in s_registered)
                if ((pair.Key.Equals(path, StringComparison.OrdinalIgnoreCase) || pair.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    && Object.IsAlive(pair.Value) && systemTypeInstance.IsInstanceOfType(pair.Value)) result.Add(pair.Value);
            foreach (var pair in Files.OrderBy(p => p.Key, StringComparer.Ordinal))
                if (pair.Key.Equals(path, StringComparison.OrdinalIgnoreCase) || pair.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    foreach (var file in pair.Value)
                    {
                        var asset = LoadFile(pair.Key, file, systemTypeInstance);
                        if (asset != null) { result.Add(asset); break; }
                    }
            return result.ToArray();
        }

        static Object LoadFile(string key, string file, Type type)
        {
            if (s_loaded.TryGetValue((file, type), out var cached) && Object.IsAlive(cached)) return cached;
            var ext = Path.GetExtension(file);
            Object asset = null;
            if (TextLoaders.TryGetValue(ext, out var loader))
            {
                asset = loader(File.ReadAllText(file));
                if (asset != null && !type.IsInstanceOfType(asset)) asset = null;
            }
            else if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract && ext.Equals(".json", StringComparison.OrdinalIgnoreCase))
            {
                var so = ScriptableObject.CreateInstance(type);
                try { JsonUtility.FromJsonOverwrite(File.ReadAllText(file), so); }
                catch (Exception e) { Debug.LogError($"Resources: {key}: {e.Message}"); return null; }
                asset = so;
            }
            else if (type.IsAssignableFrom(typeof(TextAsset)) && !TextLoaders.ContainsKey(ext))
                asset = new TextAsset(File.ReadAllBytes(file));
            if (asset == null) return null;
            asset.name = Path.GetFileNameWithoutExtension(file);
            s_loaded[(file, type)] = asset;
            return asset;
        }

        /// <summary>
        /// Always gives null, while Unity hands back the built-in asset at that path.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object => null;
        /// <summary>
        /// Does nothing, so the asset stays in the load cache and later loads return it, while
        /// Unity frees its memory.
        /// </summary>
        public static void UnloadAsset(Object assetToUnload) { }
        /// <summary>
        /// The operation is finished before it is returned and nothing is freed, while Unity
        /// finishes it on a later frame.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Complete(); return op; }

        /// Forgets what was loaded, so that the next Load reads the files again (used between tests).
        public static void ResetCache() { s_loaded.Clear(); s_files = null; }
    }

    public class TextAsset : Object
    {
        readonly byte[] m_bytes;
        public TextAsset() : this("") { }
        public TextAsset(string text) { m_bytes = System.Text.Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { m_bytes = bytes; }
        public string text => System.Text.Encoding.UTF8.GetString(m_bytes).TrimStart('\uFEFF');
        public byte[] bytes => m_bytes;
        public long dataSize => m_bytes.Length;
        public override string ToString() => text;
    }
}
