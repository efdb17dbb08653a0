/*
 * Runs the merchant shop window. A merchant NPC opens it through the static OpenShop hook, and it
 * lists either the merchant's offers or the player's sellable items so the player can pick an item
 * and a quantity, then buy or sell through MerchantTrade. Show subscribes to each player
 * container's change event and Hide unsubscribes; a change only sets a flag, which Update turns
 * into at most one Refresh per frame. Refresh rebuilds the row buttons and ends in SetQuantity,
 * which redraws the detail panel and button states from the selection, the quantity and
 * MaxQuantity. Update also closes the window when the player leaves range and maps gamepad
 * buttons, while OnNavigate replaces default focus movement with a fixed layout.
 */
using System;
using System.Collections.Generic;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Content;
using Assets.Project.Core.Scripts.Localization;
using Assets.Project.Core.Scripts.Settings;
using Assets.Project.Items.Scripts;
using Assets.Project.Items.Scripts.Inventory;
using Assets.Project.NPCs.Scripts;
using Assets.Project.UI.Scripts.Tooltips;
using Assets.Project.UI.Scripts.Windows.Common;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.Windows.Merchant
{
    using Inventory = Assets.Project.Items.Scripts.Inventory.Inventory;   // not the Windows.Inventory namespace beside this one
    /// <summary>
    /// The UIDocument must provide elements under the names queried in Start and elsewhere
    /// (MerchantWindow, ItemList, Trade, Hints and so on); each missing one fails at its first use.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class MerchantUI : MonoBehaviour
    {
        /// <summary>
        /// list is the ScrollView named ItemList, held as a VisualElement and cast back where
        /// scroll setup needs it.
        /// </summary>
        private VisualElement root, window, list;
        private MerchantNpc npc;
        private Transform player;
        /// <summary>
        /// rows and items are rebuilt together in Refresh in the same order, and each row's
        /// userData is its ItemData, so RowFor and the row callbacks can find the item from the
        /// button.
        /// </summary>
        private readonly List<Button> rows = new List<Button>();
        private readonly List<ItemData> items = new List<ItemData>();
        /// <summary>
        /// Replaced in Show with the player's containers, whose change events are subscribed, and
        /// cleared in Hide after unsubscribing.
        /// </summary>
        private List<Inventory> containers = new List<Inventory>();
        private ItemData selected;
        /// <summary>
        /// refreshPending is raised by container change events and consumed in Update, so a burst
        /// of inventory changes costs a single rebuild.
        /// </summary>
        private bool buying = true, refreshPending;
        private int quantity = 1;
        /// <summary>
        /// The one outstanding delayed focus request; FocusSoon pauses it before scheduling a new
        /// one, so only the latest request runs.
        /// </summary>
        private IVisualElementScheduledItem focusRequest;
        private bool hintsGamepad;
        private GamepadFamily hintsFamily;
        /// <summary>
        /// hintsGamepad, hintsFamily and hintsSignature hold what the hint bar was last built from,
        /// so UpdateHints can skip rebuilding it when nothing changed.
        /// </summary>
        private string hintsSignature;
        /// <summary>
        /// Frame on which Show ran; gamepad input and row submits are ignored on that frame so the
        /// press that opened the shop does not also act inside it.
        /// </summary>
        private int openedFrame;
        private DetailsSheet details;
        private ButtonInputHint sellLootHint;
        /// <summary>
        /// Cap on description characters shown in the side panel; the full text is reachable
        /// through the details sheet.
        /// </summary>
        private const int DescriptionChars = 120;

        public bool IsVisible { get; private set; }

        /// <summary>
        /// Registers Show as the hook the NPC side calls to open a shop.
        /// </summary>
        private void Awake() => MerchantNpc.OpenShop = Show;
        /// <summary>
        /// Clears the static hook only if it still points at this instance's Show, so a newer shop
        /// window's registration is left alone.
        /// </summary>
        private void OnDestroy() { if (MerchantNpc.OpenShop == Show) MerchantNpc.OpenShop = null; }

        private void Start()
        {
            root = GetComponent<UIDocument>().rootVisualElement;
            window = root.Q("MerchantWindow");
            list = root.Q<ScrollView>("ItemList");
            // Called before any rows exist, so scroll settings are in place before Refresh first
            // fills the list.
            ShopNavigation.ConfigureScroll((ScrollView)list);
            details = new DetailsSheet(root) { CloseWithNorth = true };
            window.style.display = DisplayStyle.None;
            // The root ignores picking so that, while the window is hidden, the full-screen
            // document does not swallow pointer input meant for other UI.
            root.pickingMode = PickingMode.Ignore;
            root.Q<Button>("Close").clicked += Hide;
            root.Q<Button>("BuyTab").clicked += () => SetMode(true);
            root.Q<Button>("SellTab").clicked += () => SetMode(false);
            // Minus and Plus pass out-of-range values freely; SetQuantity clamps them between 1
            // and MaxQuantity.
            root.Q<Button>("Minus").clicked += () => SetQuantity(quantity - 1);
            root.Q<Button>("Plus").clicked += () => SetQuantity(quantity + 1);
            root.Q<Button>("Max").clicked += () => SetQuantity(MaxQuantity());
            root.Q<Button>("Details").clicked += OpenDetails;
            root.Q<Button>("Trade").clicked += Trade;
            root.Q<Button>("QuickSell").clicked += () => SellAll(false);
            root.Q<Button>("SellAllLoot").clicked += () => SellAll(true);
            sellLootHint = new ButtonInputHint(root.Q<Button>("SellAllLoot"),
                GamepadButtonHint.Select, "Sell all loot");
            // Any button gaining focus is scrolled into view, whether the focus came from a click,
            // navigation or FocusSoon.
            root.RegisterCallback<FocusInEvent>(e =>
            {
                if (e.target is Button b) ShopNavigation.Reveal(b);
            }, TrickleDown.NoTrickleDown);
            // TrickleDown lets the window see navigation moves before its children, so OnNavigate
            // can choose the target and stop the default focus movement.
            window.RegisterCallback<NavigationMoveEvent>(OnNavigate,
                TrickleDown.TrickleDown);
        }

        /// <summary>
        /// Returns false without opening when the UI is not set up, the merchant or its definition
        /// is missing, there is no InventoryManager, or the tagged Player is absent or outside the
        /// merchant's InteractionRadius.
        /// </summary>
        public bool Show(MerchantNpc merchant)
        {
            if (window == null || merchant == null || merchant.definition == null ||
                InventoryManager.Instance == null) return false;
            UIManager.Instance?.CloseAllUI();
            npc = merchant;
            var character = GameObject.FindGameObjectWithTag("Player");
            player = character != null ? character.transform : null;
            // Opening requires being within the exact radius, while Update and CanTrade allow an
            // extra half unit, so standing right at the edge does not open and then immediately
            // close the window.
            if (player == null || Vector3.Distance(player.position,
                    npc.transform.position) > npc.InteractionRadius) return false;
            // Subscribed before the first Refresh so that any inventory change from here on marks
            // the list stale.
            containers = MerchantTrade.PlayerContainers(InventoryManager.Instance);
            foreach (var container in containers)
                container.OnContainerChanged += InventoryChanged;
            var def = npc.definition;
            root.Q<Label>("MerchantName").text = def.displayName;
            root.Q<Label>("Profession").text = def.profession.ToUpperInvariant();
            root.Q<Label>("Greeting").text = npc.Greeting;
            if (def.portrait != null)
                root.Q("Portrait").style.backgroundImage = new StyleBackground(def.portrait);
            // Every opening starts on the buy tab with no selection and a quantity of 1; Refresh
            // then selects the first item if there is one.
            buying = true;
            selected = null;
            quantity = 1;
            IsVisible = true;
            openedFrame = Time.frameCount;
            // Cleared because the Refresh just below already covers any earlier change.
            refreshPending = false;
            window.style.display = DisplayStyle.Flex;
            Feedback("Coins go to your balance. Potions go to your potion pouch.");
            Refresh();
            UpdateHints(true);
            // With no wares to show, focus falls back to the Buy tab so gamepad navigation still
            // has a starting point.
            FocusSoon(rows.Count > 0 ? rows[0] : root.Q<Button>("BuyTab"));
            UIManager.Instance?.RefreshUIState();
            return true;
        }

        public void Hide()
        {
            // Closes the details sheet and drops any pending focus request so neither acts on a
            // hidden window.
            details?.Close();
            focusRequest?.Pause();
            foreach (var container in containers)
                container.OnContainerChanged -= InventoryChanged;
            containers.Clear();
            IsVisible = false;
            npc = null;
            selected = null;
            if (window != null) window.style.display = DisplayStyle.None;
            UIManager.Instance?.RefreshUIState();
        }

        /// <summary>
        /// Closing on disable also removes the container subscriptions, so inventory events do not
        /// keep reaching an inactive window.
        /// </summary>
        private void OnDisable() { if (IsVisible) Hide(); }

        private void InventoryChanged() { refreshPending = true; }

        private void Update()
        {
            if (!IsVisible) return;
            // Closes the shop once the merchant or player is gone, the merchant can no longer
            // interact, or the player moves beyond InteractionRadius plus 0.5.
            if (npc == null || player == null || !npc.CanInteract() ||
                Vector3.Distance(player.position, npc.transform.position) >
                npc.InteractionRadius + .5f)
            {
                Hide();
                return;
            }
            // Deferred inventory refresh: however many change events arrived since the last frame,
            // the list is rebuilt once here.
            if (refreshPending) { refreshPending = false; Refresh(); }
            // While the details sheet blocks input it gets the frame's input exclusively, and the
            // shop's own gamepad shortcuts and hint updates are skipped.
            if (details.BlocksInput)
            {
                details.Update();
                return;
            }
            var gamepad = Gamepad.current;
            if (gamepad != null && Time.frameCount > openedFrame)
            {
                // Any gamepad button press reports the gamepad as the active device, which
                // switches the hint bar to glyphs on the next UpdateHints.
                foreach (var control in gamepad.allControls)
                    if (control is ButtonControl button && button.wasPressedThisFrame)
                    {
                        InputDeviceTracker.Report(true, gamepad);
                        break;
                    }
                // East closes the shop and ends the frame so no later shortcut acts on the hidden
                // window.
                if (gamepad.buttonEast.wasPressedThisFrame) { Hide(); return; }
                if (gamepad.leftShoulder.wasPressedThisFrame) SetMode(true);
                if (gamepad.rightShoulder.wasPressedThisFrame) SetMode(false);
                // Left trigger resets the amount to 1 and right trigger jumps to the largest
                // affordable or owned amount.
                if (gamepad.leftTrigger.wasPressedThisFrame) SetQuantity(1);
                if (gamepad.rightTrigger.wasPressedThisFrame) SetQuantity(MaxQuantity());
                // The Trade button's enabled state, set in SetQuantity, gates the West shortcut,
                // so it cannot trade an amount the button would refuse.
                if (gamepad.buttonWest.wasPressedThisFrame &&
                    root.Q<Button>("Trade").enabledSelf) Trade();
                if (gamepad.buttonNorth.wasPressedThisFrame && selected != null)
                {
                    OpenDetails();
                    return;
                }
                // Select sells all loot only on the sell tab and only when the loot button is
                // enabled, which Refresh sets from a nonzero loot value.
                if (!buying && gamepad.selectButton.wasPressedThisFrame &&
                    root.Q<Button>("SellAllLoot").enabledSelf)
                    SellAll(true);
            }
            UpdateHints(false);
        }

        /// <summary>
        /// Switching tabs clears the selection and resets the quantity, since an item and amount
        /// chosen on one tab do not carry over to the other.
        /// </summary>
        private void SetMode(bool buy)
        {
            if (buying == buy) return;
            buying = buy;
            selected = null;
            quantity = 1;
            Feedback(buy ? "Pick something for your next adventure." :
                "I'll buy your finds. Worn equipment and backpacks stay with you.");
            Refresh();
            FocusSoon(rows.Count > 0 ? rows[0] : root.Q<Button>(buy ? "BuyTab" : "SellTab"));
        }

        private void Refresh()
        {
            // Identity of the selection, focused row index and focused control name are captured
            // before the list is cleared, so selection and focus can be restored on the rebuilt
            // rows.
            var selectedId = selected?.Id;
            var priorRow = root.panel?.focusController.focusedElement as Button;
            var priorSelection = priorRow != null && rows.Contains(priorRow);
            var priorIndex = priorSelection ? rows.IndexOf(priorRow) : 0;
            var priorControl = priorRow?.name;
            items.Clear(); rows.Clear(); list.Clear();
            // Buy list: the merchant's offers that resolve to catalog items with a positive buy
            // price, each item once even if offered twice.
            if (buying)
                foreach (var offer in npc.definition.offers)
                {
                    var data = ItemCatalog.Find(offer.itemId);
                    if (data != null && npc.definition.Price(data, true) > 0 && !items.Contains(data))
                        items.Add(data);
                }
            else
            {
                // Sell list: unequipped items across all containers with a positive sell price,
                // de-duplicated by item Id so a stack split over several containers shows as one
                // row.
                var seen = new HashSet<string>();
                foreach (var container in containers)
                    foreach (var item in container.Items)
                        if (item?.data != null && !item.isEquipped &&
                            npc.definition.Price(item.data, false) > 0 && seen.Add(item.data.Id))
                            items.Add(item.data);
            }
            selected = null;
            foreach (var data in items)
            {
                // Naming rows Offer_ plus the item Id gives each row a name, which Refresh keeps
                // as priorControl when focus sits on a row.
                var row = new Button { name = "Offer_" + data.Id, userData = data };
                row.AddToClassList("merchant-row");
                var image = new VisualElement { pickingMode = PickingMode.Ignore };
                image.AddToClassList("merchant-row-icon");
                if (data.icon != null) image.style.backgroundImage = new StyleBackground(data.icon);
                row.Add(image);
                var name = new Label(Loc.T(data.itemName) + (buying ? "" : $"  ×{Owned(data)}"))
                    { pickingMode = PickingMode.Ignore };
                name.AddToClassList("merchant-row-name");
                row.Add(name);
                var price = new Label($"{npc.definition.Price(data, buying)} cc")
                    { pickingMode = PickingMode.Ignore };
                price.AddToClassList("merchant-row-price");
                row.Add(price);
                var amount = new Label { name = "RowQuantity", pickingMode = PickingMode.Ignore };
                amount.AddToClassList("merchant-row-qty");
                row.Add(amount);
                row.clicked += () => Select(data);
                // Focusing a row selects it, so moving through the list with the keyboard or
                // gamepad updates the detail panel without a click.
                row.RegisterCallback<FocusInEvent>(_ => Select(data), TrickleDown.NoTrickleDown);
                row.RegisterCallback<NavigationSubmitEvent>(_ =>
                {
                    // Submit on a row trades at once when the Trade button allows it, and plays
                    // the error sound otherwise; it is ignored on the opening frame and while the
                    // details sheet blocks input.
                    if (Time.frameCount <= openedFrame || details.BlocksInput) return;
                    Select(data);
                    if (root.Q<Button>("Trade").enabledSelf) Trade();
                    else Sfx.Play2D("core:ui_error");
                }, TrickleDown.NoTrickleDown);
                rows.Add(row); list.Add(row);
                // Keeps the previous selection when the rebuilt list still contains an item with
                // the same Id.
                if (data.Id == selectedId) selected = data;
            }
            // Otherwise falls back to the item at the previously focused index, clamped to the new
            // list: focus on row 4 with only 3 items left selects items[2]; focus off the list
            // gives index 0.
            if (selected == null && items.Count > 0)
                selected = items[Mathf.Min(priorIndex, items.Count - 1)];
            root.Q<Button>("BuyTab").EnableInClassList("is-selected", buying);
            root.Q<Button>("SellTab").EnableInClassList("is-selected", !buying);
            root.Q<Label>("ListTitle").text = buying ? "WARES" : "YOUR FINDS";
            root.Q("Empty").style.display = items.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
            root.Q<Label>("Balance").text = $"{Balance()} copper coins";
            // Re-clamps the kept quantity against the new balance or holdings and redraws the
            // detail panel for the new selection.
            SetQuantity(quantity);
            var lootButton = root.Q<Button>("SellAllLoot");
            lootButton.style.display = buying ? DisplayStyle.None : DisplayStyle.Flex;
            // A null item Id asks MerchantTrade for the value of all loot rather than of one item.
            var lootValue = MerchantTrade.SaleValue(npc.definition, containers, null);
            sellLootHint.SetText("Sell all loot — " + lootValue + " cc");
            lootButton.SetEnabled(lootValue > 0);
            // When focus was on a row, it moves to the selected item's new row, or to the loot
            // button or Sell tab if the list emptied; when focus was on another named control,
            // that control keeps focus if it is still available.
            if (priorSelection)
                FocusSoon(RowFor(selected) ??
                    (ShopNavigation.Available(lootButton) ? lootButton : root.Q<Button>("SellTab")));
            else if (!string.IsNullOrEmpty(priorControl))
            {
                var previous = root.Q<Button>(priorControl);
                FocusSoon(ShopNavigation.Available(previous)
                    ? previous : RowFor(selected) ?? root.Q<Button>(buying ? "BuyTab" : "SellTab"));
            }
        }

        private Button RowFor(ItemData data)
        {
            foreach (var row in rows)
                if (row.userData == data) return row;
            return null;
        }

        private void Select(ItemData data)
        {
            // Picking a different item resets the amount to 1; re-selecting the same item keeps
            // the chosen amount.
            if (selected != data) quantity = 1;
            selected = data; SetQuantity(quantity);
        }

        /// <summary>
        /// Owned counts the item across all the player's containers, passing true to Count, unlike
        /// the currency count in Balance.
        /// </summary>
        private long Owned(ItemData data) =>
            MerchantTrade.Count(containers, data.Id, true);

        /// <summary>
        /// The merchant's currency Id is normalized with the core namespace before the containers
        /// are counted for it.
        /// </summary>
        private long Balance() =>
            MerchantTrade.Count(containers, ContentId.Normalize(npc.definition.currencyId, "core"));

        /// <summary>
        /// Largest amount that can be traded now: 0 with no selection, and never more than 999.
        /// </summary>
        private int MaxQuantity()
        {
            if (selected == null) return 0;
            var price = npc.definition.Price(selected, buying);
            // Buying is limited by balance over unit price, and selling by the amount owned.
            // Example: 250 coins at 40 each allows 6; the price check keeps an unpriced item from
            // dividing by zero.
            long available = buying ? (price > 0 ? Balance() / price : 0) : Owned(selected);
            // Drinks also need room in the potion pouch: PotionLimit minus what is already stacked
            // there, or none when the pouch is full and holds no stack of this drink. Example:
            // limit 5 with 3 stacked gives 2, so the 6 affordable becomes 2.
            if (buying && ItemUse.IsDrink(selected))
            {
                var pouch = InventoryManager.Instance?.PotionPouch;
                var stack = pouch?.Items.Find(item => item?.data?.Id == selected.Id);
                int space = pouch != null && (stack != null || pouch.ItemCount != pouch.Capacity)
                    ? Mathf.Max(0, pouch.PotionLimit - (stack != null ? stack.quantity : 0))
                    : 0;
                available = Math.Min(available, space);
            }
            return (int)Math.Min(999, available);
        }

        private void SetQuantity(int value)
        {
            var priorControl = root.panel?.focusController.focusedElement as Button;
            // The quantity is always at least 1. When MaxQuantity is 0 it stays 1, and the Trade
            // button below is then disabled because 0 is not at least 1.
            quantity = Mathf.Clamp(value, 1, Mathf.Max(1, MaxQuantity()));
            foreach (var row in rows)
            {
                // Only the selected row shows the amount arrows; the other rows keep whatever text
                // they last had.
                bool listed = row.userData == selected;
                row.EnableInClassList("is-selected", listed);
                if (listed)
                    row.Q<Label>("RowQuantity").text = $"‹ {quantity} ›";
            }
            bool has = selected != null;
            root.Q("ItemIcon").style.backgroundImage = has && selected.icon != null
                ? new StyleBackground(selected.icon) : StyleKeyword.Null;
            root.Q<Label>("ItemName").text = has ? selected.itemName : "Your finds are worth something";
            root.Q<Label>("Description").text = has ? DetailsSheet.Clamp(
                Loc.T(selected.description), DescriptionChars, out _)
                : "Explore, gather loot and come back to trade with Elias.";
            root.Q("Details").style.display = has ? DisplayStyle.Flex : DisplayStyle.None;
            root.Q<Label>("Owned").text = has ? $"On hand: {Owned(selected)}" : "";
            int price = has ? npc.definition.Price(selected, buying) : 0;
            root.Q<Label>("UnitPrice").text = has ? $"{price} coins each" : "";
            root.Q<Label>("Quantity").text = quantity.ToString();
            // Price is widened to long before multiplying so a large unit price times up to 999
            // cannot overflow an int.
            root.Q<Label>("Total").text = $"{(long)price * quantity} cc";
            var tradeButton = root.Q<Button>("Trade");
            tradeButton.text = buying ? "Purchase" : "Sell";
            tradeButton.SetEnabled(has && MaxQuantity() >= quantity);
            root.Q<Button>("Minus").SetEnabled(has && quantity > 1);
            root.Q<Button>("Plus").SetEnabled(has && quantity < MaxQuantity());
            root.Q<Button>("Max").SetEnabled(has && MaxQuantity() > 1);
            var quick = root.Q<Button>("QuickSell");
            quick.style.display = buying ? DisplayStyle.None : DisplayStyle.Flex;
            // The quick-sell button is hidden on the buy tab and shows the value of the whole
            // selected stack.
            long stackValue = has ? MerchantTrade.SaleValue(npc.definition, containers, selected.Id) : 0;
            quick.text = $"Sell stack — {stackValue} cc";
            quick.SetEnabled(stackValue > 0);
            // If Minus, Plus or Details just became unusable while focused, for example Minus at
            // quantity 1, focus moves to Max or Trade so the gamepad is not left on a dead
            // control.
            if (priorControl != null &&
                (priorControl.name == "Minus" || priorControl.name == "Plus" ||
                 priorControl.name == "Details") && !ShopNavigation.Available(priorControl))
                FocusSoon(root.Q<Button>("Max").enabledSelf ? root.Q<Button>("Max")
                    : root.Q<Button>("Trade"));
            // Hints depend on the Trade button state set above, so they are refreshed last.
            UpdateHints(false);
        }

        private void OpenDetails()
        {
            // Does nothing when hidden, with no selection, or when the sheet is already open, so a
            // repeated North press does not reopen it.
            if (!IsVisible || selected == null || details.IsOpen) return;
            var data = selected;
            int price = npc.definition.Price(data, buying);
            // On the sell tab the tooltip describes the player's actual item; on the buy tab, or
            // when no unequipped copy is found, it describes a new Item built from the data.
            var owned = buying ? null : FirstOwned(data);
            details.Open(
                buying ? "FOR SALE BY " + Loc.T(npc.definition.displayName).ToUpperInvariant() : "TO SELL",
                data.itemName,
                $"{price} coins each  ·  You have: {Owned(data)}",
                data.icon != null ? (StyleBackground?)new StyleBackground(data.icon) : null,
                false, sheet => ItemTooltip.Describe(sheet.Body,
                    owned ?? new Item(data)));
        }

        /// <summary>
        /// Returns the first unequipped item with this Id across containers in order, or null.
        /// </summary>
        private Item FirstOwned(ItemData data)
        {
            foreach (var container in containers)
                foreach (var item in container.Items)
                    if (item?.data != null && !item.isEquipped && item.data.Id == data.Id)
                        return item;
            return null;
        }

        /// <summary>
        /// Same checks Update uses to keep the window open, repeated here because a trade can be
        /// requested by a click or submit in between.
        /// </summary>
        private bool CanTrade() => IsVisible && npc != null && player != null &&
            npc.CanInteract() && Vector3.Distance(player.position,
                npc.transform.position) <= npc.InteractionRadius + .5f;
        private void SellAll(bool lootOnly)
        {
            // Works only on the sell tab; selling a single stack also needs a selection.
            if (!CanTrade() || buying || (!lootOnly && selected == null)) return;
            string message;
            bool ok = lootOnly
                ? MerchantTrade.TrySellAllLoot(npc.definition, containers, out message)
                : MerchantTrade.TrySellAllOfItem(
                    npc.definition, containers, selected.Id, out message);
            // Feedback marks success with kind 1 and failure with -1, which picks the label's
            // success or error style.
            Feedback(message, ok ? 1 : -1);
            if (ok) npc.Thank(); else Sfx.Play2D("core:ui_error");
            // Refresh runs directly after the trade, so any pending flag raised during it is
            // cleared to avoid a second rebuild in the next Update.
            refreshPending = false;
            Refresh();
        }

        /// <summary>
        /// Public entry for trading the selected item at the chosen quantity; it returns whether
        /// MerchantTrade reported success.
        /// </summary>
        public bool TradeSelected()
        {
            if (!CanTrade() || selected == null) return false;
            var ok = MerchantTrade.TryTrade(npc.definition, containers,
                selected.Id, quantity, buying, out var message);
            Feedback(message, ok ? 1 : -1);
            if (ok) npc.Thank();
            else Sfx.Play2D("core:ui_error");
            refreshPending = false;
            Refresh();
            return ok;
        }

        /// <summary>
        /// Wraps TradeSelected so it fits the parameterless clicked event and the gamepad handler.
        /// </summary>
        private void Trade() => TradeSelected();

        private void Feedback(string message, int kind = 0)
        {
            var label = root.Q<Label>("Feedback");
            label.text = message;
            // Kind 0, the default, clears both styles for neutral messages.
            label.EnableInClassList("is-error", kind < 0);
            label.EnableInClassList("is-success", kind > 0);
        }

        /// <summary>
        /// Focus is applied after a 30 ms delay, which gives newly built rows time to be laid out
        /// before they are focused and scrolled into view.
        /// </summary>
        private void FocusSoon(Button button)
        {
            focusRequest?.Pause();
            focusRequest = root.schedule.Execute(() =>
            {
                // Checked when the delay ends, since the window may have closed or the button may
                // have become unavailable in the meantime.
                if (IsVisible && ShopNavigation.Available(button))
                {
                    button.Focus();
                    ShopNavigation.Reveal(button);
                }
            });
            focusRequest.ExecuteLater(30);
        }

        /// <summary>
        /// Custom focus map: the list runs vertically between the active tab and the loot button,
        /// left and right on a row change the amount, and the side panel has its own row of
        /// controls.
        /// </summary>
        private void OnNavigate(NavigationMoveEvent e)
        {
            if (!IsVisible) return;
            var focused = root.panel?.focusController.focusedElement as Button;
            int rowIndex = focused == null ? -1 : rows.IndexOf(focused);
            var tab = root.Q<Button>(buying ? "BuyTab" : "SellTab");
            var sellAll = root.Q<Button>("SellAllLoot");
            var trade = root.Q<Button>("Trade");
            var quick = root.Q<Button>("QuickSell");
            var minus = root.Q<Button>("Minus");
            var plus = root.Q<Button>("Plus");
            var max = root.Q<Button>("Max");
            var details = root.Q<Button>("Details");
            var actions = new[] { minus, plus, max };
            var row = new[] { details, minus, plus, max, trade, quick };
            var direction = e.direction;
            Button target = null;
            // On an item row, Up from the first row goes to the active tab, and Down from the last
            // row goes to the loot button or stays put.
            if (rowIndex >= 0)
            {
                if (direction == NavigationMoveEvent.Direction.Up)
                    target = rowIndex == 0 ? tab : rows[rowIndex - 1];
                else if (direction == NavigationMoveEvent.Direction.Down)
                    target = rowIndex < rows.Count - 1 ? rows[rowIndex + 1]
                        : (ShopNavigation.Available(sellAll) ? sellAll : focused);
                else if (direction == NavigationMoveEvent.Direction.Left ||
                         direction == NavigationMoveEvent.Direction.Right)
                {
                    // Left and right change the amount instead of moving focus; the error sound
                    // plays when the clamp leaves it unchanged, such as Left at 1.
                    int prior = quantity;
                    SetQuantity(quantity + (direction == NavigationMoveEvent.Direction.Right ? 1 : -1));
                    if (quantity == prior) Sfx.Play2D("core:ui_error");
                }
            }
            else if (focused == sellAll)
            {
                if (direction == NavigationMoveEvent.Direction.Up)
                    target = rows.Count > 0 ? rows[rows.Count - 1] : tab;
                else if (direction == NavigationMoveEvent.Direction.Right)
                    target = ShopNavigation.Available(quick) ? quick : trade;
            }
            else if (focused == root.Q<Button>("Close"))
                target = tab;
            else if (focused == root.Q<Button>("BuyTab") || focused == root.Q<Button>("SellTab"))
            {
                if (direction == NavigationMoveEvent.Direction.Left)
                    target = root.Q<Button>("BuyTab");
                else if (direction == NavigationMoveEvent.Direction.Right)
                    target = root.Q<Button>("SellTab");
                else if (direction == NavigationMoveEvent.Direction.Up)
                    target = root.Q<Button>("Close");
                else if (direction == NavigationMoveEvent.Direction.Down)
                    target = RowFor(selected) ?? (ShopNavigation.Available(sellAll) ? sellAll : tab);
            }
            else
            {
                bool inAmount = focused == minus || focused == plus || focused == max;
                if (direction == NavigationMoveEvent.Direction.Left && focused == details)
                    target = RowFor(selected) ?? tab;
                else if (direction == NavigationMoveEvent.Direction.Left)
                    target = !inAmount || focused == ShopNavigation.Step(actions, null, 1)
                        ? RowFor(selected) ?? tab
                        : ShopNavigation.Step(actions, focused, -1);
                else if (direction == NavigationMoveEvent.Direction.Right && inAmount)
                    target = ShopNavigation.Step(actions, focused, 1);
                else if (direction == NavigationMoveEvent.Direction.Up)
                    target = ShopNavigation.Step(row, focused, -1);
                else if (direction == NavigationMoveEvent.Direction.Down)
                    target = inAmount
                        ? (ShopNavigation.Available(trade) ? trade : quick)
                        : ShopNavigation.Step(row, focused, 1);
            }
            // An unavailable or null target leaves focus where it is, but the event is still
            // consumed below so default navigation never takes over.
            if (ShopNavigation.Available(target)) target.Focus();
            if (direction != NavigationMoveEvent.Direction.None)
            {
                e.StopPropagation();
                e.PreventDefault();
            }
        }

        private void UpdateHints(bool force)
        {
            sellLootHint?.Refresh();
            var gamepad = InputDeviceTracker.UsingGamepad &&
                          InputDeviceTracker.LastGamepad != null;
            var family = gamepad ? GamepadFamilies.Of(InputDeviceTracker.LastGamepad)
                : GamepadFamily.Xbox;
            // The signature records what changes the gamepad hint set: tab, whether something is
            // selected, and whether Trade and loot selling are enabled.
            string signature = buying + "|" + (selected != null) + "|" +
                               root.Q<Button>("Trade").enabledSelf + "|" +
                               root.Q<Button>("SellAllLoot").enabledSelf;
            // Rebuilds only when forced or when the device, gamepad family or signature changed,
            // so calling this every frame from Update stays cheap.
            if (!force && gamepad == hintsGamepad && family == hintsFamily &&
                signature == hintsSignature) return;
            hintsSignature = signature;
            hintsGamepad = gamepad;
            hintsFamily = family;
            var hints = root.Q("Hints");
            hints.Clear();
            // Keyboard or mouse users get one fixed text line that depends only on the tab.
            if (!gamepad)
            {
                hints.Add(new Label(buying
                    ? "Arrows: choose   •   ← →: quantity   •   Enter: buy   •   Esc: exit"
                    : "Arrows: choose   •   ← →: quantity   •   Enter: sell   •   Esc: exit")
                    { name = "KeyboardHints" });
                return;
            }
            AddHint(hints, GamepadButtonHint.Shoulders, "Buy / sell", family);
            var amount = new Label("← →  quantity");
            amount.AddToClassList("mm-muted");
            hints.Add(amount);
            AddHint(hints, GamepadButtonHint.RightTrigger, "Max.", family);
            // The trade and details hints appear only when those actions would currently do
            // something.
            if (root.Q<Button>("Trade").enabledSelf)
                AddHint(hints, GamepadButtonHint.South, buying ? "Purchase" : "Sell", family);
            if (selected != null)
                AddHint(hints, GamepadButtonHint.North, "Details", family);
            AddHint(hints, GamepadButtonHint.East, "Exit", family);
        }

        /// <summary>
        /// Builds one hint entry, a glyph for the button in the given gamepad family plus a label,
        /// and appends it to the hint bar.
        /// </summary>
        private static void AddHint(VisualElement parent, GamepadButtonHint button,
            string text, GamepadFamily family)
        {
            var hint = new VisualElement();
            hint.AddToClassList("gamepad-hint");
            hint.Add(new GamepadGlyph(button, family));
            var label = new Label(text);
            label.AddToClassList("gamepad-hint__label");
            hint.Add(label);
            parent.Add(hint);
        }
    }
}
