using System.Collections.Generic;
using Assets.Project.Core.Scripts.Combat;
using Assets.Project.Core.Scripts.Content;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Modding
{
    /// <summary>
    /// Loads the spell definitions: the built-in ones from <c>Resources/Spells</c>, then the mods'
    /// <c>spells/</c> json files on top. The id, cost, speed, range and icon live in the json.
    /// </summary>
    public sealed class SpellContentLoader : DefinitionLoader<SpellDefinition>
    {
        /// <summary>Registered before any scene loads, so the catalogs can resolve before their first use.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        private static void Register()
        {
            // RegisterLoader drops a second loader of this type, so running this hook again adds
            // nothing.
            ModManager.RegisterLoader(new SpellContentLoader());
        }

        public override string Folder => "spells";

        /// <summary>
        /// Runs after LanguageContentLoader, whose Order is -100.
        /// </summary>
        public override int Order => 5;

        protected override ContentRegistry<SpellDefinition> Registry => SpellCatalog.Registry;

        protected override IEnumerable<KeyValuePair<string, SpellDefinition>> GetBuiltInContent(ContentLoadContext context)
        {
            SpellDefinition[] defaults = Resources.LoadAll<SpellDefinition>("Spells");
            foreach (SpellDefinition definition in defaults)
            {
                // Assets with an empty id are skipped.
                if (definition != null && definition.Id.Length > 0)
                {
                    yield return new KeyValuePair<string, SpellDefinition>(definition.Id, definition);
                }
            }
        }

        protected override void AfterPopulate(string id, SpellDefinition target)
        {
            // The id the entry is loaded under overwrites any id set in the data.
            target.spellId = id;
            // A negative mana cost becomes 0, and speed and range are kept at 1 or more.
            target.manaCost = Mathf.Max(0f, target.manaCost);
            target.speed = Mathf.Max(1f, target.speed);
            target.range = Mathf.Max(1f, target.range);
        }

        protected override void ApplySpecialFields(JObject data, SpellDefinition target, ModContentFile file, ContentLoadContext context)
        {
            string icon = TakeString(data, "icon");
            if (icon != null)
            {
                target.icon = ModAssets.LoadSprite(ResolveModFile(file, icon), 100f);
            }
        }

        protected override void Validate(ContentRegistry<SpellDefinition>.Entry entry, ContentLoadContext context)
        {
            // Spells need no extra checks.
        }
    }
}
