/*
 * Runs the main-menu save-slot picker. It reads the player's slot infos from SaveService, builds
 * one button card per slot, and shows the selected slot in a detail panel with stats, warnings and
 * Play/Delete buttons. The current slot lives in _selected, which changes through card focus,
 * clicks and refreshes. Clicking an already selected card plays it. Play starts a new game in an
 * empty slot or continues a loadable one through the owner. Delete goes through the owner's
 * confirm dialog, then reloads the slots and keeps the same slot selected if it is still listed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.UIElements;
using Assets.Project.Core.Scripts.Saving;

namespace Assets.Project.UI.Scripts.Menus
{
    /// <summary>
    /// Picker for the player's adventures: a list of save slots plus a detail sheet.
    /// </summary>
    public sealed class LoadGameScreen
    {
        private readonly MainMenuController _owner;
        private readonly VisualElement _list;
        private readonly VisualElement _detail;
        private readonly Label _eyebrow;
        private readonly Label _name;
        private readonly VisualElement _stats;
        private readonly Label _warning;
        private readonly Button _play;
        private readonly Button _delete;
        /// <summary>
        /// Kept in step with _slots by BuildCards; each card's name is its slot id, which is how
        /// Select and Focus find a card.
        /// </summary>
        private readonly List<Button> _cards = new List<Button>();
        /// <summary>
        /// Null until the first Refresh; PlaySelected, AskDelete, CanDelete and SelectedIsEmpty all
        /// read it.
        /// </summary>
        private SaveSlotInfo _selected;
        private List<SaveSlotInfo> _slots = new List<SaveSlotInfo>();

        public LoadGameScreen(VisualElement root, MainMenuController owner)
        {
            _owner = owner;
            _list = root.Q<VisualElement>("SlotList");
            _detail = root.Q<VisualElement>("SlotDetail");
            _eyebrow = root.Q<Label>("DetailEyebrow");
            _name = root.Q<Label>("DetailName");
            // The chosen name is user data, not UI copy — keep it untranslated.
            _name.AddToClassList("no-loc");
            _stats = root.Q<VisualElement>("DetailStats");
            _warning = root.Q<Label>("DetailWarning");
            _play = root.Q<Button>("PlayButton");
            _delete = root.Q<Button>("DeleteButton");
            root.Q<Button>("LoadBackButton").clicked += owner.BackToTitle;
            _play.clicked += PlaySelected;
            _delete.clicked += AskDelete;
        }

        public void OnShow()
        {
            // Selection is not kept here, so each time the screen opens it jumps back to the most
            // recent save.
            Refresh(false);
        }

        public void Focus()
        {
            // Falls back to the first card, and focuses nothing while no cards exist. Focusing a
            // card raises its FocusInEvent, which selects that slot.
            var target = _cards.Find(c => c.name == _selected?.Slot) ?? (_cards.Count > 0 ? _cards[0] : null);
            target?.Focus();
        }

        private void Refresh(bool keepSelection)
        {
            var previous = keepSelection ? _selected?.Slot : null;
            _slots = SaveService.GetSlotInfos(SaveSlots.Player);
            BuildCards();
            // The previous slot may be missing from the reloaded list; Find then gives null and
            // the fallback below runs.
            var next = previous != null ? _slots.Find(s => s.Slot == previous) : null;
            if (next == null)
            {
                var latest = SaveService.MostRecent(SaveSlots.Player);
                // Fallback order: the slot of the most recent player save, otherwise the first
                // slot that exists, otherwise slot zero. This needs at least one slot in _slots.
                // If the latest save's slot is not listed, Find gives null and Select leaves the
                // selection unchanged.
                next = latest == null ? (_slots.Find(s => s.Exists) ?? _slots[0]) : _slots.Find(s => s.Slot == latest.Slot);
            }
            Select(next, true);
        }

        private void BuildCards()
        {
            // Both collections are cleared together so card indexes and names stay in step with
            // the new _slots.
            _list.Clear();
            _cards.Clear();
            foreach (var info in _slots)
            {
                var card = new Button { name = info.Slot };
                card.AddToClassList("mm-slot");
                card.EnableInClassList("mm-slot--empty", info.IsEmpty);
                card.EnableInClassList("mm-slot--broken", info.IsCorrupted);

                var top = new VisualElement();
                top.AddToClassList("mm-slot__top");
                top.Add(Text($"SLOT {SaveSlots.NumberOf(info.Slot)}", "mm-slot__number"));
                var spacer = new VisualElement();
                spacer.AddToClassList("mm-spacer");
                top.Add(spacer);
                // The relative save time appears only on loadable slots; empty and damaged cards
                // have no meaningful timestamp.
                if (info.CanLoad) top.Add(Text(MenuFormat.RelativeTime(info.SavedAtUtc), "mm-slot__when"));
                card.Add(top);

                if (info.IsEmpty)
                {
                    card.Add(Text("Empty slot", "mm-slot__name"));
                    card.Add(Text("Start a new adventure here", "mm-slot__meta"));
                }
                else if (info.IsCorrupted)
                {
                    card.Add(Text("Damaged save", "mm-slot__name"));
                    card.Add(Text("The file and its backup could not be read.", "mm-slot__meta"));
                }
                else
                {
                    var summary = info.Summary;
                    var nameLabel = Text(summary.CharacterName, "mm-slot__name");
                    nameLabel.AddToClassList("no-loc");
                    card.Add(nameLabel);
                    // A null Location becomes an empty segment between the separators.
                    card.Add(Text($"Level {summary.Level}  ·  {summary.Location?.ToUpperInvariant()}  ·  {MenuFormat.PlayTime(summary.PlayTimeSeconds)}", "mm-slot__meta"));
                }

                var captured = info;
                // Pressing a card focuses it, and FocusInEvent selects it before the click fires.
                // So the click needs the selection state recorded at pointer-down, in the
                // trickle-down phase. Example: slot 2 is selected and the player clicks slot 3.
                // The flag is false, so the click only selects slot 3, and a second click plays
                // it.
                bool selectedBeforePointer = false;
                card.RegisterCallback<PointerDownEvent>(_ => selectedBeforePointer = IsSelected(captured), TrickleDown.TrickleDown);
                card.RegisterCallback<FocusInEvent>(_ => Select(captured, true), TrickleDown.NoTrickleDown);
                card.clickable.clickedWithEventInfo += evt =>
                {
                    var pointerOrMouse = evt is IPointerEvent || evt is IMouseEvent;
                    // Keyboard or gamepad submits have no pointer-down, so the selection is
                    // checked at click time instead.
                    var wasSelected = pointerOrMouse ? selectedBeforePointer : IsSelected(captured);
                    // Reset so a stale flag cannot turn a later click into Play.
                    selectedBeforePointer = false;
                    if (wasSelected) PlaySelected();
                    else Select(captured, true);
                };
                _list.Add(card);
                _cards.Add(card);
            }
        }

        private bool IsSelected(SaveSlotInfo info)
        {
            return _selected != null && _selected.Slot == info.Slot;
        }

        private void Select(SaveSlotInfo info, bool animate)
        {
            if (info == null) return;
            // Computed before _selected is overwritten; re-selecting the same slot only refreshes
            // the detail without replaying the fade.
            var changed = _selected == null || _selected.Slot != info.Slot;
            _selected = info;
            foreach (var card in _cards)
                card.EnableInClassList("mm-slot--selected", card.name == info.Slot);
            FillDetail(info);
            if (changed && animate)
            {
                _detail.RemoveFromClassList("is-visible");
                // Removing the class, then adding it again 30 ms later, lets the panel's
                // visibility transition play again for the new slot.
                _detail.schedule.Execute(() => _detail.AddToClassList("is-visible")).ExecuteLater(30);
            }
            else
            {
                _detail.AddToClassList("is-visible");
            }
        }

        private void FillDetail(SaveSlotInfo info)
        {
            // Stats and the warning are reset first because each branch below fills only what
            // applies to its slot state.
            _stats.Clear();
            _warning.RemoveFromClassList("mm-warning--visible");
            var number = SaveSlots.NumberOf(info.Slot);

            if (info.IsEmpty)
            {
                _eyebrow.text = $"SLOT {number}";
                _name.text = "Free";
                AddStat("Status", "No adventure here yet");
                _play.text = "New adventure here";
                _play.SetEnabled(true);
                // An empty slot has nothing to delete; the non-empty branches below restore the
                // button.
                _delete.style.display = DisplayStyle.None;
                return;
            }
            _delete.style.display = DisplayStyle.Flex;

            if (info.IsCorrupted)
            {
                _eyebrow.text = $"SLOT {number}";
                _name.text = "Damaged save";
                ShowWarning("The main file and the backup are unreadable. You can delete it and use the slot again.");
                _play.text = "Play";
                // Damaged saves can only be deleted, so Play stays disabled.
                _play.SetEnabled(false);
                return;
            }

            var summary = info.Summary;
            _eyebrow.text = $"SLOT {number}  ·  SAVED {MenuFormat.RelativeTime(info.SavedAtUtc).ToUpperInvariant()}";
            _name.text = summary.CharacterName;
            AddStat("LEVEL", summary.Level.ToString(CultureInfo.InvariantCulture));
            AddStat("LOCATION", string.IsNullOrWhiteSpace(summary.Location) ? "—" : summary.Location.ToUpperInvariant());
            AddStat("PLAYTIME", MenuFormat.PlayTime(summary.PlayTimeSeconds));
            // A default timestamp means no save time is known. Otherwise it shows in local time
            // with a fixed day/month/year pattern.
            AddStat("LAST SAVE", info.SavedAtUtc == default ? "—" : info.SavedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
            AddStat("VERSION", string.IsNullOrEmpty(info.GameVersion) ? "—" : "v" + info.GameVersion);

            var warnings = new List<string>();
            if (info.UsesBackup) warnings.Add("The main file was damaged; the backup will be used.");
            if (info.MissingMods.Count > 0)
                warnings.Add("Used mods that are not active (" + string.Join(", ", info.MissingMods) + "). Their progress stays stored until the mod is back.");
            // Both warnings can apply at once, so they are joined on separate lines.
            if (warnings.Count > 0) ShowWarning(string.Join("\n", warnings));

            _play.text = "Play";
            _play.SetEnabled(true);
        }

        private void AddStat(string label, string value)
        {
            var item = new VisualElement();
            item.AddToClassList("mm-stat");
            item.Add(Text(label, "mm-stat__label"));
            item.Add(Text(value, "mm-stat__value"));
            _stats.Add(item);
        }

        private void ShowWarning(string text)
        {
            _warning.text = text;
            _warning.AddToClassList("mm-warning--visible");
        }

        private void PlaySelected()
        {
            if (_selected == null) return;
            // Non-empty slots that cannot load, such as damaged ones, do nothing here.
            if (_selected.IsEmpty) _owner.OpenNewGame(_selected.Slot);
            else if (_selected.CanLoad) _owner.ContinueGame(_selected.Slot);
        }

        /// <summary>
        /// Damaged slots count as deletable; only empty slots or no selection block deletion.
        /// </summary>
        public bool CanDelete => _selected != null && !_selected.IsEmpty;

        public void AskDeleteSelected()
        {
            AskDelete();
        }

        public bool SelectedIsEmpty => _selected != null && _selected.IsEmpty;

        private void AskDelete()
        {
            if (_selected == null || _selected.IsEmpty) return;
            // Captured so the confirm callback deletes the slot that was selected when the dialog
            // opened, even if the selection changes meanwhile.
            var target = _selected;
            var subject = target.IsCorrupted ? "this damaged save" : target.Summary.CharacterName + "'s adventure";
            _owner.Confirm.Show("Delete adventure?", $"This deletes {subject} forever. It can't be undone.", "Delete", true, () =>
            {
                SaveService.Delete(target.Slot);
                // After the file is removed, the owner refreshes its own save state, then this
                // screen rebuilds with the selection kept and moves focus back onto a card.
                _owner.RefreshSaves();
                Refresh(true);
                Focus();
            }, false);
        }

        /// <summary>
        /// Builds a label with one style class; all card and stat text goes through this.
        /// </summary>
        private static Label Text(string text, string className)
        {
            var label = new Label(text);
            label.AddToClassList(className);
            return label;
        }
    }
}
