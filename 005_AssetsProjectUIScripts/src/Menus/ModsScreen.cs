/*
 * Builds the main menu's mod manager screen from ModManager's mod list and keeps it in step after
 * changes. The constructor finds named elements under the given root and wires the back,
 * open-folder and reload buttons. OnShow sets the hint text and calls Build, which clears the
 * scroll view and adds one row per mod plus a summary line. A non-core row's switch changes that
 * mod's enabled setting through ModManager, reloads every mod and rebuilds the list. It then asks
 * the owning menu controller to refresh its footer and save list.
 */
using System.IO;
using Assets.Project.Core.Scripts.Localization;
using Assets.Project.Core.Scripts.Modding;
using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.Menus
{
    /// <summary>
    /// Mod manager: the list of mods that were discovered — the enabled/disabled
    /// switch, the mods folder and reload.
    /// </summary>
    public sealed class ModsScreen
    {
        private readonly MainMenuController _owner;
        private readonly ScrollView _list;
        private readonly Label _summary;
        private readonly Label _note;
        private readonly Button _back;

        public ModsScreen(VisualElement root, MainMenuController owner)
        {
            _owner = owner;

            _list = root.Q<ScrollView>("ModList");
            _summary = root.Q<Label>("ModsSummary");
            _note = root.Q<Label>("ModsNote");
            _back = root.Q<Button>("ModsBackButton");

            _back.clicked += owner.BackToTitle;
            root.Q<Button>("OpenModsFolderButton").clicked += OpenFolder;
            root.Q<Button>("ReloadModsButton").clicked += () => ReloadAndRefresh("Mods reloaded from disk.");
        }

        public void OnShow()
        {
            _note.text = "Put mods in the mods folder and click Reload. Full guide: MODDING.md.";
            Build();
        }

        /// <summary>
        /// Focuses the first switch in the list. Only non-core rows get an "mm-switch" button, so
        /// with no installed mods the back button is focused instead.
        /// </summary>
        public void Focus()
        {
            (_list.Q<Button>(null, "mm-switch") ?? _back).Focus();
        }

        private void Build()
        {
            // Build runs on every show and after every reload, so the old rows are cleared first
            // or they would pile up.
            _list.Clear();

            int installed = 0;

            // Every mod, core included, gets a row, but only non-core mods count toward
            // "installed" and the empty-list hint.
            foreach (ModInfo mod in ModManager.AllMods)
            {
                if (!mod.IsCore)
                {
                    installed++;
                }

                _list.Add(BuildRow(mod));
            }

            if (installed == 0)
            {
                Label empty = new Label("No mods installed yet. Open the mods folder, put the mod's folder inside and click Reload.");
                empty.AddToClassList("mm-muted");
                empty.style.marginTop = 6f;
                _list.Add(empty);
            }

            // One is taken off the active count. With three active entries the summary reads "2
            // ACTIVE MODS". The plural S is dropped only when a count is exactly 1.
            int active = ModManager.ActiveMods.Count - 1;
            _summary.text = string.Concat(active, " ACTIVE MOD", active == 1 ? "" : "S",
                "  ·  ", installed, " MOD", installed == 1 ? "" : "S", " INSTALLED");
        }

        private VisualElement BuildRow(ModInfo mod)
        {
            VisualElement row = new VisualElement();
            row.AddToClassList("mm-mod");
            // Failed mods get an extra modifier class on the whole row.
            row.EnableInClassList("mm-mod--failed", mod.State == ModState.Failed);

            VisualElement body = new VisualElement();
            body.AddToClassList("mm-mod__body");

            VisualElement titleRow = new VisualElement();
            titleRow.AddToClassList("mm-mod__title-row");
            titleRow.Add(Text(mod.Manifest.DisplayName, "mm-mod__name"));
            body.Add(titleRow);

            // A blank author adds nothing, so id "foo" at version 1.0 gives the meta line "foo  ·
            // v1.0".
            string by = string.IsNullOrWhiteSpace(mod.Manifest.Author) ? "" : "  ·  " + Loc.F("by {0}", mod.Manifest.Author);
            body.Add(Text(mod.Id + "  ·  v" + mod.Version + by, "mm-mod__meta"));

            if (!string.IsNullOrWhiteSpace(mod.Manifest.Description))
            {
                body.Add(Text(mod.Manifest.Description, "mm-mod__description"));
            }

            foreach (string problem in mod.Problems)
            {
                body.Add(Text("• " + problem, "mm-mod__problem"));
            }

            row.Add(body);
            row.Add(StateBadge(mod));

            if (!mod.IsCore)
            {
                // Any state other than Disabled, Failed included, shows the switch as on, so
                // clicking a failed mod turns it off.
                bool enabled = mod.State != ModState.Disabled;
                // The lambda captures the target value computed at build time. This stays correct
                // because every toggle rebuilds all rows.
                row.Add(Switch(enabled, () => Toggle(mod, !enabled)));
            }

            return row;
        }

        /// <summary>
        /// Maps a mod to badge text and a colour modifier. Core mods get no modifier, and any state
        /// outside Disabled, Failed and Active shows a dash styled as off.
        /// </summary>
        private static Label StateBadge(ModInfo mod)
        {
            string text;
            string state;

            if (mod.IsCore)
            {
                text = "BASE GAME";
                state = null;
            }
            else if (mod.State == ModState.Disabled)
            {
                text = "OFF";
                state = "mm-badge--off";
            }
            else if (mod.State == ModState.Failed)
            {
                text = "WITH ERRORS";
                state = "mm-badge--error";
            }
            else if (mod.State == ModState.Active)
            {
                text = "ACTIVE";
                state = "mm-badge--ok";
            }
            else
            {
                text = "—";
                state = "mm-badge--off";
            }

            Label badge = Text(text, "mm-badge");
            if (state != null)
            {
                badge.AddToClassList(state);
            }

            return badge;
        }

        private static Button Switch(bool on, System.Action onClick)
        {
            Button button = new Button(onClick);
            button.AddToClassList("mm-switch");
            button.EnableInClassList("mm-switch--on", on);
            button.tooltip = on ? "Turn off" : "Turn on";

            // The knob ignores pointer picking, so clicks land on the button and fire its handler.
            VisualElement knob = new VisualElement { pickingMode = PickingMode.Ignore };
            knob.AddToClassList("mm-switch__knob");
            button.Add(knob);

            return button;
        }

        private void Toggle(ModInfo mod, bool enable)
        {
            // The setting is changed before Reload runs, and the status message names the mod by
            // its display name.
            ModManager.SetModEnabled(mod.Id, enable);
            ReloadAndRefresh(enable ? "\"" + mod.Manifest.DisplayName + "\" turned on." : "\"" + mod.Manifest.DisplayName + "\" turned off.");
        }

        private void ReloadAndRefresh(string message)
        {
            ModManager.Reload();
            Build();

            // The error count is read from ModManager.Log after the reload and appended to the
            // message only when it is above zero.
            int errors = ModManager.Log.ErrorCount;
            _note.text = errors > 0
                ? message + " " + errors.ToString() + " error(s) while loading — see the details in the flagged mods and in the log."
                : message;

            // Once the list is rebuilt, the owner's footer and save list are refreshed too.
            _owner.RefreshFooter();
            _owner.RefreshSaves();
        }

        private static void OpenFolder()
        {
            string folder = ModPaths.UserModsFolder;
            // CreateDirectory makes the folder if it is missing, so there is always something for
            // the system to open.
            Directory.CreateDirectory(folder);
            Application.OpenURL("file:///" + folder.Replace('\\', '/'));
        }

        /// <summary>
        /// Shared helper that makes a label with one style class, used for every text element on
        /// this screen.
        /// </summary>
        private static Label Text(string text, string className)
        {
            Label label = new Label(text);
            label.AddToClassList(className);
            return label;
        }
    }
}
