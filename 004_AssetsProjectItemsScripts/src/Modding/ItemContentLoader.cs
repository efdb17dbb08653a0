/*
 * Registers the item loader that fills ItemCatalog.Registry from the Items resources and from mod
 * "items" folders. Built-in assets with a null or empty Id are logged and skipped. For mod JSON,
 * ApplySpecialFields handles the fields that need resolving against the mod's files or against
 * items already registered. AfterPopulate then fixes the id and clamps the numeric fields.
 * Validate warns about mod items lacking a name or an icon.
 */
using System.Collections.Generic;
using System.IO;
using Assets.Project.Core.Scripts.Content;
using Assets.Project.Core.Scripts.Modding;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Assets.Project.Items.Scripts.Modding
{
    /// <summary>
    /// Itens → <c>Resources/Items/*.asset</c> + <c>items/</c> nos mods.
    ///
    /// Três campos não são onde um JSON os esperaria — <c>icon</c> é um <see cref="Sprite"/>,
    /// <c>model</c> e <c>animationsFrom</c> referenciam outros <see cref="ItemData"/>:
    ///
    ///   icon            "icon.png" relativo ao mod
    ///   model           "core:shortcard_prim" — usa o prefab de outro item
    ///   animationsFrom  "core:katana" — reaproveita o MOVESET e o animator de outro item.
    ///                   Só o que define a ANIMAÇÃO viaja — o resto continua
    ///                   o do próprio item.
    /// </summary>
    public sealed class ItemContentLoader : DefinitionLoader<ItemData>
    {
        /// <summary>
        /// Runs once assemblies are loaded, so the item loader is known to ModManager alongside the
        /// armor-set loader.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        private static void Register() => ModManager.RegisterLoader(new ItemContentLoader());

        public override string Folder => "items";
        public override int Order => 0;
        protected override ContentRegistry<ItemData> Registry => ItemCatalog.Registry;

        protected override IEnumerable<KeyValuePair<string, ItemData>> GetBuiltInContent(ContentLoadContext context)
        {
            foreach (ItemData definition in Resources.LoadAll<ItemData>("Items"))
            {
                if (definition == null)
                    continue;
                if (string.IsNullOrEmpty(definition.Id))
                {
                    context.Log.Warning("core", definition.name, $"item sem itemId válido ('{definition.itemId}'); ignorado");
                    continue;
                }
                yield return new KeyValuePair<string, ItemData>(definition.Id, definition);
            }
        }

        protected override void ApplySpecialFields(JObject data, ItemData target, ModContentFile file, ContentLoadContext context)
        {
            // A null result means the field was not given, so the target keeps whatever icon it
            // already had, for example one inherited through "extends". The path is resolved
            // relative to the mod that owns the file.
            string icon = TakeString(data, "icon");
            if (icon != null)
                target.icon = ModAssets.LoadSprite(ResolveModFile(file, icon), 100f);

            string model = TakeString(data, "model");
            if (model != null)
                target.itemModel = ResolveItem(model, file, context, "model").itemModel;

            string animationsFrom = TakeString(data, "animationsFrom");
            if (animationsFrom != null)
            {
                // These seven fields are copied together so the moveset, the animator overrides,
                // the weapon category, the dual-wield settings and the grip stay consistent with
                // each other. Everything else on the target keeps its own value.
                ItemData source = ResolveItem(animationsFrom, file, context, "animationsFrom");
                target.weaponAnimatorOverride = source.weaponAnimatorOverride;
                target.weaponCategory = source.weaponCategory;
                target.moveset = source.moveset;
                target.dualWield = source.dualWield;
                target.dualWieldMoveset = source.dualWieldMoveset;
                target.dualWieldAnimatorOverride = source.dualWieldAnimatorOverride;
                target.reverseGrip = source.reverseGrip;
            }
        }

        protected override void AfterPopulate(string id, ItemData target)
        {
            // itemId stores the short form of the full registry id as produced by
            // ContentId.ToShortString, while the registry keeps the full id as its key.
            target.itemId = ContentId.ToShortString(id);
            // The stack size must be at least 1 and the attribute requirements must not be
            // negative. For example, maxStackSize 0 becomes 1 and requiredStrength -5 becomes 0.
            target.maxStackSize = Mathf.Max(1, target.maxStackSize);
            target.requiredStrength = Mathf.Max(0, target.requiredStrength);
            target.requiredDexterity = Mathf.Max(0, target.requiredDexterity);
            target.requiredIntelligence = Mathf.Max(0, target.requiredIntelligence);
        }

        protected override void Validate(ContentRegistry<ItemData>.Entry entry, ContentLoadContext context)
        {
            // Core items are not checked; only mod entries produce these warnings.
            if (entry.SourceMod == "core")
                return;
            ItemData definition = entry.Value;
            if (string.IsNullOrWhiteSpace(definition.itemName))
                context.Log.Warning(entry.SourceMod, Folder, $"{entry.Id} não tem \"itemName\"");
            // A null icon covers both cases: no "icon" field and nothing inherited. That is why
            // the message names both sources.
            if (definition.icon == null)
                context.Log.Warning(entry.SourceMod, Folder, $"{entry.Id} não tem ícone (\"icon\" ou \"extends\")");
        }

        /// <summary>
        /// Resolves raw relative to the mod that owns the file. On failure it throws
        /// InvalidDataException with the field name in front, e.g. "\"model\": " followed by the
        /// resolver's error. On success it returns the registered item for the resolved id.
        /// </summary>
        private ItemData ResolveItem(string raw, ModContentFile file, ContentLoadContext context, string field)
        {
            if (!context.TryResolveReference(raw, file.Mod, Registry, out string resolvedId, out string error))
                throw new InvalidDataException($"\"{field}\": {error}");
            return Registry.Get(resolvedId);
        }
    }
}
