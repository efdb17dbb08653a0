/*
 * Builds an attribute-spending panel with UI Toolkit and lets the player add points to a pending
 * buffer before committing them to the active PlayerStats. The constructor builds every element
 * once, and Show must run before the window does anything. Show subscribes to stats and language
 * changes, and Hide unsubscribes and clears the buffer. Change checks each edit against unspent
 * points and the cap, and Confirm passes the buffer to TryAllocate. Refresh redraws the summary,
 * the rows and a derived preview. Gamepad input arrives through HandleGamepad, which moves a
 * selected row index and reuses the same Change, Confirm and TryClose paths as the mouse buttons.
 */
using System;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Localization;
using Assets.Project.Core.Scripts.Saving;
using Assets.Project.Core.Scripts.Settings;
using Assets.Project.Core.Scripts.Stats;
using Assets.Project.Items.Scripts;
using Assets.Project.Player.Scripts.Combat;
using Assets.Project.Player.Scripts.Stats;
using Assets.Project.UI.Scripts.Localization;
using Assets.Project.UI.Scripts.Menus;
using Assets.Project.UI.Scripts.Windows.Common;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Loc = Assets.Project.Core.Scripts.Localization.Loc;

namespace Assets.Project.UI.Scripts.Windows.Inventory
{
    // Spend earned points across the five attributes. Points are
    // allocated through a pending buffer and only applied on Confirm, so
    // the change is deliberate; Undo discards the buffer and closing the
    // window behaves the same way.
    public sealed class AttributesWindow
    {
        /// <summary>
        /// Element the host attaches to its UI tree; it stays hidden with display None until Show
        /// sets Flex.
        /// </summary>
        public VisualElement Root { get; }

        public bool IsOpen => open;
        /// <summary>
        /// Hide resets the buffer, so a closed window never reports pending points.
        /// </summary>
        public bool HasPending => open && pending.Total > 0;

        private const string SelectedRowClass = "attribute-row--selected";

        /// <summary>
        /// Loops cast 0..4 straight to CharacterAttribute, so the first five enum values must be 0
        /// through 4 for the rows and parallel arrays to line up.
        /// </summary>
        const int AttributeCount = 5;
        /// <summary>
        /// The cap applies to base plus pending points only; the equipment bonus is not counted,
        /// both in Change and in the plus-button state.
        /// </summary>
        const int AttributeCap = 99;

        readonly VisualElement derived;
        readonly Label summary;
        readonly Label description;
        readonly Label weaponLine;
        readonly Label eyebrow;
        readonly Button confirm;
        readonly Button undo;

        readonly VisualElement[] rows = new VisualElement[AttributeCount];
        readonly Label[] values = new Label[AttributeCount];
        readonly Button[] minus = new Button[AttributeCount];
        readonly Button[] plus = new Button[AttributeCount];

        /// <summary>
        /// Points chosen but not yet applied, indexed by CharacterAttribute, with Total as their
        /// sum; default means nothing pending.
        /// </summary>
        AttributeValues pending;
        PlayerStats stats;
        bool open;

        // Closing with allocations still pending has to be a deliberate
        // second press, because it discards actual progress: the first
        // press only flags the window, the second closes it.
        bool discardArmed;

        /// <summary>
        /// Snapshot of the stats taken by each Refresh, which OnStatsChanged compares against to
        /// skip redundant redraws; the -1 sentinels are overwritten by the first Refresh in Show.
        /// </summary>
        AttributeValues lastEffective;
        int lastPoints = -1;
        int lastLevel = -1;
        float lastWeight = -1f;
        float lastPoise = -1f;

