/*
 * Owns the player's item containers, keyed by container id, plus one equipment container, and
 * routes item moves between them. Awake claims the static instance, builds pockets, a one-slot
 * wallet and a two-slot potion pouch, then registers a save section. Start and each
 * GameLoadedEvent call AdventureArsenal.RecoverLegacy. Moves, equips and stores take one shared
 * lock and undo partial changes when a later step fails. Coins ("core:copper_coin") and drinks are
 * sent to the wallet or pouch instead of general slots. Dropping an item spawns a GameObject with
 * a WorldItem, a set layer, collision masks and an optional thrown impulse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Saving;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Items.Scripts.Equipment;
using Assets.Project.Items.Scripts.Inventory;
using Assets.Project.Items.Scripts.Saving;
using UnityEngine;
using UnityEngine.Serialization;

namespace Assets.Project.Items.Scripts
{
    public class InventoryManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first Awake and cleared in OnDestroy only when it still points at this
        /// object.
        /// </summary>
        public static InventoryManager Instance { get; private set; }

        [Header("Player Inventory")]
        [Tooltip("Espaços dos bolsos. A mochila das costas soma os espaços dela.")]
        [SerializeField] [Min(1f)] private int pocketSlots = 4;
        /// <summary>
        /// The pockets container is registered under this id, and CreateContainer marks a container
        /// with this id as carried storage.
        /// </summary>
        public const string PlayerPocketsId = "player_backpack";
        public const string WalletId = "player_wallet";
        public const string PotionsId = "player_potions";
        public const int InitialPotionLimit = 5;
        /// <summary>
        /// Last coin total seen by WalletChanged; each change is measured against it.
        /// </summary>
        private int observedCoins;
        /// <summary>
        /// Index into the pouch's two slots, kept at 0 or 1.
        /// </summary>
        private int selectedPotionIndex;
        private InventorySaveSection _saveSection;
        private IDisposable _loaded;

        public Inventory.Inventory Wallet => GetContainer(WalletId) as Inventory.Inventory;
        public Inventory.Inventory PotionPouch => GetContainer(PotionsId) as Inventory.Inventory;
        /// <summary>
        /// Quantity in the wallet's only slot, or 0 when the wallet or that slot is missing.
        /// </summary>
        public int Coins => Wallet?.GetItemAt(0)?.quantity ?? 0;
        public event Action<int> CoinsGained;
        /// <summary>
        /// While true, wallet increases still update observedCoins but raise no CoinsGained, so
        /// restored coins are not reported as a gain.
        /// </summary>
        internal bool RestoringInventory { get; set; }

        /// <summary>
        /// Example: observedCoins 10, wallet now 15, so delta is 5 and CoinsGained(5) fires; a
        /// later drop to 12 gives delta -3, which fires nothing but still moves observedCoins to
        /// 12.
        /// </summary>
        private void WalletChanged()
        {
            int current = Coins;
            int delta = current - observedCoins;
            observedCoins = current;
            if (delta > 0 && !RestoringInventory) CoinsGained?.Invoke(delta);
        }

        /// <summary>
        /// Reading this may first switch the selection to the other slot when the current one holds
        /// no drink.
        /// </summary>
        public int SelectedPotionIndex { get { EnsurePotionSelection(); return selectedPotionIndex; } }
        public Item SelectedPotion => PotionPouch?.GetItemAt(SelectedPotionIndex);

        /// <summary>
        /// The index is clamped to 0..1, so 7 becomes 1. The selection moves only when that slot
        /// holds a drink, and EnsurePotionSelection may then flip it if the kept slot is empty.
        /// </summary>
        public void SelectPotion(int index)
        {
            index = Mathf.Clamp(index, 0, 1);
            if (HasPotion(index)) selectedPotionIndex = index;
            EnsurePotionSelection();
        }

        /// <summary>
        /// A slot counts only when it holds an item with quantity above 0 whose data is a drink.
        /// </summary>
        private bool HasPotion(int index)
        {
            var item = PotionPouch?.GetItemAt(index);
            return item != null && item.quantity > 0 && ItemUse.IsDrink(item.data);
        }

        private void EnsurePotionSelection()
        {
            // Flips only when the current slot is empty and the other is filled; with both empty
            // the index stays as it is.
            if (!HasPotion(selectedPotionIndex) && HasPotion(1 - selectedPotionIndex)) selectedPotionIndex = 1 - selectedPotionIndex;
        }

        /// <summary>
        /// If the other slot has no drink, SelectPotion leaves the selection unchanged.
        /// </summary>
        public void CyclePotion() => SelectPotion(1 - SelectedPotionIndex);

        private EquipmentContainer equipmentContainer;
        public EquipmentContainer Equipment => equipmentContainer;
        public IContainer ActiveContainer => activeContainer;

        private Dictionary<string, IContainer> containers;
        private IContainer activeContainer;
        public event Action<IContainer> OnContainerOpened;
        public event Action<IContainer> OnContainerClosed;
        public event Action<Item, Vector3> OnItemDroppedInWorld;

        [Header("World Items")]
        [SerializeField] private GameObject worldItemPrefab;

        [Header("Item Drop Settings")]
        [SerializeField] private float dropForce = 1.0f;
        [SerializeField] private float dropUpwardForce = 1f;
        [SerializeField] private float dropTorque = 1f;
        [SerializeField] private int droppedItemLayer = 10;

        [Header("Collision Settings")]
        [Tooltip("Layers com as quais os itens devem colidir (Default, Ground, Terrain, etc)")]
        [SerializeField] private LayerMask itemCollisionLayers = 0;
        /// <summary>
        /// Ids registered with persistent false; IsPersistent reports true for any id not in this
        /// set, including ids never registered.
        /// </summary>
        private readonly HashSet<string> transientContainers = new HashSet<string>();
        /// <summary>
        /// Shared by moves, equips, unequips, pickups, GiveToPlayer and StoreForPlayer so these do
        /// not interleave.
        /// </summary>
        private readonly object containerOperationLock = new object();

        public GameObject WorldItemPrefab => worldItemPrefab;

        /// <summary>
        /// A second instance destroys its own GameObject before Initialize, so only the first
        /// builds containers and registers a save section. Initialize runs first so the containers
        /// exist when InventorySaveSection is constructed.
        /// </summary>
        private void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            Initialize();
            _saveSection = new InventorySaveSection(this);
            SaveService.Register(_saveSection);
        }

        /// <summary>
        /// Runs every frame after Update, asking the equipment container to promote its off-hand
        /// weapon.
        /// </summary>
        private void LateUpdate() => equipmentContainer?.PromoteOffHandWeapon();

        /// <summary>
        /// The subscription is disposed in OnDisable, so disabling and re-enabling does not stack
        /// handlers.
        /// </summary>
        private void OnEnable() => _loaded = EventBus.Subscribe<GameLoadedEvent>(_ => AdventureArsenal.RecoverLegacy(this));
        private void OnDisable() { _loaded?.Dispose(); _loaded = null; }
        private void Start()
        {
            // Also run once at start, in addition to each later GameLoadedEvent.
            AdventureArsenal.RecoverLegacy(this);
            QuestJournal.Register(AdventureArsenal.JournalInfo);
        }

        /// <summary>
        /// Returns 0 when there is no save section, as after OnDestroy.
        /// </summary>
        public int RecoverStoredBelongings(Inventory.Inventory destination) =>
            _saveSection?.RecoverStored(destination) ?? 0;

        /// <summary>
        /// Order matters: the dictionary must exist before any RegisterContainer, and observedCoins
        /// is read after the wallet is registered so the first WalletChanged measures from the real
        /// starting amount.
        /// </summary>
        private void Initialize()
        {
            equipmentContainer = new EquipmentContainer();
            equipmentContainer.OnItemEquipped += RecordWielded;
            containers = new Dictionary<string, IContainer>();
            CreatePockets();
            RegisterContainer(new Inventory.Inventory(WalletId, "Coins", ContainerType.Wallet, 1));
            observedCoins = Coins;
            Wallet.OnContainerChanged += WalletChanged;
            RegisterContainer(new Inventory.Inventory(PotionsId, "Potions", ContainerType.Potions, 2) { PotionLimit = 5 });
        }

        /// <summary>
        /// Only weapons placed in a main-hand or off-hand slot are recorded; non-weapons and other
        /// slots return early.
        /// </summary>
        private static void RecordWielded(EquipmentSlot slot, Item item)
        {
            if (item?.data == null || item.data.weaponCategory == WeaponCategory.None) return;
            if (!EquipmentContainer.IsMainHandSlot(slot) && !EquipmentContainer.IsOffHandSlot(slot)) return;
            CombatTraining.RecordWielded(item.data.Id);
        }

        private void CreatePockets()
        {
            var pockets = new Inventory.Inventory(PlayerPocketsId, "Pockets", ContainerType.Pockets, pocketSlots);
            pockets.CarriedStorage = true;
            RegisterContainer(pockets);
        }

        // ===== Container Management Methods =====

        public void RegisterContainer(IContainer container) => RegisterContainer(container, true);

        public void RegisterContainer(IContainer container, bool persistent)
        {
            // A null container or an id already present is ignored, so the first registration wins
            // and a later persistent flag for that id is not applied.
            if (container == null || containers.ContainsKey(container.ContainerId)) return;
            containers[container.ContainerId] = container;
            if (!persistent) transientContainers.Add(container.ContainerId);
        }

        public bool IsPersistent(string containerId) => !transientContainers.Contains(containerId);

        /// <summary>
        /// Closes the container first if it is active, raising OnContainerClosed, then removes it
        /// from both sets and clears an Inventory's events so its old subscribers are dropped.
        /// </summary>
        public void UnregisterContainer(string containerId)
        {
            if (containers.ContainsKey(containerId))
            {
                if (activeContainer?.ContainerId == containerId) CloseContainer();
                var gone = containers[containerId];
                containers.Remove(containerId);
                transientContainers.Remove(containerId);
                if (gone is Inventory.Inventory inv) inv.ClearEvents();
            }
        }

        public void OpenContainer(IContainer container)
        {
            if (container == null) return;
            // Replacing the active container raises no OnContainerClosed for the previous one.
            activeContainer = container;
            OnContainerOpened?.Invoke(container);
        }

        public void OpenContainer(string containerId)
        {
            // An unknown id does nothing.
            if (containers.TryGetValue(containerId, out var container)) OpenContainer(container);
        }

        public void CloseContainer()
        {
            if (activeContainer != null)
            {
                var wasOpen = activeContainer;
                activeContainer = null;
                OnContainerClosed?.Invoke(wasOpen);
            }
        }

        public void CloseContainer(IContainer container)
        {
            if (container == null) return;
            if (activeContainer == container) activeContainer = null;
            // Raised even when the given container was not the active one.
            OnContainerClosed?.Invoke(container);
        }

        public IContainer GetContainer(string containerId)
        {
            // Unknown ids yield null.
            containers.TryGetValue(containerId, out var container);
            return container;
        }

        // ===== Item Transfer Methods =====

        public bool MoveItemBetweenContainers(IContainer fromContainer, int fromIndex,
                                            IContainer toContainer, int toIndex)
        {
            // Null containers fail before the lock is taken; an empty or data-less source slot
            // fails inside it.
            if (fromContainer == null || toContainer == null) return false;

            lock (containerOperationLock)
            {
                var item = fromContainer.GetItemAt(fromIndex);
                if (item == null || item.data == null) return false;

                // A coin or drink dropped onto carried storage, the pouch or the wallet goes to
                // the wallet or pouch as a whole, whatever toIndex was.
                if (toContainer is Inventory.Inventory routeTarget && (routeTarget.CarriedStorage || routeTarget.ContainerType == ContainerType.Potions ||
                    routeTarget.ContainerType == ContainerType.Wallet) && (item.data.Id == "core:copper_coin" || ItemUse.IsDrink(item.data)))
                {
                    var route = item.data.Id == "core:copper_coin" ? Wallet : PotionPouch;
                    // Moving inside the wallet or pouch itself stops here with false.
                    if (route == null || fromContainer == route) return false;
                    int routedAmount = item.quantity;
                    var routed = fromContainer.RemoveItemAt(fromIndex);
                    if (routed == null) return false;
                    bool stored = route.AddItem(routed);
                    if (!stored) fromContainer.AddItemAt(routed, fromIndex);
                    // Success also covers partial storage, seen as the stack shrinking: 8 drinks
                    // routed, AddItem fails with 3 left, so the 3 go back to the source slot and
                    // the call returns true.
                    return stored || routed.quantity < routedAmount;
                }

                // A drop on its own slot changes nothing.
                if (fromContainer == toContainer && fromIndex == toIndex) return false;
                var existingItem = toContainer.GetItemAt(toIndex);

                // If target slot is empty, just move
                if (existingItem == null)
                {
                    // Adding first and removing only on success keeps the item in its source slot
                    // if the target refuses it.
                    if (toContainer.AddItemAt(item, toIndex))
                    {
                        fromContainer.RemoveItemAt(fromIndex);
                        return true;
                    }
                    return false;
                }

                // If items can stack, try to stack
                if (existingItem.CanStackWith(item))
                {
                    // Only the overflow stays in the source slot, and the call still reports
                    // success. Example: target at 18 of max 20, source 5, so the target ends at 20
                    // and the source keeps 3.
                    // AddItemAt stacks and raises the target's change; a source left with the
                    // overflow raises its own through a swap of its slot with itself.
                    if (toContainer.AddItemAt(item, toIndex)) fromContainer.RemoveItemAt(fromIndex);
                    else fromContainer.SwapItems(fromIndex, fromIndex);
                    return true;
                }

                // If can't stack, swap items
                var itemFromSource = fromContainer.RemoveItemAt(fromIndex);
                var itemFromTarget = toContainer.RemoveItemAt(toIndex);

                if (itemFromSource == null) return false;

                bool movedToTarget = toContainer.AddItemAt(itemFromSource, toIndex);
                // An empty target slot leaves nothing to return, so that side counts as done.
                bool movedToSource = itemFromTarget != null ? fromContainer.AddItemAt(itemFromTarget, fromIndex) : true;

                // Undo whichever placement succeeded, then put both items back where they started.
                if (!movedToTarget || !movedToSource)
                {
                    // Rollback on failure
                    if (movedToTarget) toContainer.RemoveItemAt(toIndex);
                    if (movedToSource && itemFromTarget != null) fromContainer.RemoveItemAt(fromIndex);

                    fromContainer.AddItemAt(itemFromSource, fromIndex);
                    if (itemFromTarget != null) toContainer.AddItemAt(itemFromTarget, toIndex);

                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Only Equipment items qualify; the slot comes from SlotFor and must pass CanEquip before
        /// anything is removed.
        /// </summary>
        public bool EquipItemFromContainer(IContainer container, int index)
        {
            if (container == null) return false;

            lock (containerOperationLock)
            {
                var item = container.GetItemAt(index);
                if (item == null || item.data == null || item.data.itemType != ItemType.Equipment)
                    return false;

                var targetSlot = equipmentContainer.SlotFor(item);
                if (!equipmentContainer.CanEquip(item, targetSlot)) return false;

                var removed = container.RemoveItemAt(index);
                // The removed object must be the one inspected; anything else is put back and the
                // equip fails.
                if (!ReferenceEquals(removed, item))
                {
                    if (removed != null) container.AddItemAt(removed, index);
                    return false;
                }
                // The displaced item goes to the vacated index, else any free slot; if neither
                // takes it, the previous item is re-equipped and the new one returned to its
                // index.
                var previousItem = equipmentContainer.EquipItemInSlot(item, targetSlot);
                if (previousItem != null && !container.AddItemAt(previousItem, index) && !container.AddItem(previousItem))
                {
                    equipmentContainer.UnequipItem(targetSlot);
                    equipmentContainer.EquipItemInSlot(previousItem, targetSlot);
                    container.AddItemAt(item, index);
                    return false;
                }
                return true;
            }
        }

        public bool UnequipItemToContainer(EquipmentSlot slot, IContainer container)
        {
            if (container == null) return false;

            lock (containerOperationLock)
            {
                var item = equipmentContainer.GetEquippedItem(slot);
                if (item == null) return false;

                // Checked before unequipping so a full container fails without touching the
                // equipment.
                if (!container.CanAddItem(item)) return false;

                var removed = equipmentContainer.UnequipItem(slot);
                // As in EquipItemFromContainer, a different removed object is re-equipped and the
                // call fails.
                if (!ReferenceEquals(removed, item))
                {
                    if (removed != null) equipmentContainer.EquipItemInSlot(removed, slot);
                    return false;
                }
                if (!container.AddItem(item))
                {
                    // Rollback
                    equipmentContainer.EquipItemInSlot(item, slot);
                    return false;
                }

                return true;
            }
        }

        // ===== World Item Methods =====

        public void DropItemInWorld(Item item, Vector3 position, Vector3 throwDirection = default)
        {
            if (item == null)
            {
                UnityEngine.Debug.LogWarning("InventoryManager: Cannot drop null item in world");
                return;
            }

            if (item.data == null)
            {
                UnityEngine.Debug.LogError("InventoryManager: Cannot drop item with null data in world");
                return;
            }

            OnItemDroppedInWorld?.Invoke(item, position);

            // Create a new game object for the world item
            string itemName = !string.IsNullOrEmpty(item.data.itemName) ? item.data.itemName : "Unknown Item";
            var worldItemObj = new GameObject("WorldItem_" + itemName);
            worldItemObj.transform.position = position;
            // Set layer BEFORE adding components (so BoxCollider can inherit layer during Reset)
            worldItemObj.layer = droppedItemLayer;

            // The Rigidbody is looked up later with GetComponent; if none is present, the throw
            // below is skipped.
            var worldItem = worldItemObj.AddComponent<WorldItem>();

            // Add the model
            if (item.data != null && item.data.itemModel != null)
            {
                var model = Instantiate(item.data.itemModel, worldItemObj.transform);
                model.transform.localPosition = Vector3.zero;
                model.transform.localRotation = Quaternion.identity;
                model.name = "__world_model";

                // Set layer for model and all children
                SetLayerRecursively(model, droppedItemLayer);
            }

            // Initialize with item data
            worldItem.Initialize(item);
            worldItem.MarkDropped();
            // Runs after Initialize because it looks for a BoxCollider; without one the collision
            // masks stay unset.
            ConfigureItemCollision(worldItemObj);

            // Apply physics if there's throw direction
            if (throwDirection != Vector3.zero)
            {
                var rb = worldItemObj.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    // Unfreeze rigidbody constraints
                    rb.constraints = RigidbodyConstraints.None;

                    // Example with dropForce 1, dropUpwardForce 1 and throw direction (3,0,4):
                    // normalized (0.6,0,0.8) plus up gives an impulse of (0.6,1,0.8).
                    Vector3 forceDirection = throwDirection.normalized * dropForce + Vector3.up * dropUpwardForce;
                    rb.AddForce(forceDirection, ForceMode.Impulse);

                    // Each axis is drawn independently from -dropTorque to dropTorque.
                    Vector3 randomTorque = new Vector3(
                        UnityEngine.Random.Range(-dropTorque, dropTorque),
                        UnityEngine.Random.Range(-dropTorque, dropTorque),
                        UnityEngine.Random.Range(-dropTorque, dropTorque)
                    );
                    rb.AddTorque(randomTorque, ForceMode.Impulse);
                    worldItem.SetThrowMode(true);
                }
            }
        }

        /// <summary>
        /// The slot is emptied first; an empty slot does nothing, and an item without data is put
        /// back instead of dropped.
        /// </summary>
        public void DropItemFromContainer(IContainer container, int index, Vector3 position)
        {
            if (container == null)
            {
                UnityEngine.Debug.LogWarning("InventoryManager: Cannot drop item from null container");
                return;
            }

            var item = container.RemoveItemAt(index);
            if (item != null)
            {
                if (item.data == null)
                {
                    UnityEngine.Debug.LogError($"InventoryManager: Cannot drop item with null data from container {container.ContainerId}");
                    container.AddItemAt(item, index); // Put it back
                    return;
                }
                DropItemInWorld(item, position);
            }
        }

        /// <summary>
        /// Same as the overload above, but passes the throw direction on so the dropped item gets
        /// an impulse.
        /// </summary>
        public void DropItemFromContainer(IContainer container, int index, Vector3 position, Vector3 throwDirection)
        {
            if (container == null)
            {
                UnityEngine.Debug.LogWarning("InventoryManager: Cannot drop item from null container");
                return;
            }

            var item = container.RemoveItemAt(index);
            if (item != null)
            {
                if (item.data == null)
                {
                    UnityEngine.Debug.LogError($"InventoryManager: Cannot drop item with null data from container {container.ContainerId}");
                    container.AddItemAt(item, index); // Put it back
                    return;
                }
                DropItemInWorld(item, position, throwDirection);
            }
        }

        /// <summary>
        /// Dropped without a throw direction; an item without data is re-equipped to the same slot.
        /// </summary>
        public void DropEquippedItem(EquipmentSlot slot, Vector3 position)
        {
            var item = equipmentContainer.UnequipItem(slot);
            if (item != null)
            {
                if (item.data == null)
                {
                    UnityEngine.Debug.LogError($"InventoryManager: Cannot drop equipped item with null data from slot {slot}");
                    equipmentContainer.EquipItemInSlot(item, slot); // Put it back
                    return;
                }
                DropItemInWorld(item, position);
            }
        }

        public void DropEquippedItem(EquipmentSlot slot, Vector3 position, Vector3 throwDirection)
        {
            // Unequips and passes the item straight to the thrown drop.
            var item = equipmentContainer.UnequipItem(slot);
            if (item != null)
            {
                DropItemInWorld(item, position, throwDirection);
            }
        }

        public bool PickupItem(Item item, IContainer targetContainer = null)
        {
            if (item == null || item.data == null) return false;

            // Coins and drinks never occupy a backpack or equipment slot.
            if (item.data.Id == "core:copper_coin" || ItemUse.IsDrink(item.data))
                return StoreForPlayer(item);

            // Falls back to the open container; with neither a target nor an open container the
            // pickup fails.
            var container = targetContainer ?? activeContainer;
            if (container == null) return false;

            lock (containerOperationLock)
            {
                return container.AddItem(item);
            }
        }

        /// <summary>
        /// Order matters to StoreForPlayer, which tries them in turn: pockets, backpack, wallet,
        /// then pouch.
        /// </summary>
        public List<IContainer> GetPlayerContainers() { var list = new List<IContainer>(2); GetPlayerContainers(list); return list; }
        public void GetPlayerContainers(List<IContainer> result)
        {
            result.Clear();
            var pockets = GetContainer(PlayerPocketsId); if (pockets != null) result.Add(pockets);
            // The back-slot item yields a container only when its data has slots, created on first
            // call; it is skipped if it is the pockets object.
            var backpack = GetOrCreateItemContainer(equipmentContainer?.GetEquippedItem(EquipmentSlot.Back)); if (backpack != null && backpack != pockets)
                result.Add(backpack);
            if (Wallet != null) result.Add(Wallet);
            if (PotionPouch != null) result.Add(PotionPouch);
        }

        /// <summary>
        /// Walks every child depth-first so the whole model shares the layer.
        /// </summary>
        private void SetLayerRecursively(GameObject obj, int layer)
        {
            if (obj == null) return;
            obj.layer = layer;
            foreach (Transform child in obj.transform)
            {
                if (child != null)
                {
                    SetLayerRecursively(child.gameObject, layer);
                }
            }
        }

        private void ConfigureItemCollision(GameObject itemObject)
        {
            if (itemObject == null) return;

            BoxCollider itemCollider = itemObject.GetComponent<BoxCollider>();
            if (itemCollider != null)
            {
                itemCollider.includeLayers = itemCollisionLayers;

                // Exclude dropped items and player from collisions
                int droppedLayerMask = 1 << droppedItemLayer;
                // Excludes the dropped-item layer itself and the "Player" layer; with layer 10 the
                // first mask is 1 << 10 = 1024.
                itemCollider.excludeLayers = droppedLayerMask | LayerMask.GetMask("Player");
            }
        }

        /// <summary>
        /// Zero for null data or a non-positive slot count; zero means the item holds no container.
        /// </summary>
        public static int ItemContainerCapacity(ItemData data) =>
            data != null && data.containerSlots > 0 ? data.containerSlots : 0;

        public IContainer GetOrCreateItemContainer(Item item)
        {
            int capacity = ItemContainerCapacity(item?.data);
            if (capacity <= 0) return null;
            // Keyed by item.data.itemId, so items sharing the same data share one container.
            var container = GetContainer(item.data.itemId);
            if (container == null) container = CreateContainer(item.data.itemId, item.data.itemName, item.data.containerType, capacity);
            if (container is Inventory.Inventory inventory) inventory.CarriedStorage = true;
            return container;
        }

        // Equip first, store the rest
        public bool GiveToPlayer(Item item)
        {
            if (item == null || item.data == null) return false;
            lock (containerOperationLock)
            {
                var slot = equipmentContainer.SlotFor(item);
                if (item.data.itemType == ItemType.Equipment && slot != EquipmentSlot.None &&
                    equipmentContainer.IsSlotEmpty(slot) && equipmentContainer.CanEquip(item, slot))
                {
                    equipmentContainer.EquipItemInSlot(item, slot);
                    return true;
                }
                return StoreForPlayer(item);
            }
        }

        // Coins/drinks to their pouches, everything else pockets -> backpack
        public bool StoreForPlayer(Item item)
        {
            if (item == null || item.data == null) return false;
            // Coins and drinks skip the lock and the general containers; a full wallet or pouch
            // means failure.
            if (item.data.Id == "core:copper_coin") return Wallet != null && Wallet.AddItem(item);
            if (ItemUse.IsDrink(item.data)) return PotionPouch != null && PotionPouch.AddItem(item);
            lock (containerOperationLock)
            {
                // First container that accepts the item wins.
                foreach (var container in GetPlayerContainers())
                    if (container.AddItem(item)) return true;
                return false;
            }
        }

        // Everything from a world container, so taking a chest is one keypress.
        public bool TakeAll(IContainer source, List<(string id, int amount)> taken = null)
        {
            if (source == null) return false;
            bool complete = true;
            for (int i = 0; i < source.Capacity; i++)
            {
                var item = source.GetItemAt(i);
                // Skip empty slots and stacks without data.
                if (item == null || item.data == null) continue;
                int before = item.quantity;
                var taking = source.RemoveItemAt(i);
                if (taking == null) continue;
                bool stored = GiveToPlayer(taking);
                int amount = stored ? before : before - taking.quantity;
                if (!stored) { complete = false; source.AddItemAt(taking, i); }
                if (amount > 0) taken?.Add((taking.data.Id, amount));
            }
            return complete;
        }

        /// <summary>
        /// The new container is persistent and carried when it is the pockets id or its id names a
        /// catalog item with slots. If the id is already registered, RegisterContainer ignores it
        /// and GetContainer returns the earlier one.
        /// </summary>
        public IContainer CreateContainer(string id, string name, ContainerType type, int capacity)
        {
            var container = new Inventory.Inventory(id, name, type, capacity);
            container.CarriedStorage = id == InventoryManager.PlayerPocketsId || ItemContainerCapacity(ItemCatalog.Find(id)) > 0;
            RegisterContainer(container);
            return container;
        }

        public List<IContainer> GetAllContainers()
        {
            return containers.Values.ToList();
        }

        /// <summary>
        /// Empties every container and also drops each Inventory's event subscribers, unlike
        /// EmptyAllContainers.
        /// </summary>
        public void ClearAllContainers()
        {
            foreach (var container in containers.Values)
            {
                container.Clear();
                if (container is Inventory.Inventory inv)
                {
                    inv.ClearEvents();
                }
            }
        }

        /// <summary>
        /// Empties contents only; subscribers stay attached.
        /// </summary>
        public void EmptyAllContainers()
        {
             foreach (var container in containers.Values)
            {
                container.Clear();
            }
        }

        /// <summary>
        /// Unregisters the save section and drops all event subscribers before clearing the
        /// dictionary, so nothing keeps calling into a destroyed manager.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (_saveSection != null)
            {
                SaveService.Unregister(_saveSection);
                _saveSection = null;
            }
            if (equipmentContainer != null) equipmentContainer.ClearEvents();
            foreach (var container in containers.Values)
            {
                if (container is Inventory.Inventory inv) inv.ClearEvents();
            }
            OnContainerOpened = null;
            OnContainerClosed = null;
            OnItemDroppedInWorld = null;
            containers.Clear();
            activeContainer = null;
        }
    }
}
