using System.Linq;
using System.Text;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Items.Scripts;
using Assets.Project.Items.Scripts.Inventory;
using Assets.Scripts.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.Windows.Inventory
{
    public static class InventoryQuickActions
    {
        /// <summary>
        /// Use a usable item, or equip equipment. Equipping is refused when the item already worn in that slot is
        /// the container the new item is taken from.
        /// </summary>
        public static bool UseOrEquip(IContainer container, int index)
        {
            InventoryManager inv = InventoryManager.Instance;
            Item item = container?.GetItemAt(index);
            if (inv == null || item == null || item.data == null)
                return false;

            // Usability is checked first, so an item that is both usable and equipment is used,
            // not equipped.
            if (ItemUse.IsUsable(item))
                return ItemUse.Request(container, index);

            if (!IsEquipment(item))
                return false;

            // Refused when the worn item in that slot provides the source container.
            if (IsContainerOf(inv.Equipment.GetEquippedItem(item.data.equipmentSlot), container))
                return false;

            return inv.EquipItemFromContainer(container, index);
        }

        public static bool HasUseOrEquip(Item item) => item != null && item.data != null
            && (ItemUse.IsUsable(item) || IsEquipment(item));

        /// <summary>
        /// Take equipment off into the first of the player's containers that accepts it, skipping the container the
        /// item itself provides.
        /// </summary>
        public static bool Unequip(EquipmentSlot slot, Item item)
        {
            InventoryManager inv = InventoryManager.Instance;
            if (inv == null)
                return false;

            // The first container that accepts the item wins, so GetPlayerContainers order decides
            // where gear lands.
            foreach (IContainer container in inv.GetPlayerContainers())
            {
                if (IsContainerOf(item, container))
                    continue;

                if (inv.UnequipItemToContainer(slot, container))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Take equipment off into a specific container, unless that container is the one the item provides.
        /// </summary>
        public static bool UnequipTo(EquipmentSlot slot, Item item, IContainer destination)
        {
            InventoryManager inv = InventoryManager.Instance;
            return inv != null
                && destination != null
                && !IsContainerOf(item, destination)
                && inv.UnequipItemToContainer(slot, destination);
        }

        /// <summary>
        /// Move an item from one container into another (another container, or null for the player's own storage).
        /// Returns the item to where it came from when it does not fit; a partial move still counts as done.
        /// </summary>
        public static bool MoveItem(IContainer source, int index, IContainer destination)
        {
            InventoryManager inv = InventoryManager.Instance;
            Item item = source?.GetItemAt(index);
            // An item can never be moved into the container it provides itself. A null destination
            // means player storage and passes this check.
            if (inv == null || item == null || item.data == null || IsContainerOf(item, destination))
                return false;

            int before = item.quantity;
            Item taken = source.RemoveItemAt(index);
            if (taken == null)
                return false;

            bool accepted = destination == null ? inv.StoreForPlayer(taken) : destination.AddItem(taken);
            if (!accepted)
                source.AddItemAt(taken, index);

            // Returns true when some units left the source. AddItem can take part of a stack, so a
            // refused stack with a lower quantity still counts as moved. Example: 10 taken, 6 fit,
            // 4 go back, and 4 < 10 gives true.
            return accepted || taken.quantity < before;
        }

        /// <summary>
        /// An open container window anywhere in the game, for what a shortcut should move things into.
        /// Null when none is open.
        /// </summary>
        public static ContainerPanel OpenExternalPanel()
        {
            // The last container the player opened is the most useful target, so start there.
            foreach (InventoryUI screen in InventoryUI.All)
            {
                ContainerPanel last = screen != null ? screen.LastOpenedPanel : null;
                if (IsShown(last))
                    return last;
            }

            // Falls back to the first shown panel in ContainerPanel.All order.
            foreach (ContainerPanel panel in ContainerPanel.All)
            {
                if (IsShown(panel))
                    return panel;
            }

            return null;
        }

        public static bool IsEquipment(Item item) => item != null && item.data != null
            && item.data.itemType == ItemType.Equipment && item.data.equipmentSlot != EquipmentSlot.None;

        /// <summary>
        /// An item provides a container only when containerSlots &gt; 0, and that container's
        /// ContainerId equals the item's itemId.
        /// </summary>
        public static bool IsContainerOf(Item item, IContainer container) => item != null && item.data != null
            && container != null && item.data.containerSlots > 0 && container.ContainerId == item.data.itemId;

        /// <summary>
        /// Whether Ctrl (or Command) is held during a pointer event.
        /// </summary>
        public static bool TransferModifierHeld(IPointerEvent evt) => evt != null && (evt.ctrlKey || evt.commandKey);

        /// <summary>
        /// Tooltip hints describing what each mouse action does on a slot, one per line. Null when there is none.
        /// </summary>
        public static string MouseHints(ItemSlot slot)
        {
            Item item = slot?.Item;
            if (item == null || item.data == null)
                return null;

            // A slot with no ContainerId counts as storage, so its hints offer unequip rather than
            // equip.
            bool inStorage = slot.ContainerId == null;
            ContainerPanel panel = PanelOf(slot);
            StringBuilder text = new StringBuilder();

            // Precedence is use, then container items, then unequip, then equip. A container item
            // gets "open" inside a panel and no primary hint in storage.
            string primary = ItemUse.IsUsable(item) ? "use"
                : item.data.containerSlots > 0 ? (panel != null ? "open" : inStorage ? null : "equip")
                : inStorage ? "unequip"
                : IsEquipment(item) ? "equip"
                : null;

            if (primary != null)
                text.Append("Right click: " + primary);

            // Being inside a panel beats any other open panel as the Ctrl target.
            string secondary = panel != null ? "take"
                : OpenExternalPanel() != null ? "store in chest"
                : inStorage ? "unequip"
                : null;

            if (secondary != null)
                Line(text).Append("Ctrl + click: " + secondary);

            // Splitting is offered only outside storage and only for stacks above one.
            if (!inStorage && item.data.isStackable && item.quantity > 1)
                Line(text).Append("Shift + drag: half");

            return text.Length > 0 ? text.ToString() : null;
        }

        static StringBuilder Line(StringBuilder text)
        {
            // Adds a newline only between lines, never before the first one.
            return text.Length > 0 ? text.Append('\n') : text;
        }

        /// <summary>
        /// The container window a slot belongs to, when it is inside one.
        /// </summary>
        static ContainerPanel PanelOf(ItemSlot slot)
        {
            foreach (ContainerPanel panel in ContainerPanel.All)
            {
                if (panel != null && panel.RootElement != null && panel.RootElement.Contains(slot))
                    return panel;
            }

            return null;
        }

        /// <summary>
        /// One sound for moves that went through and a warning for the ones that did not.
        /// </summary>
        public static void Feedback(ItemSlot slot, bool done)
        {
            if (done)
            {
                Sfx.Play2D("core:ui_item_drop", 1f);
                return;
            }

            Sfx.Play2D("core:ui_error", 1f);
            if (slot == null)
                return;

            slot.AddToClassList("item-slot--denied");
            // The denied style is cleared after 260 ms.
            slot.schedule.Execute(() => slot.RemoveFromClassList("item-slot--denied")).ExecuteLater(260);
        }

        static bool IsShown(ContainerPanel panel)
        {
            if (panel == null || panel.Container == null || panel.RootElement == null)
                return false;

            VisualElement root = panel.RootElement;
            // A root with no panel is detached, and display None is hidden. Neither counts as
            // shown.
            return root.panel != null && root.resolvedStyle.display != DisplayStyle.None;
        }
    }
}