        /// <summary>
        /// Time.frameCount of the frame in which a gamepad press closed, or tried to close, the
        /// window, so other input code can ignore that same press; -1 means it has not happened.
        /// </summary>
        public int ConsumedInputFrame { get; private set; } = -1;
        public AttributesWindow()
        {
            Root = new VisualElement { name = "AttributesWindow" };
            Root.AddToClassList("game-window");
            Root.AddToClassList("attributes-window");
            Root.style.position = Position.Absolute;
            Root.style.display = DisplayStyle.None;

            // The decorative frame ignores picking so it never swallows clicks meant for the
            // controls underneath.
            var frame = new VisualElement { pickingMode = PickingMode.Ignore };
            frame.AddToClassList("game-window__frame");
            Root.Add(frame);

            var header = new VisualElement { name = "AttributesHeader" };
            header.AddToClassList("window-header");

            var titles = new VisualElement();
            titles.AddToClassList("window-header__titles");
            eyebrow = Text("CHARACTER", "mm-eyebrow");
            eyebrow.AddToClassList("window-eyebrow");
            titles.Add(eyebrow);
            titles.Add(Text("Attributes", "window-title"));
            header.Add(titles);

            var buttons = new VisualElement();
            buttons.AddToClassList("window-header__buttons");

            // Close goes through TryClose rather than Hide, so pending points trigger the discard
            // warning first.
            var close = CloseGlyph.Apply(new Button(() => TryClose())
            {
                name = "AttributesClose",
                tooltip = "Close (discards anything not confirmed)"
            });
            close.AddToClassList("close-button");
            buttons.Add(close);
            header.Add(buttons);

            Root.Add(header);
            // The header acts as the drag handle; the DraggableWindow instance is not kept in any
            // field.
            new DraggableWindow(Root, header);

            var divider = new OrnamentDivider();
            divider.AddToClassList("window-divider");
            Root.Add(divider);

            summary = Text("", "attributes-summary");
            Root.Add(summary);

            var columns = new VisualElement();
            columns.AddToClassList("attributes-columns");
            Root.Add(columns);

            var list = new VisualElement();
            list.AddToClassList("attributes-list");
            columns.Add(list);

            // Row i is built for attribute i, which fills slot i of rows, values, minus and plus.
            for (int i = 0; i < AttributeCount; i++)
            {
                list.Add(Row((CharacterAttribute)i));
            }

            derived = new VisualElement();
            derived.AddToClassList("attributes-derived");
            columns.Add(derived);

            weaponLine = Text("", "attributes-weapon");
            description = Text("", "attributes-hint");
            Root.Add(weaponLine);
            Root.Add(description);

            var footer = new VisualElement();
            footer.AddToClassList("attributes-footer");

            // Undo and Confirm start enabled, but the first Refresh disables them while the buffer
            // is empty.
            undo = new Button(Undo) { text = "UNDO", name = "AttributesUndo" };
            undo.AddToClassList("attributes-action");

            confirm = new Button(Confirm) { text = "CONFIRM", name = "AttributesConfirm" };
            confirm.AddToClassList("attributes-action");
            confirm.AddToClassList("attributes-action--primary");

            footer.Add(undo);
            footer.Add(confirm);
            Root.Add(footer);

            UiTextLocalizer.Localize(Root);
        }

        VisualElement Row(CharacterAttribute attribute)
        {
            // Shared index into the four parallel arrays for this attribute.
            int index = (int)attribute;
            var row = new VisualElement { name = "attribute-" + attribute };
            row.AddToClassList("attribute-row");
            rows[index] = row;

            row.Add(Text(AttributeRules.DisplayName(attribute).ToUpperInvariant(), "attribute-row__name"));

            // Row buttons are not focusable; gamepad selection is tracked by the selected field
            // and a CSS class instead of UI focus.
            minus[index] = new Button(() => Change(attribute, -1))
            {
                text = "−",
                name = "minus-" + attribute,
                focusable = false
            };
            minus[index].AddToClassList("attribute-row__button");
            row.Add(minus[index]);

            // Placeholder that Refresh replaces with base plus pending value.
            values[index] = Text("10", "attribute-row__value");
            row.Add(values[index]);

            plus[index] = new Button(() => Change(attribute, +1))
            {
                text = "+",
                name = "plus-" + attribute,
                focusable = false
            };
            plus[index].AddToClassList("attribute-row__button");
            row.Add(plus[index]);

            // Hovering a row shows its description, unless the discard warning is showing, in
            // which case Describe leaves the text alone.
            row.RegisterCallback<PointerEnterEvent>(_ => Describe(attribute));

            return row;
        }

