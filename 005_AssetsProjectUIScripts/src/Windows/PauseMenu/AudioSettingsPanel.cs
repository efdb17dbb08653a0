/*
 * Binds three volume sliders and a mute toggle to the shared Draft settings object. Each slider
 * change is clamped to 0–1, stored in its own Draft field, shown as a whole-percent label and
 * passed to SettingsService.PreviewAudio, after which NotifyChanged is raised. LoadFromDraft
 * pushes Draft back into the controls, and DiscardPreview asks SettingsService to reapply its
 * audio values. Muting only disables the sliders, so the stored volumes survive an unmute.
 */
using Assets.Project.Core.Scripts;
using Assets.Project.Core.Scripts.Settings;
using Assets.Project.UI.Scripts.Windows.Common;
using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.Windows.PauseMenu
{
    /// <summary>
    /// Volume sliders + mute. Every change writes through to the audio mixer immediately so the
    /// sliders themselves are the preview — Cancel just reapplies the saved values.
    /// </summary>
    public class AudioSettingsPanel : SettingsSectionPanel
    {
        public override string Title => "Audio";

        private Slider masterSlider;
        private Slider musicSlider;
        private Slider sfxSlider;
        private Toggle muteToggle;
        private Label masterValueLabel;
        private Label musicValueLabel;
        private Label sfxValueLabel;

        protected override void BuildUI()
        {
            masterSlider = Require<Slider>("MasterVolumeSlider");
            musicSlider = Require<Slider>("MusicVolumeSlider");
            sfxSlider = Require<Slider>("SFXVolumeSlider");
            muteToggle = Require<Toggle>("MuteToggle");
            masterValueLabel = Require<Label>("MasterVolumeValue");
            musicValueLabel = Require<Label>("MusicVolumeValue");
            sfxValueLabel = Require<Label>("SFXVolumeValue");

            // Each binding receives a setter for its own Draft field, so one callback body serves
            // all three sliders.
            BindVolumeSlider(masterSlider, masterValueLabel, value => Draft.masterVolume = value);
            BindVolumeSlider(musicSlider, musicValueLabel, value => Draft.musicVolume = value);
            BindVolumeSlider(sfxSlider, sfxValueLabel, value => Draft.sfxVolume = value);

            // A step of 0.05 on a 0–1 slider is five points on the percentage label.
            ArrowStepper.Bind(masterSlider, 0.05f);
            ArrowStepper.Bind(musicSlider, 0.05f);
            ArrowStepper.Bind(sfxSlider, 0.05f);
            ArrowStepper.Bind(muteToggle);

            if (muteToggle != null)
            {
                muteToggle.RegisterValueChangedCallback(evt =>
                {
                    Draft.muted = evt.newValue;
                    // Only Draft.muted changes here; the slider values stay in Draft, so unmuting
                    // brings back the same levels.
                    UpdateSlidersEnabledState();
                    PreviewAudio();
                    NotifyChanged();
                });
            }
        }

        protected override void LoadFromDraft()
        {
            // Assigning value raises the change callbacks when it differs, so loading also runs
            // the preview and NotifyChanged path for those sliders.
            if (masterSlider != null) masterSlider.value = Draft.masterVolume;
            if (musicSlider != null) musicSlider.value = Draft.musicVolume;
            if (sfxSlider != null) sfxSlider.value = Draft.sfxVolume;
            if (muteToggle != null) muteToggle.value = Draft.muted;

            // Labels are set directly because a slider already holding the Draft value raises no
            // change event and would keep a stale label.
            UpdateValueLabel(masterValueLabel, Draft.masterVolume);
            UpdateValueLabel(musicValueLabel, Draft.musicVolume);
            UpdateValueLabel(sfxValueLabel, Draft.sfxVolume);

            UpdateSlidersEnabledState();
        }

        public override void DiscardPreview()
        {
            // The sliders mutated the mixer as the player dragged them; put the saved values back.
            SettingsService.Instance?.ApplyAudio();
        }

        private void BindVolumeSlider(Slider slider, Label valueLabel, System.Action<float> assign)
        {
            if (slider == null)
            {
                return;
            }

            slider.RegisterValueChangedCallback(evt =>
            {
                // Out-of-range input never reaches Draft; for example 1.2 becomes 1 and shows as
                // 100%.
                var value = Mathf.Clamp01(evt.newValue);
                assign(value);
                UpdateValueLabel(valueLabel, value);
                PreviewAudio();
                NotifyChanged();
            });
        }

        private void PreviewAudio()
        {
            SettingsService.Instance?.PreviewAudio(Draft);
        }

        private static void UpdateValueLabel(Label label, float value01)
        {
            if (label != null)
            {
                // For example 0.456 gives 45.6, which rounds to 46 and displays as "46%".
                label.text = $"{Mathf.RoundToInt(Mathf.Clamp01(value01) * 100f)}%";
            }
        }

        private void UpdateSlidersEnabledState()
        {
            // Without a mute toggle the sliders stay enabled; otherwise they are enabled only
            // while unmuted.
            var enabled = muteToggle == null || !muteToggle.value;
            masterSlider?.SetEnabled(enabled);
            musicSlider?.SetEnabled(enabled);
            sfxSlider?.SetEnabled(enabled);
        }
    }
}
