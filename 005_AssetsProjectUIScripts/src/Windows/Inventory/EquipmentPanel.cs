/*
 * Builds and drives an inventory window from a UXML template. The window holds equipment slots, a
 * stat list with equipment-set rows, action buttons with badges, and a player inventory grid
 * rebuilt from the player's containers. Initialize clones the template and must run before the
 * other members: it swaps each named placeholder for an ItemSlot, wires the buttons, subscribes to
 * equipment events and does a first full refresh. Equipment events refresh single slots and the
 * stats, while container events rebuild the whole inventory grid, dropping and re-adding their own
 * subscriptions each time. Pointer handlers on both kinds of slot hand drags to DragDropController
 * and route shift-clicks and right-clicks to InventoryQuickActions.
 */
using System.Collections.Generic;
using Assets.Project.Core.Scripts.Localization;
using Assets.Project.Core.Scripts.Settings;
using Assets.Project.Core.Scripts.Stats;
using Assets.Project.Items.Scripts;
using Assets.Project.Items.Scripts.Equipment;
using Assets.Project.Items.Scripts.Inventory;
using Assets.Project.Player.Scripts.Stats;
using Assets.Project.UI.Scripts.DragDrop;
using Assets.Project.UI.Scripts.Tooltips;
using Assets.Project.UI.Scripts.Windows.Common;
using Assets.Scripts.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.Windows.Inventory
{
    public class EquipmentPanel : MonoBehaviour
    {
        /// <summary>
        /// Template used when Initialize gets no asset; a non-null asset passed to Initialize
        /// overwrites it.
        /// </summary>
        [SerializeField] private VisualTreeAsset equipmentPanelAsset;

        /// <summary>
        /// Root handed to Initialize; panelElement is the cloned template, which RootElement
        /// exposes.
        /// </summary>
        private VisualElement rootElement;
        private VisualElement panelElement;

        // === ELEMENTOS ===
        private Dictionary<EquipmentSlot, ItemSlot> equipmentSlots;
        private VisualElement playerPreview;
        /// <summary>
        /// Container that receives the fixed stat rows and, after them, the set rows.
        /// </summary>
        private VisualElement statsList;

        // === INVENTÁRIO DO PLAYER ===
        private readonly List<ItemSlot> inventorySlots = new();
        /// <summary>
        /// Containers whose events this panel currently handles, kept so each rebuild and OnDestroy
        /// can detach exactly those handlers before clearing the list.
        /// </summary>
        private readonly List<IContainer> subscribedInventoryContainers = new();
        private VisualElement inventoryGrid;
        private VisualElement potionGrid;
        private Label coinCounter;
        private Label inventoryCapacity;

        /// <summary>
        /// Registry of live panels: each instance adds itself in OnEnable and removes itself in
        /// OnDisable.
        /// </summary>
        public static readonly List<EquipmentPanel> All = new();

        /// <summary>
        /// Display order of the fixed stat rows; BuildStatRows creates one row per entry, and
        /// SetStat or SetLoad quietly ignore any label not listed here.
        /// </summary>
        private static readonly string[] StatOrder =
        {
            "ARMOR", "DAMAGE", "POISE", "LOAD", "STRENGTH", "DEXTERITY", "INTELLIGENCE", "VITALITY"
        };

        /// <summary>
        /// Keyed by the StatOrder label and built lazily on the first SetStat or SetLoad call, so
        /// it stays empty until UpdatePlayerPreview first runs with a stats list present.
        /// </summary>
        private readonly Dictionary<string, (VisualElement row, Label value)> statRows = new();
        /// <summary>
        /// Set rows appended after the fixed stat rows; all of them are removed and recreated on
        /// every UpdateSetRows.
        /// </summary>
        private readonly List<VisualElement> setRows = new();
        
        /// <summary>
        /// Added as a component during Initialize; the close button delegates to it.
        /// </summary>
        private WindowCloseHandler closeHandler;
        private Label attributesBadge;
        /// <summary>
        /// Repeating scheduled item that toggles the pulse class every 650 ms; created once, then
        /// paused or resumed rather than recreated.
        /// </summary>
        private IVisualElementScheduledItem attributesPulse;
        private Label masteryBadge;
        private IVisualElementScheduledItem masteryPulse;

        /// <summary>
        /// Created only when the template contains an EquipmentActions element, so these may stay
        /// null, which is why Update calls them with null-conditionals.
        /// </summary>
        private ButtonInputHint attributesHint, questsHint, masteryHint;
        // Re-resolved per frame, so a runtime input-method swap re-points it.
        void Update()
        {
            attributesHint?.Refresh();
            questsHint?.Refresh();
            masteryHint?.Refresh();
        }

        // === PROPRIEDADES ===
        public VisualElement RootElement => panelElement;
        public Button AttributesButton { get; private set; }
        public Button QuestsButton { get; private set; }
        public Button MasteryButton { get; private set; }

        // === MÉTODOS PÚBLICOS ===
        public List<ItemSlot> GetAllSlots()
        {
            // Returns a new list, so callers can change it without touching the slot map;
            // inventory slots are not included.
            return new List<ItemSlot>(equipmentSlots.Values);
        }

        // Player inventory slots; CollectSlots adds the equipment slots as well.
        public IReadOnlyList<ItemSlot> InventorySlots => inventorySlots;
        /// <summary>
        /// Appends without clearing, so the caller owns the list and can gather slots from several
        /// panels into one; equipment slots come first, then inventory slots.
        /// </summary>
        public void CollectSlots(List<ItemSlot> into)
        {
            foreach (ItemSlot s in equipmentSlots.Values) into.Add(s);
            into.AddRange(inventorySlots);
        }

        /// <summary>
        /// Reverse lookup by reference with a linear scan of the mapped slots; for any ItemSlot not
        /// in the map, such as an inventory slot, it returns false and the default enum value.
        /// </summary>
        public bool TryGetEquipmentSlot(ItemSlot itemSlot, out EquipmentSlot slot)
        {
            foreach (var kvp in equipmentSlots)
            {
                if (kvp.Value == itemSlot)
                {
                    slot = kvp.Key;
                    return true;
                }
            }

            slot = default;
            return false;
        }

        // === LIFECYCLE ===
        private void Awake()
        {
            // Created in Awake, so slot lookups made before Initialize see an empty map instead of
            // null.
            equipmentSlots = new Dictionary<EquipmentSlot, ItemSlot>();
        }

        private void OnEnable() { All.Add(this); }
        
        private void OnDisable() { All.Remove(this); }

        public void Initialize(VisualElement root, VisualTreeAsset asset = null)
        {
            rootElement = root;

            if (asset != null)
            {
                equipmentPanelAsset = asset;
            }

            if (equipmentPanelAsset != null)
            {
                // The panel starts hidden and absolutely positioned; Show switches its display to
                // Flex.
                panelElement = equipmentPanelAsset.CloneTree();
                panelElement.style.position = Position.Absolute;
                panelElement.style.display = DisplayStyle.None;
            }
            else
            {
                Debug.LogError("Equipment Panel Asset not assigned!");
                // Leaves panelElement null and skips all setup, so Show and Hide then do nothing.
                return;
            }

            // Order matters: slots must exist before RefreshEquipment fills them, and the stats
            // list and inventory grid must be found before RefreshEquipment calls
            // UpdatePlayerPreview and RefreshPlayerInventory.
            SetupSlots();
            SetupButtons();
            SetupPlayerPreview();
            SetupPlayerInventory();

            var equipmentBody = panelElement.Q<VisualElement>("EquipmentBody");
            var divider = panelElement.Q<VisualElement>(classes: "equipment-divider");
            if (equipmentBody != null)
            {
                // Keeps the divider as wide as the equipment body on every layout change; the
                // divider is looked up once, so if it is missing the callback does nothing.
                equipmentBody.RegisterCallback<GeometryChangedEvent>((evt) =>
                {
                    if (divider != null)
                        divider.style.width = evt.newRect.width;
                });
            }

            SubscribeToEvents();
            RefreshEquipment();

            var header = panelElement.Q<VisualElement>("EquipmentHeader");
            if (header != null)
            {
                // The DraggableWindow is not stored; it is built only for its effect on the panel
                // and header.
                new DraggableWindow(panelElement, header);
            }

            closeHandler = gameObject.AddComponent<WindowCloseHandler>();
            // The close handler is pointed at the cloned panel, so CloseWindow acts on this
            // window's element.
            closeHandler.SetWindowPanel(panelElement);    
        }

        /// <summary>
        /// Thirteen slot mappings. A name missing from the template is logged and skipped, leaving
        /// that EquipmentSlot out of the map, which RefreshSlot, GetEquipmentSlot and the
        /// pointer-up handler check for.
        /// </summary>
        private void SetupSlots()
        {
            // Mapear elementos da árvore UI para os slots
            CreateEquipmentSlot(EquipmentSlot.Head, "HeadSlot");
            CreateEquipmentSlot(EquipmentSlot.Chest, "ChestSlot");
            CreateEquipmentSlot(EquipmentSlot.Legs, "LegsSlot");
            CreateEquipmentSlot(EquipmentSlot.Boots, "BootsSlot");
            CreateEquipmentSlot(EquipmentSlot.Primary, "PrimarySlot");
            CreateEquipmentSlot(EquipmentSlot.Shield, "ShieldSlot");
            CreateEquipmentSlot(EquipmentSlot.Back, "BackSlot");
            CreateEquipmentSlot(EquipmentSlot.Amulet, "AmuletSlot");
            CreateEquipmentSlot(EquipmentSlot.Ring1, "Ring1Slot");
            CreateEquipmentSlot(EquipmentSlot.Ring2, "Ring2Slot");
            CreateEquipmentSlot(EquipmentSlot.Special, "SpecialSlot");
            CreateEquipmentSlot(EquipmentSlot.Reserve, "ReserveSlot");
            CreateEquipmentSlot(EquipmentSlot.ReserveOffHand, "ReserveOffHandSlot");
        }

        private void CreateEquipmentSlot(EquipmentSlot slot, string elementName)
        {
            VisualElement placeholder = panelElement.Q<VisualElement>(elementName);
            if (placeholder == null)
            {
                Debug.LogWarning($"Equipment slot element not found: {elementName}");
                return;
            }

            // Create a real ItemSlot to replace the UXML placeholder
            var itemSlot = new ItemSlot();
            itemSlot.name = elementName;
            itemSlot.AddToClassList("equipment-slot");
            // Copy classes from placeholder (e.g., "equipment-slot-helmet")
            foreach (string cls in placeholder.GetClasses())
            {
                itemSlot.AddToClassList(cls);
            }

            // Replace placeholder with real slot in the hierarchy
            var parent = placeholder.parent;
            // Inserting at the old index keeps the new slot at the placeholder's place in the
            // parent's layout order.
            int index = parent.IndexOf(placeholder);
            parent.Remove(placeholder);
            parent.Insert(index, itemSlot);

            // The indexer replaces any earlier mapping for the same slot; the callbacks below
            // capture the enum value, and the handlers look the ItemSlot up again at event time.
            equipmentSlots[slot] = itemSlot;

            // Registrar eventos PointerDown e PointerUp (captura caso o drop ocorra no próprio slot)
            itemSlot.RegisterCallback<PointerDownEvent>((evt) => OnSlotPointerDown(evt, slot));
            itemSlot.RegisterCallback<PointerUpEvent>((evt) => OnSlotPointerUp(evt, slot));
        }

        private void SetupButtons()
        {
            var closeButton = panelElement.Q<Button>("CloseButton");
            if (closeButton != null)
            {
                closeButton.clicked += OnCloseButtonClicked;
            }

            AttributesButton = panelElement.Q<Button>("AttributesButton");
            if (AttributesButton != null)
            {
                attributesBadge = new Label { name = "AttributesBadge", pickingMode = PickingMode.Ignore };
                attributesBadge.AddToClassList("attributes-badge");
                AttributesButton.Add(attributesBadge);
                // Calling with zero hides the new badge and sets the default tooltip.
                SetAttributePoints(0);
            }

            QuestsButton = panelElement.Q<Button>("QuestsButton");
            MasteryButton = panelElement.Q<Button>("MasteryButton");
            
            if (panelElement.Q("EquipmentActions") != null)
            {
                // The hint targets come from the queries above and may be null if the template
                // lacks a button.
                attributesHint = new ButtonInputHint(AttributesButton, GamepadButtonHint.LeftTrigger, "Attributes");
                questsHint = new ButtonInputHint(QuestsButton, GamepadButtonHint.LeftStick, "Quests");
                masteryHint = new ButtonInputHint(MasteryButton, GamepadButtonHint.RightStick, "Mastery");
            }

            if (MasteryButton != null)
            {
                masteryBadge = new Label { name = "MasteryBadge", pickingMode = PickingMode.Ignore };
                masteryBadge.AddToClassList("attributes-badge");
                MasteryButton.Add(masteryBadge);
                // Calling with zero hides the new badge and sets the default tooltip.
                SetLearnableTechniques(0);
            }
        }

        public void SetLearnableTechniques(int count)
        {
            if (MasteryButton == null) return;
            bool show = count > 0;
            // The accent and points classes are toggled together, so the button is highlighted
            // exactly when the badge is shown.
            MasteryButton.EnableInClassList("window-icon-button--accent", show);
            MasteryButton.EnableInClassList("attributes-button--points", show);
            // For example, a count of 1 gives the singular text, 3 gives the plural text formatted
            // with 3, and 0 or a negative count restores the default tooltip.
            MasteryButton.tooltip = show ? (count == 1 ? Loc.T("1 technique ready to learn") : Loc.F("{0} techniques ready to learn", count)) : "Learn your weapons' techniques";
            masteryBadge.text = show ? count.ToString() : "";
            masteryBadge.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;

            // The first positive count creates the pulse, later positive counts resume it, and
            // zero pauses it and strips the class so the badge does not stay in its pulsed look;
            // masteryBadge is always set when MasteryButton is.
            if (show && masteryPulse == null)
                masteryPulse = masteryBadge.schedule.Execute(() => masteryBadge.ToggleInClassList("attributes-badge--pulse")).Every(650);
            else if (show)
                masteryPulse.Resume();
            else if (masteryPulse != null)
            {
                masteryPulse.Pause();
                masteryBadge.RemoveFromClassList("attributes-badge--pulse");
            }
        }

        /// <summary>
        /// Same show, tooltip and pulse pattern as SetLearnableTechniques, with fixed tooltip
        /// strings.
        /// </summary>
        public void SetAttributePoints(int points)
        {
            if (AttributesButton == null) return;

            bool show = points > 0;
            AttributesButton.EnableInClassList("window-icon-button--accent", show);
            AttributesButton.EnableInClassList("attributes-button--points", show);
            AttributesButton.tooltip = show ? (points == 1 ? "1 attribute point to spend" : $"{points} attribute points to spend") : "View and spend attributes";

            attributesBadge.text = show ? points.ToString() : "";
            attributesBadge.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;

            if (show && attributesPulse == null)
                attributesPulse = attributesBadge.schedule.Execute(() => attributesBadge.ToggleInClassList("attributes-badge--pulse")).Every(650);
            else if (show)
                attributesPulse.Resume();
            else if (attributesPulse != null)
            {
                attributesPulse.Pause();
                attributesBadge.RemoveFromClassList("attributes-badge--pulse");
            }
        }

        private void SetupPlayerPreview()
        {
            playerPreview = panelElement.Q<VisualElement>("PlayerPreview");
            statsList = panelElement.Q<VisualElement>("EquipmentStatsList");
            UpdatePlayerPreview();
        }

        private void SubscribeToEvents()
        {
            // Subscribes only if the manager exists when Initialize runs; if it is null here,
            // equipment events never reach this panel.
            if (InventoryManager.Instance != null)
            {
                InventoryManager.Instance.Equipment.OnItemEquipped += OnItemEquipped;
                InventoryManager.Instance.Equipment.OnItemUnequipped += OnItemUnequipped;
                InventoryManager.Instance.Equipment.OnEquipmentChanged += RefreshEquipment;
            }
        }

        /// <summary>
        /// Detaches the three equipment handlers and every container handler recorded by the last
        /// rebuild.
        /// </summary>
        private void OnDestroy()
        {
            if (InventoryManager.Instance != null)
            {
                InventoryManager.Instance.Equipment.OnItemEquipped -= OnItemEquipped;
                InventoryManager.Instance.Equipment.OnItemUnequipped -= OnItemUnequipped;
                InventoryManager.Instance.Equipment.OnEquipmentChanged -= RefreshEquipment;
            }

            foreach (var container in subscribedInventoryContainers)
            {
                container.OnItemAdded -= OnInventoryItemChanged;
                container.OnItemRemoved -= OnInventoryItemChanged;
                container.OnContainerChanged -= RefreshPlayerInventory;
            }

            subscribedInventoryContainers.Clear();
        }

        /// <summary>
        /// Reads the current item for each mapped slot from the equipment instead of relying on
        /// event arguments, then rebuilds the stats and the inventory grid. It is also the
        /// OnEquipmentChanged handler.
        /// </summary>
        public void RefreshEquipment()
        {
            if (InventoryManager.Instance == null) return;

            foreach (var kvp in equipmentSlots)
            {
                EquipmentSlot slot = kvp.Key;
                ItemSlot itemSlot = kvp.Value;

                Item item = InventoryManager.Instance.Equipment.GetEquippedItem(slot);
                itemSlot.SetItem(item);
            }

            UpdatePlayerPreview();
            RefreshPlayerInventory();
        }

        // === INVENTÁRIO DO PLAYER ===
        private void SetupPlayerInventory()
        {
            inventoryGrid = panelElement.Q<VisualElement>("PlayerInventoryGrid");
            inventoryCapacity = panelElement.Q<Label>("PlayerInventoryCapacity");
            potionGrid = panelElement.Q<VisualElement>("PotionGrid");
            coinCounter = panelElement.Q<Label>("CoinCounter");
        }

        /// <summary>
        /// Full rebuild on every call: detach old handlers, discard old slots, then recreate one
        /// ItemSlot per cell of every player container and subscribe again.
        /// </summary>
        private void RefreshPlayerInventory()
        {
            if (inventoryGrid == null || InventoryManager.Instance == null) return;

            // Handlers are detached first because the loop below subscribes again; without this
            // each rebuild would add another copy, and a single change would start several
            // rebuilds.
            foreach (var container in subscribedInventoryContainers)
            {
                container.OnItemAdded -= OnInventoryItemChanged;
                container.OnItemRemoved -= OnInventoryItemChanged;
                container.OnContainerChanged -= RefreshPlayerInventory;
            }
            subscribedInventoryContainers.Clear();

            // The old ItemSlot elements are dropped along with their pointer callbacks; fresh ones
            // are created below.
            inventoryGrid.Clear();
            potionGrid?.Clear();
            inventorySlots.Clear();

            int totalCapacity = 0;
            int totalUsed = 0;

            foreach (var container in InventoryManager.Instance.GetPlayerContainers())
            {
                if (container == null) continue;

                // Currency containers get no slots and only OnContainerChanged, so the coin text
                // updates; the amount shown comes from the manager's Coins, not from the
                // container.
                if (container.ContainerType == ContainerType.Currency)
                {
                    subscribedInventoryContainers.Add(container);
                    container.OnContainerChanged += RefreshPlayerInventory;
                    if (coinCounter != null)
                    {
                        coinCounter.text = $"{InventoryManager.Instance.Coins} copper coins";
                    }
                    continue;
                }

                bool isPotion = container.ContainerType == ContainerType.Potion;

                subscribedInventoryContainers.Add(container);
                container.OnItemAdded += OnInventoryItemChanged;
                container.OnItemRemoved += OnInventoryItemChanged;
                container.OnContainerChanged += RefreshPlayerInventory;

                // Potions are left out of both capacity and used count, so the label counts
                // regular items only; for example, two bags of 10 holding 7 items show "7 / 20"
                // whatever the potion count.
                if (!isPotion)
                {
                    totalCapacity += container.Capacity;
                }

                for (int i = 0; i < container.Capacity; i++)
                {
                    if (!isPotion && container.GetItemAt(i) != null)
                    {
                        totalUsed++;
                    }

                    // slotIndex copies i because a for-loop variable is shared across iterations;
                    // without the copy every callback would see the loop's final value.
                    int slotIndex = i;
                    IContainer slotContainer = container;

                    var slot = new ItemSlot
                    {
                        SlotIndex = slotIndex,
                        ContainerId = slotContainer.ContainerId
                    };
                    slot.SetItem(slotContainer.GetItemAt(slotIndex));

                    // OnInventorySlotPointerDown/Up se comportam como drag/drop normal dentro do inventário do player
                    slot.RegisterCallback<PointerDownEvent>(evt => OnInventorySlotPointerDown(evt, slotContainer, slotIndex, slot));
                    slot.RegisterCallback<PointerUpEvent>(evt => OnInventorySlotPointerUp(evt, slotContainer, slotIndex, slot));

                    // Potion cells go to the potion grid when the template has one, otherwise into
                    // the main grid with the rest.
                    var grid = isPotion && potionGrid != null ? potionGrid : inventoryGrid;
                    grid.Add(slot);
                    inventorySlots.Add(slot);
                }
            }

            if (inventoryCapacity != null)
            {
                inventoryCapacity.text = $"{totalUsed} / {totalCapacity}";
            }

            // Column count from the square root of the capacity, clamped to 4-6,
            // at 62px per column.
            float invWidth = Mathf.Clamp(Mathf.CeilToInt(Mathf.Sqrt(totalCapacity)), 4, 6) * 62f + 8f;
            // Worked widths: capacity 20 gives sqrt 4.47, ceil 5, so 5 × 62 + 8 = 318; capacity 0
            // clamps up to 4 for 256; capacity 50 gives 8, clamped to 6 for 380.
            inventoryGrid.style.width = invWidth;
            var invPanel = panelElement.Q<VisualElement>("PlayerInventoryPanel");
            if (invPanel != null) invPanel.style.width = invWidth + 22f; // + grid padding
        }

        /// <summary>
        /// Both add and remove events land here; the arguments are ignored and the whole grid is
        /// rebuilt.
        /// </summary>
        private void OnInventoryItemChanged(Item item, int index)
        {
            RefreshPlayerInventory();
        }

        private void OnInventorySlotPointerDown(PointerDownEvent evt, IContainer container, int index, ItemSlot slot)
        {
            // Left click on a potion: make it the quick-use potion
            if (evt.button == 0 && container.ContainerId == "player_potions"
                && slot.Item != null)
                Assets.Project.Items.Scripts.InventoryManager.Instance?.SelectPotion(index);

            // The potion selection above does not return, so a left click on a potion both selects
            // it and goes on to the shift-transfer or drag logic below.
            if (evt.button != 0 || slot.Item == null) return; // right-click etc. untouched

            // Shift: transfer to the open external panel without starting a drag.
            // If no panel is open, fall through to a normal drag.
            if (InventoryQuickActions.TransferModifierHeld(evt) && !IsDragging())
            {
                // MoveItem runs with the player's container and index as source and the open
                // panel's container as target; Feedback flashes the slot based on its success.
                var source = InventoryQuickActions.OpenExternalPanel();
                if (source != null)
                {
                    InventoryQuickActions.Feedback(
                        slot,
                        InventoryQuickActions.MoveItem(container, index, source.Container));
                    ItemTooltip.Hide();
                    // Stopping propagation keeps this press from reaching ancestor elements once
                    // the transfer has been handled.
                    evt.StopPropagation();
                    return;
                }
            }

            // Otherwise start dragging the item.
            DragDropController.Instance?.StartDrag(slot, container, index);
        }

        /// <summary>
        /// A null controller counts as not dragging.
        /// </summary>
        private static bool IsDragging()
            => DragDropController.Instance != null && DragDropController.Instance.IsDragging;

        /// <summary>
        /// Left release during a drag drops on this slot; right release with no drag uses or equips
        /// the item.
        /// </summary>
        private void OnInventorySlotPointerUp(PointerUpEvent evt, IContainer container, int index, ItemSlot slot)
        {
            // CRITICAL: When dragging, this MUST handle drop even though it's a different slot
            if (evt.button == 0 && DragDropController.Instance != null && DragDropController.Instance.IsDragging)
            {
                // The drop is completed on the slot under the release, whichever slot the drag
                // started from.
                DragDropController.Instance.CompleteDropOnSlot(slot);
                evt.StopPropagation();
                return;
            }
            
            // Right-click on player inventory item → use (potions) / equip (gear, incl. bags)
            if (evt.button == 1 && !IsDragging() && InventoryQuickActions.HasUseOrEquip(container.GetItemAt(index)))
            {
                // Usability is read before UseOrEquip because afterwards the cell may be empty or
                // hold something else; usable items skip the feedback flash.
                var preview = ItemUse.IsUsable(container.GetItemAt(index));
                bool ok = InventoryQuickActions.UseOrEquip(container, index);
                if (!preview) InventoryQuickActions.Feedback(slot, ok); // no container-open flash
                ItemTooltip.Hide(); // cursor over a replaced slot wouldn't fire PointerLeave
                evt.StopPropagation();
            }
        }

        // === PLAYER PREVIEW ===
        public void RefreshSlot(EquipmentSlot slot)
        {
            // Slots whose placeholder was missing from the template are ignored.
            if (!equipmentSlots.ContainsKey(slot)) return;

            Item item = InventoryManager.Instance.Equipment.GetEquippedItem(slot);
            equipmentSlots[slot].SetItem(item);
        }

        // === EVENT HANDLERS ===
        private void OnItemEquipped(EquipmentSlot slot, Item item)
        {
            // Only the changed slot is refreshed, then the stats; the inventory grid follows
            // through its own container events or OnEquipmentChanged.
            RefreshSlot(slot);
            UpdatePlayerPreview();
        }

        private void OnItemUnequipped(EquipmentSlot slot, Item item)
        {
            RefreshSlot(slot);
            UpdatePlayerPreview();
        }

        /// <summary>
        /// Stats come from the equipment totals; poise is rounded to the nearest int, and weight
        /// goes through SetLoad for its own format and tier classes.
        /// </summary>
        private void UpdatePlayerPreview()
        {
            if (statsList == null || InventoryManager.Instance == null) return;

            EquipmentStats stats = InventoryManager.Instance.Equipment.CalculateTotalStats();

            SetStat("ARMOR", stats.armor);
            SetStat("DAMAGE", stats.damage);
            SetStat("POISE", Mathf.RoundToInt(stats.poise));
            SetLoad(stats.weight);
            SetStat("STRENGTH", stats.strength);
            SetStat("DEXTERITY", stats.dexterity);
            SetStat("INTELLIGENCE", stats.intelligence);
            SetStat("VITALITY", stats.vitality);
            UpdateSetRows();
        }

        private void UpdateSetRows()
        {
            // Each previous set row is detached from statsList, so the new ones are appended after
            // the fixed stat rows without duplicates.
            foreach (var row in setRows) row.RemoveFromHierarchy();
            setRows.Clear();

            foreach (var worn in InventoryManager.Instance.Equipment.Sets.Worn)
            {
                bool active = false;
                // A set counts as active if any of its bonuses is active; the |= keeps it true
                // once one is found.
                foreach (var bonus in worn.Set.bonuses) active |= worn.IsActive(bonus);
                var row = new VisualElement();
                row.AddToClassList("stat-row");
                row.AddToClassList("stat-row--set");
                row.EnableInClassList("stat-row--set-active", active);

                var label = new Label(worn.Set.displayName.ToUpperInvariant());
                label.AddToClassList("stat-row__label");
                row.Add(label);
                // For example, 2 pieces worn of a 4-piece set show "2/4".
                var value = new Label($"{worn.Pieces}/{worn.Set.FullPieces}");
                value.AddToClassList("stat-row__value");
                row.Add(value);

                statsList.Add(row);
                setRows.Add(row);
            }
        }

        private void SetStat(string label, int value)
        {
            // The rows are built on first use, so the stat list gets its rows the first time the
            // preview updates.
            if (statRows.Count == 0) BuildStatRows();
            if (!statRows.TryGetValue(label, out var row)) return;

            row.row.EnableInClassList("stat-row--zero", value == 0);
            // Positive values get an explicit plus: 5 shows "+5", 0 shows "0" with the zero class,
            // and -3 shows "-3".
            row.value.text = value > 0 ? $"+{value}" : value.ToString();
        }

        private void SetLoad(float weight)
        {
            if (statRows.Count == 0) BuildStatRows();
            if (!statRows.TryGetValue("LOAD", out var row)) return;

            // The limit is per-player.
            var player = PlayerStats.Active;
            // Without an active player the limit falls back to AttributeRules.MaxLoad(10, 10).
            float max = player != null ? player.MaxEquipLoad : AttributeRules.MaxLoad(10, 10);
            LoadTier tier = EquipLoad.TierFor(weight, max);
            row.row.EnableInClassList("stat-row--zero", weight <= 0f);
            // Each tier class is enabled only for its matching tier, so at most one load class is
            // on at a time.
            row.row.EnableInClassList("stat-row--load-light", tier == LoadTier.Light);
            row.row.EnableInClassList("stat-row--load-heavy", tier == LoadTier.Heavy);
            row.row.EnableInClassList("stat-row--load-over", tier == LoadTier.Overloaded);
            row.row.tooltip = $"{EquipLoad.DisplayName(tier).ToLowerInvariant()} load: {EquipLoad.Description(tier)}";
            // Weight shows at most one decimal and the limit as a whole number: weight 12.4 with
            // max 60 shows "12.4/60", and weight 30 shows "30/60".
            row.value.text = $"{weight:0.#}/{max:0}";
        }

        private void BuildStatRows()
        {
            foreach (string stat in StatOrder)
            {
                var row = new VisualElement();
                row.AddToClassList("stat-row");
                var l = new Label(stat);
                l.AddToClassList("stat-row__label");
                row.Add(l);
                var v = new Label("0");
                v.AddToClassList("stat-row__value");
                row.Add(v);
                statsList.Add(row);
                // Only the row and its value label are kept; the label text stays the key from
                // StatOrder.
                statRows[stat] = (row, v);
            }
        }

        // === INPUT HANDLERS ===
        private void OnSlotPointerDown(PointerDownEvent evt, EquipmentSlot slot)
        {
            // Only left presses start transfers or drags here; right clicks are handled on pointer
            // up.
            if (evt.button != 0) return; // left click only
            ItemSlot itemSlot = equipmentSlots[slot];

            // Shift-unequip: with an external panel open the item goes into that panel's
            // container, otherwise it is unequipped normally.
            if (itemSlot.Item != null && InventoryQuickActions.TransferModifierHeld(evt) && !IsDragging())
            {
                var dest = InventoryQuickActions.OpenExternalPanel();
                bool ok = dest != null
                    ? InventoryQuickActions.UnequipTo(slot, itemSlot.Item, dest.Container)
                    : InventoryQuickActions.Unequip(slot, itemSlot.Item);
                InventoryQuickActions.Feedback(itemSlot, ok);
                ItemTooltip.Hide();
                evt.StopPropagation();
                return;
            }

            if (itemSlot.Item != null)
            {
                // Equipment drags pass no container and index -1, unlike inventory drags, which
                // pass their container and cell index.
                DragDropController.Instance?.StartDrag(itemSlot, null, -1);
            }
        }

        private void OnSlotPointerUp(PointerUpEvent evt, EquipmentSlot slot)
        {
            // If a drag is in progress, complete it when released over this slot
            if (evt.button == 0 && DragDropController.Instance != null && DragDropController.Instance.IsDragging)
            {
                // The drop goes to this equipment slot's ItemSlot; if the slot is unmapped, the
                // event is left to propagate.
                if (equipmentSlots.TryGetValue(slot, out var itemSlot))
                {
                    DragDropController.Instance.CompleteDropOnSlot(itemSlot);
                   evt.StopPropagation();
                }
                return;
            }

            // Right-click without drag → open container (only for backpack)
            if (evt.button != 1) return;

            // Only right releases outside a drag reach this point.
            if (!equipmentSlots.TryGetValue(slot, out ItemSlot equippedSlot)) return;

            // Right-clicks on the back slot are ignored here
            if (slot == EquipmentSlot.Back) return;

            Item item = equippedSlot.Item;
            if (item == null || item.data == null) return;

            // If it's not a container, just unequip (Armor, accessory, etc…)
            if (item.data.containerSlots <= 0)
            {
                // A right-click during a drag does nothing for non-container items.
                if (IsDragging()) return;

                InventoryQuickActions.Feedback(equippedSlot, InventoryQuickActions.Unequip(slot, item));
                ItemTooltip.Hide();
                evt.StopPropagation();
                return;
            }

            // Se for container → abre normalmente
            if (InventoryManager.Instance == null) return;

            // A bag's container is looked up by the item's itemId, so the container id and itemId
            // must match.
            var container = InventoryManager.Instance.GetContainer(item.data.itemId);
            if (container != null)
            {
                Debug.Log($"Abrindo container da mochila equipada: {item.data.itemId}");
                InventoryManager.Instance.OpenContainer(container);
            }
            else
            {
                Debug.LogWarning($"Nenhum container encontrado para o itemId: {item.data.itemId}. Criando container dinamicamente...");

                // Tentar criar o container dinamicamente
                int capacity = item.data.containerSlots > 0
                    ? item.data.containerSlots
                    : item.data.containerRows * item.data.containerColumns;

                // The new container takes the item's itemId as its id, so the next right-click
                // finds it through GetContainer instead of creating it again.
                var newContainer = InventoryManager.Instance.CreateContainer(
                    item.data.itemId,
                    item.data.itemName,
                    item.data.containerType,
                    capacity
                );

                if (newContainer != null)
                {
                    Debug.Log($"Container criado: {newContainer.ContainerId} (capacity={capacity})");
                    InventoryManager.Instance.OpenContainer(newContainer);

                    // If dragging, try to drop again after container is created
                    if (DragDropController.Instance != null && DragDropController.Instance.IsDragging)
                    {
                        // The drop is retried on the next frame, after the container opened above
                        // exists.
                        StartCoroutine(TryDropNextFrame());
                    }
                }
                else
                {
                    Debug.LogError($"Falha ao criar container para itemId: {item.data.itemId}");
                }
            }
        }

        // Try to drop the item on the next frame (after the container has been created)
        private System.Collections.IEnumerator TryDropNextFrame()
        {
            // Yielding null resumes this coroutine on the next frame.
            yield return null; // wait one frame
            Vector3 mousePos = Input.mousePosition;
            // Input.mousePosition has its origin at bottom-left while panel coordinates grow
            // downward, hence the flip; for example, on a 1080-pixel screen a mouse y of 100
            // becomes 980.
            Vector2 panelPos = new Vector2(mousePos.x, Screen.height - mousePos.y);
            DragDropController.Instance.TryDropAt(panelPos);
        }

        private void OnCloseButtonClicked()
        {
            if (closeHandler != null)
            {
                closeHandler.CloseWindow();
            }
        }

        /// <summary>
        /// Showing also refreshes slots, stats and the inventory, so the content is current when
        /// the window appears.
        /// </summary>
        public void Show() {
            if (panelElement != null)
            {
                panelElement.style.display = DisplayStyle.Flex;
                RefreshEquipment();
            }
        }

        public void Hide() {
            if (panelElement != null) panelElement.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Returns null for a slot whose placeholder was not found in the template.
        /// </summary>
        public ItemSlot GetEquipmentSlot(EquipmentSlot slot) {
            equipmentSlots.TryGetValue(slot, out ItemSlot itemSlot);
            return itemSlot;
        }
    }
}
