/*
 * Runs drag-and-drop of items between container slots, equipment slots and the game world for a UI
 * Toolkit inventory, as a scene singleton. A drag begins in StartDrag, which records the source
 * slot, container and index and shows a pointer-following preview. It ends through OnPointerUp,
 * TryDropAt, CompleteDropOnSlot, DropDraggedInWorld or CancelDrag. Each resolves a target in
 * order: a slot under the point, then the first free slot of a container panel under it, then a
 * world drop unless other UI blocks it. All routes finish in EndDrag, which clears the shared drag
 * state so the next StartDrag begins clean.
 */
using System.Linq;
using Assets.Project.Items.Scripts;
using Assets.Project.Items.Scripts.Inventory;
using Assets.Scripts.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Assets.Project.UI.Scripts.Tooltips;
using Assets.Project.Player.Scripts.Combat;
using Assets.Project.Player.Scripts.Interaction;
using Assets.Project.UI.Scripts.Windows.Inventory;
using Assets.Project.Core.Scripts.Audio;

namespace Assets.Project.UI.Scripts.DragDrop
{
    /// <summary>
    /// The drag fields below are meaningful only between StartDrag and EndDrag; outside that window
    /// they hold nulls, zero and a source index of -1.
    /// </summary>
    public class DragDropController : MonoBehaviour
    {
        /// <summary>
        /// enableSplitStack is read only in StartDrag. useThrowAnimation picks between a throw from
        /// the player and a camera raycast in HandleDropInWorld. requirePlayerTag picks a tag
        /// lookup or a component search to find the player.
        /// </summary>
        [Header("Settings")]
        [SerializeField] private bool enableSplitStack = true;
            // Optional: hold Shift while picking up a stack to grab half (classic RPG split).
        [Header("Drop Settings")]
        [SerializeField] private bool useThrowAnimation = true;
        [SerializeField] private bool requirePlayerTag = true;
        
        /// <summary>
        /// Set by Initialize; it hosts the drag preview and supplies the panel used for hit-testing
        /// in FindSlotAtPosition.
        /// </summary>
        private VisualElement rootElement;
        private VisualElement dragPreview;
        /// <summary>
        /// The slot element the drag started from; its name is also parsed by
        /// GetEquipmentSlotFromElement when the source is an equipment slot.
        /// </summary>
        private ItemSlot draggedSlot;
        /// <summary>
        /// Null means the drag started from an equipment slot. Every drop handler branches on this
        /// to choose container moves or unequip calls.
        /// </summary>
        private IContainer sourceContainer;
        /// <summary>
        /// Index of the dragged item inside sourceContainer; it is ignored for equipment sources
        /// and reset to -1 by EndDrag.
        /// </summary>
        private int sourceIndex;
        /// <summary>
        /// Guards every drop entry point, so a second drop call after EndDrag does nothing.
        /// </summary>
        private bool isDragging = false;
        /// <summary>
        /// The Item captured at StartDrag; the drop handlers read its data for type, stack and
        /// container checks.
        /// </summary>
        private Item draggedItem;
        /// <summary>
        /// A positive value smaller than the stack size makes the drag partial (see IsPartial);
        /// drop paths then move only this many through StackSplit.
        /// </summary>
        private int carryAmount;  // 0 = whole stack.

        /// <summary>
        /// Other scripts reach the controller through this property; Awake keeps it pointing at the
        /// first instance.
        /// </summary>
        public static DragDropController Instance { get; private set; }

        /// <summary>
        /// When a second controller awakes, it destroys its own GameObject and returns, so Instance
        /// keeps the first one.
        /// </summary>
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        /// <summary>
        /// Must run before any drag: until then rootElement and dragPreview are null, pointer
        /// events are not observed and the preview cannot show.
        /// </summary>
        public void Initialize(VisualElement root)
        {
            rootElement = root;
            CreateDragPreview();

            // TrickleDown makes the root see every move during the trickle-down phase, before
            // child elements, so the preview tracks the pointer even over slots.
            rootElement.RegisterCallback<PointerMoveEvent>(OnPointerMove, TrickleDown.TrickleDown);
            // NoTrickleDown runs this during bubbling, after handlers on the target and its
            // ancestors below the root. If one of those ends the drag first, isDragging is false
            // here and the method returns early.
            rootElement.RegisterCallback<PointerUpEvent>(OnPointerUp, TrickleDown.NoTrickleDown);
        }

        private void CreateDragPreview()
        {
            // Built once and reused for every drag; SetupDragPreview only refills its children.
            dragPreview = new VisualElement();
            dragPreview.AddToClassList("drag-preview");
            dragPreview.style.position = Position.Absolute;
            dragPreview.style.display = DisplayStyle.None;
            // Ignoring picking keeps the preview, which sits under the pointer, from being
            // returned by panel.Pick and hiding the slot underneath.
            dragPreview.pickingMode = PickingMode.Ignore;

            // With no root the preview stays detached, so nothing shows, though the drag logic
            // still runs.
            if (rootElement != null)
            {
                rootElement.Add(dragPreview);
                dragPreview.BringToFront();
            }
            // Ensure it's always on top if something changes
            dragPreview.RegisterCallback<GeometryChangedEvent>(_ => dragPreview.BringToFront());
        }

        /// <summary>
        /// Shows an empty slot cannot start a drag; with a null item it returns before touching any
        /// state, so isDragging stays false.
        /// </summary>
        public void StartDrag(ItemSlot slot, IContainer container, int index)
        {
            if (slot == null || slot.Item == null)
                return;

            draggedSlot = slot;
            sourceContainer = container;
            sourceIndex = index;
            draggedItem = slot.Item;
            isDragging = true;
            Sfx.Play2D("core:ui_item_pick");
            // Reset first so a value left from an earlier drag cannot leak into this one.
            carryAmount = 0;
            // Shift on the current keyboard requests a split; with no keyboard present the split
            // is skipped and the whole stack is carried.
            bool split = enableSplitStack && Keyboard.current != null
                         && (Keyboard.current.leftShiftKey.isPressed || Keyboard.current.rightShiftKey.isPressed);
            // Only stacks of two or more coming from a container are split; equipment drags
            // (sourceContainer null) always carry the whole item.
            if (split && sourceContainer != null && draggedItem.data.isStackable && draggedItem.quantity > 1)
                carryAmount = StackSplit.Half(draggedItem.quantity);

            // The preview is built after carryAmount is final so its quantity label shows the
            // carried amount, not the full stack.
            SetupDragPreview();
            draggedSlot.SetDragging(true);
            ItemTooltip.Hide();
        }

