using System.Collections.Generic;
using System.IO;
using Assets.Project.Core.Scripts.Modding;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Localization
{
    /// <summary>
    /// The mods bring the translations: <c>lang/&lt;language&gt;/&lt;whatever&gt;.json</c> maps the English text
    /// to what that language shows. A translation by a later mod wins over an earlier one for the same
    /// text, and a game without that language keeps the English.
    /// </summary>
    public sealed class LanguageContentLoader : IContentLoader
    {
        /// <summary>Registered before any scene loads, so the tables are full from the first one.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        private static void Register()
        {
            ModManager.RegisterLoader(new LanguageContentLoader());
        }

        public string Folder => "lang";

        /// <summary>Runs before the other loaders.</summary>
        public int Order => -100;

        public void BeginLoad(ContentLoadContext context)
        {
            // The tables are emptied on every load, so translations from a mod no longer active do
            // not survive a reload. If this throws, the loader reads no files.
            Loc.ClearTables();
        }

        public void LoadFile(ModContentFile file, ContentLoadContext context)
        {
            string language = LanguageOf(file.RelativePath);

            // A file whose root is not an object is rejected as a whole.
            if (!(ModJson.Parse(file.ReadText()) is JObject map))
            {
                context.Log.Error(file.Mod.Id, file.RelativePath, "o arquivo de idioma precisa ser um objeto { \"texto\": \"tradução\" }");
                return;
            }

            List<KeyValuePair<string, string>> translations = new List<KeyValuePair<string, string>>(map.Count);
            foreach (JProperty property in map.Properties())
            {
                // A value that is not a string is skipped on its own; the rest of the file still
                // loads.
                if (property.Value.Type != JTokenType.String)
                {
                    context.Log.Warning(file.Mod.Id, file.RelativePath, $"'{property.Name}' ignorado: a tradução precisa ser texto");
                    continue;
                }

                translations.Add(new KeyValuePair<string, string>(property.Name, (string)property.Value));
            }

            Loc.AddTranslations(language, translations);
        }

        public void EndLoad(ContentLoadContext context)
        {
            // Text already on screen is shown again with the new tables.
            Loc.Refresh();
        }

        /// <summary>The folder under <c>lang/</c>: <c>lang/pt-BR/berries.json</c> is the Portuguese one.</summary>
        internal static string LanguageOf(string relativePath)
        {
            string normalized = relativePath.Replace('\\', '/');
            // For "lang/pt-BR/berries.json", langIndex is 5 and the next slash is at 10, giving
            // "pt-BR". Deeper files such as "lang/pt-BR/a/b.json" give "pt-BR" too.
            int langIndex = normalized.IndexOf('/') + 1; // "lang/…"
            int slash = normalized.IndexOf('/', langIndex);
            // Without a second slash, the file name is the language: "lang/pt-BR.json" gives
            // "pt-BR".
            return slash < 0 ? Path.GetFileNameWithoutExtension(normalized) : normalized.Substring(langIndex, slash - langIndex);
        }
    }
}