        public void Show()
        {
            // Guards against a second Show subscribing the handlers twice.
            if (open)
            {
                return;
            }

            open = true;

            // Prefers PlayerStats.Active and falls back to a scene search; if both are null,
            // Change and Confirm do nothing and Refresh shows "Hero not found."
            stats = PlayerStats.Active != null ? PlayerStats.Active : UnityEngine.Object.FindAnyObjectByType<PlayerStats>();
            if (stats != null)
            {
                stats.Changed += OnStatsChanged;
            }

            Loc.Changed += OnLanguageChanged;

            // Each opening starts with an empty buffer, the first row selected and no held
            // direction, so a stale stick hold does not repeat.
            pending = default;
            Disarm();
            selected = 0;
            heldDirection = Vector2Int.zero;

            eyebrow.text = GameSession.Current != null ? GameSession.Current.CharacterName.ToUpperInvariant() : "CHARACTER";
            // The no-loc class keeps the localizer from translating the character's name.
            eyebrow.EnableInClassList("no-loc", GameSession.Current != null);
            description.text = string.Format("Each level gives {0} points. Choose where to put them and confirm: only the Tear of Rebirth gives points back.", 3);
            description.text += "\n" + Loc.F("Recommended level: {0}. Repeated enemy XP slows above it. Campaign limit: {1}.", CampaignProgress.SoftLimit, 30);

            // open is already true here, so Refresh does not return early.
            Root.style.display = DisplayStyle.Flex;
            Refresh();
            UiTextLocalizer.Localize(Root);
        }