        private void SetupDragPreview()
        {
            if (dragPreview == null || draggedItem == null) return;

            // Clearing removes the icon and label of any earlier build; CycleCarryAmount depends
            // on this when it rebuilds the preview mid-drag.
            dragPreview.Clear();
            dragPreview.pickingMode = PickingMode.Ignore;

            if (draggedItem.data.icon != null)
            {
                var icon = new VisualElement();
                icon.style.width = Length.Percent(100);
                icon.style.height = Length.Percent(100);
                icon.style.backgroundImage = new StyleBackground(draggedItem.data.icon);
                icon.AddToClassList("item-icon");
                icon.pickingMode = PickingMode.Ignore;
                dragPreview.Add(icon);
            }

            // The label appears only for stackable items carrying more than one; e.g. carrying 1
            // of a stack of 10 shows the icon alone.
            if (draggedItem.data.isStackable && CarriedQuantity > 1)
            {
                var quantity = new Label(CarriedQuantity.ToString());
                quantity.AddToClassList("item-quantity");
                quantity.pickingMode = PickingMode.Ignore;
                dragPreview.Add(quantity);
            }

            dragPreview.style.display = DisplayStyle.Flex;
        }

        private void OnPointerMove(PointerMoveEvent evt)
        {
            // Moves arrive on every pointer motion; before a drag starts or before Initialize they
            // are ignored.
            if (!isDragging || dragPreview == null) return;

            // Center preview on pointer so it's easier to see while dragging.
            dragPreview.style.left = evt.position.x - 26f;
            // Offsets the preview 26 units up and left of the pointer: a pointer at (400, 300)
            // puts the preview at left 374, top 274.
            dragPreview.style.top = evt.position.y - 26f;
        }

        private void OnPointerUp(PointerUpEvent evt)
        {
            Debug.Log($"PointerUp: isDragging={isDragging} button={evt.button} target={evt.target} pos={evt.position}");

            if (!isDragging)
                return;

            // Decision order: a slot under the pointer wins; otherwise a container panel under the
            // pointer takes the item in its first free slot; otherwise the world drop runs unless
            // blocking UI cancels it.
            var targetSlot = FindSlotAtPosition(evt.position);
            if (targetSlot != null)
                Debug.Log($"Slot found at position: idx={targetSlot.SlotIndex} container={targetSlot.ContainerId ?? "<equipment>"}");

            if (targetSlot != null)
            {
                Debug.Log($"Handling drop on slot {targetSlot.SlotIndex} (container={targetSlot.ContainerId}) from sourceContainer={(sourceContainer != null ? sourceContainer.ContainerId : "equipment")} ");
                HandleDropOnSlot(targetSlot);
            }
            else
            {
                // Reached only when no slot was hit, such as a drop on a panel's background or
                // padding. A panel whose Container is null is skipped, and the search goes on to
                // the next panel.
                foreach (var panel in ContainerPanel.All)
                {
                    if (panel.RootElement == null) continue;
                    var rect = panel.RootElement.worldBound;
                    if (rect.Contains(evt.position))
                    {
                        var container = panel.Container;
                        if (container != null)
                        {
                            // Scans slots in order and stops at the first null; e.g. capacity 4
                            // with items at 0 and 1 gives firstEmpty 2. A full container leaves
                            // -1.
                            int firstEmpty = -1;
                            for (int i = 0; i < container.Capacity; i++)
                            {
                                if (container.GetItemAt(i) == null)
                                {
                                    firstEmpty = i;
                                    break;
                                }
                            }

                            // A full target ends the drag with nothing moved, so the item stays in
                            // its source.
                            if (firstEmpty == -1)
                            {
                                Debug.Log($"No free slot in container {container.ContainerId} — cancelling drop.");
                                EndDrag();
                                return;
                            }

                            // A partial carry moves only carryAmount into the free slot and leaves
                            // the rest of the stack at its source index.
                            if (IsPartial)
                            {
                                StackSplit.MovePart(sourceContainer, sourceIndex, carryAmount,
                                                    container, firstEmpty);
                                EndDrag();
                                return;
                            }
                            if (sourceContainer != null)
                            {
                                // Containers are compared by id: a move within one container uses
                                // its own MoveItem, and a move between containers goes through
                                // InventoryManager.
                                if (sourceContainer.ContainerId == container.ContainerId)
                                {
                                    sourceContainer.MoveItem(sourceIndex, firstEmpty);
                                }
                                else
                                {
                                    InventoryManager.Instance.MoveItemBetweenContainers(sourceContainer, sourceIndex, container, firstEmpty);
                                }
                                EndDrag();
                                return;
                            }
                            else
                            {
                                // Dragging from equipment: unequip and store directly at chosen index
                                var eSlot = GetEquipmentSlotFromElement(draggedSlot);
                                // Unequipping comes first so the item is free to place; every
                                // failure below re-equips it into the same slot so it is not lost.
                                var item = InventoryManager.Instance.Equipment.UnequipItem(eSlot);
                                if (item != null)
                                {
                                    bool added = false;
                                    // Tries the exact free slot, then any slot through AddItem;
                                    // added is true if either succeeds.
                                    if (!container.AddItemAt(item, firstEmpty))
                                    {
                                        added = container.AddItem(item);
                                    }
                                    else
                                    {
                                        added = true;
                                    }

                                    if (!added)
                                    {
                                        Debug.LogWarning("Failed to add item to target container; re-equipping.");
                                        InventoryManager.Instance.Equipment.EquipItemInSlot(item, eSlot);
                                    }
                                }

                                EndDrag();
                                return;
                            }
                        }
                    }
                }

                // Before falling back to world-drop, verify pointer isn't over other UI panels
                // (e.g., merchant open). If so, cancel drop instead of creating a world drop.
                if (TryGetBlockingUI(evt.position, out string blocker))
                {
                    // Allow dropping to world when the pointer is over the main InventoryUI root
                    // (e.g. the UIDocument root). Only cancel when the blocker is a ContainerPanel
                    // or EquipmentPanel or another unexpected UI element.
                    if (blocker.StartsWith("InventoryUI") && blocker.Contains("root=InventoryRoot"))
                    {
                        // The InventoryUI root is found by querying the name InventoryRoot, so its
                        // info string carries root=InventoryRoot and passes this check. The effect
                        // is that only ContainerPanel and EquipmentPanel hits cancel the drop.
                        Debug.Log("Pointer over InventoryUI root — allowing world drop. Blocker: " + blocker);
                    }
                    else
                    {
                        // Cancelling here leaves the item where it was, because nothing has been
                        // removed from the source yet.
                        Debug.Log("Pointer is over UI on pointer up — cancelling drop. Blocker: " + blocker);
                        EndDrag();
                        return;
                    }
                }

                Debug.Log("No target slot found on pointer up — dropping in world (no panel found)");
                // HandleDropInWorld removes the item from its source itself; EndDrag at the end of
                // the method then resets the drag state.
                HandleDropInWorld(evt.position);
            }

            // Also runs after a slot drop, since HandleDropOnSlot does not end the drag itself.
            EndDrag();
        }

