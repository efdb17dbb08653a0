// Stand-in for the Unity engine: Screen, Resolution, RefreshRate, Cursor, QualitySettings and
// SystemInfo. Plain: one 1920x1080 display at 60 Hz; the window keeps the size and mode the game
// sets; the cursor and quality settings keep their values.
using System;

namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }
    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public enum BatteryStatus { Unknown = 0, Charging = 1, Discharging = 2, NotCharging = 3, Full = 4 }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
        public override string ToString() => $"{width} x {height} @ {refreshRateRatio.value}Hz";
    }

    public static class Screen
    {
        static readonly RefreshRate Hz60 = new RefreshRate { numerator = 60, denominator = 1 };
        static readonly Resolution[] s_modes =
        {
            new Resolution { width = 1280, height = 720, refreshRateRatio = Hz60 },
            new Resolution { width = 1600, height = 900, refreshRateRatio = Hz60 },
            new Resolution { width = 1920, height = 1080, refreshRateRatio = Hz60 },
        };

        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static bool fullScreen { get => fullScreenMode != FullScreenMode.Windowed; set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; }
        public static float dpi => 96f;
        public static Resolution currentResolution => s_modes[s_modes.Length - 1];
        public static Resolution[] resolutions => (Resolution[])s_modes.Clone();

        public static void SetResolution(int width, int height, bool fullscreen) => SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) => SetResolution(width, height, fullscreenMode, Hz60);
        /// <summary>
        /// The size and mode take effect at once and the refresh rate is ignored, while Unity
        /// applies a resolution change only when the current frame ends; a width or height below 1
        /// becomes 1.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, RefreshRate preferredRefreshRate)
        {
            Screen.width = Math.Max(1, width);
            Screen.height = Math.Max(1, height);
            fullScreenMode = fullscreenMode;
        }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class QualitySettings
    {
        static int s_level = 1;
        public static string[] names => new[] { "Low", "Medium", "High" };
        public static int vSyncCount { get; set; } = 1;
        public static int GetQualityLevel() => s_level;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) => s_level = Math.Clamp(index, 0, names.Length - 1);
    }

    public static class SystemInfo
    {
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static string processorType => "CPU";
        public static int processorCount => Environment.ProcessorCount;
        public static int systemMemorySize => 8192;
        public static string graphicsDeviceName => "Null Device";
        public static string graphicsDeviceVendor => "None";
        public static string graphicsDeviceVersion => "NULL 1.0 [1.0]";
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
        public static int graphicsMemorySize => 0;
        public static int graphicsShaderLevel => 50;
        public static BatteryStatus batteryStatus => BatteryStatus.Unknown;
        public static float batteryLevel => -1f;
        /// <summary>
        /// Every format is reported as supported, while Unity answers from the graphics device; the
        /// memory size and dpi above are likewise fixed values rather than the machine's own.
        /// </summary>
        public static bool SupportsTextureFormat(TextureFormat format) => true;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Direct3D11 = 2, OpenGLCore = 17, Vulkan = 21, Metal = 16, Direct3D12 = 18 }
}
