/*
 * Drives the new-game menu built from UI Toolkit elements found by name. OnShow reloads the player
 * save slots, rebuilds one chip button per slot, preselects a slot and clears the name. Every edit
 * of the name runs NameProblem, which enables Start only for an acceptable name. TryStart is
 * reached from Start or Enter in the field. It asks for confirmation before starting over an
 * existing save and hands the slot and name to the owning controller. IME composition tracking is
 * bound while the field has focus and dropped on focus loss, hide or detach. A trickle-down
 * navigation handler replaces default gamepad focus movement.
 */
using System.Collections.Generic;
using System.Globalization;
using Assets.Project.Core.Scripts.Localization;
using Assets.Project.Core.Scripts.Saving;
using Assets.Project.Core.Scripts.Settings;
using Assets.Project.UI.Scripts.Localization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.Menus
{
    /// <summary>
    /// Menu screen where the player names a new hero, picks the save slot to start in and starts the adventure.
    /// </summary>
    public sealed class NewGameScreen
    {
        /// <summary>
        /// RandomName draws from these names. All are ASCII letters of three to six characters,
        /// inside the length rule.
        /// </summary>
        private static readonly string[] SuggestedNames =
        {
            "Lio", "Mirela", "Bento", "Aurora", "Cael", "Lumi", "Ravi", "Iara",
            "Teo", "Maya", "Orin", "Lis", "Nico", "Kira", "Tavi", "Elo",
        };

        /// <summary>
        /// Rules repeats the 2 and the 20 as text, so it must change together with this constant
        /// and the 20 used in NameProblem.
        /// </summary>
        internal const int MinNameLength = 2;
        private const string Rules = "2 to 20 characters: letters, numbers, spaces, hyphens and apostrophes. This is how the kingdom will remember you.";

        /// <summary>
        /// Each scheduled BlinkCaret tick flips the caret, so it is shown for 530 ms and hidden for
        /// 530 ms.
        /// </summary>
        private const long CaretBlinkMs = 530;

        private readonly MainMenuController _owner;
        private readonly VisualElement _root;
        private readonly TextField _name;
        private readonly Label _hint;
        /// <summary>
        /// Keeps the visibility seen on the previous ConsumeNativeKeyboardInput call, which lets
        /// input stay consumed for one call after the keyboard closes.
        /// </summary>
        private bool _nativeKeyboardWasVisible;
        /// <summary>
        /// The keyboard whose composition event is subscribed; null whenever nothing is bound.
        /// </summary>
        private Keyboard _imeKeyboard;
        /// <summary>
        /// Set by OnShow and cleared by OnHide; BindImeKeyboard does nothing while it is false.
        /// </summary>
        private bool _shown;
        private bool _caretOn = true;
        // Confirming an IME candidate fires a real Return keyDown in the same frame the candidate text
        // commits; while a composition is live that Return is consumed by the IME, so it must not start
        // the game.
        private readonly ImeCompositionGuard _ime = new ImeCompositionGuard();
        private readonly VisualElement _picker;
        private readonly Label _warning;
        private readonly Button _start;
        private readonly Button _random;
        private readonly Button _back;
        private readonly List<Button> _chips = new List<Button>();
        /// <summary>
        /// Replaced on every OnShow. Chip order and navigation indices follow this list.
        /// </summary>
        private List<SaveSlotInfo> _slots = new List<SaveSlotInfo>();
        /// <summary>
        /// Slot id of the current choice, matched against chip names, which BuildChips sets to slot
        /// ids.
        /// </summary>
        private string _selected;
        /// <summary>
        /// One-shot hint consumed and cleared by the next OnShow.
        /// </summary>
        private string _preferred;

        public NewGameScreen(VisualElement root, MainMenuController owner)
        {
            _owner = owner;
            _root = root;
            _name = root.Q<TextField>("NameField");
            _picker = root.Q<VisualElement>("SlotPicker");
            _warning = root.Q<Label>("OverwriteWarning");
            _warning.AddToClassList("no-loc"); // Names the player chose
            _hint = root.Q<Label>("NameHint");

            // No hard cap; names are validated after trimming instead.
            _name.maxLength = -1;
            _name.hideSoftKeyboard = false;
            _name.keyboardType = TouchScreenKeyboardType.Default;
            _name.textEdition.placeholder = string.Empty;
            // SetValueWithoutNotify skips this callback, so OnShow calls Validate itself.
            _name.RegisterValueChangedCallback(_ => Validate());
            _name.schedule.Execute(BlinkCaret).Every(CaretBlinkMs);
            _name.RegisterCallback<FocusInEvent>(_ =>
            {
                ShowCaret(true);
                BindImeKeyboard();
            });
            _name.RegisterCallback<FocusOutEvent>(evt =>
            {
                // Unbinds only when focus leaves the field entirely: no related target, or one
                // outside the TextField. Moving to the field's inner input element keeps the
                // binding.
                if (evt.relatedTarget is not VisualElement next || next != _name && !_name.Contains(next))
                {
                    UnbindImeKeyboard();
                }
            });
            // Leaving the panel runs the same teardown as hiding, so the keyboard event handler is
            // not left attached.
            _name.RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                OnHide();
            });

            // Enter in the name field starts the game; TrickleDown sees the event before the TextField
            // takes it as input.
            _name.RegisterCallback<KeyDownEvent>(evt =>
            {
                // Enter is ignored while the composition guard blocks the current frame, and the
                // field then handles it normally.
                if ((evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter) && !_ime.Blocks(Time.frameCount))
                {
                    TryStart();
                    evt.StopPropagation();
                    evt.PreventDefault();
                }
            }, TrickleDown.TrickleDown);

            _random = root.Q<Button>("RandomNameButton");
            _random.clicked += RandomName;
            _back = root.Q<Button>("NewGameBackButton");
            _back.clicked += owner.BackToTitle;
            _start = root.Q<Button>("StartButton");
            _start.clicked += TryStart;
            // Registered on the root in trickle-down so OnNavigate sees directional moves before
            // any child does.
            root.RegisterCallback<NavigationMoveEvent>(OnNavigate, TrickleDown.TrickleDown);
        }

        /// <summary>The slot to preselect — used when starting a second character from the select screen.</summary>
        public void PreferSlot(string slot)
        {
            _preferred = slot;
        }

        public void OnShow()
        {
            _shown = true;
            // The guard is reset and the slots are reloaded each time, so chip details reflect
            // saves made since the last visit.
            _ime.Reset();
            _slots = SaveService.GetSlotInfos(SaveSlots.Player);

            // A known preferred slot wins; otherwise an empty slot if there is one, else the oldest save.
            string choice = _preferred;
            _preferred = null;
            // A preferred slot that is not in the list is ignored. For example, with every slot
            // used and no preference, Find returns null and the oldest save is chosen.
            if (choice == null || !_slots.Exists(s => s.Slot == choice))
            {
                SaveSlotInfo empty = _slots.Find(s => s.IsEmpty);
                choice = empty != null ? empty.Slot : OldestSlot();
            }

            // Chips must exist before Select, because Select only toggles classes on existing
            // chips.
            BuildChips();
            Select(choice);

            _name.SetValueWithoutNotify(string.Empty);
            Validate();
            // No autofocus: the player clicks the field as usual.
        }

        // ---- name validation ----

        /// <summary>Why a name can't be used ("Choose a name…" counts); null when it can.</summary>
        internal static string NameProblem(string raw)
        {
            // Null becomes empty, and trimming comes first, so " Ana " is judged as "Ana" and
            // trailing spaces never fail the space rule.
            string name = raw?.Trim() ?? string.Empty;
            if (name.Length == 0)
            {
                return "Choose a name for the hero.";
            }

            if (!UnicodeText.IsWellFormed(name))
            {
                return "The name contains an unsupported character.";
            }

            // Length is taken only after the well-formedness check, and it is measured by
            // UnicodeText rather than by string.Length.
            int length = UnicodeText.Length(name);
            if (length < MinNameLength)
            {
                return string.Format("The name needs at least {0} characters.", MinNameLength);
            }

            if (length > 20)
            {
                return string.Format("The name can have at most {0} characters.", 20);
            }

            // Unicode letters, digits and marks pass, so names work in any alphabet; hyphens and
            // apostrophes pass too, and single spaces after the first character.
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(name, i);
                bool letter = IsLetter(category);
                bool combining = category == UnicodeCategory.NonSpacingMark || category == UnicodeCategory.SpacingCombiningMark;
                // For a rejected surrogate pair the message quotes the whole pair, not half of it.
                string symbol = char.IsHighSurrogate(c) ? name.Substring(i, 2) : c.ToString();
                // A digit, mark or symbol in first place fails here, before the general character
                // test.
                if (i == 0 && !letter)
                {
                    return "The name must start with a letter.";
                }

                if (letter || category == UnicodeCategory.DecimalDigitNumber || combining && i > 0 || c == '-' || c == '\'')
                {
                    if (char.IsHighSurrogate(c))
                    {
                        i++;
                    }
                }
                else if (c != ' ' || i == 0 || name[i - 1] == ' ')
                {
                    return c == ' '
                        ? "No consecutive spaces in the name."
                        : "The name can't contain \"" + symbol + "\": only letters, numbers, spaces, hyphens and apostrophes.";
                }
            }

            // The font is consulted only after every structural rule passes, and the lookup may
            // add glyphs to the font.
            return CjkFontSupport.SupportsName(name) ? null : "The name contains an unsupported character.";
        }

        private static bool IsLetter(UnicodeCategory category)
        {
            // Covers the five letter categories and excludes letter-like numbers such as Roman
            // numerals.
            return category == UnicodeCategory.UppercaseLetter || category == UnicodeCategory.LowercaseLetter
                || category == UnicodeCategory.TitlecaseLetter || category == UnicodeCategory.ModifierLetter
                || category == UnicodeCategory.OtherLetter;
        }

        private void Validate()
        {
            string problem = NameProblem(_name.value);
            // Whitespace-only input trims to empty in NameProblem too, so "   " is treated like an
            // empty field.
            bool empty = string.IsNullOrWhiteSpace(_name.value);

            // Start is enabled or disabled before the hint check, so a layout without a hint label
            // still gates starting.
            _start.SetEnabled(problem == null);
            if (_hint == null)
            {
                return;
            }

            // Show the rules while the field is empty, and only name what is wrong once something is typed.
            _hint.text = problem == null || empty ? Rules : problem;
            _hint.EnableInClassList("mm-field-hint--error", problem != null && !empty);
        }

        // ---- caret / focus ----

        private void BlinkCaret()
        {
            // The caret only blinks while focus is inside the field. Otherwise it keeps its last
            // state until the next focus-in shows it.
            if (_name.focusController?.focusedElement is not VisualElement focused)
            {
                return;
            }

            if (focused != _name && !_name.Contains(focused))
            {
                return;
            }

            ShowCaret(!_caretOn);
        }

        private void ShowCaret(bool on)
        {
            _caretOn = on;
            // The caret is hidden by making it transparent rather than by removing it.
            _name.textSelection.cursorColor = on ? new Color(0.96f, 0.91f, 0.8f) : Color.clear;
        }

        public void Focus()
        {
            _name.Focus();
        }

        /// <summary>
        /// True while the name field's native keyboard or an IME composition should consume input,
        /// and for one more call after the native keyboard closes.
        /// </summary>
        public bool ConsumeNativeKeyboardInput()
        {
            // Rebinding on every call follows a change of Keyboard.current while the field keeps
            // focus.
            if (_shown && NameHasFocus())
            {
                BindImeKeyboard();
            }

            bool nativeKeyboardVisible = _name.touchScreenKeyboard is { status: TouchScreenKeyboard.Status.Visible };
            // Example: visible on one call gives true; hidden on the next call still gives true
            // from the stored flag; the call after that gives false unless the IME guard blocks.
            bool keyboardWasVisible = nativeKeyboardVisible || _nativeKeyboardWasVisible;
            _nativeKeyboardWasVisible = nativeKeyboardVisible;
            return keyboardWasVisible || _ime.Blocks(Time.frameCount);
        }

        private bool NameHasFocus()
        {
            return _name.focusController?.focusedElement is VisualElement focused
                && (focused == _name || _name.Contains(focused));
        }

        /// <summary>
        /// Enables IME on the current keyboard while the screen is shown and tracks its composition,
        /// so a confirming Return doesn't start the game.
        /// </summary>
        private void BindImeKeyboard()
        {
            // Nothing to do when hidden or already bound to the current keyboard. Otherwise the
            // old binding is removed first, so the handler is never subscribed twice.
            if (!_shown || _imeKeyboard == Keyboard.current)
            {
                return;
            }

            UnbindImeKeyboard();
            _imeKeyboard = Keyboard.current;
            if (_imeKeyboard == null)
            {
                return;
            }

            _imeKeyboard.onIMECompositionChange += OnCompositionChanged;
            _imeKeyboard.SetIMEEnabled(true);
        }

        private void OnCompositionChanged(UnityEngine.InputSystem.LowLevel.IMECompositionString text)
        {
            _ime.Changed(text.Count > 0, Time.frameCount);
        }

        private void UnbindImeKeyboard()
        {
            if (_imeKeyboard == null)
            {
                return;
            }

            _imeKeyboard.onIMECompositionChange -= OnCompositionChanged;
            // SetIMEEnabled(false) is sent only to a device still registered with the input
            // system.
            if (_imeKeyboard.added)
            {
                _imeKeyboard.SetIMEEnabled(false);
            }

            _imeKeyboard = null;
            // Unbinding tells the guard the composition ended, so a stale composition cannot keep
            // blocking Enter.
            _ime.Changed(false, Time.frameCount);
        }

        public void OnHide()
        {
            _shown = false;
            UnbindImeKeyboard();
        }

        // ---- gamepad navigation ----

        /// <summary>
        /// The slot button to focus for keyboard and gamepad: the selected slot if there is one,
        /// otherwise the first, otherwise Back.
        /// </summary>
        private Button SelectedChip()
        {
            Button selected = _chips.Find(c => c.name == _selected);
            // Falls back to the first chip, or to Back when there are no chips.
            return selected ?? (_chips.Count > 0 ? _chips[0] : _back);
        }

        /// <summary>
        /// The layout walked with directional input, since the rows don't line up: name field above
        /// the slots, the smaller actions below them. Only used with a gamepad while no software
        /// keyboard is editing the field, so typing keeps its arrows.
        /// </summary>
        private void OnNavigate(NavigationMoveEvent evt)
        {
            // Arrow keys walk the field while typing anyway, and the mapping below suits a gamepad.
            if (!InputDeviceTracker.UsingGamepad || _name.touchScreenKeyboard is { status: TouchScreenKeyboard.Status.Visible })
            {
                return;
            }

            // A null focus falls through NavigationTarget to the name field for any direction.
            var focused = _root.focusController?.focusedElement as VisualElement;
            VisualElement next = NavigationTarget(focused, evt.direction);
            if (next == null)
            {
                return;
            }

            next.Focus();
            evt.StopPropagation();
            evt.PreventDefault();
        }

        /// <summary>
        /// Where direction input sends the focus from <paramref name="focused"/>. Null for keys it doesn't use.
        /// </summary>
        internal VisualElement NavigationTarget(VisualElement focused, NavigationMoveEvent.Direction direction)
        {
            bool up = direction == NavigationMoveEvent.Direction.Up;
            bool down = direction == NavigationMoveEvent.Direction.Down;
            bool left = direction == NavigationMoveEvent.Direction.Left;
            bool right = direction == NavigationMoveEvent.Direction.Right;
            if (!up && !down && !left && !right)
            {
                return null;
            }

            // From the field, Down goes to the chosen chip and Right to the random button; Up and
            // Left stay on the field.
            if (focused == _name || focused != null && _name.Contains(focused))
            {
                return down ? SelectedChip() : right ? _random : _name;
            }

            // Focus may sit on a child inside a button, so the ancestor button is used. A null
            // button gives index -1.
            var button = focused as Button ?? focused?.GetFirstAncestorOfType<Button>();
            int chip = _chips.IndexOf(button);
            if (chip >= 0)
            {
                if (up)
                {
                    return _name;
                }

                if (down)
                {
                    // Down from a chip skips a disabled Start and lands on Back.
                    return _start.enabledSelf ? _start : _back;
                }

                // Left and Right stop at the row ends; with three chips, Right on index 2 gives
                // Clamp(3, 0, 2) = 2.
                return _chips[Mathf.Clamp(chip + (right ? 1 : -1), 0, _chips.Count - 1)];
            }

            // In the bottom row, Left always goes to Back and Right goes to Start when it is
            // enabled. Down stays on the current button.
            if (button == _back || button == _start)
            {
                if (up)
                {
                    return SelectedChip();
                }

                if (left)
                {
                    return _back;
                }

                if (right)
                {
                    return _start.enabledSelf ? _start : _back;
                }

                return button;
            }

            if (button == _random)
            {
                return down ? SelectedChip() : left ? _name : _random;
            }

            // Any other focused element sends focus back to the name field.
            return _name;
        }

        /// <summary>Test hook: one press of the die.</summary>
        public void RandomizeName()
        {
            RandomName();
        }

        private string OldestSlot()
        {
            SaveSlotInfo oldest = null;
            foreach (SaveSlotInfo info in _slots)
            {
                // The strict comparison keeps the earlier slot on equal timestamps. An empty list
                // falls back to the first player slot.
                if (oldest == null || info.SavedAtUtc < oldest.SavedAtUtc)
                {
                    oldest = info;
                }
            }

            return oldest?.Slot ?? SaveSlots.Player[0];
        }

        // ---- slot chips ----

        private void BuildChips()
        {
            // The picker and the list are cleared together, so each index in _chips matches the
            // picker's children.
            _picker.Clear();
            _chips.Clear();
            foreach (SaveSlotInfo info in _slots)
            {
                var chip = new Button { name = info.Slot };
                chip.AddToClassList("mm-chip");
                chip.EnableInClassList("mm-chip--used", info.Exists);

                var title = new Label(string.Format("Slot {0}", SaveSlots.NumberOf(info.Slot)));
                title.AddToClassList("mm-chip__title");
                chip.Add(title);

                var detail = new Label(DescribeChip(info));
                // Only the detail holding the player's character name is marked no-loc; "Empty"
                // and "Damaged save" stay localizable.
                detail.EnableInClassList("no-loc", !info.IsEmpty && !info.IsCorrupted);
                detail.AddToClassList("mm-chip__detail");
                chip.Add(detail);

                // Ignoring picking lets clicks on the badge reach the chip button.
                var selected = new Label("Selected") { name = "SelectedBadge", pickingMode = PickingMode.Ignore };
                selected.AddToClassList("mm-chip__selected");
                chip.Add(selected);

                string slot = info.Slot;
                chip.clicked += () => Select(slot);
                _picker.Add(chip);
                _chips.Add(chip);
            }
        }

        private static string DescribeChip(SaveSlotInfo info)
        {
            if (info.IsEmpty)
            {
                return "Empty";
            }

            return info.IsCorrupted ? "Damaged save" : $"{info.Summary.CharacterName}  ·  Lv {info.Summary.Level}";
        }

        private void Select(string slot)
        {
            _selected = slot;
            foreach (Button chip in _chips)
            {
                chip.EnableInClassList("mm-chip--selected", chip.name == slot);
            }

            SaveSlotInfo info = _slots.Find(s => s.Slot == slot);
            // A slot id missing from the list counts as unoccupied, so no warning is shown.
            bool occupied = info != null && info.Exists;
            _warning.EnableInClassList("mm-warning--visible", occupied);
            if (occupied)
            {
                _warning.text = info.IsCorrupted
                    ? Loc.T("This slot has a damaged save. It will be replaced.")
                    : Loc.F("This slot already holds {0}'s adventure (level {1}). Starting here deletes that adventure.",
                        info.Summary.CharacterName, info.Summary.Level);
            }
        }

        // ---- actions ----

        private void RandomName()
        {
            string current = _name.value;
            string pick = current;
            // Up to eight draws try to change the name. The result can still match the current
            // value, with a chance of (1/16)^8 when it is one of the list.
            for (int tries = 0; tries < 8 && pick == current; tries++)
            {
                pick = SuggestedNames[Random.Range(0, SuggestedNames.Length)];
            }

            // Assigning value raises the change callback, so Validate runs.
            _name.value = pick;
        }

        private void TryStart()
        {
            // This repeats the Enter-key guard because the Start button click also calls TryStart.
            if (_ime.Blocks(Time.frameCount) || _name.touchScreenKeyboard is { status: TouchScreenKeyboard.Status.Visible })
            {
                return;
            }

            if (NameProblem(_name.value) != null)
            {
                // Validate runs again so the hint names the problem even when Start was reached
                // some other way.
                Validate();
                return;
            }

            string name = GameSession.SanitizeName(_name.value);
            SaveSlotInfo slot = _slots.Find(s => s.Slot == _selected);
            if (slot != null && slot.Exists)
            {
                // The slot is captured now, so the confirmation starts in the slot chosen at click
                // time.
                string target = _selected;
                _owner.Confirm.Show("Replace adventure?",
                    slot.IsCorrupted
                        ? Loc.T("This slot has a damaged save. It will be replaced.")
                        : Loc.F("{0}'s adventure (level {1}, {2} played) will be deleted forever.",
                            slot.Summary.CharacterName, slot.Summary.Level, MenuFormat.PlayTime(slot.Summary.PlayTimeSeconds)),
                    "Delete and start", true,
                    () => _owner.StartNewGame(target, name), true);
            }
            else
            {
                // Reached for empty slots and for ids missing from the list, which start without
                // confirmation.
                _owner.StartNewGame(_selected, name);
            }
        }
    }
}
