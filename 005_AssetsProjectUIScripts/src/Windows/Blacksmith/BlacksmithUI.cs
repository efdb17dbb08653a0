/*
 * Runs a blacksmith shop window on a UI Toolkit document. A smith NPC opens it through a static
 * hook that Awake sets. Four service tabs (buy, sell, repair, reforge) rebuild a list of row
 * buttons from the NPC's offers or from the player's containers and equipment. Selecting a row
 * fills the detail pane, works out the cost and whether Confirm is enabled, and confirming hands
 * the work to MerchantTrade or BlacksmithService before the list is rebuilt. Inventory and
 * equipment events only set a flag, and Update does that deferred rebuild, closes the window when
 * the player leaves range and maps gamepad buttons.
 */
using System.Collections.Generic;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Localization;
using Assets.Project.Core.Scripts.Settings;
using Assets.Project.Items.Scripts;
using Assets.Project.Items.Scripts.Inventory;
using Assets.Project.NPCs.Scripts;
using Assets.Project.UI.Scripts.Tooltips;
using Assets.Project.UI.Scripts.Windows.Common;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.Windows.Blacksmith
{
    using Inventory = Assets.Project.Items.Scripts.Inventory.Inventory;   // not the Windows.Inventory namespace beside this one
    /// <summary>
    /// Start reads rootVisualElement from the UIDocument on this object, so the attribute keeps
    /// that component present.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class BlacksmithUI : MonoBehaviour
    {
        public bool IsVisible { get; private set; }
        public SmithService Mode => mode;

        /// <summary>
        /// The order of this array is the order in which CycleTab and the shoulder buttons step
        /// through the services.
        /// </summary>
        private static readonly SmithService[] Tabs = { SmithService.Buy, SmithService.Sell, SmithService.Repair, SmithService.Reforge };
        /// <summary>
        /// Any service other than Sell, Buy or Repair maps to the ReforgeTab button name.
        /// </summary>
        private static string TabFor(SmithService service) => service == SmithService.Sell ? "SellTab" : service == SmithService.Buy ? "BuyTab" : service == SmithService.Repair ? "RepairTab" : "ReforgeTab";
        private string TabName => TabFor(mode);
        /// <summary>
        /// Buy and Sell rows are keyed by ItemData and use a quantity. Repair and Reforge rows are
        /// keyed by individual Item instances.
        /// </summary>
        private bool Trading => mode == SmithService.Buy || mode == SmithService.Sell;
        /// <summary>
        /// Adding Tabs.Length before the modulo keeps a negative step in range. For example, from
        /// Buy (index 0) with direction -1: (0 - 1 + 4) % 4 = 3, which is Reforge.
        /// </summary>
        public void CycleTab(int direction) =>
            SetMode(Tabs[(System.Array.IndexOf(Tabs, mode) + direction + Tabs.Length) % Tabs.Length]);

        private VisualElement root, window;
        private ScrollView list;
        private BlacksmithNpc npc;
        private Transform player;
        /// <summary>
        /// Show fills this list and subscribes to each container. Hide unsubscribes from the same
        /// instances before clearing it, so the list must not be swapped while the window is open.
        /// </summary>
        private List<Inventory> containers = new List<Inventory>();
        private readonly List<Button> rows = new List<Button>();
        /// <summary>
        /// Holds either an Item or an ItemData, matching the row's userData. Rows, restored
        /// selection and SelectWeapon all compare by reference.
        /// </summary>
        private object selected;
        /// <summary>
        /// Rebuilt in Detail for the selected weapon and reused by ConfirmSelected, so a service
        /// uses the quote that was last shown.
        /// </summary>
        private SmithQuote quote;
        private SmithService mode;
        /// <summary>
        /// Set by inventory and equipment change events and consumed once in Update, so a burst of
        /// changes in one frame causes a single Refresh.
        /// </summary>
        private bool refreshPending;
        /// <summary>
        /// Gamepad input and row submits are ignored during the frame the shop opened in, so the
        /// press that opened it does not also act.
        /// </summary>
        private int openedFrame;
        private const int DescriptionChars = 170;
        /// <summary>
        /// Only meaningful for Buy and Sell. It resets to 1 when the selection or tab changes and
        /// is clamped to MaxQuantity in Detail.
        /// </summary>
        private int quantity = 1;
        /// <summary>
        /// The pending deferred focus. It is paused before a new one is scheduled and on Hide, so
        /// only the latest request can run.
        /// </summary>
        private IVisualElementScheduledItem focusRequest;
        private bool hintsPad;
        private GamepadFamily hintsFamily;
        /// <summary>
        /// Together with hintsPad and hintsFamily, this caches the last hint state so Hints
        /// rebuilds its elements only when something shown would differ.
        /// </summary>
        private string hintsSignature;
        private DetailsSheet details;

        /// <summary>
        /// Delegate equality compares target and method, so OnDestroy clears the static hook only
        /// if it still points at this instance's Show.
        /// </summary>
        private void Awake() => BlacksmithNpc.OpenShop = Show;
        private void OnDestroy() { if (BlacksmithNpc.OpenShop == Show) BlacksmithNpc.OpenShop = null; }
        private void Start()
        {
            root = GetComponent<UIDocument>().rootVisualElement;
            window = root.Q("BlacksmithWindow");
            list = root.Q<ScrollView>("ItemList");
            // The window starts hidden. The root ignores picking so the full-size document element
            // itself does not take pointer events.
            window.style.display = DisplayStyle.None;
            root.pickingMode = PickingMode.Ignore;
            ShopNavigation.ConfigureScroll(list);
            // Setting CloseWithNorth lets the sheet close with the same north button that opens it
            // in Update.
            details = new DetailsSheet(root) { CloseWithNorth = true };
            root.Q<Button>("Details").clicked += OpenDetails;
            root.Q<Button>("Close").clicked += Hide;
            root.Q<Button>("BuyTab").clicked += () => SetMode(SmithService.Buy);
            root.Q<Button>("SellTab").clicked += () => SetMode(SmithService.Sell);
            root.Q<Button>("RepairTab").clicked += () => SetMode(SmithService.Repair);
            root.Q<Button>("ReforgeTab").clicked += () => SetMode(SmithService.Reforge);
            root.Q<Button>("Confirm").clicked += () => ConfirmSelected();
            // Registered on trickle-down so Navigate sees move events before the focused child.
            // Navigate then stops them for any real direction.
            window.RegisterCallback<NavigationMoveEvent>(Navigate, TrickleDown.TrickleDown);
            // Any button that gains focus, including rows created later, is scrolled into view.
            root.RegisterCallback<FocusInEvent>(e => { if (e.target is Button b) ShopNavigation.Reveal(b); }, TrickleDown.NoTrickleDown);
        }

        public bool Show(BlacksmithNpc smith)
        {
            // Each early return happens before any state changes, so a refused open leaves the
            // window and subscriptions untouched.
            if (window == null || smith == null || !smith.CanInteract() || InventoryManager.Instance == null) return false;
            player = GameObject.FindGameObjectWithTag("Player")?.transform;
            // Opening needs the strict interaction radius. InRange later allows 0.5 extra, so
            // standing right at the edge does not close the window at once.
            if (player == null || Vector3.Distance(player.position, smith.transform.position) > smith.InteractionRadius) return false;
            UIManager.Instance?.CloseAllUI();
            npc = smith;
            // Each container gets the Changed handler here and loses it in Hide. Equipment changes
            // are tracked the same way because equipped weapons appear in the service lists.
            containers = MerchantTrade.PlayerContainers(InventoryManager.Instance);
            foreach (Inventory container in containers) container.OnContainerChanged += Changed;
            InventoryManager.Instance.Equipment.OnEquipmentChanged += Changed;
            root.Q<Label>("SmithName").text = smith.definition.displayName;
            // Uses the context greeting when one is returned, otherwise the definition's fixed
            // greeting.
            root.Q<Label>("Greeting").text = NpcConversationContext.Greeting(smith, smith.definition.displayName) ?? smith.definition.greeting;
            root.Q("Portrait").style.backgroundImage = smith.definition.portrait != null ? new StyleBackground(smith.definition.portrait) : (StyleBackground)StyleKeyword.None;
            // Assigned directly rather than through SetMode, which returns early while the window
            // is hidden. Every open starts on Reforge.
            mode = SmithService.Reforge;
            selected = null;
            refreshPending = false;
            IsVisible = true;
            openedFrame = Time.frameCount;
            window.style.display = DisplayStyle.Flex;
            npc.Engage(true);
            Feedback("Choose a weapon. You can also work on your equipped weapon.");
            Refresh();
            Hints(true);
            // Focuses the first row when the list has one, otherwise the active tab's button.
            FocusSoon(rows.Count > 0 ? rows[0] : root.Q<Button>(TabName));
            UIManager.Instance?.RefreshUIState();
            return true;
        }

        public void Hide()
        {
            // Closing the details sheet and pausing the pending focus first means neither can act
            // on the window after it is hidden.
            details?.Close();
            focusRequest?.Pause();
            foreach (Inventory container in containers) container.OnContainerChanged -= Changed;
            // The null check lets Hide run during teardown when the inventory manager is already
            // gone, though containers are still unsubscribed above.
            if (InventoryManager.Instance != null) InventoryManager.Instance.Equipment.OnEquipmentChanged -= Changed;
            containers.Clear();
            IsVisible = false;
            npc?.Engage(false);
            npc = null;
            selected = null;
            if (window != null) window.style.display = DisplayStyle.None;
            UIManager.Instance?.RefreshUIState();
        }
        /// <summary>
        /// Hiding on disable removes the event subscriptions and disengages the NPC, which would
        /// otherwise stay attached to an inactive component.
        /// </summary>
        private void OnDisable() { if (IsVisible) Hide(); }
        private void Changed() => refreshPending = true;
        /// <summary>
        /// Uses 0.5 of slack beyond the radius. With a radius of 2, Show needs a distance of at
        /// most 2, and the window stays open until the distance exceeds 2.5.
        /// </summary>
        private bool InRange() => npc != null && npc.CanInteract() && player != null && Vector3.Distance(player.position, npc.transform.position) <= npc.InteractionRadius + 0.5f;

        private void Update()
        {
            if (!IsVisible) return;
            // The range check comes first, so a player who walks away closes the shop before any
            // pending rebuild or input is processed.
            if (!InRange()) { Hide(); return; }
            // The flag is cleared before Refresh, so changes raised during the rebuild set it
            // again for the next frame.
            if (refreshPending) { refreshPending = false; Refresh(); }
            // While the details sheet blocks input, it receives the frame and none of the shop's
            // gamepad bindings fire.
            if (details.BlocksInput) { details.Update(); return; }
            Gamepad pad = Gamepad.current;
            if (Time.frameCount > openedFrame && pad != null)
            {
                if (pad.buttonEast.wasPressedThisFrame) { Hide(); return; }
                if (pad.leftShoulder.wasPressedThisFrame) CycleTab(-1);
                if (pad.rightShoulder.wasPressedThisFrame) CycleTab(1);
                // West performs the action only when Confirm is enabled, which mirrors the mouse
                // and keyboard path.
                if (pad.buttonWest.wasPressedThisFrame && root.Q<Button>("Confirm").enabledSelf) ConfirmSelected();
                // Returns after opening the sheet, so the hint refresh waits until the next frame.
                if (pad.buttonNorth.wasPressedThisFrame && selected != null) { OpenDetails(); return; }
                // The triggers jump to 1 or to the largest affordable or owned amount. Both are
                // clamped through SetQuantity.
                if (Trading && pad.leftTrigger.wasPressedThisFrame) SetQuantity(1);
                if (Trading && pad.rightTrigger.wasPressedThisFrame) SetQuantity(MaxQuantity());
            }
            Hints(false);
        }

        public void SetMode(SmithService service)
        {
            // Pressing the active tab again, or any tab while hidden, does nothing, so the
            // selection and quantity are not reset.
            if (!IsVisible || mode == service) return;
            mode = service;
            selected = null;
            quantity = 1;
            Feedback(service == SmithService.Reforge ? "Better stones reinforce more advanced weapons." : service == SmithService.Repair ? "Restore your weapon's edge, wood and fittings." : service == SmithService.Sell ? "Choose the weapons, armor or smithing stones you want to sell." : "New weapons and smithing stones for the journey.");
            Refresh();
            FocusSoon(rows.Count > 0 ? rows[0] : root.Q<Button>(TabName));
        }

        /// <summary>
        /// Rebuilds every row from scratch. It remembers the focused button and the selection
        /// first, because list.Clear destroys the focused row.
        /// </summary>
        private void Refresh()
        {
            Button previousButton = root.panel?.focusController.focusedElement as Button;
            // True when focus was on a row that is about to be removed, so focus must be placed
            // again after the rebuild.
            bool focusingList = rows.Contains(previousButton);
            object previous = selected;
            rows.Clear();
            list.Clear();
            selected = null;
            root.Q<Label>("Balance").text = $"{MerchantTrade.Count(containers, "core:copper_coin")} copper coins";
            root.Q<Label>("ListTitle").text = mode == SmithService.Buy ? "WEAPONS AND MATERIALS" : mode == SmithService.Sell ? "WEAPONS, ARMOR AND STONES" : "YOUR WEAPONS";
            root.Q<Label>("Empty").text = mode == SmithService.Sell ? "No weapons, armor or smithing stones to sell in your pockets or backpack." : "No weapons in your pockets, backpack or equipped.";
            foreach (SmithService tab in Tabs) root.Q<Button>(TabFor(tab)).EnableInClassList("is-selected", tab == mode);
            if (mode == SmithService.Buy)
            {
                // Offers whose id is not in the catalog, or whose buy price is not positive,
                // produce no row.
                foreach (MerchantOffer offer in npc.definition.offers)
                {
                    ItemData item = ItemCatalog.Find(offer.itemId);
                    if (item == null) continue;
                    int price = npc.definition.Price(item, true);
                    if (price > 0) AddRow(item, item, item.itemName, $"{price} cc");
                }
            }
            else if (mode == SmithService.Sell)
            {
                // Deduplicates by item id, so stacks of one item spread over several containers
                // give a single row. Add runs last, so only items passing the other checks are
                // recorded.
                HashSet<string> sold = new HashSet<string>();
                foreach (Inventory container in containers) foreach (Item item in container.Items)
                    if (item?.data != null && !item.isEquipped && item.quantity > 0 && SellPrice(item.data) > 0 && sold.Add(item.data.Id))
                        AddRow(item.data, item.data, item.data.itemName, $"{SellPrice(item.data)} cc");
            }
            else foreach (Item item in BlacksmithService.Weapons(containers, InventoryManager.Instance.Equipment))
                    AddRow(item, item.data, WeaponForging.Name(item), item.isEquipped ? "EQUIPPED" : $"{item.durability}%");
            // The previous selection survives only if a rebuilt row holds the same reference.
            // Otherwise the first row is selected, and with no rows the selection stays null.
            foreach (Button row in rows) if (row.userData == previous) selected = previous;
            if (selected == null && rows.Count > 0) selected = rows[0].userData;
            root.Q("Empty").style.display = rows.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
            Detail();
            // When focus was in the list, it moves to the selected row or the tab. Otherwise focus
            // moves only if the previously focused button is no longer available.
            if (focusingList) FocusSoon(SelectedRow() ?? root.Q<Button>(TabName));
            else if (previousButton != null && !ShopNavigation.Available(previousButton)) FocusSoon(SelectedRow() ?? root.Q<Button>(TabName));
        }

        private void AddRow(object key, ItemData data, string title, string note)
        {
            // The name uses the instance id for weapons and the item id for catalog rows, so two
            // copies of the same weapon still get distinct names.
            Button row = new Button { userData = key, name = "Smith_" + (key is Item item ? item.instanceId : data.Id) };
            row.AddToClassList("smith-row");
            // Child elements ignore picking so clicks land on the row button itself.
            VisualElement icon = new VisualElement { pickingMode = PickingMode.Ignore };
            icon.AddToClassList("smith-row-icon");
            if (data.icon != null) icon.style.backgroundImage = new StyleBackground(data.icon);
            row.Add(icon);
            Label name = new Label(title) { pickingMode = PickingMode.Ignore };
            name.AddToClassList("smith-row-name");
            row.Add(name);
            Label rowNote = new Label(note) { pickingMode = PickingMode.Ignore };
            rowNote.AddToClassList("smith-row-note");
            row.Add(rowNote);
            // Detail finds this label by its name to show the shared quantity.
            Label quantityLabel = new Label { name = "RowQuantity", pickingMode = PickingMode.Ignore };
            quantityLabel.AddToClassList("smith-row-qty");
            row.Add(quantityLabel);
            row.clicked += () => Select(key);
            // Selecting on focus lets keyboard or gamepad movement update the detail pane without
            // a click.
            row.RegisterCallback<FocusInEvent>(_ => Select(key), TrickleDown.NoTrickleDown);
            row.RegisterCallback<NavigationSubmitEvent>(_ =>
            {
                // A submit press in the frame that opened the shop must not immediately buy or repair.
                if (Time.frameCount <= openedFrame || details.BlocksInput) return;
                Select(key);
                Button confirm = root.Q<Button>("Confirm");
                // For Repair and Reforge, submit on a row only moves focus to Confirm, so a
                // service needs a second press. Buy and Sell act directly when Confirm is enabled.
                if (!Trading) { if (ShopNavigation.Available(confirm)) confirm.Focus(); else Sfx.Play2D("core:ui_error"); return; }
                if (confirm.enabledSelf) ConfirmSelected(); else Sfx.Play2D("core:ui_error");
            }, TrickleDown.NoTrickleDown);
            list.Add(row);
            rows.Add(row);
        }

        /// <summary>
        /// Quantity resets only when the selection actually changes, so re-selecting the same row
        /// keeps the chosen amount.
        /// </summary>
        private void Select(object value) { if (selected != value) quantity = 1; selected = value; Detail(); }
        /// <summary>
        /// Returns 1 unless trading with an ItemData selected. Sell allows the owned count, and Buy
        /// allows coins divided by price using integer division. The result is clamped to 1..999.
        /// For example, 250 coins at price 40 gives 6, and a non-positive price gives 0, which
        /// becomes 1.
        /// </summary>
        private int MaxQuantity()
        {
            if (!Trading || !(selected is ItemData item) || npc == null) return 1;
            int price = npc.definition.Price(item, true);
            long money = MerchantTrade.Count(containers, "core:copper_coin", true);
            long stock = mode == SmithService.Sell ? MerchantTrade.Count(containers, item.Id, true) : price > 0 ? money / price : 0;
            return (int)System.Math.Max(1, System.Math.Min(999, stock));
        }
        /// <summary>
        /// Is 0 outside Sell mode or without an NPC, and rows and labels treat 0 as unsellable.
        /// </summary>
        private int SellPrice(ItemData data) => mode == SmithService.Sell && data != null && npc != null ? npc.definition.Price(data, false) : 0;
        /// <summary>
        /// Plays the error sound only when clamping blocked a requested change. For example,
        /// quantity 1 with value 0 clamps back to 1.
        /// </summary>
        private void SetQuantity(int value)
        {
            int previous = quantity;
            quantity = Mathf.Clamp(value, 1, MaxQuantity());
            if (quantity == previous && value != previous) Sfx.Play2D("core:ui_error");
            Detail();
        }
        /// <summary>
        /// Selects only when a row holds this exact instance. It does not move focus and returns
        /// false otherwise.
        /// </summary>
        public bool SelectWeapon(Item item)
        {
            foreach (Button row in rows)
                if (row.userData == (object)item) { Select(item); return true; }
            return false;
        }
        private Button SelectedRow() => rows.Find(row => row.userData == selected);

        private void Detail()
        {
            // Clamped again here because the maximum can drop after coins or stock change between
            // refreshes.
            quantity = Mathf.Clamp(quantity, 1, MaxQuantity());
            foreach (Button rowButton in rows)
            {
                rowButton.EnableInClassList("is-selected", rowButton.userData == selected);
                Label q = rowButton.Q<Label>("RowQuantity");
                q.EnableInClassList("is-shown", Trading);
                // Every row shows the same quantity text. The is-shown class limits its visibility
                // to the trading tabs.
                q.text = $"‹ {quantity} ›";
            }
            Item weapon = selected as Item;
            // A weapon row supplies its item data, and a catalog row is the ItemData itself. With
            // nothing selected, data is null and placeholders are shown.
            ItemData data = weapon?.data ?? selected as ItemData;
            root.Q("ItemIcon").style.backgroundImage = data?.icon != null ? new StyleBackground(data.icon) : (StyleBackground)StyleKeyword.None;
            root.Q<Label>("ItemName").text = weapon != null ? WeaponForging.Name(weapon) : data?.itemName ?? (mode == SmithService.Sell ? "Bring the gear you no longer use" : "Bring your weapons");
            root.Q<Label>("Description").text = data != null ? DetailsSheet.Clamp(Loc.T(data.description), DescriptionChars, out _) : "Your equipped weapon, pockets and backpack are serviced here.";
            root.Q<Button>("Details").style.display = data != null ? DisplayStyle.Flex : DisplayStyle.None;
            root.Q<Label>("Condition").text = weapon != null ? $"Durability {weapon.durability}%  •  Reforge +{WeaponForging.Level(weapon)} / +25" : "";
            VisualElement progress = root.Q("Progress");
            progress.Clear();
            progress.style.display = weapon == null ? DisplayStyle.None : DisplayStyle.Flex;
            // Draws 25 pips, filled up to the weapon's reforge level. In Reforge mode, the pip one
            // past the current level is marked as next.
            for (int level = 1; weapon != null && level <= 25; level++)
            {
                VisualElement pip = new VisualElement();
                pip.AddToClassList("smith-pip");
                pip.EnableInClassList("is-filled", level <= WeaponForging.Level(weapon));
                pip.EnableInClassList("is-next", mode == SmithService.Reforge && level == WeaponForging.Level(weapon) + 1);
                progress.Add(pip);
            }
            Button confirm = root.Q<Button>("Confirm");
            Label material = root.Q<Label>("Materials");
            Label coins = root.Q<Label>("Coins");
            // The stats block appears for weapons and for catalog items with positive damage.
            root.Q(null, "smith-stats").style.display = weapon != null || (data != null && data.damage > 0) ? DisplayStyle.Flex : DisplayStyle.None;
            long money = MerchantTrade.Count(containers, "core:copper_coin", true);
            int cost = 0; bool enabled = false;
            if (weapon != null)
            {
                // A fresh quote is built on every Detail call for the current weapon and mode.
                // ConfirmSelected later passes this same quote to the service.
                quote = new SmithQuote(weapon, mode);
                cost = quote.Coins;
                // Stones are counted only when the quote needs any, otherwise 0 is shown.
                long stones = quote.Stones > 0 ? MerchantTrade.Count(containers, quote.StoneId, true) : 0;
                root.Q<Label>("Damage").text = quote.Available ? $"{quote.BeforeDamage} → {quote.AfterDamage}" : quote.BeforeDamage.ToString();
                material.text = mode == SmithService.Reforge ? quote.Available ? $"{WeaponForging.StoneName(quote.Tier)}\nYou have: {stones} / Required: {quote.Stones}" : "Maximum reforge reached." : "Full repair — no smithing stones.";
                material.EnableInClassList("is-missing", quote.Available && stones < quote.Stones);
                root.Q<Label>("Explanation").text = mode == SmithService.Reforge ? "Each level adds 6% of base damage, at least 1 point per level, and restores durability. The bonus belongs to this weapon only." : weapon.durability >= 100 ? "Your weapon is already in perfect shape." : "Up to 20%: damage −20%. At 0%: damage −50%. Repairing restores damage and keeps the reforge.";
                // For services, whether Confirm is enabled depends entirely on whether
                // BlacksmithService can pay for the quote.
                enabled = BlacksmithService.CanPay(quote, containers);
                confirm.text = mode == SmithService.Reforge ? quote.Available ? $"Reforge to +{quote.NextLevel}" : "Maximum reforge" : "Repair weapon";
            }
            else
            {
                // Buy cost is the unit price times the quantity, for example 40 × 3 = 120.
                cost = data != null && mode == SmithService.Buy ? npc.definition.Price(data, true) * quantity : 0;
                root.Q<Label>("Damage").text = data != null && data.damage > 0 ? data.damage.ToString() : "—";
                material.text = data != null ? $"On hand: {MerchantTrade.Count(containers, data.Id)}" : "";
                material.RemoveFromClassList("is-missing");
                if (mode == SmithService.Sell)
                {
                    int sell = SellPrice(data);
                    long stock = data != null ? MerchantTrade.Count(containers, data.Id, true) : 0;
                    root.Q<Label>("Explanation").text = "Sell weapons, armor and smithing stones from your pockets and backpack. Equipped gear and items kept in chests are not included.";
                    // Selling requires a positive price and at least the chosen quantity in stock.
                    enabled = data != null && sell > 0 && stock >= quantity;
                    // Casting to long before multiplying keeps the displayed total from
                    // overflowing int.
                    confirm.text = data != null ? $"Sell {quantity} for {(long)sell * quantity} cc" : "Sell";
                }
                else
                {
                    root.Q<Label>("Explanation").text = "Purchases go to your pockets or backpack. Each new weapon starts at +0, with 100% durability.";
                    enabled = data != null && cost > 0 && money >= cost;
                    confirm.text = quantity == 1 ? "Buy 1" : $"Buy {quantity}";
                }
            }
            // In Sell mode, cost stays 0, so the missing-coins class below never applies there.
            coins.text = mode == SmithService.Sell ? $"You receive: {(long)SellPrice(data) * quantity} copper coins" : weapon != null && !quote.Available ? "No service needed." : $"Copper coins: {money} / Cost: {cost}";
            coins.EnableInClassList("is-missing", cost > money);
            confirm.SetEnabled(enabled);
            Hints(false);
        }

        /// <summary>
        /// Copies the current text of the explanation, materials and coins labels. It therefore
        /// depends on Detail having run for the present selection.
        /// </summary>
        private void OpenDetails()
        {
            if (!IsVisible || selected == null || details.IsOpen) return;
            Item weapon = selected as Item;
            ItemData data = weapon != null ? weapon.data : selected as ItemData;
            if (data == null) return;
            string explanation = root.Q<Label>("Explanation").text;
            string materials = root.Q<Label>("Materials").text;
            string coins = root.Q<Label>("Coins").text;
            string action = mode == SmithService.Buy ? "BUY" : mode == SmithService.Sell ? "SELL" : mode == SmithService.Repair ? "REPAIR" : "REFORGE";
            details.Open("SMITHY  ·  " + action, weapon != null ? WeaponForging.Name(weapon) : data.itemName,
                root.Q<Label>("Condition").text, data.icon != null ? new StyleBackground(data.icon) : (StyleBackground?)null, false,
                sheet =>
                {
                    // A catalog item has no instance, so a temporary Item with quantity 1 is built
                    // only to describe it.
                    ItemTooltip.Describe(sheet.Body, weapon ?? new Item(data, 1));
                    sheet.Section(mode == SmithService.Buy ? "Buy" : mode == SmithService.Sell ? "Sell" : "Service");
                    if (!string.IsNullOrEmpty(explanation)) sheet.Paragraph(explanation, "ds-muted");
                    if (!string.IsNullOrEmpty(materials)) sheet.Line(materials);
                    if (!string.IsNullOrEmpty(coins)) sheet.Line(coins);
                });
        }

        /// <summary>
        /// Refuses when hidden, out of range or with nothing selected. Trading with an ItemData
        /// goes to MerchantTrade, and everything else goes to BlacksmithService with the stored
        /// quote.
        /// </summary>
        public bool ConfirmSelected()
        {
            if (!IsVisible || !InRange() || selected == null) return false;
            string message;
            bool done;
            if (Trading && selected is ItemData itemData)
            {
                // Stops a sale of an item the smith prices at 0 before any trade is tried.
                if (mode == SmithService.Sell && SellPrice(itemData) <= 0) return false;
                done = MerchantTrade.TryTrade(npc.definition, containers, itemData.Id, quantity, mode == SmithService.Buy, out message);
            }
            else done = BlacksmithService.TryService(containers, InventoryManager.Instance.Equipment, selected as Item, quote, out message);
            Feedback(message, done ? 1 : -1);
            if (done) npc.Completed(mode);
            else Sfx.Play2D("core:ui_error");
            // The trade's own change events have already set the flag. Clearing it and refreshing
            // here gives one immediate rebuild instead of a second one next frame.
            refreshPending = false;
            Refresh();
            return done;
        }

        /// <summary>
        /// A negative kind marks an error, a positive kind marks success, and 0 clears both styles.
        /// </summary>
        private void Feedback(string text, int kind = 0)
        {
            Label label = root.Q<Label>("Feedback");
            label.text = text;
            label.EnableInClassList("is-error", kind < 0);
            label.EnableInClassList("is-success", kind > 0);
        }

        /// <summary>
        /// Focus is deferred by 30 ms. The callback re-checks visibility and availability when it
        /// runs, since the window may close or the button be removed in between.
        /// </summary>
        private void FocusSoon(Button button)
        {
            focusRequest?.Pause();
            focusRequest = root.schedule.Execute(() =>
            {
                if (IsVisible && ShopNavigation.Available(button)) { button.Focus(); ShopNavigation.Reveal(button); }
            });
            focusRequest.ExecuteLater(30);
        }

        /// <summary>
        /// From a row, Up at the first row goes to the active tab and Down stops at the last row.
        /// Left and Right change quantity when trading, otherwise they jump to Confirm or the tab.
        /// From the top bar, Down enters the list, Up reaches Close, and Left/Right step between
        /// the tabs.
        /// </summary>
        private void Navigate(NavigationMoveEvent e)
        {
            if (!IsVisible) return;
            Button current = root.panel?.focusController.focusedElement as Button;
            int listIndex = rows.IndexOf(current);
            Button next = null;
            if (listIndex >= 0)
            {
                if (e.direction == NavigationMoveEvent.Direction.Up) next = listIndex == 0 ? root.Q<Button>(TabName) : rows[listIndex - 1];
                if (e.direction == NavigationMoveEvent.Direction.Down) next = rows[Mathf.Min(listIndex + 1, rows.Count - 1)];
                if ((e.direction == NavigationMoveEvent.Direction.Left || e.direction == NavigationMoveEvent.Direction.Right) && Trading) SetQuantity(quantity + (e.direction == NavigationMoveEvent.Direction.Right ? 1 : -1));
                else if (e.direction == NavigationMoveEvent.Direction.Right) next = root.Q<Button>("Confirm");
                else if (e.direction == NavigationMoveEvent.Direction.Left) next = root.Q<Button>(TabName);
            }
            else if (current == root.Q<Button>("Confirm"))
                next = e.direction == NavigationMoveEvent.Direction.Up && ShopNavigation.Available(root.Q<Button>("Details")) ? root.Q<Button>("Details") : SelectedRow() ?? root.Q<Button>(TabName);
            else if (current == root.Q<Button>("Details"))
                next = e.direction == NavigationMoveEvent.Direction.Down && ShopNavigation.Available(root.Q<Button>("Confirm")) ? root.Q<Button>("Confirm") : SelectedRow() ?? root.Q<Button>(TabName);
            else if (e.direction == NavigationMoveEvent.Direction.Down) next = SelectedRow() ?? root.Q<Button>(TabName);
            else if (e.direction == NavigationMoveEvent.Direction.Up) next = root.Q<Button>("Close");
            else if (e.direction == NavigationMoveEvent.Direction.Left || e.direction == NavigationMoveEvent.Direction.Right)
                next = ShopNavigation.Step(new[] { root.Q<Button>("BuyTab"), root.Q<Button>("SellTab"), root.Q<Button>("RepairTab"), root.Q<Button>("ReforgeTab") }, current, e.direction == NavigationMoveEvent.Direction.Right ? 1 : -1);
            // Focus moves only to an available target, and a null target leaves focus in place.
            if (ShopNavigation.Available(next)) next.Focus();
            // The event is consumed for any real direction, so the default navigation does not
            // also move focus.
            if (e.direction != NavigationMoveEvent.Direction.None) { e.StopPropagation(); e.PreventDefault(); }
        }

        /// <summary>
        /// Rebuilds the hint bar only when forced or when the device, gamepad family, tab,
        /// selection presence or Confirm state changed since the last build.
        /// </summary>
        private void Hints(bool force)
        {
            bool pad = InputDeviceTracker.UsingGamepad && InputDeviceTracker.LastGamepad != null;
            GamepadFamily family = pad ? GamepadFamilies.Of(InputDeviceTracker.LastGamepad) : GamepadFamily.Xbox;
            string signature = $"{mode}|{selected != null}|{root.Q<Button>("Confirm").enabledSelf}";
            if (!force && pad == hintsPad && family == hintsFamily && signature == hintsSignature) return;
            hintsPad = pad; hintsFamily = family; hintsSignature = signature;
            VisualElement hints = root.Q("Hints");
            hints.Clear();
            // Keyboard and mouse get one text line that depends on whether the tab trades and
            // whether it buys or sells.
            if (!pad)
            {
                hints.Add(new Label(Trading ? mode == SmithService.Sell ? "Arrows: choose   •   ← →: quantity   •   Enter: sell   •   Esc: exit" : "Arrows: choose   •   ← →: quantity   •   Enter: buy   •   Esc: exit" : "Arrows / Tab: navigate   •   Enter: confirm   •   Esc: exit"));
                return;
            }
            // The local helper captures the current family and hints container, so each glyph
            // matches the last gamepad used.
            void hint(GamepadButtonHint key, string title)
            {
                VisualElement group = new VisualElement();
                group.AddToClassList("gamepad-hint");
                group.Add(new GamepadGlyph(key, family));
                Label label = new Label(title); label.AddToClassList("gamepad-hint__label"); group.Add(label);
                hints.Add(group);
            }
            hint(GamepadButtonHint.Shoulders, "Services");
            // Trading tabs show the quantity arrows, the max trigger and south as the trade
            // action. The service tabs use south to choose and west to perform the service.
            if (Trading) { Label q = new Label("← →  quantity"); q.AddToClassList("mm-muted"); hints.Add(q); hint(GamepadButtonHint.RightTrigger, "Max."); hint(GamepadButtonHint.South, mode == SmithService.Sell ? "Sell" : "Purchase"); }
            else { hint(GamepadButtonHint.South, "Choose"); hint(GamepadButtonHint.West, "Perform service"); }
            if (selected != null) hint(GamepadButtonHint.North, "Details");
            hint(GamepadButtonHint.East, "Exit");
        }
    }
}
