/*
 * Builds a UI Toolkit overlay where the player binds spells to the light and heavy attack slots of
 * the staff in the main hand. Open checks that the inventory is visible, that a staff is held and
 * that a PlayerSpellbook exists. It then hides the root's other children, remembering their
 * display in _covered, and Rebuild fills _entries with the known spells followed by every other
 * catalog spell as a locked cell. Tick reads keyboard and gamepad presses with wasPressedThisFrame
 * and routes them to Move, EnterGrid, Equip, LeaveGrid or Close; these funnel into Highlight,
 * which clamps the cursor, sets CSS classes, fills the details pane and refreshes key labels and
 * hints. ConsumedInputFrame records the frame of each back or accept press the panel handled, so
 * the owner can skip that same press.
 */
using System.Collections.Generic;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Combat;
using Assets.Project.Core.Scripts.Settings;
using Assets.Project.Items.Scripts;
using Assets.Project.Items.Scripts.Equipment;
using Assets.Project.Player.Scripts.Combat;
using Assets.Project.UI.Scripts.Windows.Common;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.Windows.Inventory
{
    /// <summary>
    /// The spellbook: a toggle button that only appears while a staff is in hand, and a
    /// panel where the player decides what the light and heavy attack casts. Nothing is
    /// hardcoded - only the spells the player has actually learned
    /// (PlayerSpellbook.Available) can be equipped; every other spell is shown locked,
    /// so teaching it goes through scrolls.
    ///
    /// It speaks the same language as the bestiary and the mastery list (steel panel,
    /// one .spellbook-* CSS set, the two control styles, navigation hints).
    /// </summary>
    public sealed class SpellSelectionPanel
    {
        /// <summary>
        /// Cells per grid row for Move's arithmetic: row = cell / 5 and a vertical step is ±5. If
        /// the CSS wraps the grid at a different width, up and down land on cells that are not
        /// visually adjacent.
        /// </summary>
        private const int Columns = 5;
        /// <summary>
        /// Left-stick magnitude above which the stick counts as pushed. Tick only steps when it
        /// crosses this edge, so holding the stick moves one cell.
        /// </summary>
        private const float StickThreshold = 0.55f;

        private readonly InventoryUI _owner;
        private readonly VisualElement _root;
        private readonly Button _toggle;
        private readonly VisualElement _toggleLight;
        private readonly VisualElement _toggleHeavy;
        private readonly VisualElement _overlay;
        private readonly VisualElement _grid;
        private readonly VisualElement _hints;
        private readonly ScrollView _gridScroll;
        private readonly Label _staffName;
        private readonly Label _gridCaption;
        private readonly VisualElement _detailIcon;
        private readonly VisualElement _detailStats;
        private readonly Label _detailName;
        private readonly Label _detailTag;
        private readonly Label _detailDescription;
        /// <summary>
        /// Index 0 is the light slot and 1 the heavy slot, matching the heavy flag that Resolve and
        /// Assign take as index == 1.
        /// </summary>
        private readonly Slot[] _slots = new Slot[2];
        /// <summary>
        /// Known spells first, in the order Available returns them, then locked spells by name.
        /// _cell indexes this list.
        /// </summary>
        private readonly List<Entry> _entries = new List<Entry>();
        /// <summary>
        /// The root's other children with the inline display they had when the panel opened,
        /// restored by Close.
        /// </summary>
        private readonly List<(VisualElement element, StyleEnum<DisplayStyle> display)> _covered = new List<(VisualElement, StyleEnum<DisplayStyle>)>();
        /// <summary>
        /// Found lazily by Open or Tick and cached after the first successful lookup.
        /// </summary>
        private PlayerSpellbook _book;
        /// <summary>
        /// The staff captured by Open. Tick closes the panel if the main-hand item stops being this
        /// instance.
        /// </summary>
        private ItemData _staff;
        /// <summary>0: light attack, 1: heavy attack.</summary>
        private int _slot;
        /// <summary>Keyboard cursor over the grid.</summary>
        private int _cell;
        /// <summary>
        /// Frame on which Open ran. Tick ignores the rest of that frame's input so the opening
        /// press does nothing else.
        /// </summary>
        private int _openedFrame;
        /// <summary>
        /// False while the cursor is on the two slots, true while it is in the spell grid.
        /// Highlight, UpdateHints and Move branch on it.
        /// </summary>
        private bool _inGrid;
        /// <summary>
        /// Whether the stick was past StickThreshold last frame, used for edge detection.
        /// </summary>
        private bool _stickHeld;
        /// <summary>
        /// Last hint state rendered. UpdateHints rebuilds the footer only when this string changes.
        /// </summary>
        private string _hintsSignature;

        public bool IsOpen { get; private set; }

        /// <summary>Frame of the last press the panel consumed - InventoryUI reads it to close itself too.</summary>
        public int ConsumedInputFrame { get; private set; } = -1;

        /// <summary>
        /// Builds the whole element tree once. The toggle and the overlay are both added to root
        /// hidden, and only the overlay's contents are refilled later.
        /// </summary>
        public SpellSelectionPanel(InventoryUI owner, VisualElement root, StyleSheet style)
        {
            _owner = owner;
            _root = root;
            // A null style sheet is skipped and the elements keep their class names unstyled.
            if (style != null) root.styleSheets.Add(style);

            // Toggle button - the staff's emblem on the light/heavy medallions, sitting
            // right next to the Mastery toggle. Hidden until a staff is in hand.
            _toggle = new Button(Toggle) { name = "SpellbookToggle", text = "" };
            _toggle.AddToClassList("mm-button");
            _toggle.AddToClassList("spell-toggle");
            _toggleLight = Icon("spell-toggle__icon");
            _toggleHeavy = Icon("spell-toggle__icon");
            _toggle.Add(_toggleLight);
            _toggle.Add(_toggleHeavy);
            // Within Tick, F toggles the panel and the right trigger only closes an open one.
            Label toggleLabel = new Label("Spells  •  F / RT") { pickingMode = PickingMode.Ignore };
            toggleLabel.AddToClassList("spell-toggle__label");
            _toggle.Add(toggleLabel);
            // Tick switches this to Flex each frame while a staff is in hand and the inventory is
            // visible.
            _toggle.style.display = DisplayStyle.None;
            root.Add(_toggle);

            // Overlay
            _overlay = new VisualElement { name = "SpellbookPanel" };
            _overlay.AddToClassList("spellbook-overlay");
            // The target is the overlay only when the backdrop itself is clicked, so clicks inside
            // the panel bubble up here without closing it.
            _overlay.RegisterCallback<ClickEvent>(e => { if (e.target == _overlay) Close(); });
            _overlay.style.display = DisplayStyle.None;
            root.Add(_overlay);

            VisualElement panel = new VisualElement();
            panel.AddToClassList("spellbook");
            _overlay.Add(panel);

            // Header
            VisualElement header = new VisualElement();
            header.AddToClassList("spellbook-header");
            panel.Add(header);
            Label title = new Label("STAFF SPELLS");
            title.AddToClassList("spellbook-title");
            header.Add(title);
            _staffName = new Label();
            _staffName.AddToClassList("spellbook-staff");
            header.Add(_staffName);

            VisualElement body = new VisualElement();
            body.AddToClassList("spellbook-body");
            panel.Add(body);

            VisualElement left = new VisualElement();
            left.AddToClassList("spellbook-left");
            body.Add(left);

            VisualElement slots = new VisualElement();
            slots.AddToClassList("spellbook-slots");
            left.Add(slots);
            // Index 0 builds the light slot and 1 the heavy slot, which fills _slots in that
            // order.
            for (int i = 0; i < 2; i++) slots.Add(BuildSlot(i));

            _gridCaption = new Label();
            _gridCaption.AddToClassList("spellbook-section");
            left.Add(_gridCaption);
            _gridScroll = new ScrollView(ScrollViewMode.Vertical);
            _gridScroll.AddToClassList("inventory-scrollbar");
            _gridScroll.AddToClassList("spellbook-grid-scroll");
            // The scroll view takes no focus; the cursor is moved by Tick's own input handling
            // instead.
            _gridScroll.focusable = false;
            _gridScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            _gridScroll.verticalScrollerVisibility = ScrollerVisibility.Auto;
            left.Add(_gridScroll);
            _grid = new VisualElement();
            _grid.AddToClassList("spellbook-grid");
            _gridScroll.Add(_grid);

            VisualElement details = new VisualElement();
            details.AddToClassList("spellbook-details");
            body.Add(details);
            _detailIcon = Icon("spellbook-details__icon");
            details.Add(_detailIcon);
            _detailName = new Label();
            _detailName.AddToClassList("spellbook-details__name");
            details.Add(_detailName);
            _detailTag = new Label();
            _detailTag.AddToClassList("spellbook-details__tag");
            details.Add(_detailTag);
            _detailStats = new VisualElement();
            details.Add(_detailStats);
            _detailDescription = new Label();
            _detailDescription.AddToClassList("spellbook-details__desc");
            details.Add(_detailDescription);

            _hints = new VisualElement();
            _hints.AddToClassList("spellbook-footer");
            panel.Add(_hints);
        }

        /// <summary>
        /// Picking is ignored so pointer events fall through to the slot or cell that contains the
        /// icon.
        /// </summary>
        private static VisualElement Icon(string css)
        {
            VisualElement icon = new VisualElement { pickingMode = PickingMode.Ignore };
            icon.AddToClassList(css);
            return icon;
        }

        private VisualElement BuildSlot(int index)
        {
            Slot slot = new Slot { Root = new VisualElement() };
            slot.Root.AddToClassList("spellbook-slot");
            slot.Root.AddToClassList(index == 0 ? "spellbook-slot--light" : "spellbook-slot--heavy");
            slot.Icon = Icon("spellbook-slot__icon");
            slot.Root.Add(slot.Icon);
            VisualElement texts = new VisualElement { pickingMode = PickingMode.Ignore };
            texts.AddToClassList("spellbook-slot__text");
            slot.Root.Add(texts);
            VisualElement row = new VisualElement { pickingMode = PickingMode.Ignore };
            row.AddToClassList("spellbook-slot__row");
            texts.Add(row);
            // Same "L"/"P" tag text and classes as the equipped markers RefreshEquipped puts on
            // grid cells.
            Label tag = new Label(index == 0 ? "L" : "P") { pickingMode = PickingMode.Ignore };
            tag.AddToClassList("spellbook-tag");
            tag.AddToClassList(index == 0 ? "spellbook-tag--light" : "spellbook-tag--heavy");
            row.Add(tag);
            Label kind = new Label(index == 0 ? "LIGHT ATTACK" : "HEAVY ATTACK") { pickingMode = PickingMode.Ignore };
            kind.AddToClassList("spellbook-slot__title");
            row.Add(kind);
            slot.Name = new Label { pickingMode = PickingMode.Ignore };
            slot.Name.AddToClassList("spellbook-slot__name");
            texts.Add(slot.Name);
            VisualElement stats = new VisualElement { pickingMode = PickingMode.Ignore };
            stats.AddToClassList("spellbook-slot__row");
            texts.Add(stats);
            slot.Mana = new Label { pickingMode = PickingMode.Ignore };
            slot.Mana.AddToClassList("spellbook-slot__mana");
            stats.Add(slot.Mana);
            slot.Key = new Label { pickingMode = PickingMode.Ignore };
            slot.Key.AddToClassList("mm-key");
            slot.Key.AddToClassList("spellbook-slot__key");
            stats.Add(slot.Key);
            // Hovering only moves the slot cursor while in slot mode, so passing over a slot while
            // picking a cell does not change the target slot.
            slot.Root.RegisterCallback<PointerEnterEvent>(_ => { if (!_inGrid) { _slot = index; Highlight(); } });
            // A click always picks this slot and enters the grid, whichever mode was active.
            slot.Root.RegisterCallback<ClickEvent>(_ => { _slot = index; EnterGrid(); });
            _slots[index] = slot;
            return slot.Root;
        }

        private void Toggle()
        {
            if (IsOpen) Close();
            else Open();
        }

        public void Open()
        {
            // The null-conditional chain yields null if the manager, equipment or main-hand item
            // is missing, and the check below then aborts.
            _staff = InventoryManager.Instance?.Equipment?.GetEquippedItem(EquipmentSlot.Mainhand)?.data;
            // Open is a no-op, leaving IsOpen false, unless the inventory is visible and the
            // main-hand item's category is Staff.
            if (!_owner.IsVisible || _staff == null || _staff.weaponCategory != WeaponCategory.Staff) return;
            if (_book == null) _book = Object.FindAnyObjectByType<PlayerSpellbook>();
            if (_book == null) return;

            IsOpen = true;
            // Recorded so Tick skips navigation, accept, back and the right-trigger close on this
            // same frame.
            _openedFrame = Time.frameCount;
            // Each opening starts with the cursor on the light slot in slot mode.
            _slot = 0;
            _inGrid = false;
            // Clearing the signature forces the footer to rebuild on the first Highlight.
            _hintsSignature = null;
            _overlay.style.display = DisplayStyle.Flex;
            _overlay.BringToFront();
            // Covering runs before Rebuild so the hidden siblings are recorded while they still
            // show their own display values.
            CoverInventory();
            Rebuild();
            Sfx.Play2D("core:ui_open");
        }

        public void Close()
        {
            // Guarded so a second Close does not restore displays twice or replay the close sound.
            if (!IsOpen) return;
            IsOpen = false;
            _overlay.style.display = DisplayStyle.None;
            // Marks this frame's press as used by the panel so the owner can skip reacting to it.
            ConsumedInputFrame = Time.frameCount;
            foreach ((VisualElement element, StyleEnum<DisplayStyle> display) in _covered)
                element.style.display = display;
            _covered.Clear();
            Sfx.Play2D("core:ui_close");
        }

        /// <summary>
        /// Hides the rest of the editor while the book is open. Each sibling's inline
        /// display is remembered here so Close can put it back exactly as it was.
        /// </summary>
        private void CoverInventory()
        {
            // Cleared first so reopening never records the same child twice.
            _covered.Clear();
            foreach (VisualElement child in _root.Children())
            {
                // The toggle button is also a child of _root, so it is covered and hidden along
                // with the editor while the panel is open.
                if (child == _overlay) continue;
                _covered.Add((child, child.style.display));
            }
            HideCovered();
        }

        /// <summary>Re-asserts the hiding while open: the editor's own Refresh re-applies several of these.</summary>
        private void HideCovered()
        {
            // Only elements not already hidden are written, which avoids restyling them every
            // frame.
            foreach ((VisualElement element, _) in _covered)
                if (element.style.display != DisplayStyle.None)
                    element.style.display = DisplayStyle.None;
        }

        private void Rebuild()
        {
            // Rebuild runs on every Open, so the grid always reflects the current staff and
            // learned spells.
            _staffName.text = _staff != null ? _staff.itemName : "";
            _entries.Clear();
            _grid.Clear();

            // The spells the book lets this staff use; these become the unlocked cells.
            List<SpellDefinition> known = _book.Available(_staff);
            foreach (SpellDefinition spell in known) _entries.Add(new Entry { Spell = spell });
            // Every other spell in the game, as a dimmed cell: the book shows what it
            // can be taught, not only what has been.
            List<SpellDefinition> others = new List<SpellDefinition>();
            foreach (SpellDefinition spell in SpellCatalog.All())
                if (spell != null && !known.Contains(spell)) others.Add(spell);
            // Ordinal comparison gives a culture-independent order based on character codes, so an
            // uppercase initial sorts before any lowercase one.
            others.Sort((a, b) => string.CompareOrdinal(a.displayName, b.displayName));
            foreach (SpellDefinition spell in others) _entries.Add(new Entry { Spell = spell, Locked = true });

            // The total counts locked cells too. For example, 3 known out of 12 catalog spells
            // reads "KNOWN SPELLS  3 / 12".
            _gridCaption.text = $"KNOWN SPELLS  {known.Count} / {_entries.Count}";

            for (int i = 0; i < _entries.Count; i++)
            {
                Entry entry = _entries[i];
                // A per-iteration copy so each callback captures its own cell index, not the loop
                // variable.
                int index = i;
                VisualElement cell = new VisualElement();
                cell.AddToClassList("spellbook-cell");
                VisualElement icon = Icon("spellbook-cell__icon");
                icon.style.backgroundImage = new StyleBackground(SpellIconPainter.IconOf(entry.Spell));
                cell.Add(icon);
                if (entry.Locked)
                {
                    cell.AddToClassList("spellbook-cell--locked");
                    cell.Add(new PadlockGlyph());
                }
                VisualElement tags = new VisualElement { pickingMode = PickingMode.Ignore };
                tags.AddToClassList("spellbook-cell__tags");
                cell.Add(tags);
                // Hovering a cell switches to grid mode and moves the cursor there.
                cell.RegisterCallback<PointerEnterEvent>(_ => { _inGrid = true; _cell = index; Highlight(); });
                // A click equips the spell into whichever slot _slot currently targets.
                cell.RegisterCallback<ClickEvent>(_ => { _cell = index; Equip(); });
                entry.Cell = cell;
                _grid.Add(cell);
            }
            // RefreshEquipped ends with Highlight, so the cursor and details are set after every
            // rebuild.
            RefreshEquipped();
        }

        private void RefreshEquipped()
        {
            for (int i = 0; i < 2; i++)
            {
                // i == 1 asks for the heavy spell. A null result shows an empty icon, a dash name
                // and no mana.
                SpellDefinition spell = _book.Resolve(_staff, i == 1);
                _slots[i].Icon.style.backgroundImage = new StyleBackground(SpellIconPainter.IconOf(spell));
                _slots[i].Name.text = spell != null ? spell.displayName : "—";
                // The "0" format rounds to a whole number, so a cost of 12.6 is shown as "13 MP".
                _slots[i].Mana.text = spell != null ? $"{ArmorSetModifiers.Current.SpellCost(spell.manaCost):0} MP" : "";
            }
            foreach (Entry entry in _entries)
            {
                VisualElement tags = entry.Cell.Q(className: "spellbook-cell__tags");
                // Tags are cleared and rebuilt from scratch, so a spell moved off a slot loses its
                // marker.
                tags.Clear();
                for (int i = 0; i < 2; i++)
                {
                    // Locked cells never get a tag. A spell bound to both slots gets both an L and
                    // a P tag.
                    if (entry.Locked || _book.Resolve(_staff, i == 1) != entry.Spell) continue;
                    Label tag = new Label(i == 0 ? "L" : "P") { pickingMode = PickingMode.Ignore };
                    tag.AddToClassList("spellbook-tag");
                    tag.AddToClassList(i == 0 ? "spellbook-tag--light" : "spellbook-tag--heavy");
                    tags.Add(tag);
                }
            }
            Highlight();
        }

        private void Highlight()
        {
            // Keeps _cell inside the list. With no entries, Max(0, -1) clamps it to 0.
            _cell = Mathf.Clamp(_cell, 0, Mathf.Max(0, _entries.Count - 1));
            for (int i = 0; i < 2; i++)
            {
                // In slot mode the selected slot shows as the cursor; in grid mode it shows as the
                // target the next Equip will fill.
                _slots[i].Root.EnableInClassList("spellbook-slot--cursor", !_inGrid && i == _slot);
                _slots[i].Root.EnableInClassList("spellbook-slot--target", _inGrid && i == _slot);
            }
            for (int i = 0; i < _entries.Count; i++)
                _entries[i].Cell.EnableInClassList("spellbook-cell--cursor", _inGrid && i == _cell);

            // Scrolls so the cursor cell stays visible when keyboard or stick moves it below the
            // fold.
            if (_inGrid && _entries.Count > 0) _gridScroll.ScrollTo(_entries[_cell].Cell);
            // In slot mode a null entry is passed, which makes ShowDetails describe the spell
            // equipped in the selected slot.
            ShowDetails(_inGrid && _entries.Count > 0 ? _entries[_cell] : null);
            UpdateKeys();
            // Passing false means the footer is only rebuilt if the hint signature has changed.
            UpdateHints(false);
        }

        /// <summary>The cell being inspected, or whatever is equipped when the cursor is on a slot.</summary>
        private void ShowDetails(Entry entry)
        {
            // Falls back to the resolved spell of the selected slot, which can itself be null.
            SpellDefinition spell = entry != null ? entry.Spell : _book.Resolve(_staff, _slot == 1);
            bool locked = entry != null && entry.Locked;
            _detailIcon.style.backgroundImage = new StyleBackground(SpellIconPainter.IconOf(spell));
            _detailIcon.EnableInClassList("spellbook-details__icon--locked", locked);
            _detailName.text = spell != null ? spell.displayName : "";
            // Locked spells are tagged LOCKED; known ones get Origin's source text and slot note.
            _detailTag.text = spell == null ? "" : locked ? "LOCKED" : Origin(spell);
            _detailStats.Clear();
            if (spell != null)
            {
                // Pips are scaled against the whole catalog, not just the known spells.
                List<SpellDefinition> all = SpellCatalog.All();
                Stat("Mana", $"{ArmorSetModifiers.Current.SpellCost(spell.manaCost):0} MP");
                Stat("Power", null, Pips(spell.damageMultiplier, all, s => s.damageMultiplier));
                Stat("Speed", null, Pips(spell.speed, all, s => s.speed));
                Stat("Range", null, Pips(spell.range, all, s => s.range));
                // The "0.#" format keeps at most one decimal, so 2.5 shows as "2.5" and 3 as "3".
                Stat("Area", spell.blastRadius > 0f ? $"explodes over {spell.blastRadius:0.#} m" : "single target");
            }
            _detailDescription.text = spell == null ? "" : locked
                ? "Not learned yet. Learn it from: " + ScrollFor(spell) + "."
                : spell.description;
        }

        /// <summary>Where the spell comes from and which button(s) it is cast with.</summary>
        private string Origin(SpellDefinition spell)
        {
            // Compared against both current bindings to say which button or buttons cast this
            // spell.
            bool light = _book.Resolve(_staff, false) == spell;
            bool heavy = _book.Resolve(_staff, true) == spell;
            // Matching either default spell id of the staff counts as the staff's own spell;
            // anything else is reported as learned from a scroll.
            string origin = Same(_staff.defaultLightSpell, spell) || Same(_staff.defaultHeavySpell, spell)
                ? "This staff's spell"
                : "Learned from a scroll";
            // A spell that is known but on neither slot gets only the origin text, with no slot
            // suffix.
            string slots = light && heavy ? "on light and heavy" : light ? "on light" : heavy ? "on heavy" : null;
            return slots == null ? origin : $"{origin}  •  {slots}";
        }

        /// <summary>
        /// False for a null spell, so an id that Find fails to resolve cannot match a missing
        /// spell.
        /// </summary>
        private static bool Same(string id, SpellDefinition spell) => spell != null && SpellCatalog.Find(id) == spell;

        /// <summary>Which scroll teaches this spell: any item that names it as learnedSpellId.</summary>
        private static string ScrollFor(SpellDefinition spell)
        {
            // Returns the first item, in KnownIds order, whose learnedSpellId resolves to this
            // spell. It falls back to the generic "a scroll" when none does.
            foreach (string id in ItemCatalog.KnownIds())
            {
                ItemData item = ItemCatalog.Find(id);
                if (item != null && !string.IsNullOrEmpty(item.learnedSpellId) && SpellCatalog.Find(item.learnedSpellId) == spell)
                    return item.itemName;
            }
            return "a scroll";
        }

        /// <summary>Five dots, relative to the strongest spell in the catalog: numbers would mean nothing without scale.</summary>
        private static int Pips(float value, List<SpellDefinition> all, System.Func<SpellDefinition, float> pick)
        {
            // Maximum of the picked stat over non-null catalog spells.
            float maxValue = 0f;
            foreach (SpellDefinition spell in all) if (spell != null) maxValue = Mathf.Max(maxValue, pick(spell));
            // For example, with max 2.0 a value of 1.0 gives ceil(2.49) = 3 pips and 2.0 gives
            // ceil(4.99) = 5. The 0.01 keeps exact multiples such as 0.8 → 1.99 → 2 from rounding
            // up. A value of 0 still clamps to 1 pip, and a max of 0 or less gives 0.
            return maxValue <= 0f ? 0 : Mathf.Clamp(Mathf.CeilToInt(value / maxValue * 5f - 0.01f), 1, 5);
        }

        /// <summary>
        /// A pips value of 0 or more draws a row of five dots with that many lit. The default -1
        /// draws the value text instead.
        /// </summary>
        private void Stat(string label, string value, int pips = -1)
        {
            VisualElement row = new VisualElement();
            row.AddToClassList("spellbook-stat");
            Label name = new Label(label);
            name.AddToClassList("spellbook-stat__label");
            row.Add(name);
            if (pips >= 0)
            {
                for (int i = 0; i < 5; i++)
                {
                    VisualElement pip = new VisualElement();
                    pip.AddToClassList("spellbook-pip");
                    pip.EnableInClassList("spellbook-pip--on", i < pips);
                    row.Add(pip);
                }
            }
            else
            {
                Label text = new Label(value);
                text.AddToClassList("spellbook-stat__value");
                row.Add(text);
            }
            _detailStats.Add(row);
        }

        private void UpdateKeys()
        {
            // The keyboard labels apply whenever the tracker reports no gamepad use or no pad is
            // connected.
            bool gamepad = InputDeviceTracker.UsingGamepad && Gamepad.current != null;
            // Only the PlayStation family gets R1/R2; every other pad family gets RB/RT.
            bool ds = gamepad && GamepadFamilies.Of(Gamepad.current) == GamepadFamily.PlayStation;
            _slots[0].Key.text = gamepad ? (ds ? "R1" : "RB") : "Click";
            _slots[1].Key.text = gamepad ? (ds ? "R2" : "RT") : "Ctrl + click";
        }

        private void UpdateHints(bool force)
        {
            bool gamepad = InputDeviceTracker.UsingGamepad && Gamepad.current != null;
            GamepadFamily family = gamepad ? GamepadFamilies.Of(Gamepad.current) : GamepadFamily.Generic;
            // True only when the grid cursor is on a locked cell, which switches the accept hint
            // to "Blocked".
            bool blocked = _inGrid && _entries.Count > 0 && _entries[_cell].Locked;
            // Covers every input the footer text depends on, so a device switch or cursor change
            // triggers a rebuild and nothing else does.
            string signature = $"{gamepad}|{family}|{_inGrid}|{_slot}|{blocked}";
            if (!force && signature == _hintsSignature) return;
            _hintsSignature = signature;
            _hints.Clear();
            string accept = _inGrid ? (blocked ? "Blocked" : (_slot == 0 ? "Equip on light" : "Equip on heavy")) : "Choose spell";
            string back = _inGrid ? "Cancel" : "Back";
            if (gamepad)
            {
                Hint(GamepadButtonHint.South, accept, family);
                Hint(GamepadButtonHint.East, back, family);
                Label move = new Label("D-pad: move");
                move.AddToClassList("mm-hint-label");
                _hints.Add(move);
            }
            else
            {
                Key("Arrows", "move");
                // The keyboard labels reuse the gamepad wording in lower case.
                Key("Enter", accept.ToLowerInvariant());
                Key("Esc", back.ToLowerInvariant());
                Label mouse = new Label("Click: mark the slot and equip");
                mouse.AddToClassList("mm-hint-label");
                _hints.Add(mouse);
            }
        }

        private void Hint(GamepadButtonHint button, string text, GamepadFamily family)
        {
            VisualElement row = new VisualElement { pickingMode = PickingMode.Ignore };
            row.AddToClassList("spellbook-hint");
            row.Add(new GamepadGlyph(button, family));
            Label label = new Label(text);
            label.AddToClassList("mm-hint-label");
            row.Add(label);
            _hints.Add(row);
        }

        private void Key(string key, string text)
        {
            VisualElement row = new VisualElement { pickingMode = PickingMode.Ignore };
            row.AddToClassList("spellbook-hint");
            Label keyLabel = new Label(key);
            KeyText.Bind(keyLabel, key);
            keyLabel.AddToClassList("mm-key");
            row.Add(keyLabel);
            Label label = new Label(text);
            label.AddToClassList("mm-hint-label");
            row.Add(label);
            _hints.Add(row);
        }

        // ---- Actions ---------------------------------------------------------

        private void EnterGrid()
        {
            // An empty grid leaves the panel in slot mode.
            if (_entries.Count == 0) return;
            _inGrid = true;
            SpellDefinition current = _book.Resolve(_staff, _slot == 1);
            // The cursor starts on the spell already in the chosen slot, or on the first cell if
            // it is not in the grid.
            int index = _entries.FindIndex(e => e.Spell == current);
            _cell = index >= 0 ? index : 0;
            Sfx.Play2D("core:ui_click");
            Highlight();
        }

        private void LeaveGrid()
        {
            _inGrid = false;
            Sfx.Play2D("core:ui_back");
            Highlight();
        }

        private void Equip()
        {
            // Guards the _entries[_cell] index on an empty grid.
            if (_entries.Count == 0) return;
            Entry entry = _entries[_cell];
            // Locked cells are refused without calling Assign. A false return from Assign is also
            // treated as a refusal.
            if (entry.Locked || !_book.Assign(_staff, _slot == 1, entry.Spell.Id))
            {
                Sfx.Play2D("core:ui_error");
                Shake(entry.Cell);
                return;
            }

            Sfx.Play2D("core:ui_click");
            VisualElement slot = _slots[_slot].Root;
            slot.AddToClassList("spellbook-slot--pulse");
            // The pulse class is removed 220 ms later by the slot's scheduler.
            slot.schedule.Execute(() => slot.RemoveFromClassList("spellbook-slot--pulse")).StartingIn(220);
            // After a successful equip the cursor returns to the slots.
            _inGrid = false;
            RefreshEquipped();
        }

        private static void Shake(VisualElement element)
        {
            element.AddToClassList("spellbook-cell--denied");
            // The denied class is removed 260 ms later.
            element.schedule.Execute(() => element.RemoveFromClassList("spellbook-cell--denied")).StartingIn(260);
        }

        /// <summary>
        /// dy is positive for up and negative for down, matching how Tick reads arrows, WASD, the
        /// d-pad and the stick.
        /// </summary>
        private void Move(int dx, int dy)
        {
            if (!_inGrid)
            {
                if (dx != 0)
                {
                    // Slot mode has only two targets, so horizontal moves are clamped to index 0
                    // or 1.
                    int target = Mathf.Clamp(_slot + dx, 0, 1);
                    if (target != _slot) { _slot = target; Sfx.Play2D("core:ui_hover"); }
                }
                // Up in slot mode only refreshes the highlight.
                if (dy < 0) EnterGrid();    // down from the slots goes into the grid
                else Highlight();
                return;
            }

            int row = _cell / Columns;
            // Moving up from the top row returns to slot mode.
            if (dy > 0 && row == 0) { LeaveGrid(); return; }    // up from the top row leaves
            // Up subtracts a row. With 12 entries and cursor 7, down gives 12, which the clamp
            // below turns into 11; up gives 2.
            int next = _cell + dx - dy * Columns;
            // Horizontal moves stay inside the row. Left from cell 5 would reach 4, which is in
            // row 0, not row 1, so the cursor stays on 5.
            if (dx != 0 && (next < 0 || next / Columns != row)) next = _cell;
            next = Mathf.Clamp(next, 0, _entries.Count - 1);
            if (next != _cell) { _cell = next; Sfx.Play2D("core:ui_hover"); }
            Highlight();
        }

        // ---- Frame -----------------------------------------------------------

        public void Tick()
        {
            ItemData staff = InventoryManager.Instance?.Equipment?.GetEquippedItem(EquipmentSlot.Mainhand)?.data;
            bool usable = _owner.IsVisible && staff != null && staff.weaponCategory == WeaponCategory.Staff;
            _toggle.style.display = usable ? DisplayStyle.Flex : DisplayStyle.None;
            // The panel closes if the staff is unequipped, the inventory hides, or a different
            // staff instance is now in hand.
            if (!usable || (IsOpen && staff != _staff))
            {
                if (IsOpen) Close();
                return;
            }
            if (_book == null) _book = Object.FindAnyObjectByType<PlayerSpellbook>();
            if (_book != null)
            {
                // The toggle's two medallions show the spells currently resolved for this staff.
                _toggleLight.style.backgroundImage = new StyleBackground(SpellIconPainter.IconOf(_book.Resolve(staff, false)));
                _toggleHeavy.style.backgroundImage = new StyleBackground(SpellIconPainter.IconOf(_book.Resolve(staff, true)));
            }

            Keyboard keyboard = Keyboard.current;
            Gamepad gamepad = Gamepad.current;
            // The keyboard toggle stays off while the mastery list is open: only one
            // list is shown at a time.
            if (keyboard?.fKey.wasPressedThisFrame == true && !_owner.MasteryOpen) Toggle();
            else if (IsOpen && _openedFrame != Time.frameCount && gamepad?.rightTrigger.wasPressedThisFrame == true) Close();
            if (!IsOpen) return;
            // Editor regions can be shown again while the panel is open: pull them
            // back underneath it.
            HideCovered();
            if (_openedFrame == Time.frameCount) return;

            bool back = keyboard?.escapeKey.wasPressedThisFrame == true || gamepad?.buttonEast.wasPressedThisFrame == true;
            if (back)
            {
                // Marked before acting so the owner sees this back press as used even when it only
                // left the grid.
                ConsumedInputFrame = Time.frameCount;
                if (_inGrid) LeaveGrid(); else Close();
                return;
            }

            int dx = 0, dy = 0;
            if (keyboard != null)
            {
                // Arrows and WASD add together, so pressing two keys for the same direction is
                // limited to one step by the clamp below.
                if (keyboard.leftArrowKey.wasPressedThisFrame || keyboard.aKey.wasPressedThisFrame) dx--;
                if (keyboard.rightArrowKey.wasPressedThisFrame || keyboard.dKey.wasPressedThisFrame) dx++;
                if (keyboard.upArrowKey.wasPressedThisFrame || keyboard.wKey.wasPressedThisFrame) dy++;
                if (keyboard.downArrowKey.wasPressedThisFrame || keyboard.sKey.wasPressedThisFrame) dy--;
            }
            if (gamepad != null)
            {
                if (gamepad.dpad.left.wasPressedThisFrame) dx--;
                if (gamepad.dpad.right.wasPressedThisFrame) dx++;
                if (gamepad.dpad.up.wasPressedThisFrame) dy++;
                if (gamepad.dpad.down.wasPressedThisFrame) dy--;
                Vector2 stick = gamepad.leftStick.ReadValue();
                // Edge-triggered: a step fires only on the frame the stick crosses the threshold,
                // and it must drop back below before the next step.
                bool held = stick.magnitude > StickThreshold;
                if (held && !_stickHeld)
                {
                    // Only the dominant axis moves. For example, (0.5, -0.4) has magnitude about
                    // 0.64, and since |x| is larger it steps right.
                    if (Mathf.Abs(stick.x) > Mathf.Abs(stick.y)) dx += stick.x > 0 ? 1 : -1;
                    else dy += stick.y > 0 ? 1 : -1;
                }
                _stickHeld = held;
            }
            // Clamped so the keyboard, d-pad and stick pressed on the same frame still move one
            // cell.
            if (dx != 0 || dy != 0) Move(Mathf.Clamp(dx, -1, 1), Mathf.Clamp(dy, -1, 1));

            bool accept = keyboard?.enterKey.wasPressedThisFrame == true || keyboard?.spaceKey.wasPressedThisFrame == true || gamepad?.buttonSouth.wasPressedThisFrame == true;
            if (accept)
            {
                // Marked before acting so the owner does not also react to this press.
                ConsumedInputFrame = Time.frameCount;
                if (_inGrid) Equip(); else EnterGrid();
            }
            // Called every frame so a device switch updates the footer even without navigation.
            UpdateHints(false);
        }

        /// <summary>A grid cell and the spell it offers.</summary>
        private sealed class Entry
        {
            public SpellDefinition Spell;
            /// <summary>
            /// True for catalog spells not in the staff's available list. These can never be
            /// equipped from the grid.
            /// </summary>
            public bool Locked;
            /// <summary>
            /// Set in Rebuild; RefreshEquipped looks up its tag container by class name.
            /// </summary>
            public VisualElement Cell;
        }

        /// <summary>
        /// Handles to one slot widget that BuildSlot fills and RefreshEquipped and UpdateKeys
        /// update.
        /// </summary>
        private sealed class Slot
        {
            public VisualElement Root;
            public VisualElement Icon;
            public Label Key;
            public Label Name;
            public Label Mana;
        }

        /// <summary>
        /// A padlock drawn with the painter, not an emoji: an arched shackle above a
        /// solid body with a keyhole, so it stays resolution-independent.
        /// </summary>
        private sealed class PadlockGlyph : VisualElement
        {
            private static readonly Color Cream = new Color(0.96f, 0.9f, 0.77f, 0.95f);

            public PadlockGlyph()
            {
                pickingMode = PickingMode.Ignore;
                AddToClassList("spellbook-lock");
                // Draw runs whenever UI Toolkit regenerates this element's mesh, so the glyph
                // scales with its laid-out size.
                generateVisualContent += Draw;
            }

            private void Draw(MeshGenerationContext context)
            {
                Rect rect = contentRect;
                // Skips drawing before layout, while the content width is still zero.
                if (rect.width <= 0f) return;
                Painter2D painter = context.painter2D;
                float w = rect.width, h = rect.height;
                painter.strokeColor = Cream;
                // The shackle's stroke is 12% of the glyph width thick.
                painter.lineWidth = w * 0.12f;
                painter.BeginPath();
                // With y pointing down, sweeping from 180° to 360° traces the upper half-circle,
                // from the left through the top to the right.
                painter.Arc(new Vector2(w * 0.5f, h * 0.42f), w * 0.22f, Angle.Degrees(180f), Angle.Degrees(360f));
                painter.Stroke();
                painter.fillColor = Cream;
                painter.BeginPath();
                // A filled rectangle from 18% to 82% of the width and 45% to 92% of the height
                // forms the body below the shackle.
                painter.MoveTo(new Vector2(w * 0.18f, h * 0.45f));
                painter.LineTo(new Vector2(w * 0.82f, h * 0.45f));
                painter.LineTo(new Vector2(w * 0.82f, h * 0.92f));
                painter.LineTo(new Vector2(w * 0.18f, h * 0.92f));
                painter.ClosePath();
                painter.Fill();
                // The plate's own fill: reads as a keyhole.
                painter.fillColor = new Color(0.10f, 0.07f, 0.05f, 1f);
                painter.BeginPath();
                // A full dark circle inside the body draws the keyhole.
                painter.Arc(new Vector2(w * 0.5f, h * 0.64f), w * 0.07f, Angle.Degrees(0f), Angle.Degrees(360f));
                painter.Fill();
            }
        }
    }
}
