/*
 * Connects the graphics controls of a settings section to the shared Draft settings object.
 * BuildUI finds the resolution, display mode, quality, frame rate and vsync controls, fills their
 * choices and registers callbacks that write the picked value into Draft and call NotifyChanged.
 * LoadFromDraft goes the other way and sets each control from Draft. Both use the resolutions list
 * built in BuildUI, so BuildUI must run before LoadFromDraft. Turning vsync on disables the frame
 * rate dropdown.
 */
using System.Collections.Generic;
using System.Linq;
using Assets.Project.Core.Scripts.Localization;
using Assets.Project.Core.Scripts.Settings;
using Assets.Project.UI.Scripts.Windows.Common;
using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.Windows.PauseMenu
{
    public class GraphicsSettingsPanel : SettingsSectionPanel
    {
        public override string Title =>  "Graphics";

        private DropdownField resolutionDropdown;
        private DropdownField displayModeDropdown;
        private DropdownField qualityDropdown;
        private DropdownField frameRateDropdown;
        private Toggle vSyncToggle;

        // Current display's supported modes, best refresh rate per
        // unique width x height
        private List<Resolution> resolutions;

        /// <summary>
        /// A dropdown index is used directly as a position in this array, so its order must match
        /// DisplayModeLabels entry for entry.
        /// </summary>
        private static readonly FullScreenMode[] DisplayModes =
        {
            FullScreenMode.ExclusiveFullScreen,
            FullScreenMode.FullScreenWindow,
            FullScreenMode.Windowed
        };

        private static readonly string[] DisplayModeLabels =
        {
            "Fullscreen",
            "Borderless fullscreen",
            "Windowed"
        };

        // -1 = unlimited
        private static readonly int[] FrameRateOptions = { -1, 30, 60, 120, 144, 240 };

        /// <summary>
        /// This subscription is paired with the unsubscribe in OnDisable, so a disabled panel gets
        /// no language-change calls.
        /// </summary>
        private void OnEnable()
        {
            Loc.Changed += RefreshQualityLabel;
        }

        private void OnDisable()
        {
            Loc.Changed -= RefreshQualityLabel;
        }

        /// <summary>
        /// Only the callback is reassigned here, so the selected text is expected to be redrawn in
        /// the new language when the callback is set. The null check covers a language change that
        /// arrives before BuildUI has run.
        /// </summary>
        private void RefreshQualityLabel()
        {
            if (qualityDropdown != null)
                qualityDropdown.formatSelectedValueCallback = FormatQuality;
        }

        protected override void BuildUI()
        {
            // Every control found here is null-checked before it is used below, so the section
            // still builds when one is absent.
            resolutionDropdown = Require<DropdownField>("ResolutionDropdown");
            displayModeDropdown = Require<DropdownField>("DisplayModeDropdown");
            qualityDropdown = Require<DropdownField>("QualityDropdown");
            frameRateDropdown = Require<DropdownField>("FrameRateDropdown");
            vSyncToggle = Require<Toggle>("VSyncToggle");
            ArrowStepper.Bind(resolutionDropdown);
            ArrowStepper.Bind(displayModeDropdown);
            ArrowStepper.Bind(qualityDropdown);
            ArrowStepper.Bind(frameRateDropdown);
            ArrowStepper.Bind(vSyncToggle);

            // The list is built before the dropdown null check, so resolutions is never null
            // later. It always holds at least one entry.
            BuildResolutionList();
            if (resolutionDropdown != null)
            {
                RefreshResolutionChoices();
                resolutionDropdown.RegisterValueChangedCallback(_ =>
                {
                    // The clamp turns an index of -1 (no selection) into 0. Because the list is
                    // never empty, the upper bound is never negative.
                    int index = Mathf.Clamp(resolutionDropdown.index, 0, resolutions.Count - 1);
                    Resolution resolution = resolutions[index];
                    // Choosing a size that Draft already holds, as LoadFromDraft does through the
                    // index setter, returns here without calling NotifyChanged.
                    if (resolution.width == Draft.resolutionWidth
                        && resolution.height == Draft.resolutionHeight)
                        return;
                    Draft.resolutionWidth = resolution.width;
                    Draft.resolutionHeight = resolution.height;
                    // The refresh rate is copied from the entry for that size, which is the
                    // highest rate the display listed for it.
                    Draft.refreshRateNumerator = resolution.refreshRateRatio.numerator;
                    Draft.refreshRateDenominator = resolution.refreshRateRatio.denominator;
                    NotifyChanged();
                });
            }

            if (displayModeDropdown != null)
            {
                // The labels are in the same order as DisplayModes, which the index lookup in the
                // callback relies on.
                displayModeDropdown.choices = DisplayModeLabels.ToList();
                displayModeDropdown.RegisterValueChangedCallback(_ =>
                {
                    int index = Mathf.Clamp(displayModeDropdown.index, 0, DisplayModes.Length - 1);
                    Draft.fullScreenMode = (int)DisplayModes[index];
                    NotifyChanged();
                });
            }

            if (qualityDropdown != null)
            {
                // If this returns 1, only the second of the three entries gets the "
                // (Recommended)" suffix. A value outside 0 to 2 marks no entry.
                int recommended = GraphicsQuality.RecommendedLevel();
                qualityDropdown.choices = Enumerable.Range(0, 3)
                    .Select(level => level == recommended
                                     ? $"{GraphicsQuality.Label(level)} quality (Recommended)"
                                     : $"{GraphicsQuality.Label(level)} quality")
                    .ToList();
                // Both the open list and the closed selected value
                // are shown through FormatQuality
                qualityDropdown.formatListItemCallback = FormatQuality;
                qualityDropdown.formatSelectedValueCallback = FormatQuality;
                qualityDropdown.AddToClassList("no-loc");
                qualityDropdown.RegisterValueChangedCallback(_ =>
                {
                    // The clamp keeps the level within the three choices built above.
                    Draft.qualityLevel = Mathf.Clamp(qualityDropdown.index, 0, 2);
                    NotifyChanged();
                });
            }

            if (frameRateDropdown != null)
            {
                // The entry -1 shows as "Unlimited", and 144 shows as "144 FPS".
                frameRateDropdown.choices = FrameRateOptions
                    .Select(fps => fps < 0 ? "Unlimited" : $"{fps} FPS")
                    .ToList();
                frameRateDropdown.RegisterValueChangedCallback(_ =>
                {
                    int index = Mathf.Clamp(frameRateDropdown.index, 0, FrameRateOptions.Length - 1);
                    Draft.targetFrameRate = FrameRateOptions[index];
                    NotifyChanged();
                });
            }

            if (vSyncToggle != null)
            {
                vSyncToggle.RegisterValueChangedCallback(evt =>
                {
                    // Draft stores vsync as a count of 1 or 0. The frame rate dropdown is
                    // re-enabled or disabled right away.
                    Draft.vSyncCount = evt.newValue ? 1 : 0;
                    UpdateFrameRateEnabledState();
                    NotifyChanged();
                });
            }
        }

        /// <summary>
        /// Values are set through the normal index and value setters, so the callbacks registered
        /// in BuildUI may run during loading.
        /// </summary>
        protected override void LoadFromDraft()
        {
            if (resolutionDropdown != null && resolutions.Count > 0)
            {
                int index = resolutions.FindIndex(r =>
                    r.width == Draft.resolutionWidth && r.height == Draft.resolutionHeight);
                // Windowed mode with a saved resolution the current
                // display doesn't list: add it with the saved refresh
                // rate and re-sort by width, then height
                if (index < 0
                    && Draft.FullScreenMode == FullScreenMode.Windowed
                    && Draft.resolutionWidth > 0
                    && Draft.resolutionHeight > 0)
                {
                    // For example, a saved windowed size of 1000 x 700 that the display doesn't
                    // list is added with the saved refresh rate, so it can be shown and selected.
                    resolutions.Add(new Resolution
                    {
                        width = Draft.resolutionWidth,
                        height = Draft.resolutionHeight,
                        refreshRateRatio = Draft.RefreshRate
                    });
                    resolutions = resolutions
                        .OrderBy(r => r.width)
                        .ThenBy(r => r.height)
                        .ToList();
                    // The labels are rebuilt after sorting so that dropdown positions match
                    // positions in resolutions again.
                    RefreshResolutionChoices();
                    index = resolutions.FindIndex(r =>
                        r.width == Draft.resolutionWidth && r.height == Draft.resolutionHeight);
                }
                // If there is no match, the current screen size is tried. If that fails too, the
                // clamp below falls back to the first, smallest entry.
                if (index < 0)
                    index = resolutions.FindIndex(r =>
                        r.width == Screen.width && r.height == Screen.height);
                resolutionDropdown.index = Mathf.Clamp(index, 0, resolutions.Count - 1);
            }

            if (displayModeDropdown != null)
            {
                int index = System.Array.IndexOf(DisplayModes, Draft.FullScreenMode);
                // An unknown saved mode shows as index 1, borderless fullscreen.
                displayModeDropdown.index = index < 0 ? 1 : index;
            }

            if (qualityDropdown != null)
                qualityDropdown.index = Mathf.Clamp(Draft.qualityLevel, 0, 2);

            if (frameRateDropdown != null)
            {
                int index = System.Array.IndexOf(FrameRateOptions, Draft.targetFrameRate);
                // An unlisted saved rate, such as 75, shows as index 0, "Unlimited".
                frameRateDropdown.index = index < 0 ? 0 : index;
            }

            if (vSyncToggle != null)
                vSyncToggle.value = Draft.vSyncCount > 0;

            // This runs after the vsync toggle is set, so the frame rate dropdown's enabled state
            // matches the loaded value.
            UpdateFrameRateEnabledState();
        }

        // Unique width x height pairs, keeping the highest refresh
        // rate per pair
        private void BuildResolutionList()
        {
            // The dictionary is keyed by size, so each width x height pair ends up as one entry.
            Dictionary<(int width, int height), Resolution> byResolution
                = new Dictionary<(int width, int height), Resolution>();
            foreach (Resolution resolution in Screen.resolutions)
            {
                (int width, int height) key = (resolution.width, resolution.height);
                // If 1920 x 1080 appears at 60 Hz and again at 144 Hz, the 144 Hz entry replaces
                // the 60 Hz one and is kept.
                if (!byResolution.TryGetValue(key, out Resolution existing)
                    || resolution.refreshRateRatio.value > existing.refreshRateRatio.value)
                {
                    byResolution[key] = resolution;
                }
            }
            resolutions = byResolution.Values
                .OrderBy(r => r.width)
                .ThenBy(r => r.height)
                .ToList();
            // If the display lists no modes, one entry is made from the current screen, so the
            // index math never works on an empty list.
            if (resolutions.Count == 0)
            {
                resolutions.Add(new Resolution
                {
                    width = Screen.width,
                    height = Screen.height,
                    refreshRateRatio = Screen.currentResolution.refreshRateRatio
                });
            }
        }

        private void RefreshResolutionChoices()
        {
            // A 1920 x 1080 entry at 59.94 Hz is shown as "1920 x 1080  (60 Hz)" after rounding.
            resolutionDropdown.choices = resolutions
                .Select(r => $"{r.width} x {r.height}  ({Mathf.RoundToInt((float)r.refreshRateRatio.value)} Hz)")
                .ToList();
        }

        // Translated text when the key has a translation, otherwise
        // the English label without " quality"
        private static string FormatQuality(string source)
        {
            // An empty or null item formats as an empty string.
            if (string.IsNullOrEmpty(source))
                return string.Empty;
            string text = Loc.T(source);
            // A result equal to the source counts as untranslated. Then only " quality" is
            // removed, so "X quality (Recommended)" becomes "X (Recommended)".
            return text != source ? text : source.Replace(" quality", string.Empty);
        }

        private void UpdateFrameRateEnabledState()
        {
            if (frameRateDropdown == null)
                return;
            // A missing toggle counts as vsync off, which leaves the frame rate dropdown enabled.
            bool vSyncOn = vSyncToggle != null && vSyncToggle.value;
            frameRateDropdown.SetEnabled(!vSyncOn);
        }
    }
}
