/*
 * Plays a 2D pickup sound for each ItemPickedUpEvent, using the item's pickupSound, or core:pickup
 * when the item is not found or has no sound set. The subscription is made once, before the first
 * scene loads.
 */
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Events;
using UnityEngine;

namespace Assets.Project.Items.Scripts
{
    // Som ao pegar item (ItemData.pickupSound). Escuta o evento para não
    // depender de InventoryManager.
    public static class ItemSounds
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Listen()
        {
            EventBus.Subscribe<ItemPickedUpEvent>(OnPickedUp);
        }

        static void OnPickedUp(ItemPickedUpEvent e)
        {
            // Find also works before ModManager initializes, by reading the Core Resources assets
            // directly.
            ItemData data = ItemCatalog.Find(e.ItemId);
            string id = data != null && !string.IsNullOrEmpty(data.pickupSound)
                ? data.pickupSound : "core:pickup";
            Sfx.Play2D(id);
        }
    }
}
