/*
 * Registers an armor-set loader that fills ArmorSetCatalog.Registry from the ArmorSets resources
 * and from mod "armor_sets" folders. Built-in assets without a usable id are logged and skipped.
 * Every populated set gets its id written back and its bonus list normalized. Mod sets missing a
 * display name are warned about.
 */
using System.Collections.Generic;
using Assets.Project.Core.Scripts.Content;
using Assets.Project.Core.Scripts.Modding;
using Assets.Project.Items.Scripts.Equipment;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Assets.Project.Items.Scripts.Modding
{
    /// <summary>
    /// Conjuntos de armadura → <c>Resources/ArmorSets/*.asset</c> + <c>armor_sets/</c> nos mods.
    /// Chega depois dos itens, cujos <c>setId</c> as peças referenciam.
    /// </summary>
    public sealed class ArmorSetContentLoader : DefinitionLoader<ArmorSetDefinition>
    {
        /// <summary>
        /// Registration runs once assemblies are loaded, so ModManager already holds this loader
        /// before any scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        private static void Register() => ModManager.RegisterLoader(new ArmorSetContentLoader());

        public override string Folder => "armor_sets";
        public override int Order => 1;
        protected override ContentRegistry<ArmorSetDefinition> Registry => ArmorSetCatalog.Registry;

        protected override IEnumerable<KeyValuePair<string, ArmorSetDefinition>> GetBuiltInContent(ContentLoadContext context)
        {
            foreach (ArmorSetDefinition definition in Resources.LoadAll<ArmorSetDefinition>("ArmorSets"))
            {
                if (definition == null)
                    continue;
                // An empty Id is logged under the asset's own name and skipped, so nothing is
                // registered under an empty key.
                if (definition.Id.Length == 0)
                {
                    context.Log.Warning("core", definition.name, $"conjunto sem setId válido ('{definition.setId}'); ignorado");
                    continue;
                }
                yield return new KeyValuePair<string, ArmorSetDefinition>(definition.Id, definition);
            }
        }

        protected override void AfterPopulate(string id, ArmorSetDefinition target)
        {
            // The registry id is written back into setId, so the asset always reports the key it
            // is stored under, whatever the source file said.
            target.setId = id;
            if (target.bonuses == null)
                target.bonuses = new List<ArmorSetBonus>();
            // Null entries are dropped before the loop so the clamping below never dereferences a
            // null bonus. A missing list becomes empty rather than staying null.
            target.bonuses.RemoveAll(bonus => bonus == null);
            foreach (ArmorSetBonus bonus in target.bonuses)
            {
                // Each bonus needs at least one piece and a chance in [0,1]. For example, pieces 0
                // becomes 1, arrowSaveChance 1.5 becomes 1 and -0.2 becomes 0.
                bonus.pieces = Mathf.Max(1, bonus.pieces);
                bonus.arrowSaveChance = Mathf.Clamp01(bonus.arrowSaveChance);
            }
        }

        protected override void Validate(ContentRegistry<ArmorSetDefinition>.Entry entry, ContentLoadContext context)
        {
            // Built-in "core" sets are exempt. Only mod entries get the missing-displayName
            // warning.
            if (entry.SourceMod == "core")
                return;
            if (string.IsNullOrWhiteSpace(entry.Value.displayName))
                context.Log.Warning(entry.SourceMod, Folder, $"{entry.Id} não tem \"displayName\"");
        }
    }
}
