using System.Collections.Generic;
using Assets.Project.Core.Scripts.Content;
using Assets.Project.Core.Scripts.Modding;
using UnityEngine;

namespace Assets.Project.Items.Scripts
{
    // Itens são os primeiros conteúdos tipados: ContentRegistry<ItemData> guarda o id
    // resolvido para o ScriptableObject autoritativo e nunca deixa id vazio, duplicado
    // ou sobrescrito escapar. Resources/Items continua sendo a origem Core, lida sem
    // FindObjectOfType e sem depender de cena.
    public static class ItemCatalog
    {
        public const string Kind = "item";
        public const string ResourcesFolder = "Items";

        public static ContentRegistry<ItemData> Registry { get; } = new ContentRegistry<ItemData>(Kind);

        static Dictionary<string, ItemData> _editorLookup;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Módulos podem registrar itens depois da inicialização global derrubar o
            // runtime; sem isto, partidas em série reaproveitariam esse catálogo antigo.
            Registry.Clear();
            _editorLookup = null;
        }

        public static ItemData Find(string id)
        {
            // A null or empty id resolves to null without touching the registry or Resources.
            if (string.IsNullOrEmpty(id)) return null;
            // Once mods are initialized the registry is the only source, and the Resources lookup
            // below is no longer consulted.
            if (ModManager.IsInitialized) return Registry.Get(id);

            // Durante Awake dos bootstraps o ModManager ainda não existe: leitura
            // direta e determinística dos assets Core, sem qualquer lookup de cena.
            if (!ContentId.TryNormalize(id, out var key, out _)) return null;
            // The key is normalized the same way ItemData.Id is, so an id with or without the
            // "core:" prefix finds the same asset.
            return BuiltInLookup().TryGetValue(key, out var data) ? data : null;
        }

        // Equipamento referencia o id, não o asset: o item pode ter sido editado
        // depois, então o consumidor revalida contra o catálogo atual antes de usar.
        public static ItemData Canonical(ItemData data)
        {
            // Falls back to the asset passed in when mods are not ready or the registry no longer
            // knows the id.
            if (data == null || !ModManager.IsInitialized) return data;
            var current = Registry.Get(data.itemId);
            return current != null ? current : data;
        }

        // Descoberta para quem precisa varrer tudo (minimapa, editor, save).
        public static IEnumerable<string> KnownIds()
        {
            // Before initialization these are only the Resources ids, never items registered
            // later.
            if (!ModManager.IsInitialized) return BuiltInLookup().Keys;
            return Registry.Ids;
        }

        // Editor (modo de edição) não roda bootstraps, então o catálogo de play mode
        // ainda não foi montado: um lookup próprio de Resources mantém o inventário do
        // editor funcional sem reintroduzir escaneamentos por item.
        internal static Dictionary<string, ItemData> BuiltInLookup()
        {
            // The cache is reused only in play mode; in edit mode every call reloads Resources, so
            // asset edits show up.
            if (_editorLookup != null && Application.isPlaying) return _editorLookup;

            var lookup = new Dictionary<string, ItemData>();
            foreach (var data in Resources.LoadAll<ItemData>(ResourcesFolder))
            {
                // Assets without an Id are skipped, and for a repeated Id the first asset loaded
                // wins with no warning.
                if (data == null || string.IsNullOrEmpty(data.Id) || lookup.ContainsKey(data.Id)) continue;
                lookup[data.Id] = data;
            }
            _editorLookup = lookup;
            return lookup;
        }
    }
}
