/*
 * Builds and runs a modal weapon mastery screen that pauses the game and lets the player spend
 * mastery XP on combo techniques. Pages builds one page per distinct weapon profile from the
 * in-use, reserve and bagged weapons, each with its valid combos sorted by required rank. Show
 * looks up PlayerMastery and CombatController, subscribes to progress and input-device changes and
 * sets Time.timeScale to 0, then calls BuildWeapons and Rebuild; Hide undoes each of these.
 * Rebuild redraws the banner, rank progress and technique list, while Select and DrawDetails
 * redraw the detail pane; they share weaponIndex, selected, reviewing and the learn button.
 * Learning takes two steps: Review, then Purchase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Combat;
using Assets.Project.Core.Scripts.Localization;
using Assets.Project.Core.Scripts.Settings;
using Assets.Project.Items.Scripts;
using Assets.Project.Items.Scripts.Equipment;
using Assets.Project.Items.Scripts.Inventory;
using Assets.Project.Player.Scripts.Combat;
using Assets.Project.UI.Scripts.Menus;
using Assets.Project.UI.Scripts.Windows.Common;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.Windows.Inventory
{
    public sealed class MasteryWindow
    {
        /// <summary>
        /// One page of the window: a profile id from PlayerMastery.Profile, a display name, where
        /// the item was found, its item data (null when no weapon is held) and its de-duplicated,
        /// sorted combos.
        /// </summary>
        internal sealed class WeaponPage
        {
            public string                             id;
            public string                             name;
            public string                             location;
            public ItemData                           data;
            public ComboDefinition[]                  combos;
        }
        public VisualElement Root { get; }
        public bool IsOpen => open;
        /// <summary>
        /// Set to Time.frameCount when the east or right-stick button backs out, so a caller can
        /// tell that this frame's press was already used; -1 until then.
        /// </summary>
        public int  ConsumedInputFrame { get; private set; } = -1;
        public string SelectedWeaponId => weapons.Count > 0 ? weapons[weaponIndex].id : null;
        /// <summary>
        /// Null when there are no pages or the current page has no combos; Rebuild clamps selected
        /// so it always indexes within combos.
        /// </summary>
        public ComboDefinition SelectedCombo
            => weapons.Count > 0 && weapons[weaponIndex].combos.Length > 0 ? weapons[weaponIndex].combos[selected] : null;
        /// <summary>
        /// Stick or d-pad input past 0.5 counts as a direction. A held direction first repeats
        /// after 0.35 s and then every 0.12 s, timed with unscaled time because timeScale is 0
        /// while the window is open.
        /// </summary>
        private const float StickThreshold = .5f, RepeatDelay = .35f, RepeatInterval = .12f;
        private const string Guidance = "Practice XP follows effective damage, shared between the weapons you used. "
                                      + "Related weapons carry over foundations up to rank 2, without free technique purchases.";
        /// <summary>
        /// These containers are built once and then cleared and refilled by Rebuild and
        /// DrawDetails, so their references stay valid.
        /// </summary>
        private readonly VisualElement window, panelElement, banner, details, list, progress;
        private readonly ScrollView scroll;
        private readonly Label feedback;
        private readonly List<WeaponPage> weapons = new List<WeaponPage>();
        /// <summary>
        /// Parallel to the current page's combos, index for index, so selected indexes both lists.
        /// </summary>
        private readonly List<Button> nodes = new List<Button>();
        /// <summary>
        /// The detail pane's action button, recreated by each DrawDetails and null when no combo is
        /// shown.
        /// </summary>
        private Button learn;
        private int weaponIndex, selected;
        /// <summary>
        /// reviewing is true between the first Learn press and the confirm or cancel; Select,
        /// SwitchWeapon and Hide reset it.
        /// </summary>
        private bool open, reviewing;
        private PlayerMastery mastery;
        private CombatController combat;
        private IVisualElementScheduledItem pendingFocus;
        /// <summary>
        /// openedFrame lets the input handlers ignore the frame the window opened on, so the press
        /// that opened it does nothing inside it.
        /// </summary>
        private int openedFrame; private Vector2Int heldDirection; private float nextRepeat;
        private float previousTimeScale = 1f;

        /// <summary>
        /// Creates only the fixed shell (backdrop, header, panel sections); all weapon-dependent
        /// content is filled in later by Rebuild.
        /// </summary>
        public MasteryWindow()
        {
            Root = new VisualElement { name = "MasteryShade" };
            Root.AddToClassList("mastery-shade");
            Root.style.display = DisplayStyle.None;
            // Only a click on the shaded backdrop itself closes the window; clicks inside the
            // window have a child as target.
            Root.RegisterCallback<ClickEvent>(e => { if (e.target == Root) TryClose(); });
            window = new VisualElement { name = "MasteryWindow" };
            window.AddToClassList("game-window"); window.AddToClassList("mastery-window");
            Root.Add(window);
            VisualElement frame = new VisualElement { pickingMode = PickingMode.Ignore };
            frame.AddToClassList("game-window__frame"); window.Add(frame);
            VisualElement header = new VisualElement { name = "MasteryHeader" };
            header.AddToClassList("window-header");
            VisualElement titles = new VisualElement();
            titles.AddToClassList("window-header__titles");
            Label eyebrow = Text("CHARACTER", "mm-eyebrow"); eyebrow.AddToClassList("window-eyebrow");
            titles.Add(eyebrow); titles.Add(Text("Weapon Mastery", "window-title"));
            header.Add(titles);
            VisualElement header_buttons = new VisualElement();
            header_buttons.AddToClassList("window-header__buttons");
            Button close = CloseGlyph.Apply(new Button(() => TryClose()) { name = "MasteryClose", tooltip = "Close" });
            close.AddToClassList("close-button"); header_buttons.Add(close);
            header.Add(header_buttons); window.Add(header);
            OrnamentDivider divider = new OrnamentDivider(); divider.AddToClassList("window-divider"); window.Add(divider);
            panelElement = new VisualElement { name = "MasteryPanel" };
            panelElement.AddToClassList("mastery"); panelElement.style.flexGrow = 1f; window.Add(panelElement);
            banner = Element("MasteryWeapon", "mastery-banner"); panelElement.Add(banner);
            progress = Element("MasteryProgress", "mastery-progress"); panelElement.Add(progress);
            VisualElement body = Element("MasteryBody", "mastery-body"); panelElement.Add(body);
            VisualElement tree = Element("MasteryTree", "mastery-tree"); body.Add(tree);
            tree.Add(Text("WEAPON TECHNIQUES", "mastery-eyebrow"));
            scroll = new ScrollView(ScrollViewMode.Vertical) { name = "MasteryScroll" };
            scroll.AddToClassList("mastery-scroll"); ShopNavigation.ConfigureScroll(scroll); tree.Add(scroll);
            list = Element("MasteryNodes", "mastery-nodes"); scroll.Add(list);
            details = Element("MasteryDetail", "mastery-detail"); body.Add(details);
            feedback = Text(Guidance, "mastery-guidance"); feedback.name = "MasteryFeedback";
            panelElement.Add(feedback);
            // TrickleDown lets the panel handle navigation and Q/E keys before the focused node
            // does. Q moves to the previous page and E to the next.
            panelElement.RegisterCallback<NavigationMoveEvent>(Navigate, TrickleDown.TrickleDown);
            panelElement.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Q || evt.keyCode == KeyCode.E)
                {
                    SwitchWeapon(evt.keyCode == KeyCode.Q ? -1 : 1);
                    evt.StopPropagation(); evt.PreventDefault();
                }
            }, TrickleDown.TrickleDown);
        }

        public void Show()
        {
            // Show does nothing while already open, so the saved timeScale is not overwritten with
            // 0.
            if (open) return;
            open = true; reviewing = false; openedFrame = Time.frameCount; heldDirection = Vector2Int.zero;
            // Looked up on every open and may be null; the rest of the class checks mastery for
            // null before use.
            mastery = UnityEngine.Object.FindAnyObjectByType<PlayerMastery>();
            combat  = UnityEngine.Object.FindAnyObjectByType<CombatController>();
            // Removing the handler before adding it keeps only a single subscription.
            if (mastery != null) { mastery.Progress.Changed -= ProgressChanged; mastery.Progress.Changed += ProgressChanged; }
            InputDeviceTracker.Changed -= DeviceChanged; InputDeviceTracker.Changed += DeviceChanged;
            // The current time scale is saved and restored by Hide, so the pause does not depend
            // on its earlier value.
            previousTimeScale = Time.timeScale; Time.timeScale = 0f;
            feedback.text = Guidance;
            Root.style.display = DisplayStyle.Flex;
            // BuildWeapons must run first because Rebuild reads the weapons list.
            BuildWeapons(); Rebuild();
        }
        public void Hide()
        {
            if (!open) return;
            open = false; reviewing = false;
            // Stops a queued focus change from running after the window closes.
            pendingFocus?.Pause();
            if (mastery != null) mastery.Progress.Changed -= ProgressChanged;
            InputDeviceTracker.Changed -= DeviceChanged; Time.timeScale = previousTimeScale;
            Root.style.display = DisplayStyle.None;
        }
        /// <summary>
        /// Returns false when the press only cancelled a pending review and left the window open;
        /// returns true when the window is closed or was already closed.
        /// </summary>
        public bool TryClose()
        {
            if (!open) return true;
            if (CancelReview()) return false;
            Hide(); return true;
        }
        public void Toggle() { if (open) TryClose(); else Show(); }

        public void HandleGamepad(Gamepad pad)
        {
            // Ignores the opening frame and any call while the window is closed.
            if (!open || pad == null || Time.frameCount <= openedFrame) return;
            if (pad.leftShoulder.wasPressedThisFrame) { SwitchWeapon(-1); return; }
            if (pad.rightShoulder.wasPressedThisFrame) { SwitchWeapon(1); return; }
            // The d-pad takes priority; the left stick is read only when the d-pad is neutral.
            Vector2Int direction = SpatialNavigation.DirectionOf(pad.dpad.ReadValue(), StickThreshold);
            if (direction == Vector2Int.zero)
                direction = SpatialNavigation.DirectionOf(pad.leftStick.ReadValue(), StickThreshold);
            // Example: holding a direction moves once right away (it differs from the zero held
            // value), then again after 0.35 s, then every 0.12 s. Releasing resets heldDirection,
            // so the next press moves at once.
            if (direction == Vector2Int.zero) heldDirection = Vector2Int.zero;
            else if (direction != heldDirection || Time.unscaledTime >= nextRepeat)
            {
                bool first = direction != heldDirection;
                heldDirection = direction;
                nextRepeat = Time.unscaledTime + (first ? RepeatDelay : RepeatInterval);
                MoveSelection(direction.x, direction.y);
            }
            // South confirms when a review is pending; otherwise it starts one.
            if (pad.buttonSouth.wasPressedThisFrame) { if (reviewing) Purchase(); else Review(); }
            else if (pad.buttonEast.wasPressedThisFrame || pad.rightStickButton.wasPressedThisFrame)
            {
                // The right-stick button closes outright and drops any review. East goes through
                // TryClose, so it first only cancels a pending review.
                ConsumedInputFrame = Time.frameCount;
                if (pad.rightStickButton.wasPressedThisFrame) { CancelReview(); Hide(); } else TryClose();
            }
        }
        /// <summary>
        /// South is labelled only when a review is pending or the selected combo can be learned.
        /// D-pad is labelled only when there is more than one page. Unused buttons are cleared to
        /// null.
        /// </summary>
        public void UpdateHints(GamepadHintBar hints)
        {
            if (hints == null) return;
            ComboDefinition combo = SelectedCombo;
            bool buyable = combo != null && mastery != null && weapons.Count > 0
                        && mastery.Progress.Learnable(weapons[weaponIndex].id, combo, weapons[weaponIndex].combos, out _);
            hints.Set(GamepadButtonHint.South, reviewing ? "Confirm learning" : buyable ? "Learn technique" : null);
            hints.Set(GamepadButtonHint.West, null); hints.Set(GamepadButtonHint.North, null); hints.Set(GamepadButtonHint.RightTrigger, null);
            hints.Set(GamepadButtonHint.DPad, weapons.Count > 1 ? "Switch weapon" : null);
            hints.Set(GamepadButtonHint.LeftStick, null); hints.Set(GamepadButtonHint.Start, null); hints.Set(GamepadButtonHint.Select, null);
            hints.Set(GamepadButtonHint.East, reviewing ? "Cancel" : "Back");
        }

        /// <summary>
        /// Page order is the in-use weapon, then the reserve pair, then bag weapons in container
        /// and slot order. Add skips repeated profile ids, so the first occurrence wins.
        /// </summary>
        internal static List<WeaponPage> Pages(CombatController combat)
        {
            List<WeaponPage> pages = new List<WeaponPage>();
            InventoryManager manager = InventoryManager.Instance;
            EquipmentContainer worn = manager?.Equipment;
            // The in-use entry is added first and kept even without combos, so the list always
            // starts with it.
            Add(worn?.GetEquippedItem(EquipmentSlot.Weapon), worn?.OffHandWeapon, "IN USE");
            if (worn?.ReserveWeapon != null) Add(worn.ReserveWeapon, worn.ReserveOffHand, "IN RESERVE");
            if (manager != null) foreach (IContainer bag in manager.GetPlayerContainers())
                for (int i = 0; i < bag.Capacity; i++)
                {
                    Item item = bag.GetItemAt(i);
                    if (item?.data != null && item.data.itemType == ItemType.Equipment
                        && item.data.equipmentSlot == EquipmentSlot.Weapon) Add(item, null, "IN THE BAGS");
                }
            return pages;
            void Add(Item main, Item off, string location)
            {
                string id = PlayerMastery.Profile(main, off);
                if (pages.Any(p => p.id == id)) return;
                ComboDefinition[] combos = combat != null ? combat.CombosFor(main, off) : Array.Empty<ComboDefinition>();
                // Keeps valid combos, keeps the first combo for each id, then sorts by required
                // rank, then shorter sequence first, then id in ordinal order. Example: two rank-1
                // combos with sequences of 3 and 2 inputs list the 2-input one first.
                combos = (combos ?? Array.Empty<ComboDefinition>()).Where(WeaponMastery.Valid)
                    .GroupBy(c => c.id).Select(g => g.First()).OrderBy(WeaponMastery.RequiredRank).ThenBy(c => c.sequence.Length)
                    .ThenBy(c => c.id, StringComparer.Ordinal).ToArray();
                // Reserve and bag weapons without any technique get no page.
                if (combos.Length == 0 && location != "IN USE") return;
                pages.Add(new WeaponPage
                {
                    id = id, data = main?.data, location = location, combos = combos,
                    name = (main?.data != null ? main.data.itemName : "Bare hands") + (id.EndsWith("/dual", StringComparison.Ordinal) ? " · Dual wield" : "")
                });
            }
        }

        /// <summary>
        /// Rebuilds all pages on every call and counts combos that are learnable on each page;
        /// returns 0 when either component is missing.
        /// </summary>
        public static int LearnableCount(PlayerMastery mastery, CombatController combat)
        {
            if (mastery == null || combat == null) return 0;
            int n = 0;
            foreach (WeaponPage page in Pages(combat)) foreach (ComboDefinition combo in page.combos)
                if (mastery.Progress.Learnable(page.id, combo, page.combos, out _)) n++;
            return n;
        }
        private void BuildWeapons()
        {
            // Keeps the same weapon selected across rebuilds by id. FindIndex returns -1 when that
            // page no longer exists, and Math.Max turns this into the first page.
            string previous = SelectedWeaponId;
            weapons.Clear(); weapons.AddRange(Pages(combat));
            weaponIndex = Math.Max(0, weapons.FindIndex(p => p.id == previous));
        }
        /// <summary>
        /// Rebuilding on a device change redraws the input glyphs in the detail pane.
        /// </summary>
        private void DeviceChanged(bool _)
        { if (open) Rebuild(); }
        private void ProgressChanged()
        { if (open) Rebuild(); }

        private void Rebuild()
        {
            if (!open) return;
            // Saved before clearing because Select would otherwise reset reviewing; passing it
            // back keeps a pending review through progress or device refreshes.
            bool reopenReview = reviewing;
            banner.Clear(); progress.Clear(); list.Clear(); nodes.Clear();
            if (weapons.Count == 0) { details.Clear(); return; }
            WeaponPage page = weapons[weaponIndex];
            // The page arrows can't take focus, so keyboard and gamepad focus stays in the
            // technique list.
            Button previous = new Button(() => SwitchWeapon(-1)) { name = "MasteryPrevious", text = "‹", focusable = false, tabIndex = -1 };
            previous.AddToClassList("mastery-page-arrow"); banner.Add(previous);
            VisualElement icon = Element("MasteryWeaponIcon", "mastery-weapon-icon");
            if (page.data != null && page.data.icon != null) icon.style.backgroundImage = new StyleBackground(page.data.icon);
            else icon.Add(new ComboDiagram(null));
            banner.Add(icon);
            VisualElement heading = Element("MasteryHeading", "mastery-heading"); banner.Add(heading);
            // Example: the third of five pages shows "03 — 05" after the localized location.
            heading.Add(Text($"{Loc.T(page.location)}   /   {weaponIndex + 1:00} — {weapons.Count:00}", "mastery-eyebrow"));
            heading.Add(Text(page.name, "mastery-weapon-name"));
            heading.Add(Text("Your rank stays with you, even when you switch weapons.", "mastery-subtitle"));
            // A default Progress is used when no PlayerMastery exists, so the banner still draws.
            WeaponMastery.Progress p = mastery != null ? mastery.Progress.Get(page.id) : new WeaponMastery.Progress();
            VisualElement wallet = Element("MasteryWallet", "mastery-wallet"); banner.Add(wallet);
            wallet.Add(Text("XP TO LEARN", "mastery-eyebrow"));
            wallet.Add(Text(p.Available.ToString("N0"), "mastery-wallet-value"));
            Button next = new Button(() => SwitchWeapon(1)) { name = "MasteryNext", text = "›", focusable = false, tabIndex = -1 };
            next.AddToClassList("mastery-page-arrow"); banner.Add(next);
            previous.SetEnabled(weapons.Count > 1); next.SetEnabled(weapons.Count > 1);

            VisualElement rankPanel = Element("MasteryRank", "mastery-rank"); progress.Add(rankPanel);
            rankPanel.Add(Text($"RANK {p.Rank}  ·  {WeaponMastery.RankName(p.Rank).ToUpperInvariant()}", "mastery-rank-title"));
            VisualElement track = Element("MasteryRankTrack", "mastery-rank-track"); rankPanel.Add(track);
            // Carried-over foundation XP counts toward the bar when it exceeds earned XP.
            int earned = Math.Max(p.earned, p.foundation);
            // The fill is the share of the current rank band: (earned − Threshold(rank)) /
            // (Threshold(rank+1) − Threshold(rank)), clamped to 0..1. Rank 5 is shown full.
            // Example: thresholds 100 and 300 with 200 earned give 50% and "100 / 200 XP".
            float ratio = p.Rank == 5 ? 1f : (float)(earned - WeaponMastery.Threshold(p.Rank))
                                       / (WeaponMastery.Threshold(p.Rank + 1) - WeaponMastery.Threshold(p.Rank));
            VisualElement fill = Element("MasteryRankFill", "mastery-rank-fill");
            fill.style.width = Length.Percent(Mathf.Clamp01(ratio) * 100f); track.Add(fill);
            rankPanel.Add(Text(p.Rank == 5 ? "Maximum rank reached"
                : $"{earned - WeaponMastery.Threshold(p.Rank)} / {WeaponMastery.Threshold(p.Rank + 1) - WeaponMastery.Threshold(p.Rank)} XP to rank {p.Rank + 1}", "mastery-subtitle"));
            int learned = page.combos.Count(c => mastery != null && mastery.Progress.IsLearned(page.id, c));
            VisualElement milestones = Element("MasteryMilestones", "mastery-milestones"); progress.Add(milestones);
            // Five milestone marks; each mark up to the current rank gets is-reached.
            for (int rank = 1; rank <= 5; rank++)
            {
                Label mark = Text(rank.ToString("00"), "mastery-milestone");
                mark.EnableInClassList("is-reached", rank <= p.Rank); milestones.Add(mark);
            }
            progress.Add(Text($"{learned} / {page.combos.Length}\nTECHNIQUES LEARNED", "mastery-learned-count"));

            // Clamps the selection to the page. On an empty page this gives 0, and SelectedCombo
            // returns null.
            selected = Math.Max(0, Math.Min(page.combos.Length - 1, selected));
            for (int i = 0; i < page.combos.Length; i++)
            {
                // Copies the loop index so each node's callbacks keep their own index instead of
                // the shared loop variable.
                int index = i; ComboDefinition combo = page.combos[i];
                bool done = mastery != null && mastery.Progress.IsLearned(page.id, combo);
                bool buyable = mastery != null && mastery.Progress.Learnable(page.id, combo, page.combos, out _);
                Button node = new Button { name = "mastery-" + combo.id, text = "" };
                node.AddToClassList("mastery-node"); node.EnableInClassList("is-learned", done); node.EnableInClassList("is-available", buyable);
                node.Add(Text(WeaponMastery.RequiredRank(combo).ToString("00"), "mastery-node-rank"));
                VisualElement labels = Element(null, "mastery-node-labels");
                node.Add(labels); labels.Add(Text(combo.displayName, "mastery-node-name"));
                string prerequisite = WeaponMastery.Prerequisite(combo, page.combos);
                ComboDefinition foundation = page.combos.FirstOrDefault(c => c.id == prerequisite);
                // The state label is chosen in order: learned, learnable with its cost, waiting on
                // a named prerequisite, or else the required rank and cost.
                labels.Add(Text(done ? "LEARNED" : buyable ? $"AVAILABLE  ·  {WeaponMastery.Cost(combo)} XP"
                    : foundation != null ? "AFTER " + foundation.displayName.ToUpperInvariant()
                    : $"RANK {WeaponMastery.RequiredRank(combo)}  ·  {WeaponMastery.Cost(combo)} XP", "mastery-node-state"));
                node.Add(Text(done ? "✓" : buyable ? "+" : "·", "mastery-node-mark"));
                // Focus and click both select the node. Submit also selects it and then starts a
                // review.
                node.RegisterCallback<FocusInEvent>(_ => Select(index));
                node.RegisterCallback<ClickEvent>(_ => Select(index));
                node.RegisterCallback<NavigationSubmitEvent>(evt =>
                {
                    Select(index); Review(); evt.StopPropagation(); evt.PreventDefault();
                }, TrickleDown.TrickleDown);
                list.Add(node); nodes.Add(node);
            }
            if (nodes.Count == 0) list.Add(Text("This weapon has no special techniques.", "mastery-empty"));
            // Restores the saved review state. Focus goes to the learn button only if the review
            // is still pending and the button is enabled; otherwise it goes to the selected node,
            // or nowhere when the list is empty.
            Select(selected, reopenReview);
            FocusSoon(reopenReview && learn != null && learn.enabledSelf ? learn : nodes.ElementAtOrDefault(selected));
        }

        /// <summary>
        /// Unless preserveReview is set, any new selection cancels a pending review.
        /// </summary>
        private void Select(int index, bool preserveReview = false)
        {
            if (!preserveReview) reviewing = false;
            selected = index;
            for (int i = 0; i < nodes.Count; i++) nodes[i].EnableInClassList("is-selected", i == selected);
            DrawDetails(); Button active = nodes.ElementAtOrDefault(selected);
            // Scrolling is skipped while the node isn't attached to a panel.
            if (active != null && active.panel != null) scroll.ScrollTo(active);
        }
        private void DrawDetails()
        {
            // learn is cleared so no stale button is kept when no combo is selected.
            details.Clear(); learn = null;
            ComboDefinition combo = SelectedCombo;
            if (combo == null)
            {
                // Shown when the current page has no combos or there are no pages.
                details.Add(Text("The start of a journey", "mastery-detail-title"));
                details.Add(Text("Equip a weapon to discover its techniques. Light, heavy and jump attacks are always available.", "mastery-description"));
                return;
            }
            WeaponPage page = weapons[weaponIndex];
            bool done = mastery != null && mastery.Progress.IsLearned(page.id, combo);
            // With no PlayerMastery, Learnable is never called and the default reason remains;
            // otherwise reason is set by Learnable and shown in the caption when the combo can't
            // be learned.
            string reason = "Mastery unavailable."; bool buyable = mastery != null && mastery.Progress.Learnable(page.id, combo, page.combos, out reason);
            VisualElement top = Element(null, "mastery-detail-top"); details.Add(top);
            ComboDiagram emblem = new ComboDiagram(combo.finisher); emblem.AddToClassList("mastery-emblem"); top.Add(emblem);
            VisualElement heading = Element(null, "mastery-detail-heading"); top.Add(heading);
            heading.Add(Text(done ? "TECHNIQUE LEARNED" : "SPECIAL TECHNIQUE", "mastery-eyebrow"));
            heading.Add(Text(combo.displayName, "mastery-detail-title"));
            details.Add(Text(Description(combo.finisher, combo.continuesSequence, page.data != null && page.data.IsRangedWeapon), "mastery-description"));
            details.Add(Text("HOW TO PERFORM", "mastery-eyebrow"));
            VisualElement sequence = Element("MasterySequence", "combo-sequence"); details.Add(sequence);
            for (int i = 0; i < combo.sequence.Length; i++)
            {
                AttackInput input = combo.sequence[i];
                bool heavy = input == AttackInput.Heavy || input == AttackInput.JumpHeavy;
                if (i > 0) sequence.Add(Text("›", "combo-arrow"));
                VisualElement step = Element(null, heavy ? "combo-step combo-step--heavy" : "combo-step combo-step--light");
                step.Add(Text(heavy ? "HEAVY" : "LIGHT", "combo-step__tag"));
                if (input == AttackInput.JumpHeavy || input == AttackInput.JumpLight)
                { step.Add(BindingPresentation.ActionGlyph("Jump")); step.Add(Text("+", "combo-arrow")); }
                step.Add(BindingPresentation.ActionGlyph(heavy ? "HeavyAttack" : "Attack"));
                sequence.Add(step);
            }
            VisualElement stats = Element("MasteryStats", "mastery-stats"); details.Add(stats);
            // Shows 80% of the finisher's stamina cost, in line with the 20% discount stated
            // below.
            Stat(stats, $"{combo.finisher.staminaCost * .8f:0.#}", "STAMINA");
            Stat(stats, $"{combo.finisher.damageMultiplier:0.##}×", "DAMAGE / HIT");
            Stat(stats, combo.finisher.hitCount.ToString(), page.data != null && page.data.IsRangedWeapon ? "SHOTS" : "HITS");
            VisualElement requirements = Element("MasteryRequirements", "mastery-requirements"); details.Add(requirements);
            requirements.Add(Text("Finishers cost 20% less stamina. Melee finishers deal 50% more posture damage and break a raised shield.", "mastery-requirement"));
            // The combo window comes from any CombatController found at draw time, falling back to
            // 1 s, and is formatted with the localization culture.
            float window = UnityEngine.Object.FindAnyObjectByType<CombatController>()?.ComboWindowSeconds ?? 1f;
            requirements.Add(Text(Loc.F("Queue the next command during recovery or within {0} s after the strike. There is no musical beat.", window.ToString("0.##", Loc.Culture)), "mastery-requirement"));
            WeaponMastery.Progress pg = mastery != null ? mastery.Progress.Get(page.id) : new WeaponMastery.Progress();
            // The checkmark appears when the page's current rank meets the combo's required rank.
            requirements.Add(Text($"{(pg.Rank >= WeaponMastery.RequiredRank(combo) ? "✓" : "·")} Rank {WeaponMastery.RequiredRank(combo)}  ·  {WeaponMastery.RankName(WeaponMastery.RequiredRank(combo))}", "mastery-requirement"));
            string requirement = WeaponMastery.Prerequisite(combo, page.combos);
            // The prerequisite line appears only when one exists; an id not found among the page's
            // combos shows as "unavailable".
            if (!string.IsNullOrEmpty(requirement))
            {
                ComboDefinition prerequisite = page.combos.FirstOrDefault(c => c.id == requirement);
                bool prerequisiteLearned = prerequisite != null && mastery != null && mastery.Progress.IsLearned(page.id, prerequisite);
                requirements.Add(Text((prerequisiteLearned ? "✓" : "·") + " Previous technique: " + (prerequisite != null ? prerequisite.displayName : "unavailable"), "mastery-requirement"));
            }
            if (combo.finisher.hyperArmor) requirements.Add(Text("Resists interruptions during the strike.", "mastery-requirement"));
            VisualElement action = Element("MasteryAction", "mastery-action"); action.EnableInClassList("is-reviewing", reviewing); details.Add(action);
            action.Add(Text(done ? "Ready to use in combat" : reviewing ? $"Spend {WeaponMastery.Cost(combo)} mastery XP on this technique?"
                : buyable ? $"Learning  ·  {WeaponMastery.Cost(combo)} mastery XP" : reason, "mastery-action-caption"));
            // The button runs the two-step flow. It is disabled whenever the combo can't be
            // learned, including once it has been learned.
            learn = new Button(() => { if (reviewing) Purchase(); else Review(); }) { name = "MasteryLearn", text = done ? "✓ Learned" : reviewing ? "Confirm learning" : "Learn technique" };
            learn.AddToClassList("mastery-learn"); learn.SetEnabled(buyable); action.Add(learn);
            if (reviewing) action.Add(Text("Going back cancels this choice and keeps your XP.", "mastery-subtitle"));
        }
        private static void Stat(VisualElement host, string value, string caption)
        {
            VisualElement stat = Element(null, "mastery-stat");
            stat.Add(Text(value, "mastery-stat-value")); stat.Add(Text(caption, "mastery-eyebrow")); host.Add(stat);
        }
        /// <summary>
        /// Returns the first matching description, so the order of checks matters: a continuing
        /// sequence wins over every pattern, and "rapid shots" applies only to ranged weapons with
        /// a single pattern and more than one hit.
        /// </summary>
        internal static string Description(AttackData attack, bool continues, bool ranged)
        {
            if (continues) return "Spinning slash. One more heavy continues into the bigger technique.";
            if (attack.rangedPattern == RangedPattern.Spread) return "Fires a fan of projectiles toward your aim.";
            if (attack.rangedPattern == RangedPattern.Barrage) return "Projectiles rain from the sky onto the target.";
            if (ranged && attack.rangedPattern == RangedPattern.Single && attack.hitCount > 1) return "Rapid shots keep the target under pressure.";
            if (attack.rangedPattern == RangedPattern.ThroughLine) return "The projectile pierces a line of enemies.";
            if (attack.rangedPattern == RangedPattern.HomingBurst) return "A blast hits the enemies around you.";
            if (attack.throwRange > 0f) return "Throws the weapon spinning: it cuts on the way out and back, then returns to your hand.";
            if (attack.slashWaveRange > 0f) return "Wind slashes reach enemies at a distance.";
            if (attack.effect == AttackEffect.Whirlwind) return "Spins with the blades and rises in a whirlwind.";
            if (attack.effect == AttackEffect.FlipCrash) return "Somersaults with the blade end in a ground impact.";
            if (attack.finalShockwave || attack.landShake > 0f) return "The sequence ends with an area slam.";
            if (attack.radial) return "Spinning strikes hit all around the hero.";
            return "Chain the strikes to perform the finisher.";
        }
        private void Review()
        {
            // On failure, shows the reason and plays the error sound without entering review. On
            // success, redraws in review mode and moves focus to the confirm button.
            if (Time.frameCount <= openedFrame || SelectedCombo == null || mastery == null) return;
            WeaponPage page = weapons[weaponIndex];
            if (!mastery.Progress.Learnable(page.id, SelectedCombo, page.combos, out string reason))
            { feedback.text = reason; Sfx.Play2D("core:ui_error"); return; }
            reviewing = true; DrawDetails(); FocusSoon(learn);
        }
        private void Purchase()
        {
            // Purchase works only from a pending review and clears it before calling TryLearn; on
            // failure the message is shown and the detail pane is redrawn out of review mode.
            ComboDefinition combo = SelectedCombo; if (!reviewing || combo == null || mastery == null) return;
            WeaponPage page = weapons[weaponIndex]; reviewing = false;
            if (mastery.TryLearn(page.id, combo, page.combos, out string message))
            { feedback.text = combo.displayName + " learned! The technique is now available in combat."; Sfx.Play2D("core:ui_click"); }
            else { feedback.text = message; DrawDetails(); Sfx.Play2D("core:ui_error"); }
            FocusSoon(nodes.ElementAtOrDefault(selected));
        }
        private bool CancelReview()
        { if (!reviewing) return false; reviewing = false; DrawDetails(); FocusSoon(nodes.ElementAtOrDefault(selected)); return true; }
        /// <summary>
        /// While a gamepad is in use, UI Toolkit navigation is swallowed because HandleGamepad
        /// moves the selection itself. With a keyboard, left and right step through the techniques
        /// and up and down switch weapons; other directions pass through.
        /// </summary>
        private void Navigate(NavigationMoveEvent evt)
        {
            if (InputDeviceTracker.UsingGamepad) { evt.StopPropagation(); evt.PreventDefault(); return; }
            if (evt.direction == NavigationMoveEvent.Direction.Left || evt.direction == NavigationMoveEvent.Direction.Right)
            {
                // Clamped at both ends, with no wrap-around.
                int next = Math.Max(0, Math.Min(nodes.Count - 1, selected + (evt.direction == NavigationMoveEvent.Direction.Right ? 1 : -1)));
                if (nodes.Count > 0) { Select(next); nodes[next].Focus(); }
            }
            else if (evt.direction == NavigationMoveEvent.Direction.Up || evt.direction == NavigationMoveEvent.Direction.Down)
                SwitchWeapon(evt.direction == NavigationMoveEvent.Direction.Down ? 1 : -1);
            else return;
            evt.StopPropagation(); evt.PreventDefault();
        }
        /// <summary>
        /// Gamepad mapping: horizontal switches weapon and vertical steps through the techniques.
        /// At a list end with no review nothing happens; during a review, re-selecting the same
        /// node cancels it.
        /// </summary>
        private void MoveSelection(int horizontal, int vertical)
        {
            if (horizontal != 0) { SwitchWeapon(horizontal); return; }
            if (vertical == 0 || nodes.Count == 0) return;
            int next = Math.Max(0, Math.Min(nodes.Count - 1, selected + vertical));
            if (next == selected && !reviewing) return;
            Select(next); nodes[next].Focus();
        }
        private void SwitchWeapon(int direction)
        {
            if (weapons.Count < 2) return;
            // Wraps around: with three pages, going back from index 0 gives (0 − 1 + 3) % 3 = 2.
            weaponIndex = (weaponIndex + direction + weapons.Count) % weapons.Count;
            // A new page starts at its first technique with no review pending.
            selected = 0; reviewing = false; feedback.text = "Defeat enemies with this weapon to earn mastery XP. Basic strikes are always available.";
            Rebuild();
        }
        /// <summary>
        /// Queues at most one focus change: any earlier one is paused. The 40 ms delay lets rebuilt
        /// elements attach first, and the target is checked for open and canGrabFocus when the
        /// change runs.
        /// </summary>
        private void FocusSoon(VisualElement target)
        {
            pendingFocus?.Pause();
            pendingFocus = panelElement.schedule.Execute(() => { if (open && target != null && target.canGrabFocus) target.Focus(); });
            pendingFocus.ExecuteLater(40);
        }
        /// <summary>
        /// Accepts several space-separated classes; name may be null.
        /// </summary>
        private static VisualElement Element(string name, string classes)
        {
            VisualElement e = new VisualElement { name = name };
            foreach (string c in classes.Split(' ')) e.AddToClassList(c); return e;
        }
        /// <summary>
        /// Labels ignore picking so clicks reach the button or element underneath.
        /// </summary>
        private static Label Text(string value, string css)
        { Label l = new Label(value) { pickingMode = PickingMode.Ignore }; l.AddToClassList(css); return l; }
    }
}
