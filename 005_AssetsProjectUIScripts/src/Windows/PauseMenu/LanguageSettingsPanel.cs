using System.Collections.Generic;
using System.Linq;
using Assets.Project.Core.Scripts.Localization;
using Assets.Project.UI.Scripts.Windows.Common;
using UnityEngine;
using UnityEngine.UIElements;
using Loc = Assets.Project.Core.Scripts.Localization.Loc;

namespace Assets.Project.UI.Scripts.Windows.PauseMenu
{
    // Settings section with a single choice: the language.
    public class LanguageSettingsPanel : SettingsSectionPanel
    {
        public override string Title => "Language";

        // Root is built in code instead of from the asset.
        protected override VisualElement CreateRoot(VisualTreeAsset asset)
        {
            // The asset argument is not used; the whole panel is built in code below.
            VisualElement root = new VisualElement { name = "LanguagePanel" };
            root.AddToClassList("settings-section");
            return root;
        }

        private DropdownField languageDropdown;

        protected override void BuildUI()
        {
            var row = new VisualElement();
            row.AddToClassList("settings-row");

            var label = new Label("Language");
            label.AddToClassList("settings-label");
            row.Add(label);

            languageDropdown = new DropdownField { name = "LanguageDropdown" };
            languageDropdown.AddToClassList("settings-control");
            // Choices are native language names and must not be translated.
            languageDropdown.AddToClassList("no-loc");
            row.Add(languageDropdown);

            panelElement.Add(row);

            ArrowStepper.Bind(languageDropdown);

            // Draft stores the language code, not the displayed name. Loc.Languages must be
            // non-empty for the lookup.
            languageDropdown.RegisterValueChangedCallback(_ =>
            {
                IReadOnlyList<Loc.Language> languages = Loc.Languages;
                int index = Mathf.Clamp(languageDropdown.index, 0, languages.Count - 1);
                Draft.language = languages[index].Code;
                NotifyChanged();
            });
        }

        protected override void LoadFromDraft()
        {
            IReadOnlyList<Loc.Language> languages = Loc.Languages;
            // Native names are the right labels here: show the actual
            // language names, not whatever language is active right now
            languageDropdown.choices = languages.Select(l => l.NativeName).ToList();

            // An unknown saved code falls back to the first language
            // rather than to "no selection"
            string code = Loc.CanonicalCode(Draft.language);
            int index = -1;
            // There is no break, so with duplicate codes the last match wins.
            for (int i = 0; i < languages.Count; i++)
            {
                if (string.Equals(languages[i].Code, code, System.StringComparison.OrdinalIgnoreCase))
                    index = i;
            }
            // Choices are rebuilt on every load. Setting the value without notify means loading
            // never writes Draft or calls NotifyChanged. This needs at least one language.
            languageDropdown.SetValueWithoutNotify(languageDropdown.choices[index < 0 ? 0 : index]);
        }
    }
}