        /// <summary>
        /// Returns the nearest ItemSlot among the element and its ancestors, or null if none is
        /// found or the walk reaches the drag preview first.
        /// </summary>
        private ItemSlot FindItemSlotInHierarchy(VisualElement element)
        {
            // Walk up the hierarchy to find an ItemSlot. Also detect and ignore
            // the temporary drag preview element so it doesn't block hit tests.
            while (element != null)
            {
                // Exclude our drag preview (or anything that carries its class)
                var classes = element.GetClasses();
                // Meeting the preview or anything with its class stops the walk with null, so a
                // pick that lands on the preview counts as no slot and the caller moves on to its
                // fallback scans.
                if (element == dragPreview || classes.Contains("drag-preview"))
                    return null;

                // Pattern matching returns the slot itself even when the pick landed on a child
                // such as its icon or quantity label.
                if (element is ItemSlot itemSlot)
                    return itemSlot;

                // Moving to parent until null bounds the loop by the tree depth.
                element = element.parent;
            }
            return null;
        }

        /// <summary>
        /// Returns the first slot whose bounds contain the point, or null. Container panels are
        /// scanned before equipment panels, so if bounds overlap, a container slot wins.
        /// </summary>
        private ItemSlot FindSlotAtPosition(Vector2 position)
        {
            // Use the panel's hit-test first (fast), which respects 3D transforms and
            // panouts. If nothing is found, fall back to iterating our own registered
            // ContainerPanel / EquipmentPanel instances using worldBound checks — this
            // makes slot lookup robust against styling or transform anomalies.
            if (rootElement?.panel != null)
            {
                // Pick returns the topmost pickable element at the point; because the preview
                // ignores picking, this is normally the element under the ghost.
                var picked = rootElement.panel.Pick(position);
                var foundSlot = FindItemSlotInHierarchy(picked);
                if (foundSlot != null)
                    return foundSlot;
            }

            // Fallback: scan known ContainerPanel instances for a matching slot bounds.
            foreach (var panel in ContainerPanel.All)
            {
                // Panels with no root element are skipped; panels whose inline display style is
                // None are also skipped in the next check.
                if (panel.RootElement == null) continue;
                // Only consider visible panels
                if (panel.RootElement.style.display == DisplayStyle.None) continue;

                // worldBound is in panel space, the same space as the pointer positions passed in,
                // so the containment test can compare them directly.
                foreach (var slot in panel.GetAllSlots())
                {
                    if (slot == null) continue;
                    var r = slot.worldBound;
                    if (r.Contains(position))
                        return slot;
                }
            }

            // Also check any EquipmentPanel instances.
            foreach (var eq in EquipmentPanel.All)
            {
                // Equipment panels get the same visibility filter and bounds test as container
                // panels.
                if (eq.RootElement == null) continue;
                if (eq.RootElement.style.display == DisplayStyle.None) continue;

                foreach (var slot in eq.GetAllSlots())
                {
                    if (slot == null) continue;
                    var r = slot.worldBound;
                    if (r.Contains(position))
                        return slot;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns true when the point lies inside any container panel root, any equipment panel
        /// root, or the InventoryRoot element of any InventoryUI's UIDocument; it checks the same
        /// roots in the same order as TryGetBlockingUI but reports no details.
        /// </summary>
        private bool IsPointerOverAnyUI(Vector2 position)
        {
            // Check container panels
            foreach (var panel in ContainerPanel.All)
            {
                var root = panel.RootElement;
                if (root != null && root.worldBound.Contains(position))
                    return true;
            }

            // Check equipment panels
            foreach (var eq in EquipmentPanel.All)
            {
                var root = eq.RootElement;
                if (root != null && root.worldBound.Contains(position))
                    return true;
            }

            // Check main inventory UI root (if registered) so non-panel UIs (like MerchantPanel)
            // are treated as blocking when they're visible over the world.
            foreach (var ui in InventoryUI.All)
            {
                // Both null-conditional steps let a missing UIDocument, a null root or a missing
                // InventoryRoot element count as no hit rather than throw.
                var doc = ui.GetComponent<UIDocument>();
                var root = doc?.rootVisualElement?.Q<VisualElement>("InventoryRoot");
                if (root != null && root.worldBound.Contains(position))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The info string is a contract: OnPointerUp and TryDropAt check it for the InventoryUI
        /// prefix and the root=InventoryRoot text to decide whether a world drop is still allowed.
        /// </summary>
        private bool TryGetBlockingUI(Vector2 position, out string info)
        {
            foreach (var panel in ContainerPanel.All)
            {
                var root = panel.RootElement;
                if (root != null && root.worldBound.Contains(position))
                {
                    // The id falls back from the panel's GameObject name to the container id and
                    // then to the entity id, so the log always carries some label.
                    string id = panel.name;
                    if (string.IsNullOrEmpty(id) && panel.Container != null)
                        id = panel.Container.ContainerId;
                    if (string.IsNullOrEmpty(id))
                        id = panel.GetEntityId().ToString();

                    // For a ContainerPanel the string starts with ContainerPanel, so the callers
                    // always cancel the drop.
                    info = $"ContainerPanel (id={id}, root={(root.name ?? "<unnamed>")})";
                    return true;
                }
            }

            foreach (var eq in EquipmentPanel.All)
            {
                var root = eq.RootElement;
                if (root != null && root.worldBound.Contains(position))
                {
                    // Uses the name when it is not null; an empty name is kept as is here, unlike
                    // the ContainerPanel branch.
                    string id = eq.name ?? eq.GetEntityId().ToString();
                    info = $"EquipmentPanel (id={id}, root={(root.name ?? "<unnamed>")})";
                    return true;
                }
            }

            foreach (var ui in InventoryUI.All)
            {
                var doc = ui.GetComponent<UIDocument>();
                var root = doc?.rootVisualElement?.Q<VisualElement>("InventoryRoot");
                if (root != null && root.worldBound.Contains(position))
                {
                    string id = ui.name ?? ui.GetEntityId().ToString();
                    // Formats the InventoryUI hit so the callers' allow-world-drop test can
                    // recognise it.
                    info = $"InventoryUI (id={id}, root={(root.name ?? "InventoryRoot")})";
                    return true;
                }
            }

            info = null;
            return false;
        }

        /// <summary>
        /// Carries out the same decisions as OnPointerUp at a given panel-space position, for drops
        /// not driven by a pointer-up event. A call with no drag in progress only logs.
        /// </summary>
        public void TryDropAt(Vector2 uiPosition)
        {
            if (!isDragging)
            {
                Debug.Log("TryDropAt: nothing is being dragged");
                return;
            }

            Debug.Log($"TryDropAt: pos={uiPosition}");

            // A slot drop calls EndDrag here itself, because HandleDropOnSlot leaves the drag
            // state in place.
            var targetSlot = FindSlotAtPosition(uiPosition);
            if (targetSlot != null)
            {
                Debug.Log($"TryDropAt: found slot {targetSlot.SlotIndex} in {(targetSlot.ContainerId ?? "<equipment>")}");
                HandleDropOnSlot(targetSlot);
                EndDrag();
                return;
            }

            // Same first-free-slot fallback as in OnPointerUp: a full container cancels, and
            // equipment sources are re-equipped when placement fails.
            foreach (var panel in ContainerPanel.All)
            {
                if (panel.RootElement == null) continue;
                var rect = panel.RootElement.worldBound;
                if (rect.Contains(uiPosition))
                {
                    var container = panel.Container;
                    if (container != null)
                    {
                        int firstEmpty = -1;
                        for (int i = 0; i < container.Capacity; i++)
                        {
                            if (container.GetItemAt(i) == null)
                            {
                                firstEmpty = i;
                                break;
                            }
                        }

                        if (firstEmpty == -1)
                        {
                            Debug.Log($"TryDropAt: No free slot in container {container.ContainerId} — cancelling drop.");
                            EndDrag();
                            return;
                        }

                        // The split carry is checked before the whole-item paths, as in
                        // OnPointerUp.
                        if (IsPartial)
                        {
                            StackSplit.MovePart(sourceContainer, sourceIndex, carryAmount,
                                                container, firstEmpty);
                            EndDrag();
                            return;
                        }
                        if (sourceContainer != null)
                        {
                            if (sourceContainer.ContainerId == container.ContainerId)
                            {
                                sourceContainer.MoveItem(sourceIndex, firstEmpty);
                            }
                            else
                            {
                                InventoryManager.Instance.MoveItemBetweenContainers(sourceContainer, sourceIndex, container, firstEmpty);
                            }
                            EndDrag();
                            return;
                        }
                        else
                        {
                            var eSlot = GetEquipmentSlotFromElement(draggedSlot);
                            var item = InventoryManager.Instance.Equipment.UnequipItem(eSlot);
                            if (item != null)
                            {
                                bool added = false;
                                if (!container.AddItemAt(item, firstEmpty))
                                {
                                    added = container.AddItem(item);
                                }
                                else
                                {
                                    added = true;
                                }

                                if (!added)
                                {
                                    Debug.LogWarning("TryDropAt: Failed to add item to target container; re-equipping.");
                                    InventoryManager.Instance.Equipment.EquipItemInSlot(item, eSlot);
                                }
                            }

                            EndDrag();
                            return;
                        }
                    }
                }
            }

            // If the pointer is currently over other UI surfaces (e.g., merchant panel), cancel the drop.
            if (TryGetBlockingUI(uiPosition, out string blocker))
            {
                // Any InventoryUI hit falls through to the world drop; container and equipment
                // panel hits cancel it.
                if (blocker.StartsWith("InventoryUI") && blocker.Contains("root=InventoryRoot"))
                {
                    Debug.Log("TryDropAt: position over InventoryUI root — allowing world drop. Blocker: " + blocker);
                }
                else
                {
                    Debug.Log("TryDropAt: position is over UI — cancelling drop. Blocker: " + blocker);
                    EndDrag();
                    return;
                }
            }

            Debug.Log("TryDropAt: No slot found — dropping in world");
            // The position goes on to HandleDropInWorld, where it matters only when the throw
            // animation is off and a raycast is used.
            HandleDropInWorld(uiPosition);
            EndDrag();
        }

        // Called by ItemSlot when the drop happens directly on a slot
        public void CompleteDropOnSlot(ItemSlot targetSlot)
        {
            // Ignores calls when no drag is active, which also covers a second drop event after
            // the drag has already ended.
            if (!isDragging || targetSlot == null) return;
            Debug.Log($"CompleteDropOnSlot (direct from slot): idx={targetSlot.SlotIndex} container={targetSlot.ContainerId ?? "<equipment>"}");
            HandleDropOnSlot(targetSlot);
            EndDrag();
        }

        /// <summary>
        /// Routes a drop on a slot; callers are responsible for calling EndDrag afterwards.
        /// </summary>
        private void HandleDropOnSlot(ItemSlot targetSlot)
        {
            // A drop on the slot the drag started from changes nothing; the caller's EndDrag just
            // restores the slot's look.
            if (targetSlot == draggedSlot)
                return;

            // Decide whether target is an equipment slot (ContainerId == null) or a container slot
            if (targetSlot.ContainerId == null)
            {
                // A null ContainerId marks an equipment slot, matching the <equipment> label used
                // in the log lines.
                HandleDropOnEquipmentSlot(targetSlot);
            }
            else
            {
                HandleDropOnContainerSlot(targetSlot);
            }
        }

        /// <summary>
        /// Tries, in order: storing into a container item that sits in the target slot,
        /// slot-compatibility rejection, the ranged refusal gate, and finally equipping with a swap
        /// back into the source.
        /// </summary>
        private void HandleDropOnEquipmentSlot(ItemSlot targetSlot)
        {
            Debug.Log($"HandleDropOnEquipmentSlot: draggedItem={draggedItem?.data?.itemId ?? "null"} sourceContainer={(sourceContainer != null ? sourceContainer.ContainerId : "equipment")} sourceIndex={sourceIndex} targetSlotIndex={targetSlot?.SlotIndex}");

            // Non-equipment items end the drag at once. Callers then call EndDrag again, which
            // only resets state because isDragging is already false.
            if (draggedItem.data.itemType != ItemType.Equipment)
            {
                Debug.LogWarning("Only equipment items can be placed in equipment slots — cancelling drag.");
                EndDrag();
                return;
            }

            // The target slot kind is parsed from the slot element's name; see
            // GetEquipmentSlotFromElement for the matching order.
            var equipmentSlot = GetEquipmentSlotFromElement(targetSlot);

            // If the target slot currently contains an item that itself acts as a container
            // (containerSlots > 0), treat dropping onto that item as a drop into the item's
            // container and put the dragged item into that container instead of equipping.
            if (targetSlot.Item != null && targetSlot.Item.data != null && targetSlot.Item.data.containerSlots > 0)
            {
                // The container's key is the item id of the container item, the same key later
                // checked to block placing a container inside itself.
                string containerKey = targetSlot.Item.data.itemId;
                var targetContainer = InventoryManager.Instance.GetContainer(containerKey);

                // If the container isn't runtime-registered yet, create it on-demand so
                // drops onto container-items always work.
                if (targetContainer == null)
                {
                    // Inside this branch containerSlots is already positive, so capacity equals
                    // containerSlots; e.g. a 12-slot item creates a container of capacity 12.
                    int capacity = targetSlot.Item.data.containerSlots > 0
                                        ? targetSlot.Item.data.containerSlots
                                        : (targetSlot.Item.data.containerRows * targetSlot.Item.data.containerColumns);

                    targetContainer = InventoryManager.Instance.CreateContainer(
                        containerKey,
                        targetSlot.Item.data.itemName,
                        targetSlot.Item.data.containerType,
                        capacity
                    );
                    Debug.Log($"Created container for item '{targetSlot.Item.data.itemId}' (capacity={capacity}) due to drop on equipment slot.");
                }

                if (targetContainer != null)
                {
                    int firstEmpty = -1;
                    for (int i = 0; i < targetContainer.Capacity; i++)
                    {
                        if (targetContainer.GetItemAt(i) == null)
                        {
                            firstEmpty = i;
                            break;
                        }
                    }

                    // When the item's container is full, nothing ends here and the logic falls
                    // through to the normal equip checks below.
                    if (firstEmpty != -1)
                    {
                        if (sourceContainer != null)
                        {
                            InventoryManager.Instance.MoveItemBetweenContainers(sourceContainer, sourceIndex, targetContainer, firstEmpty);
                            Debug.Log($"Moved item to container '{targetContainer.ContainerId}' at index {firstEmpty}.");
                        }
                        else
                        {
                            var eSlot = GetEquipmentSlotFromElement(draggedSlot);
                            var item = InventoryManager.Instance.Equipment.UnequipItem(eSlot);
                            if (item != null)
                            {
                                bool added = false;
                                if (!targetContainer.AddItemAt(item, firstEmpty))
                                {
                                    added = targetContainer.AddItem(item);
                                }
                                else
                                {
                                    added = true;
                                }

                                if (!added)
                                {
                                    Debug.LogWarning("Failed to add item to item-container; re-equipping.");
                                    InventoryManager.Instance.Equipment.EquipItemInSlot(item, eSlot);
                                }
                                else
                                {
                                    Debug.Log($"Added unequipped item to container '{targetContainer.ContainerId}' at index {firstEmpty}.");
                                }
                            }
                        }

                        EndDrag();
                        return;
                    }

                    // From here the drop is treated as an attempt to equip the dragged item in
                    // this slot.
                    Debug.Log($"No free slot in item-container {targetContainer.ContainerId} — falling back to other behaviors.");
                }
            }

            // On rejection, an item dragged from equipment is unequipped and offered to the
            // player's storage; if that fails it is re-equipped in its old slot.
            if (!draggedItem.data.CanEquipInSlot(equipmentSlot))
            {
                // If the item came from equipment, try to return it to the backpack.
                if (sourceContainer == null)
                {
                    var eSlot = GetEquipmentSlotFromElement(draggedSlot);
                    var item = InventoryManager.Instance.Equipment.UnequipItem(eSlot);
                    if (item != null)
                    {
                        if (!TryAddToBackpack(item))
                            InventoryManager.Instance.Equipment.EquipItemInSlot(item, eSlot);
                    }
                }

                // EndDrag follows the log, so an item from a container stays in its source slot
                // untouched.
                Debug.LogWarning($"Cannot equip {draggedItem.data.itemName} in {equipmentSlot} slot — item requires slot {draggedItem.data.equipmentSlot}. Cancelling drag.");
                EndDrag();
                return;
            }

            // Ranged tier gate: tell the player why they can't draw (or still can)
            // instead of silently refusing the equip.
            string refusal = InventoryManager.Instance.Equipment
                .RefusalReason(draggedItem, equipmentSlot);
            // A non-null reason blocks the equip; the message is shown through the first
            // RangedWeaponController found, and nothing happens if none exists.
            if (refusal != null)
            {
                FindAnyObjectByType<RangedWeaponController>()?.ShowMessage(refusal);
                EndDrag();
                return;
            }

            // If dragged from a container, remove it from that container before equipping
            if (sourceContainer != null)
            {
                Debug.Log($"Removing item from source container {sourceContainer.ContainerId} at index {sourceIndex} before equip.");
                // Removal must come before equipping so the item never sits in both places; the
                // source index is then free for a swapped-out item.
                sourceContainer.RemoveItemAt(sourceIndex);
            }

            // Attempt to equip item into target slot.
            Debug.Log($"Attempting to equip item {draggedItem.data.itemId} into slot {equipmentSlot}");
            // EquipItemInSlot returns whatever was in the slot before, or null if it was empty.
            var previousItem = InventoryManager.Instance.Equipment.EquipItemInSlot(draggedItem, equipmentSlot);
            Debug.Log($"EquipItemInSlot returned previousItem={(previousItem != null ? previousItem.data.itemId : "null")}");

            // If there was a previous item, place it where the dragged item came from.
            if (previousItem != null && sourceContainer != null)
            {
                Debug.Log($"Returning previousItem {previousItem.data.itemId} to source container {sourceContainer.ContainerId} at index {sourceIndex}");
                // The displaced item goes back to the index the dragged item left; if that fails
                // it goes into any free slot of the source container.
                if (!sourceContainer.AddItemAt(previousItem, sourceIndex))
                {
                    sourceContainer.AddItem(previousItem);
                }
            }
        }

        /// <summary>
        /// Resolves the target container, then applies a partial move, a same-container move, a
        /// cross-container move or an unequip-and-place, depending on the source.
        /// </summary>
        private void HandleDropOnContainerSlot(ItemSlot targetSlot)
        {
            // A slot whose container cannot be resolved makes the drop a no-op; the caller's
            // EndDrag leaves the item at its source.
            var targetContainer = GetContainerForSlot(targetSlot);
            if (targetContainer == null)
                return;

            int targetIndex = targetSlot.SlotIndex;

            if (IsPartial)
            {
                // MovePart reports how many units moved; zero or less plays the error sound and
                // changes nothing else here.
                if (StackSplit.MovePart(sourceContainer, sourceIndex, carryAmount,
                                        targetContainer, targetIndex) <= 0)
                    Sfx.Play2D("core:ui_error");
                return;
            }

            // Delegate the actual move/swap to InventoryManager so events and persistence
            // are handled in the correct flow.
            if (sourceContainer != null)
            {
                // Ensure we don't place a container inside itself
                var srcItem = sourceContainer.GetItemAt(sourceIndex);
                // A container item has the same id as its own runtime container, so equal ids mean
                // the item would be placed inside itself; the move is refused.
                if (srcItem != null && srcItem.data.containerSlots > 0 && targetContainer.ContainerId == srcItem.data.itemId)
                {
                    Debug.LogWarning("Cannot place a container inside itself.");
                    return;
                }

                // Within one container, MoveItem handles the move to the target index; this path
                // skips InventoryManager.
                if (sourceContainer.ContainerId == targetContainer.ContainerId)
                {
                    sourceContainer.MoveItem(sourceIndex, targetIndex);
                    return;
                }

                // Use manager-level move so container runtime map and UI are consistent
                InventoryManager.Instance.MoveItemBetweenContainers(sourceContainer, sourceIndex, targetContainer, targetIndex);
            }
            else
            {
                // An equipment source is unequipped first and re-equipped in the same slot on
                // every failure below.
                var eSlot = GetEquipmentSlotFromElement(draggedSlot);
                var item = InventoryManager.Instance.Equipment.UnequipItem(eSlot);

                if (item != null)
                {
                    // Also ensure we don't place a container item inside itself here
                    if (item.data.containerSlots > 0 && targetContainer.ContainerId == item.data.itemId)
                    {
                        Debug.LogWarning("Cannot place a container inside itself.");
                        // Re-equipping here undoes the unequip above, so a refused self-placement
                        // leaves the equipment as it was.
                        InventoryManager.Instance.Equipment.EquipItemInSlot(item, eSlot);
                        return;
                    }

                    bool added = false;
                    // The chosen slot is tried first, then any slot in the container.
                    if (!targetContainer.AddItemAt(item, targetIndex))
                    {
                        added = targetContainer.AddItem(item);
                    }
                    else
                    {
                        added = true;
                    }

                    // If both placement attempts failed, the item returns to its equipment slot.
                    if (!added)
                    {
                        Debug.LogWarning("Failed to add item to target container; re-equipping.");
                        InventoryManager.Instance.Equipment.EquipItemInSlot(item, eSlot);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for a null slot or an empty ContainerId, which includes every equipment
        /// slot.
        /// </summary>
        private IContainer GetContainerForSlot(ItemSlot slot)
        {
            if (slot == null || string.IsNullOrEmpty(slot.ContainerId))
                return null;

            // Find which panel (if any) contains this item slot. This ensures we return
            // the actual container instance shown by the panel (reliable for nested item-containers).
            foreach (var panel in ContainerPanel.All)
            {
                // The container shown by a panel owning this slot wins over the id lookup, so the
                // exact instance on screen is used.
                if (panel.Container != null && panel.GetAllSlots().Contains(slot))
                    return panel.Container;
            }

            // Without an InventoryManager the fallback lookup is impossible and the result is
            // null.
            var manager = InventoryManager.Instance;
            if (manager == null) return null;

            // Fallback: look up runtime registered container by id
            return manager.GetContainer(slot.ContainerId);
        }

        /// <summary>
        /// The player is found before the source is touched, so a missing player or camera returns
        /// early and leaves the item in place.
        /// </summary>
        private void HandleDropInWorld(Vector2 screenPosition)
        {
            // Find the player
            GameObject player = requirePlayerTag 
                ? GameObject.FindGameObjectWithTag("Player")
                : FindPlayerObject();

            // Callers still call EndDrag afterwards, so the drag ends with the item where it was.
            if (player == null)
            {
                Debug.LogWarning("DragDropController: Player not found! Cannot drop item in world.");
                return;
            }

            Vector3 dropPosition;
            Vector3 throwDirection = Vector3.zero;

            // With the throw animation on, both branches set throwDirection to the player's
            // forward vector; it stays zero only when the animation is off.
            if (useThrowAnimation)
            {
                // Use player's forward direction and facing
                if (player.GetComponent<ItemDropper>() != null)
                {
                    // The offset is half a unit along the player's own up axis here, and along
                    // world up in the other branch.
                    dropPosition = player.transform.position + player.transform.up * 0.5f;
                    throwDirection = player.transform.forward;
                }
                else
                {
                    // Fallback: use player transform forward
                    dropPosition = player.transform.position + Vector3.up * 0.5f;
                    throwDirection = player.transform.forward;
                }
            }
            else
            {
                // Use screen position for drop
                Camera cam = Camera.main;
                if (cam == null)
                {
                    Debug.LogWarning("DragDropController: Main camera not found!");
                    return;
                }

                // Fire a ray from mouse to find drop point on ground or near player
                RaycastHit hit;
                // UI Toolkit's origin is at the top left and screen space's is at the bottom left,
                // so y is flipped: with Screen.height 1080, y 100 becomes 980. The ray reaches 100
                // units.
                if (Physics.Raycast(cam.ScreenPointToRay(new Vector3(screenPosition.x, Screen.height - screenPosition.y, 0)), out hit, 100f))
                {
                    dropPosition = hit.point + Vector3.up * 0.5f;
                }
                else
                {
                    // Fallback: drop 2 units in front of player at ground level + offset
                    dropPosition = player.transform.position + player.transform.forward * 2f + Vector3.up * 0.5f;
                }
            }

            // Delegate dropping to InventoryManager so slot is cleared through
            // InventoryManager APIs (which publish events and persist changes).
            // Determine the item to drop — for partial picks, peel the carried
            // amount off the source stack (keeping the rest in its slot).
            Item itemData = draggedItem;
            // Only after a drop point exists is the item taken from its source, in one of three
            // ways matching the drag's origin.
            if (IsPartial)
            {
                // TakePart splits carryAmount off into a new item for the world and leaves the
                // rest of the stack in its slot.
                itemData = StackSplit.TakePart(sourceContainer, sourceIndex, carryAmount);
            }
            else if (sourceContainer != null)
            {
                sourceContainer.RemoveItemAt(sourceIndex);
            }
            else
            {
                var eSlot = GetEquipmentSlotFromElement(draggedSlot);
                itemData = InventoryManager.Instance.Equipment.UnequipItem(eSlot);
            }

            // Spawn in world
            if (itemData != null)
            {
                // A non-zero direction throws the item; otherwise Vector3.zero is passed, so the
                // item is dropped at the point.
                if (useThrowAnimation && throwDirection != Vector3.zero)
                {
                    InventoryManager.Instance.DropItemInWorld(itemData, dropPosition, throwDirection);
                }
                else
                {
                    InventoryManager.Instance.DropItemInWorld(itemData, dropPosition, Vector3.zero);
                }

                // If the dropped item was a container item (for example a backpack), ensure any UI
                // showing that container's runtime storage is closed so the UI doesn't display
                // leftover items after the container is moved to the ground.
                if (itemData != null && itemData.data != null && itemData.data.containerSlots > 0)
                {
                    // A container item shares its id with its runtime container; if that container
                    // is the active one, it is closed so the panel does not keep showing it.
                    var containerKey = itemData.data.itemId;
                    // Prefer to find a registered runtime container by its item id
                    var rt = InventoryManager.Instance.GetContainer(containerKey);
                    if (rt != null)
                    {
                        if (InventoryManager.Instance.ActiveContainer?.ContainerId == rt.ContainerId)
                        {
                            Debug.Log($"Dropped container item '{itemData.data.itemId}' — closing its UI.");
                            InventoryManager.Instance.CloseContainer();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the GameObject of the first ItemDropper found, else of the first
        /// PlayerInteractionManager found, else null.
        /// </summary>
        private GameObject FindPlayerObject()
        {
            // Look for player by common identifiers
            var itemDropper = FindAnyObjectByType<ItemDropper>();
            if (itemDropper != null)
                return itemDropper.gameObject;

            var interactionManager = FindAnyObjectByType<PlayerInteractionManager>();
            if (interactionManager != null)
                return interactionManager.gameObject;

            return null;
        }

        /// <summary>
        /// EndDrag can run twice safely: the drop sound plays only while isDragging is true, and
        /// every other step just resets state.
        /// </summary>
        private void EndDrag()
        {
            // Plays the drop sound on every end of an active drag, including cancels and refused
            // drops.
            if (isDragging) Sfx.Play2D("core:ui_item_drop");

            if (draggedSlot != null)
            {
                // Clears the dragging look from the source slot, whatever happened to its item.
                draggedSlot.SetDragging(false);
            }

            if (dragPreview != null)
            {
                dragPreview.style.display = DisplayStyle.None;
            }

            isDragging = false;
            draggedSlot = null;
            sourceContainer = null;
            // -1 marks that no source index is held between drags.
            sourceIndex = -1;
            draggedItem = null;
            // Resetting carryAmount makes IsPartial and CarriedQuantity fall back to whole-stack
            // values for the next drag.
            carryAmount = 0;
        }

        /// <summary>
        /// Maps a slot element's name to an EquipmentSlot by substring; the first match wins, so
        /// the order of checks decides overlapping names.
        /// </summary>
        private EquipmentSlot GetEquipmentSlotFromElement(VisualElement element)
        {
            string slotName = element.name;

            // ReserveOffHand must come before Reserve, or names containing it would map to
            // ReservePrimary.
            if (slotName.Contains("ReserveOffHand")) return EquipmentSlot.ReserveOffHand;
            if (slotName.Contains("Reserve")) return EquipmentSlot.ReservePrimary;
            if (slotName.Contains("Head")) return EquipmentSlot.Head;
            if (slotName.Contains("Chest")) return EquipmentSlot.Chest;
            if (slotName.Contains("Legs")) return EquipmentSlot.Legs;
            if (slotName.Contains("Boots")) return EquipmentSlot.Boots;
            if (slotName.Contains("Primary")) return EquipmentSlot.Primary;
            if (slotName.Contains("Shield")) return EquipmentSlot.OffHand;
            if (slotName.Contains("Back")) return EquipmentSlot.Back;
            if (slotName.Contains("Amulet")) return EquipmentSlot.Amulet;
            if (slotName.Contains("Ring1")) return EquipmentSlot.Ring1;
            if (slotName.Contains("Ring2")) return EquipmentSlot.Ring2;
            if (slotName.Contains("Special")) return EquipmentSlot.Special;

            // A name matching none of the substrings gives EquipmentSlot.None.
            return EquipmentSlot.None;
        }

        /// <summary>
        /// Read-only views of the drag state for other scripts.
        /// </summary>
        public bool IsDragging => isDragging;
        public Item DraggedItem => draggedItem;

        // How many the ghost is carrying (whole stack when not split).
        public int CarriedQuantity
        {
            get
            {
                // With no drag this is 0.
                if (draggedItem == null) return 0;
                // A positive carryAmount is capped by the current stack size: carryAmount 5 on a
                // stack of 3 gives 3, and carryAmount 0 on a stack of 10 gives 10. IsPartial,
                // below, is true only when the carry is positive, smaller than the stack and from
                // a container: 5 of 10 counts, 10 of 10 does not.
                return carryAmount > 0 ? Mathf.Min(carryAmount, draggedItem.quantity)
                                       : draggedItem.quantity;
            }
        }

        // True when a split is in effect (carrying part of a stack from a container).
        public bool IsPartial =>
            draggedItem != null && sourceContainer != null
            && carryAmount > 0 && carryAmount < draggedItem.quantity;

        // Cycle the carried amount while dragging: 1 → half → whole stack.
        public bool CycleCarryAmount()
        {
            // Cycling needs a running drag of a stackable item with more than one unit taken from
            // a container; otherwise it returns false and nothing changes.
            if (!isDragging || draggedItem?.data == null || sourceContainer == null
                || !draggedItem.data.isStackable || draggedItem.quantity <= 1)
                return false;
            // StackSplit.NextCarry picks the next amount from the one currently carried and the
            // stack size.
            int next = StackSplit.NextCarry(CarriedQuantity, draggedItem.quantity);
            // An amount reaching the whole stack is stored as 0, the whole-stack marker, so
            // IsPartial turns false and the drop paths move the item whole.
            carryAmount = next >= draggedItem.quantity ? 0 : next;
            // Rebuilds the preview so the quantity label shows the new amount.
            SetupDragPreview();
            return true;
        }

        // Keep the drag ghost glued to a slot while that slot is keyboard-selected.
        public void ShowPreviewOver(Rect slotBounds)
        {
            // Skips calls with no drag, no preview or a zero-width rect.
            if (!isDragging || dragPreview == null || slotBounds.width <= 0) return;
            // Places the ghost up and right of the slot: bounds at (100, 200) sized 60 by 60 give
            // left 118 and top 182.
            dragPreview.style.left = slotBounds.xMin + slotBounds.width * 0.3f;
            dragPreview.style.top = slotBounds.yMin - slotBounds.height * 0.3f;
            dragPreview.BringToFront();
        }

        // Keyboard drop: drop the carried item(s) in the world.
        public void DropDraggedInWorld()
        {
            // Drops at the screen centre; that position matters only when the throw animation is
            // off and a raycast is used.
            if (!isDragging) return;
            HandleDropInWorld(new Vector2(Screen.width * 0.5f, Screen.height * 0.5f));
            EndDrag();
        }

        // Keyboard/gamepad cancel: leave the held item where it came from.
        public void CancelDrag()
        {
            // Nothing has been removed from the source during the drag, so resetting the drag
            // state leaves the item in its slot.
            EndDrag();
        }

        /// <summary>
        /// Returns false when there is no item or no InventoryManager; otherwise returns
        /// StoreForPlayer's result, which HandleDropOnEquipmentSlot uses to decide whether to
        /// re-equip.
        /// </summary>
        private bool TryAddToBackpack(Item item)
        {
            if (item == null || InventoryManager.Instance == null)
                return false;
            return InventoryManager.Instance.StoreForPlayer(item);
        }
    }
}
