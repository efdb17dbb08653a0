using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Assets.Project.Core.Scripts.Modding
{
    /// <summary>
    /// A mod's <c>mod.json</c>: who it is and what it needs. Read with <see cref="ModJson.ManifestSettings"/>
    /// (Newtonsoft.Json): the defaults stand for anything missing, so a mod made for an older
    /// version keeps working when a field is added. A file that does not parse at all still has to fail loudly.
    /// </summary>
    [Serializable]
    public class ModManifest
    {
        public const string FileName = "mod.json";

        [JsonProperty("id")] public string Id;
        [JsonProperty("name")] public string Name;
        [JsonProperty("author")] public string Author;
        [JsonProperty("description")] public string Description;

        /// <summary>Mod version, e.g. "1.2.0". Compared with <see cref="SemVersion"/>.</summary>
        [JsonProperty("version")] public string Version = "1.0.0";

        /// <summary>
        /// Game-version range the mod was made for, in <see cref="SemVersion.Satisfies"/> form: <c>">=0.1.0"</c>, 
        /// <c>"^0.1.0"</c>, <c>"~0.1"</c> or <c>"*"</c> (any version). Missing means any version.
        /// </summary>
        [JsonProperty("gameVersion")] public string GameVersion;

        /// <summary>
        /// Mods that must be present. Each entry is either an id or an id with a version range
        /// (<c>{ "id": "example.fruit_pack", "version": "^1.0.0" }</c>); when one is missing or out of
        /// range, this mod is not loaded either.
        /// </summary>
        [JsonProperty("dependencies")] public List<ModDependency> Dependencies = new List<ModDependency>();

        /// <summary>Ids this mod wants to be loaded after. They are honored only when present.</summary>
        [JsonProperty("loadAfter")] public List<string> LoadAfter = new List<string>();

        /// <summary>Ids this mod wants to be loaded before. They are honored only when present.</summary>
        [JsonProperty("loadBefore")] public List<string> LoadBefore = new List<string>();

        /// <summary>
        /// Falls back to the id when the name is null, empty or only whitespace.
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Id : Name;
    }

    /// <summary>
    /// A dependency entry. Writing just the id string is allowed; an object form with a version range is normalized here.
    /// </summary>
    [Serializable]
    [JsonConverter(typeof(ModDependencyConverter))]
    public class ModDependency
    {
        public string Id;
        public string Version;
    }

    /// <summary>Accepts a plain id string or an object form with id + version range.</summary>
    internal sealed class ModDependencyConverter : JsonConverter<ModDependency>
    {
        public override ModDependency ReadJson(JsonReader reader, Type objectType, ModDependency existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // A bare string is an id with no version range.
            if (reader.TokenType == JsonToken.String)
            {
                return new ModDependency { Id = (string)reader.Value };
            }

            if (reader.TokenType == JsonToken.StartObject)
            {
                ModDependency dep = new ModDependency();
                // Reads name/value pairs until the object ends. A numeric version such as 1
                // becomes the text "1". An unknown field throws, which fails the whole manifest.
                while (reader.Read() && reader.TokenType == JsonToken.PropertyName)
                {
                    string name = (string)reader.Value;
                    reader.Read();
                    if (name == "id")
                    {
                        dep.Id = reader.Value?.ToString();
                    }
                    else if (name == "version")
                    {
                        dep.Version = reader.Value?.ToString();
                    }
                    else
                    {
                        throw new JsonSerializationException($"campo desconhecido '{name}' em dependência");
                    }
                }
                return dep;
            }

            // A JSON null yields a null item in the list.
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            // Numbers, arrays and any other token are rejected.
            throw new JsonSerializationException("dependência deve ser um texto ou um objeto { id, version }");
        }

        public override void WriteJson(JsonWriter writer, ModDependency value, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("id");
            writer.WriteValue(value.Id);
            // The version is left out when empty, so an id-only dependency is written as just {
            // "id": ... }.
            if (!string.IsNullOrEmpty(value.Version))
            {
                writer.WritePropertyName("version");
                writer.WriteValue(value.Version);
            }
            writer.WriteEndObject();
        }
    }

    /// <summary>Where mods live: the built-in ones (StreamingAssets) and the player's (persistent data).</summary>
    public static class ModPaths
    {
        public static string BuiltInModsFolder => System.IO.Path.Combine(UnityEngine.Application.streamingAssetsPath, "Mods");
        public static string UserModsFolder => System.IO.Path.Combine(UnityEngine.Application.persistentDataPath, "Mods");
        public static string SettingsFile => System.IO.Path.Combine(UnityEngine.Application.persistentDataPath, "mods.json");

        /// <summary>
        /// Joins a mod folder and a path taken from a json file, and refuses anything that leaves the
        /// folder: absolute paths, a drive, and symbolic links mixed in. Without this, a mod could point at
        /// <c>../template/profile.json</c> and read another data folder.
        ///
        /// Validating the string is not enough on its own: a symlink inside the folder keeps the path
        /// "inside", and Unity follows it when reading. So each piece that already exists is checked with 
        /// <see cref="System.IO.FileAttributes.ReparsePoint"/>, at the moment the file is loaded, which is 
        /// as close to the read as this gets.
        /// </summary>
        public static bool TryResolveInside(string modRoot, string relativePath, out string fullPath, out string error)
        {
            fullPath = null;
            error = null;

            // Null, empty and whitespace-only paths are refused.
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                error = "empty path";
                return false;
            }

            // Backslashes become slashes, so a path written on Windows is checked the same way
            // everywhere. Any colon is refused, which covers drive letters such as C:.
            string normalized = relativePath.Replace('\\', '/');
            if (System.IO.Path.IsPathRooted(normalized) || normalized.StartsWith("/", StringComparison.Ordinal) || normalized.Contains(":"))
            {
                error = $"path '{relativePath}' must be relative to the mod folder";
                return false;
            }

            // The trailing separator keeps the prefix check exact. With root "/m/fruit/",
            // "/m/fruit_pack/a.json" does not match, though a bare "/m/fruit" would.
            string root = EnsureTrailingSeparator(System.IO.Path.GetFullPath(modRoot));
            // GetFullPath resolves "..". For example, root "/m/a/" with "../b/x.json" gives
            // "/m/b/x.json", which fails the check below.
            string candidate = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, normalized));

            // Case is ignored in this comparison.
            if (!candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                error = $"path '{relativePath}' leaves the mod folder";
                return false;
            }

            // The problem the string check above cannot see: a symlink inside the folder keeps the path
            // "inside", and Unity follows it when reading.
            if (IsReparsePointInside(root, candidate))
            {
                error = $"path '{relativePath}' goes through a shortcut/symbolic link, which is not allowed";
                return false;
            }

            fullPath = candidate;
            return true;
        }

        /// <summary>The path relative to the mod root, with <c>/</c>, for writing into error messages.</summary>
        public static string ToRelative(string modRoot, string fullPath)
        {
            string root = EnsureTrailingSeparator(System.IO.Path.GetFullPath(modRoot));
            string full = System.IO.Path.GetFullPath(fullPath);
            // A path outside the root comes back whole, with only its slashes turned.
            return (full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full.Substring(root.Length) : full)
                .Replace('\\', '/');
        }

        public static string EnsureTrailingSeparator(string path) =>
            path.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? path
                : path + System.IO.Path.DirectorySeparatorChar;

        /// <summary>True if any piece of the path, from <paramref name="candidate"/> up to (not including) <paramref name="root"/>, is a link.</summary>
        private static bool IsReparsePointInside(string root, string candidate)
        {
            try
            {
                string current = candidate;
                // Walks from the file up to the level just below the root; the root itself is not
                // checked here. Pieces that do not exist are passed over.
                while (current.Length > root.Length)
                {
                    if ((System.IO.File.Exists(current) || System.IO.Directory.Exists(current))
                        && (System.IO.File.GetAttributes(current) & System.IO.FileAttributes.ReparsePoint) != 0)
                    {
                        return true;
                    }

                    current = System.IO.Path.GetDirectoryName(current);
                    if (current == null)
                    {
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // Any error while reading attributes counts as a link, so the path is refused.
                return true; // can't check it → reject
            }

            return false;
        }
    }

    /// <summary>
    /// The player's choices: which mods are active and in what order. Written after each scan
    /// with the new mods added at the end.
    /// </summary>
    [Serializable]
    public class ModSettingsStore
    {
        [JsonProperty("mods")] public List<Entry> Mods = new List<Entry>();

        /// <summary>Loads the file, or an empty store if it doesn't exist (the first run).</summary>
        public static ModSettingsStore Load(string path, ModLog log)
        {
            try
            {
                if (System.IO.File.Exists(path))
                {
                    ModSettingsStore store = JsonConvert.DeserializeObject<ModSettingsStore>(
                        System.IO.File.ReadAllText(path), ModJson.ManifestSettings);
                    // A file holding only null gives no store and no warning; the empty default is
                    // used instead.
                    if (store != null)
                    {
                        // Entries that are null or have no id are dropped, so the lookups below
                        // can read e.Id.
                        store.Mods.RemoveAll(e => e == null || string.IsNullOrEmpty(e.Id));
                        return store;
                    }
                }
            }
            catch (Exception ex)
            {
                // After this fallback every mod counts as enabled. If any non-core mod exists,
                // LoadAll's AddMissing then rewrites the file.
                log.Warning(null, System.IO.Path.GetFileName(path), $"unreadable mod settings, using the default ({ex.Message})");
            }

            return new ModSettingsStore();
        }

        public void Save(string path, ModLog log)
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                System.IO.File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));
            }
            catch (Exception ex)
            {
                log.Warning(null, System.IO.Path.GetFileName(path), $"could not save the mod settings ({ex.Message})");
            }
        }

        public bool IsEnabled(string modId)
        {
            Entry entry = Mods.Find(e => e.Id == modId);
            // When one id has duplicate entries, the first one decides.
            return entry == null || entry.Enabled; // a mod not listed yet is enabled
        }

        /// <summary>Position of the saved order; mods not listed yet go to the end.</summary>
        public int PreferredIndex(string modId)
        {
            int index = Mods.FindIndex(e => e.Id == modId);
            // int.MaxValue puts every unlisted mod after all the listed ones.
            return index < 0 ? int.MaxValue : index;
        }

        /// <summary>Adds mods discovered since the last save, enabled, at the end, and returns whether it changed.</summary>
        public bool AddMissing(IEnumerable<ModInfo> mods)
        {
            bool changed = false;
            foreach (ModInfo mod in mods)
            {
                // The core never gets an entry, so it cannot be disabled from the file.
                if (mod.IsCore || Mods.Exists(e => e.Id == mod.Id))
                {
                    continue;
                }

                Mods.Add(new Entry { Id = mod.Id, Enabled = true });
                changed = true;
            }

            return changed;
        }

        public void SetEnabled(string modId, bool enabled)
        {
            Entry entry = Mods.Find(e => e.Id == modId);
            if (entry == null)
            {
                // An id not yet listed is appended, so it also takes the last preferred position.
                Mods.Add(new Entry { Id = modId, Enabled = enabled });
                return;
            }

            entry.Enabled = enabled;
        }

        [Serializable]
        public class Entry
        {
            [JsonProperty("id")] public string Id;
            /// <summary>
            /// An entry without "enabled" counts as enabled.
            /// </summary>
            [JsonProperty("enabled")] public bool Enabled = true;
        }
    }

    /// <summary>
    /// A version (<c>MAJOR.MINOR.PATCH</c>, with an optional prerelease) plus the comparisons needed
    /// by dependency ranges. Prerelease ordering follows SemVer: a version with a prerelease is lower
    /// than the same version without one (<c>0.2.0-alpha &lt; 0.2.0</c>), and the <c>v0.1.0-beta</c>
    /// form parses too.
    /// </summary>
    public readonly struct SemVersion : IComparable<SemVersion>
    {
        public readonly int Major;
        public readonly int Minor;
        public readonly int Patch;
        public readonly string Prerelease; // "" for a stable release

        public SemVersion(int major, int minor, int patch, string prerelease = "")
        {
            Major = major;
            Minor = minor;
            Patch = patch;
            // A null prerelease becomes "", so the Length checks below never see null.
            Prerelease = prerelease ?? "";
        }

        /// <summary>Parses "1.2.3", "v1.2.3", "1.2.3-beta.1" and the bare "1.2"; false on anything else.</summary>
        public static bool TryParse(string text, out SemVersion version)
        {
            version = default;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string value = text.Trim();
            // A leading "v" or "V" is dropped.
            if (value.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            {
                value = value.Substring(1);
            }

            string prerelease = "";
            // The text is cut at the first dash before looking for "+". So "1.2.3-rc+5" keeps
            // "rc+5" as its prerelease, while "1.2.3+5" drops the "+5".
            int dash = value.IndexOf('-');
            if (dash >= 0)
            {
                prerelease = value.Substring(dash + 1);
                value = value.Substring(0, dash);
            }

            int plus = value.IndexOf('+'); // build metadata, ignored
            if (plus >= 0)
            {
                value = value.Substring(0, plus);
            }

            string[] parts = value.Split('.');
            if (parts.Length == 0 || parts.Length > 3)
            {
                return false;
            }

            int[] numbers = new int[3];
            for (int i = 0; i < parts.Length; i++)
            {
                // NumberStyles.None allows digits only. Signs, spaces, empty parts such as "1..2",
                // and numbers past int.MaxValue all fail.
                if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
                {
                    return false;
                }
            }

            version = new SemVersion(numbers[0], numbers[1], numbers[2], prerelease);
            return true;
        }

        public int CompareTo(SemVersion other)
        {
            int result = Major.CompareTo(other.Major);
            if (result != 0)
            {
                return result;
            }

            result = Minor.CompareTo(other.Minor);
            if (result != 0)
            {
                return result;
            }

            result = Patch.CompareTo(other.Patch);
            if (result != 0)
            {
                return result;
            }

            bool hasPre = Prerelease.Length > 0;
            bool otherHasPre = other.Prerelease.Length > 0;

            if (hasPre != otherHasPre)
            {
                // Only reached when all three numbers match: "0.2.0-alpha" is below "0.2.0".
                return hasPre ? -1 : 1; // alpha < release
            }

            // Plain ordinal text comparison, so "alpha" < "beta" and "beta.10" < "beta.2".
            return string.CompareOrdinal(Prerelease, other.Prerelease);
        }

        public override string ToString() => Prerelease.Length > 0
            ? $"{Major}.{Minor}.{Patch}-{Prerelease}"
            : $"{Major}.{Minor}.{Patch}";

        // ------------------------------------------------------------------ ranges

        /// <summary>
        /// True if <paramref name="version"/> falls inside <paramref name="range"/>. The range is the
        /// manifest's <c>gameVersion</c> / a dependency's <c>version</c>: <c>">=0.1.0 &lt;0.2.0"</c>,
        /// <c>"^0.1.2"</c>, <c>"~0.1"</c>, <c>"0.1.2"</c> or <c>"*"</c>; comparators separated by spaces or
        /// commas are ANDed, <c>||</c> ranges are unsupported.
        /// Unparseable ranges return false and fill <paramref name="error"/>.
        /// </summary>
        public static bool Satisfies(SemVersion version, string range, out string error)
        {
            error = null;
            // Null, blank or "*" means any version.
            if (string.IsNullOrWhiteSpace(range) || range.Trim() == "*")
            {
                return true;
            }

            // An operator must touch its version. ">= 0.1.0" splits into ">=" and "0.1.0", and the
            // bare ">=" fails to parse.
            foreach (string part in range.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string op = ReadOperator(part);
                // Parts are checked in order. A failing comparator returns false before a later
                // unparseable part is reached, and error then stays null.
                if (!TryParse(part.Substring(op.Length), out SemVersion bound))
                {
                    error = $"invalid version range: '{range}'";
                    return false;
                }

                // Prerelease counts here: 0.2.0-alpha does not satisfy ">=0.2.0".
                int cmp = version.CompareTo(bound);
                // "~0.1" accepts 0.1.0 and any later 0.1.x. "^" keeps only the major fixed, so
                // "^0.1.2" also accepts 0.9.0. "=" and no operator both require an exact match.
                bool ok = op switch
                {
                    ">=" => cmp >= 0,
                    ">" => cmp > 0,
                    "<=" => cmp <= 0,
                    "<" => cmp < 0,
                    "~" => cmp >= 0 && version.Major == bound.Major && version.Minor == bound.Minor, // patch-compatible
                    "^" => cmp >= 0 && version.Major == bound.Major,                                  // caret-compatible
                    _ => cmp == 0
                };

                if (!ok)
                {
                    return false;
                }
            }

            return true;
        }

        private static string ReadOperator(string constraint)
        {
            // The two-character operators are tried first, so ">=1.0" is not read as ">" followed
            // by "=1.0".
            string[] operators = { ">=", "<=", ">", "<", "^", "~", "=" };
            foreach (string op in operators)
            {
                if (constraint.StartsWith(op, StringComparison.Ordinal))
                {
                    return op;
                }
            }
            return "";
        }
    }
}
