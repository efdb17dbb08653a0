/*
 * Builds and runs a UI Toolkit window for one IContainer, showing one ItemSlot per capacity index.
 * Initialize clones the template, looks up named child elements, sizes the panel from the
 * container's capacity, creates the slots, subscribes to container events and fills the slots.
 * After that, container events refresh one slot or all of them. Pointer handlers on each slot pass
 * the press or release on to the drag-and-drop controller, to quick actions, to item use, or to
 * opening a bag's own container. Until Initialize has run with a container, most members return
 * early, and the static All list tracks every enabled panel.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Assets.Project.Items.Scripts;
using Assets.Project.Items.Scripts.Inventory;
using Assets.Project.Items.Scripts.Loot;
using Assets.Scripts.UI;
using Assets.Project.UI.Scripts.Windows.Common;
using System.Collections.Generic;

namespace Assets.Project.UI.Scripts.Windows.Inventory
{
    /// <summary>
    /// UI Panel para um specific container (mochila, baú, etc)
    /// </summary>
    public class ContainerPanel : MonoBehaviour
    {
        /// <summary>
        /// Template cloned in Initialize; an asset passed to Initialize replaces it, and if both
        /// are null the panel is never built.
        /// </summary>
        [SerializeField] private VisualTreeAsset containerPanelAsset;
        [Tooltip("Quantas colunas de slot exibir. Largura do panel é calculada automaticamente a partir disso.")]
        [SerializeField] private int columnsPerRow = 5;
        [Tooltip("Máximo de linhas visíveis antes de aparecer scroll vertical.")]
        [SerializeField] private int maxVisibleRows = 4;

        /// <summary>
        /// These pixel sizes are summed in ApplyPanelDimensions, so changing one changes both the
        /// panel width and the grid height.
        /// </summary>
        private const int SLOT_SIZE = 56;
        private const int SLOT_BORDER = 4;
        private const int SLOT_MARGIN = 6;
        private const int GRID_PADDING = 8;
        private const int PANEL_PADDING = 36;
        private const int PANEL_BORDER = 4;
        private const int HEADER_HEIGHT = 80;
        private const int SCROLLBAR_WIDTH = 14;
        private const int MIN_PANEL_WIDTH = 300;
        private const int ROUNDING_SLACK = 6;
        
        // Every enabled panel: added in OnEnable, removed in OnDisable.
        public static readonly List<ContainerPanel> All = new List<ContainerPanel>();

        private VisualElement rootElement;
        private VisualElement panelElement;
        private VisualElement scrollViewElement;
        /// <summary>
        /// Set once in Initialize; while it is null the refresh, sizing and button handlers do
        /// nothing.
        /// </summary>
        private IContainer container;
        /// <summary>
        /// Slot i here always shows container index i; the list is created in Awake, so Slots and
        /// GetSlot return an empty list before Initialize rather than failing.
        /// </summary>
        private List<ItemSlot> itemSlots;
        private VisualElement gridElement;
        
        // UI
        private Label titleLabel;
        private Label eyebrowLabel;
        private Label capacityLabel;
        private Button sortButton;
        private Button takeAllButton;
        private Button closeButton;
        
        /// <summary>
        /// Added as a component during Initialize, so the close button does nothing until then;
        /// each Initialize call adds a new component.
        /// </summary>
        private WindowCloseHandler closeHandler;
        
        /// <summary>
        /// Returns the cloned panel element, not the root passed into Initialize; it is null before
        /// Initialize or when no template asset was available.
        /// </summary>
        public VisualElement RootElement => panelElement;
        public IContainer Container => container;
        /// <summary>
        /// A read-only live view of the same list, so it reflects later rebuilds in CreateSlots.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<ItemSlot> Slots => itemSlots;

        // The panel's one-key action: Take all on a loot container, Sort on everything else.
        public bool IsLoot => container != null && LootBag.IsLootContainer(container.ContainerId);
        /// <summary>
        /// Null when there is no container or when the template lacks the matching button; for a
        /// loot bag with a TakeAllButton the value is "Take all".
        /// </summary>
        public string PrimaryActionLabel => container == null ? null : (IsLoot ? takeAllButton == null ? null : "Take all" : sortButton == null ? null : "Sort");
        /// <summary>
        /// Chooses between the two actions the same way IsLoot does, but does not check whether the
        /// button exists, so it still acts when PrimaryActionLabel is null.
        /// </summary>
        public void InvokePrimaryAction()
        {
            if (container == null) return;
            if (IsLoot)
            {
                OnTakeAllButtonClicked();
                return;
            }

            OnSortButtonClicked();
        }
        
        private void Awake()
        {
            itemSlots = new List<ItemSlot>();
        }

        /// <summary>
        /// Paired with OnDisable so All holds only panels whose component is currently enabled.
        /// </summary>
        private void OnEnable() => All.Add(this);

        private void OnDisable() => All.Remove(this);
        
        /// <summary>
        /// Inicializa o panel com um asset tree visual e container
        /// </summary>
        public void Initialize(VisualElement root, IContainer targetContainer, VisualTreeAsset asset = null)
        {
            // The container must be assigned before SetupUI, because sizing, the title and the
            // loot check all read it.
            rootElement = root;
            container = targetContainer;
            
            if (asset != null)
            {
                containerPanelAsset = asset;
            }
            
            if (containerPanelAsset != null)
            {
                panelElement = containerPanelAsset.CloneTree();
                // Absolute positioning lets the panel sit anywhere over the root instead of being
                // placed by flex layout.
                panelElement.style.position = Position.Absolute;
            }
            else
            {
                Debug.LogError("Container Panel Asset not assigned!");
                // Returning here leaves the panel without slots, events or a close handler.
                return;
            }
            
            // The order matters: SetupUI finds gridElement, which CreateSlots needs, and the slots
            // must exist before RefreshContainer fills them.
            SetupUI();
            CreateSlots();
            SubscribeToEvents();
            RefreshContainer();

            // Tornar o painel arrastável pelo ContainerHeader
            var headerElement = panelElement.Q<VisualElement>("ContainerHeader");
            if (headerElement != null)
            {
                // Dragging is set up only when the template contains an element named
                // ContainerHeader.
                new DraggableWindow(panelElement, headerElement);
            }

            // Adicionar WindowCloseHandler
            closeHandler = gameObject.AddComponent<WindowCloseHandler>();
            closeHandler.SetWindowPanel(panelElement);
        }
        
        /// <summary>
        /// Each lookup is by element name; any element missing from the template stays null, and
        /// every later use checks for that.
        /// </summary>
        private void SetupUI()
        {
            // Get header elements
            titleLabel = panelElement.Q<Label>("ContainerTitle");
            eyebrowLabel = panelElement.Q<Label>("ContainerEyebrow");
            capacityLabel = panelElement.Q<Label>("ContainerCapacity");
            gridElement = panelElement.Q<VisualElement>("ContainerGrid");
            scrollViewElement = panelElement.Q<VisualElement>("ContainerScrollView");
            sortButton = panelElement.Q<Button>("SortButton");
            takeAllButton = panelElement.Q<Button>("TakeAllButton");
            closeButton = panelElement.Q<Button>("CloseContainerButton");

            // Panel sizes to fit the slots it is configured for, with a scrollbar
            // only when the grid is taller than maxVisibleRows.
            ApplyPanelDimensions();
            
            // Set title
            if (titleLabel != null && container != null)
            {
                titleLabel.text = container.ContainerName;
            }

            // Eyebrow line names what kind of container this is
            if (eyebrowLabel != null && container != null)
            {
                eyebrowLabel.text = EyebrowFor(container.ContainerType);
            }
            
            // Bind buttons
            if (sortButton != null)
            {
                // Handlers are attached with +=, so calling SetupUI again would attach them a
                // second time.
                sortButton.clicked += OnSortButtonClicked;
            }
            
            // Loot containers show "Take all" instead of "Sort".
            bool isLoot = container != null && LootBag.IsLootContainer(container.ContainerId);
            if (takeAllButton != null)
            {
                // The Take all button shows only for loot containers, and the Sort button is
                // hidden for them below, so exactly one of the two is visible when both exist.
                takeAllButton.style.display = isLoot ? DisplayStyle.Flex : DisplayStyle.None;
                takeAllButton.clicked += OnTakeAllButtonClicked;
            }
            if (sortButton != null && isLoot)
            {
                sortButton.style.display = DisplayStyle.None;
            }

            if (closeButton != null)
            {
                closeButton.clicked += OnCloseButtonClicked;
            }
        }

        /// <summary>
        /// Worked example with columnsPerRow 5 and maxVisibleRows 4: capacity 12 gives 4 columns
        /// and 3 rows with no scroll, a width of 4*66+8+36+4+6 = 318 and a grid height of 3*66+8 =
        /// 206. Capacity 30 gives 5 columns and 6 rows with scroll, a width of 338+14+46 = 398 and
        /// a height of 4*66+8 = 272.
        /// </summary>
        private void ApplyPanelDimensions()
        {
            if (panelElement == null || container == null)
                return;

            int slotRow = SLOT_SIZE + SLOT_MARGIN + SLOT_BORDER; // 66px per slot

            // Grid lays slots out columnsPerRow wide, except containers whose
            // capacity divides evenly by 4 (and fits the visible rows) use 4 columns.
            int columns = ColumnsFor(container.Capacity);
            // With capacity 0, ColumnsFor returns 1 and rows is 0, so the grid height is 8 and the
            // width falls back to the minimum.
            int rows = Mathf.CeilToInt((float)container.Capacity / columns);
            int visibleRows = Mathf.Min(maxVisibleRows, rows);
            bool hasScroll = rows > maxVisibleRows;

            // Inner width = columns*slot + grid padding.
            int innerWidth = columns * slotRow + GRID_PADDING;

            // Add window frame, plus ROUNDING_SLACK for stylesheet rounding
            int panelWidth = innerWidth + (hasScroll ? SCROLLBAR_WIDTH : 0) + PANEL_PADDING + PANEL_BORDER + ROUNDING_SLACK;

            // Height: visible rows of slots plus grid padding.
            int gridHeight = visibleRows * slotRow + GRID_PADDING;

            // MIN_PANEL_WIDTH keeps small containers wide enough for the header; capacity 3 would
            // otherwise give only 3*66+8+46 = 252.
            panelElement.style.width = Mathf.Max(panelWidth, MIN_PANEL_WIDTH);

            if (scrollViewElement != null)
            {
                // Setting both height and maxHeight fixes the scroll view at the visible rows, so
                // extra rows scroll instead of stretching the panel.
                scrollViewElement.style.height = gridHeight;
                scrollViewElement.style.maxHeight = gridHeight;
            }
        }
        
        /// <summary>
        /// Columns the grid is laid out in.
        /// </summary>
        private int ColumnsFor(int capacity)
        {
            // A capacity of 3 returns 3, so the slots fill one row exactly; Max guards capacity 0
            // so the row division never uses zero columns.
            if (capacity <= columnsPerRow)
            {
                return Mathf.Max(1, capacity);
            }

            // Capacity 16 with 4 visible rows gives 4 columns in 4 rows; capacity 20 fails the
            // check, since 20/4 = 5 > 4, and uses columnsPerRow.
            if (capacity % 4 == 0 && capacity / 4 <= maxVisibleRows)
            {
                return 4;
            }

            return columnsPerRow;
        }

        /// <summary>
        /// Any type not listed, including new enum values, falls through to "CONTAINER".
        /// </summary>
        private static string EyebrowFor(ContainerType type)
        {
            switch (type)
            {
                case ContainerType.Backpack: return "BACKPACK";
                case ContainerType.StorageChest: return "STORAGE CHEST";
                case ContainerType.Bag: return "BAG";
                case ContainerType.Storage: return "STORAGE";
                case ContainerType.Loot: return "LOOT";
                case ContainerType.Inventory: return "INVENTORY";
                default: return "CONTAINER";
            }
        }

        /// <summary>
        /// Counts used slots by scanning the whole container on every call, so it stays right
        /// whichever slot changed; for example 3 filled slots out of 12 shows "3 / 12".
        /// </summary>
        private void UpdateCapacity()
        {
            if (capacityLabel == null || container == null)
                return;
            
            int usedSlots = 0;
            for (int i = 0; i < container.Capacity; i++)
            {
                if (container.GetItemAt(i) != null)
                    usedSlots++;
            }
            
            capacityLabel.text = $"{usedSlots} / {container.Capacity}";
        }
        
        /// <summary>
        /// Create all item slot UI elements for this container
        /// </summary>
        private void CreateSlots()
        {
            // Both collections are cleared so a rebuild does not leave old slots in the grid or in
            // itemSlots.
            if (gridElement == null || container == null)
                return;
            
            gridElement.Clear();
            itemSlots.Clear();
            
            // Create slots for each capacity
            for (int i = 0; i < container.Capacity; i++)
            {
                ItemSlot slot = new ItemSlot();
                slot.SlotIndex = i;
                slot.ContainerId = container.ContainerId;

                // The loop variable is copied because a C# for-loop variable is shared across
                // iterations, so capturing i directly would give every callback the final value.
                int index = i;
                slot.RegisterCallback<PointerDownEvent>((PointerDownEvent evt) => OnSlotPointerDown(evt, index), TrickleDown.NoTrickleDown);
                slot.RegisterCallback<PointerUpEvent>((PointerUpEvent evt) => OnSlotPointerUp(evt, index), TrickleDown.NoTrickleDown);
                
                gridElement.Add(slot);
                itemSlots.Add(slot);
            }
        }
        
        /// <summary>
        /// A left release during a drag drops onto this slot. A right release on a filled slot uses
        /// the item if it is usable, otherwise equips an item that holds no slots, otherwise opens
        /// the bag's container, creating it if none is found.
        /// </summary>
        private void OnSlotPointerUp(PointerUpEvent evt, int index)
        {
            if (evt.button == 0 && DragDrop.DragDropController.Instance != null && DragDrop.DragDropController.Instance.IsDragging)
            {
                DragDrop.DragDropController.Instance.CompleteDropOnSlot(itemSlots[index]);
                evt.StopPropagation();
                return;
            }

            // Past this point only the right button is handled; a left release with no drag in
            // progress does nothing here.
            if (evt.button != 1) return;

            var slot = itemSlots[index];
            if (slot.Item == null || slot.Item.data == null) return;

            if (ItemUse.IsUsable(slot.Item))
            {
                ItemUse.Request(container, index);
                Tooltips.ItemTooltip.Hide();
                evt.StopPropagation();
            }
            else if (slot.Item.data.containerSlots <= 0)
            {
                // Right click: use or equip equipment
                // Ignore if we are in the middle of dragging
                if (InventoryQuickActions.IsEquipment(slot.Item) && (DragDrop.DragDropController.Instance == null || !DragDrop.DragDropController.Instance.IsDragging))
                {
                    var result = InventoryQuickActions.UseOrEquip(container, index);
                    InventoryQuickActions.Feedback(slot, result);
                    Tooltips.ItemTooltip.Hide();
                    evt.StopPropagation();
                }
                return;
            }

            if (InventoryManager.Instance == null) return;

            // Check if there's a container defined for this backpack via InventoryManager
            var bagContainer = InventoryManager.Instance.GetContainer(slot.Item.data.itemId);
            if (bagContainer != null)
            {
                Debug.Log("Abrindo container da mochila: " + slot.Item.data.itemId);
                InventoryManager.Instance.OpenContainer(bagContainer);
            }
            else
            {
                Debug.LogWarning("Nenhum container encontrado para o itemId: " + slot.Item.data.itemId + ". Criando container dinamicamente...");
                
                int capacity = slot.Item.data.containerSlots > 0 ? slot.Item.data.containerSlots : (slot.Item.data.containerRows * slot.Item.data.containerColumns);
                // The new container takes the item's id, name and type; a null result is only
                // logged.
                var newContainer = InventoryManager.Instance.CreateContainer(
                    slot.Item.data.itemId,
                    slot.Item.data.itemName,
                    slot.Item.data.containerType,
                    capacity
                );
                if (newContainer != null)
                {
                    Debug.Log($"Container criado: {newContainer.ContainerId} (capacity={capacity})");
                    InventoryManager.Instance.OpenContainer(newContainer);

                    // Se um item está em drag, aguardar um frame para que o novo
                    // ContainerPanel seja processado e então tentar o drop sob o cursor.
                    if (DragDrop.DragDropController.Instance != null && DragDrop.DragDropController.Instance.IsDragging)
                    {
                        // The coroutine runs on this panel's GameObject, so the drop attempt waits
                        // one frame while the panel stays active.
                        StartCoroutine(TryDropNextFrame());
                    }
                }
                else
                {
                    Debug.LogError("Falha ao criar container para itemId: " + slot.Item.data.itemId);
                }
            }
        }

        /// <summary>
        /// Aguarda um frame e tenta finalizar o drag no slot sob o cursor.
        /// </summary>
        private System.Collections.IEnumerator TryDropNextFrame()
        {
            yield return null; // Aguarda um frame
            var mouse = Input.mousePosition;
            // Screen.height - mouse.y converte de "origem embaixo-esquerda" para coordenadas de painel (y cresce pra baixo)
            var panelPos = new Vector2(mouse.x, Screen.height - mouse.y);
            DragDrop.DragDropController.Instance.TryDropAt(panelPos);
        }
        
        /// <summary>
        /// Subscribe to container events
        /// </summary>
        private void SubscribeToEvents()
        {
            // Add and remove events refresh only the affected slot, while OnContainerChanged
            // redraws every slot.
            if (container != null)
            {
                container.OnItemAdded += OnItemAdded;
                container.OnItemRemoved += OnItemRemoved;
                container.OnContainerChanged += RefreshContainer;
            }
        }
        
        /// <summary>
        /// Unsubscribe on destroy
        /// </summary>
        private void OnDestroy()
        {
            // Removes the same handlers added in SubscribeToEvents, so the container stops calling
            // into a destroyed panel.
            if (container != null)
            {
                container.OnItemAdded -= OnItemAdded;
                container.OnItemRemoved -= OnItemRemoved;
                container.OnContainerChanged -= RefreshContainer;
            }
        }
        
        /// <summary>
        /// Refresh entire container display
        /// </summary>
        public void RefreshContainer()
        {
            if (container == null || itemSlots == null)
                return;
            
            // Both bounds are checked because slots are only rebuilt in CreateSlots; if the
            // capacity changes later, only the overlapping indexes are refreshed.
            for (int i = 0; i < itemSlots.Count && i < container.Capacity; i++)
            {
                var item = container.GetItemAt(i);
                itemSlots[i].SetItem(item);
            }
            
            UpdateCapacity();
        }
        
        /// <summary>
        /// Refresh single slot
        /// </summary>
        public void RefreshSlot(int index)
        {
            // An index outside the slot list, or a missing container, is ignored without error.
            if (index < 0 || index >= itemSlots.Count || container == null)
                return;
            
            var item = container.GetItemAt(index);
            itemSlots[index].SetItem(item);
            
            UpdateCapacity();
        }
        
        /// <summary>
        /// Event: item added to container
        /// </summary>
        private void OnItemAdded(Item item, int index)
        {
            // The slot content is read back from the container at that index rather than taken
            // from the event's item argument.
            RefreshSlot(index);
        }
        
        /// <summary>
        /// Event: item removed from container
        /// </summary>
        private void OnItemRemoved(Item item, int index)
        {
            RefreshSlot(index);
        }
        
        /// <summary>
        /// Handle slot pointer down for drag and drop
        /// </summary>
        private void OnSlotPointerDown(PointerDownEvent evt, int index)
        {
            if (evt.button != 0)
                return;

            var slot = itemSlots[index];

            // With the transfer modifier held and no drag active, the item is moved by MoveItem
            // with a null target; during a drag the modifier is ignored and the press starts a
            // drag like any other.
            if (slot.Item != null && InventoryQuickActions.TransferModifierHeld(evt))
            {
                if (DragDrop.DragDropController.Instance == null || !DragDrop.DragDropController.Instance.IsDragging)
                {
                    InventoryQuickActions.Feedback(slot, InventoryQuickActions.MoveItem(container, index, null));
                    Tooltips.ItemTooltip.Hide();
                    evt.StopPropagation();
                    return;
                }
            }

            if (slot.Item != null)
            {
                // If no drag controller instance exists, pressing a filled slot does nothing.
                DragDrop.DragDropController.Instance?.StartDrag(slot, container, index);
            }
        }
        
        /// <summary>
        /// Sort button clicked
        /// </summary>
        private void OnSortButtonClicked()
        {
            if (container != null)
            {
                container.SortByName();
            }
        }

        private void OnTakeAllButtonClicked()
        {
            if (container != null)
            {
                // Acts through LootBag using the container id rather than the container object
                // itself.
                LootBag.TakeAll(container.ContainerId);
            }
        }
        
        /// <summary>
        /// Close button clicked
        /// </summary>
        private void OnCloseButtonClicked()
        {
            if (closeHandler != null)
            {
                closeHandler.CloseWindow();
            }
        }
        
        /// <summary>
        /// Show panel
        /// </summary>
        public void Show()
        {
            if (panelElement != null)
            {
                panelElement.style.display = DisplayStyle.Flex;
                // Refreshes on every show, so the slots match the container's current contents.
                RefreshContainer();
            }
        }
        
        /// <summary>
        /// Hide panel
        /// </summary>
        public void Hide()
        {
            if (panelElement != null)
            {
                // Only the display changes; event subscriptions stay in place, so the slots keep
                // updating while hidden.
                panelElement.style.display = DisplayStyle.None;
            }
        }
        
        /// <summary>
        /// Get item slot by index
        /// </summary>
        public ItemSlot GetSlot(int index)
        {
            // Returns null for an out-of-range index rather than throwing.
            if (index >= 0 && index < itemSlots.Count)
                return itemSlots[index];
            
            return null;
        }
        
        /// <summary>
        /// Get all slots
        /// </summary>
        public List<ItemSlot> GetAllSlots()
        {
            // Returns a new list so callers cannot add or remove entries in itemSlots, but the
            // ItemSlot elements themselves are the same objects.
            return new List<ItemSlot>(itemSlots);
        }
    }
}
