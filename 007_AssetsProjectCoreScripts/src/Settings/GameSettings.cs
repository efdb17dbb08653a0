/*
 * Holds the player's persisted display, quality, audio, input-binding, vibration and language
 * choices as one serializable object. CreateDefault seeds a fresh set from the current screen and
 * the recommended quality level, and Clone gives a separate copy to edit. HasSameValues compares
 * two sets field by field, with a tolerance for float volumes and with equivalent empty binding
 * JSON treated as equal, so a caller can tell whether anything worth saving changed.
 */
using System;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Settings
{
    [Serializable]
    public class GameSettings
    {
        /// <summary>
        /// CreateDefault sets this to 1, but HasSameValues does not compare it, so two sets that
        /// differ only here count as the same.
        /// </summary>
        public int qualitySettingsVersion;

        public static GameSettings CreateDefault()
        {
            var settings = new GameSettings();
            var native = Screen.currentResolution;
            // When the reported resolution has a zero side, the field initializers are kept:
            // 1920×1080 at 60/1.
            if (native.width > 0 && native.height > 0)
            {
                settings.resolutionWidth = native.width;
                settings.resolutionHeight = native.height;
                settings.refreshRateNumerator = native.refreshRateRatio.numerator;
                settings.refreshRateDenominator = native.refreshRateRatio.denominator;
            }

            settings.qualityLevel = GraphicsQuality.RecommendedLevel();
            settings.qualitySettingsVersion = 1;
            return settings;
        }

        public GameSettings Clone()
        {
            // This is a shallow copy. Every field is a value type or an immutable string, so
            // changing the copy's fields leaves the original untouched.
            return (GameSettings)MemberwiseClone();
        }

        /// <summary>
        /// This field is not persisted and HasSameValues ignores it. Clone still carries over its
        /// current count.
        /// </summary>
        [NonSerialized]
        public int windowResizeCount;

        /// <summary>Whether every persisted setting matches the other's.</summary>
        public bool HasSameValues(GameSettings other)
        {
            if (other == null)
            {
                return false;
            }

            // Refresh rate is read through the RefreshRate property, so a stored 0/0 compares
            // equal to 60/1. Language ignores case, so "pt" and "PT" match, and two nulls also
            // match.
            return resolutionWidth == other.resolutionWidth
                   && resolutionHeight == other.resolutionHeight
                   && RefreshRate.numerator == other.RefreshRate.numerator
                   && RefreshRate.denominator == other.RefreshRate.denominator
                   && fullScreenMode == other.fullScreenMode
                   && qualityLevel == other.qualityLevel
                   && vSyncCount == other.vSyncCount
                   && targetFrameRate == other.targetFrameRate
                   && SameVolume(masterVolume, other.masterVolume)
                   && SameVolume(musicVolume, other.musicVolume)
                   && SameVolume(sfxVolume, other.sfxVolume)
                   && muted == other.muted
                   && NormalizedOverrides(inputBindingOverridesJson) == NormalizedOverrides(other.inputBindingOverridesJson)
                   && vibration == other.vibration
                   && string.Equals(language, other.language, StringComparison.OrdinalIgnoreCase);
        }

        private static bool SameVolume(float a, float b)
        {
            // Volumes less than 0.001 apart count as equal: 0.8 and 0.8005 match, but 0.8 and
            // 0.802 do not.
            return Math.Abs(a - b) < 0.001f;
        }

        private static string NormalizedOverrides(string json)
        {
            // Null, empty and whitespace-only JSON all collapse to the empty string, the same
            // result the empty bindings object gives below.
            if (string.IsNullOrWhiteSpace(json))
            {
                return string.Empty;
            }

            // An empty override ({"bindings":[]}, or the same written with whitespace) is the same
            // save state as none at all. Strip whitespace before comparing, then treat the two
            // empty serializations as equal.
            var compact = new System.Text.StringBuilder(json.Length);
            foreach (char ch in json)
            {
                if (!char.IsWhiteSpace(ch))
                {
                    compact.Append(ch);
                }
            }

            string text = compact.ToString();
            return text == "{\"bindings\":[]}" ? string.Empty : text;
        }

        public int resolutionWidth = 1920;
        public int resolutionHeight = 1080;
        public uint refreshRateNumerator = 60;
        public uint refreshRateDenominator = 1;
        public int fullScreenMode = (int)FullScreenMode.FullScreenWindow;
        public int qualityLevel = 1;
        public int vSyncCount = 1;
        public int targetFrameRate = -1;
        [Range(0f, 1f)] public float masterVolume = 1f;
        [Range(0f, 1f)] public float musicVolume = 0.8f;
        [Range(0f, 1f)] public float sfxVolume = 0.8f;
        public string inputBindingOverridesJson = string.Empty;
        public bool vibration = true;
        public bool muted;
        public string language = "pt";

        /// <summary>
        /// A stored 0 in either part reads as the 60/1 default, so a zeroed ratio never reaches
        /// callers.
        /// </summary>
        public RefreshRate RefreshRate => new RefreshRate
        {
            numerator = refreshRateNumerator == 0 ? 60 : refreshRateNumerator,
            denominator = refreshRateDenominator == 0 ? 1 : refreshRateDenominator
        };

        /// <summary>
        /// fullScreenMode is stored as an int field, and this casts it back to Unity's enum without
        /// any range check.
        /// </summary>
        public FullScreenMode FullScreenMode => (FullScreenMode)fullScreenMode;

        public float GetEffectiveVolume(float channelVolume)
        {
            // Mute overrides everything. Otherwise both volumes are clamped to 0–1 and multiplied:
            // music 0.8 with master 0.5 gives 0.4, and a channel value of 1.3 counts as 1.
            return muted ? 0f : Mathf.Clamp01(channelVolume) * Mathf.Clamp01(masterVolume);
        }
    }
}
