using System.Collections.Generic;
using System.Linq;
using Assets.Project.Core.Scripts.Modding;
using UnityEngine;

namespace Assets.Project.Items.Scripts
{
    // Fachada estável do catálogo de itens. O catálogo autoritativo é
    // ItemCatalog.Registry (ContentRegistry<ItemData>: duplicados viram erro com
    // origem, sem referência nula, só leitura pública); esta classe mantém as
    // consultas usadas pelo jogo e popula o catálogo uma única vez, mesmo se
    // houver mais de uma instância na cena.
    public class ItemDatabase : MonoBehaviour
    {
        /// <summary>
        /// Only the instance that survives Awake is assigned here; duplicates destroy their own
        /// GameObject.
        /// </summary>
        public static ItemDatabase Instance { get; private set; }

        [Header("Item Database")]
        [Tooltip("Opcional: itens fora de Resources/Items. Prefira colocar os itens lá.")]
        [SerializeField] private List<ItemData> allItems = new List<ItemData>(); // If you don't want to use Resources folder

        private void Awake()
        {
            // Singleton
            if (Instance != null && Instance != this)
            {
                // This destroys the whole GameObject, including any other components on it, not
                // just this script.
                Destroy(gameObject);
                return;
            }
            Instance = this;

            // Catálogo montado aqui, na inicialização Core, antes de qualquer mod
            // ou outro bootstrap consultar itens.
            ModManager.Initialize();
            // Runs after ModManager.Initialize, so Find already reads the registry, and Resources
            // items are registered before these Inspector entries.
            RegisterInspectorItems();

            Debug.Log($"ItemDatabase initialized with {ItemCatalog.Registry.Count} items");
        }

        void OnDestroy()
        {
            // Clear only when this instance owns the singleton.
            if (Instance == this)
                Instance = null;
        }

        // Itens da Inspector (campo allItems) agora passam pelo registro tipado,
        // com a mesma governança dos itens de Resources: duplicados viram erro em
        // vez de sobrescrita silenciosa, e os de Resources entram antes, como Core.
        private void RegisterInspectorItems()
        {
            foreach (var item in allItems)
            {
                if (item == null || string.IsNullOrEmpty(item.Id)) continue;
                // The TryAdd result is ignored, so a rejected entry only surfaces through the
                // registry itself.
                ItemCatalog.Registry.TryAdd(item.Id, item, "core");
            }
        }

        public ItemData GetItemData(string itemId)
        {
            return ItemCatalog.Find(itemId);
        }

        public Item CreateItem(string itemId, int quantity = 1)
        {
            ItemData data = GetItemData(itemId);
            if (data == null)
            {
                Debug.LogError($"Item not found: {itemId}");
                return null;
            }
            return data.CreateItem(quantity);
        }

        public List<ItemData> GetItemsByType(ItemType type)
        {
            // Every query below reads only registered items and has no Resources fallback, unlike
            // Find.
            return AllItems().Where(item => item.itemType == type).ToList();
        }

        public List<ItemData> GetEquipmentBySlot(EquipmentSlot slot)
        {
            return AllItems().Where(item => item.itemType == ItemType.Equipment && item.equipmentSlot == slot).ToList();
        }

        public List<ItemData> GetItemsByRarity(ItemRarity rarity)
        {
            return AllItems().Where(item => item.rarity == rarity).ToList();
        }

        public List<ItemData> SearchItemsByName(string searchTerm)
        {
            // A null or empty term returns an empty list, not every item.
            if (string.IsNullOrEmpty(searchTerm))
                return new List<ItemData>();

            // Both sides are lowercased, so the match is a case-insensitive substring, e.g.
            // "Sword" matches "Iron sword". Items without a name never match.
            searchTerm = searchTerm.ToLower();
            return AllItems().Where(item => item.itemName != null && item.itemName.ToLower().Contains(searchTerm)).ToList();
        }

        public List<ItemData> GetAllItems()
        {
            return AllItems().ToList();
        }

        // Registro por asset em tempo de execução. Mantido como API pública: item
        // já registrado é ignorado em vez de sobrescrito em silêncio.
        public void RegisterItem(ItemData itemData)
        {
            if (itemData == null || string.IsNullOrEmpty(itemData.Id)) return;
            // Tagged "runtime" as the source, unlike the "core" Inspector entries.
            ItemCatalog.Registry.TryAdd(itemData.Id, itemData, "runtime");
        }

        public bool ItemExists(string itemId)
        {
            return GetItemData(itemId) != null;
        }

        public int GetItemCount()
        {
            return ItemCatalog.Registry.Count;
        }

        static IEnumerable<ItemData> AllItems()
        {
            // Null assets are filtered out for the queries, but GetItemCount reports the raw
            // registry count.
            return ItemCatalog.Registry.Values.Where(item => item != null);
        }
    }
}
