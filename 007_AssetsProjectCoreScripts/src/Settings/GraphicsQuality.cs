using System;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Settings
{
    /// <summary>
    /// Graphics tier choice. The numbers are stored in the save file,
    /// so never re-order them: Low = 0, Medium = 1, High = 2.
    /// Apply the choice with <see cref="SettingsService.ApplyGraphics"/>.
    /// </summary>
    public static class GraphicsQuality
    {
        /// <summary>
        /// These values are written to the save file, so changing them changes the meaning of
        /// existing saves.
        /// </summary>
        public const int Low = 0;
        public const int Medium = 1;
        public const int High = 2;

        /// <summary>Increment when tier rules change and existing saves deserve a new default.</summary>
        public const int SettingsVersion = 1;

        /// <summary>
        /// Any value other than Low or High, including out-of-range ones, is labelled "Medium".
        /// </summary>
        public static string Label(int level)
        {
            switch (level)
            {
                case Low: return "Low";
                case High: return "High";
                default: return "Medium";
            }
        }

        /// <summary>Recommends a tier from the current device and display resolution.</summary>
        public static int RecommendedLevel()
        {
            Resolution resolution = Screen.currentResolution;
            return Recommend(
                SystemInfo.graphicsDeviceName,
                SystemInfo.graphicsMemorySize, SystemInfo.systemMemorySize,
                SystemInfo.processorCount, SystemInfo.graphicsShaderLevel,
                resolution.width, resolution.height);
        }

        /// <summary>Deliberately conservative: a Low start is easy to raise later.</summary>
        public static int Recommend(string gpuName, int videoMemoryMb, int systemMemoryMb,
            int processorCount, int shaderLevel, int width, int height)
        {
            // A null name becomes empty, which counts as an unknown device and always lands on Low
            // below.
            string gpu = (gpuName ?? string.Empty).ToLowerInvariant();
            // && binds tighter than ||, so "intel" counts unless "arc" is also present, and
            // "radeon vega" counts only together with "graphics".
            bool integratedGpu = gpu.Contains("intel") && !gpu.Contains("arc") ||
                                 gpu.Contains("radeon graphics") || gpu.Contains("radeon(tm) graphics") ||
                                 gpu.Contains("radeon(tm) vega") || gpu.Contains("radeon vega") && gpu.Contains("graphics") ||
                                 gpu.Contains("radeon 610m") || gpu.Contains("radeon 660m") || gpu.Contains("radeon 680m") ||
                                 gpu.Contains("radeon 740m") || gpu.Contains("radeon 760m") || gpu.Contains("radeon 780m") ||
                                 gpu.Contains("radeon 880m") || gpu.Contains("radeon 890m");
            if (string.IsNullOrWhiteSpace(gpu) || gpu.Contains("basic render") || gpu.Contains("llvmpipe") ||
                gpu.Contains("null") || integratedGpu || videoMemoryMb < 1792 || systemMemoryMb < 7680 ||
                processorCount < 4 || shaderLevel < 45)
            {
                return Low;
            }
            int level = videoMemoryMb >= 3840 && systemMemoryMb >= 7680 && processorCount >= 4 ? High : Medium;
            // The product is taken as long so it cannot overflow int. Example: 3840x2160 is
            // 8,294,400 pixels and drops one tier (High to Medium, Medium to Low); 1920x1080 is
            // 2,073,600 and keeps it.
            if ((long)width * height > 3686400L)
            {
                level--;
            }
            return Math.Max(Low, level);
        }

        /// <summary>Saves from before graphics tiers had quality numbers are migrated once.</summary>
        public static bool Migrate(GameSettings settings, int recommendedLevel)
        {
            bool migratedVersion = settings.qualitySettingsVersion < SettingsVersion;
            if (migratedVersion)
            {
                // On a version bump the saved tier is thrown away and replaced by the
                // recommendation.
                settings.qualityLevel = Mathf.Clamp(recommendedLevel, Low, High);
                settings.qualitySettingsVersion = SettingsVersion;
            }
            // The clamp runs on every load, so an out-of-range saved value becomes Low or High.
            // The return is true only on a version bump, which tells the caller to re-save.
            settings.qualityLevel = Mathf.Clamp(settings.qualityLevel, Low, High);
            return migratedVersion;
        }
    }
}