        public void Hide()
        {
            if (!open)
            {
                return;
            }

            open = false;

            if (stats != null)
            {
                stats.Changed -= OnStatsChanged;
            }

            Loc.Changed -= OnLanguageChanged;

            // Closing discards the buffer, just like Undo.
            pending = default;
            Disarm();
            Root.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Returns whether the window is now closed. With 2 points pending, the first call arms the
        /// warning and returns false, and the second call hides it and returns true.
        /// </summary>
        public bool TryClose()
        {
            if (!open)
            {
                return true;
            }

            if (pending.Total > 0 && !discardArmed)
            {
                discardArmed = true;
                // Describe refuses to run while armed, so hovering a row cannot wipe this warning
                // until Disarm clears it.
                description.text = "The chosen points haven't been confirmed yet. Confirm, or close again to discard them.";
                description.AddToClassList(WarningClass);
                Sfx.Play2D("core:ui_error", 1f);
                return false;
            }

            Hide();
            return true;
        }

        /// <summary>
        /// Closing through Toggle still honours the two-press discard rule.
        /// </summary>
        public void Toggle()
        {
            if (open)
            {
                TryClose();
            }
            else
            {
                Show();
            }
        }

        /// <summary>
        /// Clears the armed state and puts back the selected row's description; it does nothing
        /// when not armed, so callers can call it freely.
        /// </summary>
        void Disarm()
        {
            if (!discardArmed)
            {
                return;
            }

            discardArmed = false;
            description.RemoveFromClassList(WarningClass);
            Describe((CharacterAttribute)selected);
        }

        #region Gamepad

        /// <summary>
        /// A stick or d-pad counts as pressed past 0.5 deflection; a held direction repeats first
        /// after 0.35 s, then every 0.12 s.
        /// </summary>
        const float StickThreshold = 0.5f;
        const float RepeatDelay = 0.35f;
        const float RepeatInterval = 0.12f;

        const string WarningClass = "attributes-hint--warning";

        int selected;
        bool highlight;
        Vector2Int heldDirection;
        float nextRepeatAt;

        /// <summary>
        /// Only toggles the selected-row CSS class; the selected index is kept even while the
        /// highlight is off.
        /// </summary>
        public void SetGamepadHighlight(bool on)
        {
            if (highlight == on)
            {
                return;
            }

            highlight = on;
            UpdateSelection();
        }

        /// <summary>
        /// Reads one snapshot of pad state per call, so held-direction repeats only happen if the
        /// caller keeps calling it; any call also turns the highlight on.
        /// </summary>
        public void HandleGamepad(Gamepad pad)
        {
            if (!this.open || pad == null)
            {
                return;
            }

            SetGamepadHighlight(true);

            // The d-pad wins, and the left stick is read only when the d-pad is neutral.
            Vector2Int dpad = SpatialNavigation.DirectionOf(pad.dpad.ReadValue(), StickThreshold);
            if (dpad == Vector2Int.zero)
            {
                dpad = SpatialNavigation.DirectionOf(pad.leftStick.ReadValue(), StickThreshold);
            }

            if (dpad == Vector2Int.zero)
            {
                heldDirection = Vector2Int.zero;
            }
            else
            {
                float now = Time.unscaledTime;
                // Unscaled time keeps repeats working while the game is paused. Holding one
                // direction from t=0 steps at 0, 0.35, 0.47, 0.59 and so on; changing direction
                // restarts the delay.
                if (dpad != heldDirection)
                {
                    heldDirection = dpad;
                    nextRepeatAt = now + RepeatDelay;
                    Step(dpad);
                }
                else if (now >= nextRepeatAt)
                {
                    nextRepeatAt = now + RepeatInterval;
                    Step(dpad);
                }
            }

            // Read after Step, so a face button in the same frame acts on the newly selected row.
            var attribute = (CharacterAttribute)selected;

            // Else-if chain: at most one face-button action per call, in the order South, West,
            // North, East/trigger.
            if (pad.buttonSouth.wasPressedThisFrame)
            {
                Change(attribute, +1);
            }
            else if (pad.buttonWest.wasPressedThisFrame)
            {
                Change(attribute, -1);
            }
            else if (pad.buttonNorth.wasPressedThisFrame)
            {
                Confirm();
            }
            else if (pad.buttonEast.wasPressedThisFrame || pad.leftTrigger.wasPressedThisFrame)
            {
                ConsumedInputFrame = Time.frameCount;
                TryClose();
            }
        }

        /// <summary>
        /// Vertical input moves the selection and wraps around; horizontal input adds or removes a
        /// point. Example: selected 0 with y=-1 gives (0-1+5)%5 = 4.
        /// </summary>
        void Step(Vector2Int direction)
        {
            if (direction.y != 0)
            {
                selected = (selected + direction.y + AttributeCount) % AttributeCount;
                UpdateSelection();
                Describe((CharacterAttribute)selected);
                return;
            }

            // direction.x goes straight to Change as the delta, so it passes through the same
            // point and cap checks as the buttons.
            Change((CharacterAttribute)selected, direction.x);
        }

        public void UpdateHints(GamepadHintBar hints)
        {
            if (hints == null)
            {
                return;
            }

            // Points still free after the buffer; with no stats, 0 hides the add hint.
            int unspent = stats != null ? stats.UnspentPoints - pending.Total : 0;
            hints.Set(GamepadButtonHint.South, unspent > 0 ? "Add point" : null);
            // Remove only shows when this row has buffered points, matching Change refusing to go
            // below zero.
            hints.Set(GamepadButtonHint.West, pending[(CharacterAttribute)selected] > 0 ? "Remove point" : null);
            hints.Set(GamepadButtonHint.North, pending.Total > 0 ? "Confirm" : null);
            hints.Set(GamepadButtonHint.DPad, null);
            hints.Set(GamepadButtonHint.L1, null);
            hints.Set(GamepadButtonHint.R1, null);
            hints.Set(GamepadButtonHint.L2, null);
            hints.Set(GamepadButtonHint.R2, null);
            // The back label switches to "Discard" once the first close press has armed the
            // warning.
            hints.Set(GamepadButtonHint.East, discardArmed ? "Discard" : "Back");
        }

        void UpdateSelection()
        {
            for (int i = 0; i < rows.Length; i++)
            {
                // Only the selected row gets the class, and only while gamepad highlight is on.
                rows[i].EnableInClassList(SelectedRowClass, highlight && i == selected);
            }
        }

        #endregion

        void Describe(CharacterAttribute attribute)
        {
            if (discardArmed)
            {
                return;
            }

            description.text = AttributeRules.Description(attribute);
        }

        /// <summary>
        /// Stats events that leave points, level, effective attributes, load weight and poise
        /// unchanged do not rebuild the UI; floats are compared approximately.
        /// </summary>
        void OnStatsChanged(PlayerStats changed)
        {
            if (!open)
            {
                return;
            }

            if (changed.UnspentPoints == lastPoints
                && changed.CurrentLevel == lastLevel
                && changed.EffectiveAttributes.Equals(lastEffective)
                && Mathf.Approximately(changed.EquipLoadWeight, lastWeight)
                && Mathf.Approximately(changed.Poise, lastPoise))
            {
                return;
            }

            Refresh();
        }

        void Change(CharacterAttribute attribute, int delta)
        {
            if (stats == null)
            {
                return;
            }

            // next below zero means removing points already confirmed, which only pending points
            // allow.
            int next = pending[attribute] + delta;
            if (next < 0)
            {
                return;
            }

            if (delta > 0)
            {
                // Example: with 3 unspent and 3 pending, adding is refused. With base Strength 98
                // and 1 already pending, next is 2 and 98+2 = 100 > 99, so it is refused.
                bool outOfPoints = pending.Total >= stats.UnspentPoints;
                bool overCap = stats.Attributes[attribute] + next > AttributeCap;
                if (outOfPoints || overCap)
                {
                    return;
                }
            }

            pending[attribute] = next;
            // Any real edit cancels an armed discard, so the next close press warns again.
            Disarm();
            Refresh();
        }

        void Undo()
        {
            pending = default;
            Disarm();
            Refresh();
        }

        void Confirm()
        {
            if (stats == null || pending.Total <= 0)
            {
                return;
            }

            // If TryAllocate fails, the buffer is kept so the player can adjust it and try again.
            if (stats.TryAllocate(pending))
            {
                pending = default;
            }

            Disarm();
            Refresh();
        }

        void Refresh()
        {
            if (!open)
            {
                return;
            }

            // Without stats, only the summary changes; rows keep whatever they last showed.
            if (stats == null)
            {
                summary.text = "Hero not found.";
                return;
            }

            lastPoints = stats.UnspentPoints;
            lastLevel = stats.CurrentLevel;
            lastEffective = stats.EffectiveAttributes;
            lastWeight = stats.EquipLoadWeight;
            lastPoise = stats.Poise;

            // Example: 5 unspent with 2 pending shows "3 points to spend", and the summary
            // highlight stays on.
            int unspent = stats.UnspentPoints - pending.Total;
            summary.text = unspent == 1
                ? string.Format("LEVEL {0}   ·   1 point to spend", stats.CurrentLevel)
                : string.Format("LEVEL {0}   ·   {1} points to spend", stats.CurrentLevel, unspent);
            summary.EnableInClassList("attributes-summary--points", unspent > 0);

            var bonus = stats.EquipmentBonus;
            for (int i = 0; i < AttributeCount; i++)
            {
                var attribute = (CharacterAttribute)i;

                // The number is base plus pending, with equipment bonus added in brackets. Base
                // 12, pending 2 and bonus -1 shows "14 (-1)"; bonus 3 shows "14 (+3)".
                int pendingValue = stats.Attributes[attribute] + pending[attribute];
                string shown = pendingValue.ToString();
                if (bonus[attribute] != 0)
                {
                    shown += string.Format(" ({0}{1})", bonus[attribute] > 0 ? "+" : "", bonus[attribute]);
                }

                values[i].text = shown;
                values[i].EnableInClassList("attribute-row__value--pending", pending[attribute] > 0);
                minus[i].SetEnabled(pending[attribute] > 0);
                // Mirrors the checks in Change, so a disabled plus matches a refused Change.
                plus[i].SetEnabled(unspent > 0 && pendingValue < AttributeCap);
            }

            confirm.SetEnabled(pending.Total > 0);
            undo.SetEnabled(pending.Total > 0);

            UpdateSelection();
            RefreshDerived(bonus);
            // Labels rebuilt in this pass are localized again because their text has just changed.
            UiTextLocalizer.Localize(Root);
        }

        /// <summary>
        /// Rebuilds all text because summary and derived lines are composed with culture-dependent
        /// formatting.
        /// </summary>
        void OnLanguageChanged() => Refresh();

        void RefreshDerived(AttributeValues bonus)
        {
            // The derived column is fully rebuilt on each Refresh rather than updated in place.
            derived.Clear();

            var current = stats.EffectiveAttributes;
            // Preview values add base, pending and equipment bonus, clamped to 1..999; the "now"
            // side uses the stats' own EffectiveAttributes.
            var after = (stats.Attributes + pending + bonus).Clamped(1, 999);

            derived.Add(Text("Attributes", "attributes-derived__title"));
            Line("Health", stats.MaxHealth, AttributeRules.MaxHealth(stats.BaseMaxHealth, after.vitality), "0");
            Line("Mana", stats.MaxMana, AttributeRules.MaxMana(stats.BaseMaxMana, after.intelligence), "0");
            Line("Stamina", stats.MaxStamina, AttributeRules.MaxStamina(stats.BaseMaxStamina, after.endurance), "0");

            float maxLoad = stats.MaxEquipLoad;
            float maxLoadAfter = AttributeRules.MaxLoad(after.endurance, after.strength);
            Line("Max load", maxLoad, maxLoadAfter, "0.#");

            // The tier uses the previewed max load, so the load category reflects the pending
            // points.
            var tier = EquipLoad.TierFor(stats.EquipLoadWeight, maxLoadAfter);

            var loadLine = Text(
                string.Format("Load: {0:0.#} / {1:0.#}  ·  {2}", stats.EquipLoadWeight, maxLoadAfter, EquipLoad.DisplayName(tier)),
                "attributes-derived__line");
            loadLine.AddToClassList("attributes-load--" + tier.ToString().ToLowerInvariant());
            derived.Add(loadLine);

            derived.Add(Text(EquipLoad.Description(tier), "attributes-derived__note"));

            derived.Add(Text(
                string.Format("Poise: {0:0}  ·  posture taken {1:0}%", stats.Poise, PoiseRules.PostureTakenMultiplier(stats.Poise) * 100f),
                "attributes-derived__line"));

            // The null-conditional chain gives null when the inventory instance or its equipment
            // is missing.
            var weapon = InventoryManager.Instance?.Equipment?.GetEquippedItem(EquipmentSlot.RightHand);

            if (WeaponForging.IsWeapon(weapon))
            {
                float baseDamage = CombatController.WeaponDamage(weapon, InventoryManager.Instance.Equipment.OffHandWeapon);
                // The same base damage is scaled with current and with previewed attributes, so
                // only the attribute difference shows up in the arrow.
                float damageNow = WeaponScaling.Scaled(baseDamage, weapon.data, current);
                float damageAfter = WeaponScaling.Scaled(baseDamage, weapon.data, after);
                string grade = WeaponScaling.GradeLine(weapon.data);

                Line("Weapon damage", damageNow, damageAfter, "0.0");
                weaponLine.text = WeaponForging.Name(weapon) + "  ·  " + (string.IsNullOrEmpty(grade) ? "doesn't scale with attributes" : "scaling: " + grade);
            }
            else
            {
                weaponLine.text = "No weapon in the right hand.";
            }
        }

        /// <summary>
        /// Shows current -> after only when a point is pending, so the same
        /// list works both as a preview and as plain status.
        /// </summary>
        void Line(string label, float now, float after, string format = "0")
        {
            // The label is translated here and the whole line is marked no-loc, so the localizer
            // does not try to translate the composed text with its numbers.
            label = Loc.T(label);

            string text = Mathf.Approximately(now, after)
                ? label + ": " + now.ToString(format, Loc.Culture)
                : label + ": " + now.ToString(format, Loc.Culture) + "  →  " + after.ToString(format, Loc.Culture);

            var line = Text(text, "attributes-derived__line");
            line.AddToClassList("no-loc");
            // The 0.01 margin stops rounding noise from marking a line as improved.
            line.EnableInClassList("attributes-derived__line--up", after > now + 0.01f);
            derived.Add(line);
        }

        static Label Text(string text, string css)
        {
            // Labels ignore picking so hover events reach the row beneath them.
            var label = new Label(text) { pickingMode = PickingMode.Ignore };
            label.AddToClassList(css);
            UiTextLocalizer.Localize(label);
            return label;
        }
    }
}
