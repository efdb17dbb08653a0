/*
 * Plugs enemy definitions into the mod content pipeline: the loader registers itself with
 * ModManager once assemblies load, and the shared base class calls the overrides. Built-in enemies
 * come from EnemyDatabase. In mod JSON, each loot item reference is rewritten to a fully resolved
 * id, and malformed loot lists throw. After populating, each definition's id is set from its
 * registry key. Validation only warns, about loot items missing from ItemCatalog and about
 * non-core enemies without a model prefab.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Assets.Project.Core.Scripts.Content;
using Assets.Project.Core.Scripts.Modding;
using Assets.Project.Enemies.Scripts.Data;
using Assets.Project.Items.Scripts;
using Assets.Project.Items.Scripts.Loot;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Assets.Project.Enemies.Scripts.Modding
{
    public sealed class EnemyContentLoader : DefinitionLoader<EnemyDefinition>
    {
        /// <summary>
        /// AfterAssembliesLoaded runs before the first scene loads, with no instance or call
        /// needed.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        private static void Register() =>
            ModManager.RegisterLoader(new EnemyContentLoader());

        /// <summary>
        /// Also used as the category of the warnings logged in Validate.
        /// </summary>
        public override string Folder => "enemies";
        public override int Order => 100;

        protected override ContentRegistry<EnemyDefinition> Registry => EnemyCatalog.Registry;

        /// <summary>
        /// An iterator, so the database is read only when the base enumerates it. A missing
        /// database yields no built-ins. Null entries are skipped silently, entries without an id
        /// are warned about and skipped, and the rest are keyed by their id.
        /// </summary>
        protected override IEnumerable<KeyValuePair<string, EnemyDefinition>> GetBuiltInContent(
            ContentLoadContext context)
        {
            var database = EnemyDatabase.Instance;
            if (database == null) yield break;

            foreach (var definition in database.Definitions)
            {
                if (definition == null) continue;
                if (string.IsNullOrEmpty(definition.Id))
                {
                    context.Log.Warning("core", definition.name,
                        "definição de inimigo sem id; ignorada");
                    continue;
                }

                yield return new KeyValuePair<string, EnemyDefinition>(definition.Id, definition);
            }
        }

        protected override void ApplySpecialFields(
            JObject data, EnemyDefinition target, ModContentFile file, ContentLoadContext context)
        {
            // Missing rewards, non-object rewards or absent loot leave the JSON untouched. Only a
            // loot value of the wrong type is an error.
            if (!(data["rewards"] is JObject rewards) || rewards["loot"] == null) return;

            if (!(rewards["loot"] is JArray drops))
                throw new InvalidDataException("\"rewards.loot\" precisa ser uma lista");

            for (var i = 0; i < drops.Count; i++)
            {
                // Entries that are not objects, or that have no item, are left as they are.
                if (!(drops[i] is JObject drop) || drop["item"] == null) continue;

                if (drop["item"].Type != JTokenType.String)
                    throw new InvalidDataException(
                        $"\"rewards.loot[{i}].item\" precisa ser um texto");

                // The name is resolved relative to the mod that owns the file, against the item
                // registry. A failed lookup throws and names the index of the entry.
                if (!context.TryResolveReference<ItemData>((string)drop["item"], file.Mod,
                        ItemCatalog.Registry, out var full, out var error))
                    throw new InvalidDataException($"\"rewards.loot[{i}].item\": {error}");

                // Writing the resolved id back into the token changes the JSON itself, so anything
                // that reads it later sees the full id.
                drop["item"] = full;
            }
        }

        /// <summary>
        /// Makes the definition's id match its registry key, whatever the data supplied.
        /// </summary>
        protected override void AfterPopulate(string id, EnemyDefinition target) =>
            target.id = id;

        /// <summary>
        /// Runs once per registered entry. Problems found here are logged as warnings and never
        /// reject the entry.
        /// </summary>
        protected override void Validate(
            ContentRegistry<EnemyDefinition>.Entry entry, ContentLoadContext context)
        {
            var drops = entry.Value.rewards?.loot;
            if (drops != null) foreach (var drop in drops)
            {
                if (drop == null || string.IsNullOrWhiteSpace(drop.item)) continue;

                // Ids without a namespace default to core. An id that cannot be normalized counts
                // as missing.
                if (!ContentId.TryNormalize(drop.item, out var refId, out _, "core")
                    || !ItemCatalog.Registry.Contains(refId))
                    context.Log.Warning(entry.SourceMod, Folder,
                        $"{entry.Id}: item de loot '{drop.item}' não existe e não vai cair");
            }
            
            // Core enemies are exempt from the model check.
            if (entry.SourceMod == "core") return;
            if (entry.Value.visual.modelPrefab == null) context.Log.Warning(
                entry.SourceMod, Folder,
                $"{entry.Id} não tem modelo e vai ficar invisível. " +
                "Use \"extends\" com um inimigo existente.");
        }
    }
}
