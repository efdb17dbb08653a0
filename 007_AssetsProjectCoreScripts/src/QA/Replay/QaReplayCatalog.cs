/*
 * Maps assets to string keys and back for replay data, using a serialized entry list that is
 * indexed on first use. Key turns an asset into its key. Resolve turns a key into an asset and can
 * load it from Resources on demand. Original finds the catalog asset that matches a runtime copy
 * by type and name. A name lookup gives null when two entries share the same type and name.
 */
namespace Assets.Project.Core.Scripts.QA.Replay
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    public sealed class QaReplayCatalog : ScriptableObject
    {
        public const string ResourceName = "QaReplayCatalog";
        [Serializable] public struct Entry { public UnityEngine.Object asset; public string key; public string name; public string type; public string resource; }
        public Entry[] entries = Array.Empty<Entry>();
        public string contentHash;

        private Dictionary<UnityEngine.Object, string> keys;
        private Dictionary<string, UnityEngine.Object> assets;
        private Dictionary<string, UnityEngine.Object> names;
        private Dictionary<string, string> nameKeys;
        private Dictionary<string, Entry> byKey;

        /// <summary>
        /// Builds the lookup maps once and returns at once on later calls, so entries changed after
        /// the first lookup are not seen.
        /// </summary>
        private void Index()
        {
            if (keys != null) return;
            keys = new Dictionary<UnityEngine.Object, string>();
            assets = new Dictionary<string, UnityEngine.Object>();
            names = new Dictionary<string, UnityEngine.Object>();
            nameKeys = new Dictionary<string, string>();
            byKey = new Dictionary<string, Entry>();
            foreach (var entry in entries)
            {
                if (!string.IsNullOrEmpty(entry.key)) byKey[entry.key] = entry;
                if (!string.IsNullOrEmpty(entry.key) && entry.name != null && entry.type != null)
                {
                    // The type text before the first comma drops the assembly part. For example,
                    // "UnityEngine.Texture2D, UnityEngine" with name "Grass" gives
                    // "UnityEngine.Texture2D:Grass". A second entry with the same name stores null
                    // to mark the name as ambiguous.
                    var name = entry.type.Split(',')[0] + ":" + entry.name;
                    nameKeys[name] = nameKeys.ContainsKey(name) ? null : entry.key;
                }
                // Entries without a loaded asset still fill byKey and nameKeys, so they can still
                // resolve through Resources.
                if (entry.asset == null || string.IsNullOrEmpty(entry.key)) continue;
                keys[entry.asset] = entry.key;
                assets[entry.key] = entry.asset;
                var composite = entry.asset.GetType().FullName + ":" + entry.asset.name;
                names[composite] = names.ContainsKey(composite) ? null : entry.asset;
            }
        }

        public string Key(UnityEngine.Object asset)
        {
            Index();
            if (asset == null) return null;
            if (keys.TryGetValue(asset, out var key)) return key;
            // Only textures and sprites fall back to a type-and-name match when the exact object
            // is not listed.
            return asset is Texture or Sprite && nameKeys.TryGetValue(asset.GetType().FullName + ":" + asset.name, out key) ? key : null;
        }

        public UnityEngine.Object Resolve(string key)
        {
            Index();
            if (key == null) return null;
            if (assets.TryGetValue(key, out var asset) && asset != null) return asset;
            // On a miss, loads from Resources using the entry's type and caches the result for
            // later calls. An unknown type gives null.
            if (byKey.TryGetValue(key, out var entry) && !string.IsNullOrEmpty(entry.resource))
            {
                var type = Type.GetType(entry.type);
                if (type != null)
                {
                    asset = Resources.Load(entry.resource, type);
                    if (asset != null) assets[key] = asset;
                }
            }
            return asset;
        }

        public UnityEngine.Object Original(UnityEngine.Object asset)
        {
            Index();
            // Strips the " (Instance)" suffix from the name so that a runtime copy maps back to
            // the catalog asset with the same runtime type and name.
            return asset != null && names.TryGetValue(asset.GetType().FullName + ":" + asset.name.Replace(" (Instance)", ""), out var source) ? source : null;
        }

        public static string EditorKey(UnityEngine.Object asset)
        {
            // Always returns null here.
            return null;
        }

        /// <summary>
        /// Handles only built-in keys. A mesh loads by its name plus ".fbx". A texture picks a
        /// default texture by substring, tested in the order white, black, gray, normal, so
        /// "builtin:Texture2D:DefaultWhite" returns the white texture. Any other key gives null.
        /// </summary>
        public static UnityEngine.Object EditorResolve(string key)
        {
            if (key == null) return null;
            if (key.StartsWith("builtin:Mesh:", StringComparison.Ordinal))
                return Resources.GetBuiltinResource<Mesh>(key.Substring("builtin:Mesh:".Length) + ".fbx");
            if (key.StartsWith("builtin:Texture2D:", StringComparison.Ordinal))
            {
                var name = key.Substring("builtin:Texture2D:".Length).ToLowerInvariant();
                if (name.Contains("white")) return Texture2D.whiteTexture;
                if (name.Contains("black")) return Texture2D.blackTexture;
                if (name.Contains("gray") || name.Contains("grey")) return Texture2D.grayTexture;
                if (name.Contains("normal") || name.Contains("bump")) return Texture2D.normalTexture;
            }
            return null;
        }
    }
}
