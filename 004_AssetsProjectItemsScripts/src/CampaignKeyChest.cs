/*
 * Places one key item into a world chest and records in Storage.World, keyed by pickupId, when the
 * player has taken it. Seed runs one frame after Start and again on each GameLoadedEvent, so
 * Configure must set the ids before then; an empty pickupId makes Seed do nothing. Seed also
 * subscribes Changed to the chest's inventory, which marks the key as picked once it leaves a
 * seeded chest.
 */
using System.Collections;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Items.Scripts.Inventory;
using UnityEngine;

namespace Assets.Project.Items.Scripts
{
    [RequireComponent(typeof(WorldContainer))]
    public sealed class CampaignKeyChest : MonoBehaviour
    {
        [SerializeField] private string itemId;
        [SerializeField] private string pickupId;
        private System.IDisposable loaded;
        private WorldContainer chest;
        private Inventory.Inventory observed;
        private string Picked { get { return "core:picked/" + pickupId; } }
        private string Seeded { get { return "core:chest_seed/" + pickupId; } }
        public void Configure(string item, string pickup) { itemId = item; pickupId = pickup; }
        private void OnEnable() { loaded = EventBus.Subscribe<GameLoadedEvent>(_ => Seed()); }
        private IEnumerator Start() { yield return null; Seed(); }
        private void OnDisable() { loaded?.Dispose(); loaded = null; if (observed != null) observed.OnContainerChanged -= Changed; observed = null; }
        private void Seed()
        {
            chest = GetComponent<WorldContainer>(); var inventory = chest.GetInventory();
            if (inventory == null || string.IsNullOrEmpty(pickupId)) return;
            if (observed != inventory) { if (observed != null) observed.OnContainerChanged -= Changed; observed = inventory; observed.OnContainerChanged += Changed; }
            // Chests that are already picked or seeded are left alone, so a reload never refills
            // them; a player already holding the key counts as picked.
            if (Storage.World.Get(Picked, 0) == 1 || Storage.World.Get(Seeded, 0) == 1) return;
            if (PlayerItems.Has(itemId)) { Storage.World.Set(Picked, 1); return; }
            var data = ItemCatalog.Find(itemId);
            if (data == null) return;
            if (inventory.HasItem(itemId) || inventory.AddItem(new Item(data, 1))) Storage.World.Set(Seeded, 1);
        }
        private void Changed()
        {
            // Changes made while inventories are being restored are ignored, so reloading does not
            // mark the key as picked.
            if (InventoryManager.Instance?.RestoringInventory ?? false) return;
            if (observed != null && Storage.World.Get(Seeded, 0) == 1 && !observed.HasItem(itemId)) Storage.World.Set(Picked, 1);
        }
    }
}
