using System;
using System.IO;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;

namespace Assets.Project.Core.Scripts.Settings
{
    /// <summary>
    /// Owns the player's saved preferences: graphics, audio, input bindings and language,
    /// stored as plain-text JSON under <c>persistentDataPath</c>.
    ///
    /// Call <see cref="Apply"/> after editing <see cref="Current"/>. Read the live object each
    /// time you need it instead of caching it, since Load, ApplyAndSave and ResetToDefaults
    /// replace the instance.
    /// </summary>
    public class SettingsService : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance's Awake; any later instance destroys itself.
        /// </summary>
        public static SettingsService Instance { get; private set; }

        /// <summary>The values currently in effect. May be replaced by Load or ResetToDefaults.</summary>
        public GameSettings Current { get; private set; }

        /// <summary>Asset the rebinds are saved to and applied from.</summary>
        public InputActionAsset InputActions => gameInputActions;

        /// <summary>Raised after every <see cref="Apply"/> so other scripts can react.</summary>
        public event Action<GameSettings> OnSettingsApplied;

        [Header("Persistência")]
        [SerializeField] private string settingsFileName = "settings.json";

        [Header("Audio")]
        [Tooltip("Opcional. Se atribuído, os volumes são aplicados nos parâmetros expostos do mixer. Sem mixer, apenas o volume master é aplicado via AudioListener.")]
        [SerializeField] private AudioMixer audioMixer;
        [SerializeField] private string masterVolumeParameter = "MasterVolume";
        [SerializeField] private string musicVolumeParameter = "MusicVolume";
        [SerializeField] private string sfxVolumeParameter = "SFXVolume";

        [Header("Input")]
        [Tooltip("Asset de input usado para salvar e restaurar os rebinds do jogador.")]
        [SerializeField] private InputActionAsset gameInputActions;

        public const int MinWindowWidth = 960;
        public const int MinWindowHeight = 540;
        /// <summary>
        /// The -1 sentinels mean nothing has been applied yet, so the first ApplyGraphics never
        /// takes its early exit.
        /// </summary>
        private int appliedWidth = -1;
        private int appliedHeight = -1;
        private FullScreenMode appliedMode = (FullScreenMode)(-1);

        // The player can resize the window directly, so its size is observed and written back
        // after the window has settled.
        private float windowSettleUntil;
        /// <summary>
        /// -1 means no window save is pending.
        /// </summary>
        private float windowSaveAt = -1f;
        private const float WindowSettleSeconds = 0.5f;
        private const float WindowSaveDelay = 0.75f;

        private string SettingsPath => Path.Combine(Application.persistentDataPath, settingsFileName);

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            // DontDestroyOnLoad only applies to root objects, so the object is detached first.
            if (transform.parent != null) { transform.SetParent(null); }
            DontDestroyOnLoad(gameObject);

            // Load must come first: Apply reads Current, which is null until then.
            Load();
            Apply();
        }

        private void OnDestroy()
        {
            if (Instance == this) { Instance = null; }
        }

        /// <summary>Reads settings from disk. Falls back to defaults when none exist.</summary>
        public void Load()
        {
            // Cleared first so a failed read falls back to defaults instead of keeping the
            // previous instance.
            Current = null;

            try
            {
                if (File.Exists(SettingsPath))
                {
                    string json = File.ReadAllText(SettingsPath);
                    Current = JsonUtility.FromJson<GameSettings>(json);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"SettingsService: falha ao ler {SettingsPath} ({e.Message}). Usando padrões.");
                Current = null;
            }

            bool wasMissing = Current == null;
            if (wasMissing) { Current = GameSettings.CreateDefault(); }

            // Migrate is called first so it always runs; with wasMissing first, a missing file
            // would skip it. The file is rewritten when it was missing or unreadable, or when the
            // tier was migrated.
            if (GraphicsQuality.Migrate(Current, GraphicsQuality.RecommendedLevel()) || wasMissing) { Save(); }
        }

        /// <summary>Writes the current settings to disk.</summary>
        public void Save()
        {
            // Failures are logged, not thrown, so the in-memory settings stay in use.
            try { File.WriteAllText(SettingsPath, JsonUtility.ToJson(Current, true)); }
            catch (Exception e) { Debug.LogError($"SettingsService: falha ao salvar em {SettingsPath} — {e.Message}"); }
        }

        public void ApplyAndSave(GameSettings settings)
        {
            if (settings == null) { return; }

            // Keep a window size the player dragged after this settings copy was taken.
            if (Current != null && settings.windowResizeCount < Current.windowResizeCount &&
                settings.FullScreenMode == FullScreenMode.Windowed && Current.FullScreenMode == FullScreenMode.Windowed)
            {
                settings.resolutionWidth = Current.resolutionWidth;
                settings.resolutionHeight = Current.resolutionHeight;
                settings.windowResizeCount = Current.windowResizeCount;
            }

            // Apply runs before Save, so values Apply corrects, such as a native-resolution
            // fallback, are what gets written.
            Current = settings;
            Apply();
            Save();
        }

        /// <summary>Restores every default and discards rebinds.</summary>
        public void ResetToDefaults()
        {
            if (gameInputActions != null) { gameInputActions.RemoveAllBindingOverrides(); }
            ApplyAndSave(GameSettings.CreateDefault());
        }

        public void Apply()
        {
            // OnSettingsApplied fires last, so listeners see every part already applied.
            ApplyGraphics();
            ApplyAudio();
            ApplyBindings();
            ApplyLanguage();
            OnSettingsApplied?.Invoke(Current);
        }

        /// <summary>Quality level, vsync and frame cap. Resolution only moves when it needs to.</summary>
        public void ApplyGraphics()
        {
            if (Current == null) { return; }

            int levels = QualitySettings.names.Length;
            // Clamped to the quality levels defined in the project. Example: level 2 with only two
            // levels defined becomes 1; with none, 0.
            int quality = Mathf.Clamp(Current.qualityLevel, GraphicsQuality.Low, Mathf.Max(0, levels - 1));
            if (quality != QualitySettings.GetQualityLevel()) { QualitySettings.SetQualityLevel(quality, true); }
            // vSyncCount is kept within 0 to 4.
            QualitySettings.vSyncCount = Mathf.Clamp(Current.vSyncCount, 0, 4);

            Application.targetFrameRate = Current.targetFrameRate;

            // The early exit applies only when windowed in both the settings and the actual
            // screen. The window is then left as the player sized it, and that size is recorded
            // instead.
            if (Current.resolutionWidth == appliedWidth && Current.resolutionHeight == appliedHeight &&
                Current.FullScreenMode == appliedMode && Current.FullScreenMode == FullScreenMode.Windowed &&
                Screen.fullScreenMode == FullScreenMode.Windowed)
            {
                if (!Application.isEditor) { RememberWindowSize(Screen.width, Screen.height); }
                return;
            }

            // Outside windowed mode a size that is no display mode falls back to the native resolution.
            if (Current.FullScreenMode != FullScreenMode.Windowed && !IsMonitorMode(Current))
            {
                // Current is overwritten, so the next save stores the native size and refresh
                // rate.
                Resolution native = Screen.currentResolution;
                if (native.width > 0 && native.height > 0)
                {
                    Current.resolutionWidth = native.width;
                    Current.resolutionHeight = native.height;
                    Current.refreshRateNumerator = native.refreshRateRatio.numerator;
                    Current.refreshRateDenominator = native.refreshRateRatio.denominator;
                }
            }

            // SetResolution is called only when something differs, and never with a zero or
            // negative size.
            if ((Screen.width != Current.resolutionWidth || Screen.height != Current.resolutionHeight ||
                 Screen.fullScreenMode != Current.FullScreenMode) &&
                Current.resolutionWidth > 0 && Current.resolutionHeight > 0)
            {
                Screen.SetResolution(Current.resolutionWidth, Current.resolutionHeight,
                                     Current.FullScreenMode, Current.RefreshRate);
                // Starting a settle period keeps TrackWindowSize from treating this resize as a
                // player drag.
                windowSettleUntil = Time.unscaledTime + WindowSettleSeconds;
            }

            // Recorded even when no SetResolution was needed, so later calls can take the early
            // exit.
            appliedWidth = Current.resolutionWidth;
            appliedHeight = Current.resolutionHeight;
            appliedMode = Current.FullScreenMode;
        }

        private void Update()
        {
            TrackWindowSize();
        }

        /// <summary>
        /// Captures window resizes made by the player and saves them once the size has settled,
        /// so the next launch reopens at the size the player chose.
        /// </summary>
        private void TrackWindowSize()
        {
            // In the editor, Screen reports the Game view, so window tracking is skipped there.
            if (Application.isEditor) { return; }

            if (Current == null || Current.FullScreenMode != FullScreenMode.Windowed ||
                Screen.fullScreenMode != FullScreenMode.Windowed ||
                Time.unscaledTime < windowSettleUntil)
            {
                // Outside a settled windowed state nothing stays pending.
                windowSaveAt = -1f;
                return;
            }

            int width = Screen.width, height = Screen.height;
            if (width <= 0 || height <= 0) { return; }

            // Each new size restarts the delay, so one drag produces a single save 0.75 s after it
            // stops.
            if (width != Current.resolutionWidth || height != Current.resolutionHeight)
            {
                RememberWindowSize(width, height);
                // The count lets ApplyAndSave keep this size over an older settings copy.
                Current.windowResizeCount++;
                windowSaveAt = Time.unscaledTime + WindowSaveDelay;
                return;
            }

            // Save only once the size has stayed unchanged for the save delay.
            if (windowSaveAt < 0f || Time.unscaledTime < windowSaveAt) { return; }
            windowSaveAt = -1f;

            // Example: an 800x600 window is raised to 960x600.
            if (width < MinWindowWidth || height < MinWindowHeight)
            {
                // A window dragged below the minimum is lifted back up before it is saved.
                int clampedWidth = Mathf.Max(width, MinWindowWidth);
                int clampedHeight = Mathf.Max(height, MinWindowHeight);
                Screen.SetResolution(clampedWidth, clampedHeight, FullScreenMode.Windowed);
                RememberWindowSize(clampedWidth, clampedHeight);
                // A new settle period so the clamping resize is not counted as another drag.
                windowSettleUntil = Time.unscaledTime + WindowSettleSeconds;
            }

            Save();
        }

        /// <summary>True when the target size matches an actual display mode, or when the
        /// display modes are unknown.</summary>
        private static bool IsMonitorMode(GameSettings settings)
        {
            Resolution[] resolutions = Screen.resolutions;
            // With no display modes known, any size is accepted.
            if (resolutions == null || resolutions.Length == 0) { return true; }
            foreach (Resolution mode in resolutions)
            {
                // Only width and height are compared; refresh rate is ignored.
                if (mode.width == settings.resolutionWidth && mode.height == settings.resolutionHeight) { return true; }
            }
            return false;
        }

        private void RememberWindowSize(int width, int height)
        {
            Current.resolutionWidth = width;
            Current.resolutionHeight = height;
            appliedWidth = width;
            appliedHeight = height;
            // Keeps the applied values in step so ApplyGraphics sees this window as already
            // applied.
            appliedMode = FullScreenMode.Windowed;
        }

        /// <summary>Applies the saved volumes.</summary>
        public void ApplyAudio()
        {
            ApplyAudioFrom(Current);
        }

        /// <summary>
        /// Apply volumes without writing the file, so they can be heard as typed.
        /// ApplyAudio restores what was saved.
        /// </summary>
        public void PreviewAudio(GameSettings settings)
        {
            // Neither Current nor the file is changed; calling ApplyAudio afterwards restores the
            // saved volumes.
            ApplyAudioFrom(settings);
        }

        private void ApplyAudioFrom(GameSettings settings)
        {
            if (settings == null) { return; }

            if (audioMixer != null)
            {
                // With a mixer, mute silences only the master parameter, and AudioChannels is
                // given 1 and 1. Without one, it gets the raw sfx and music volumes.
                SetMixerVolume(masterVolumeParameter, settings.muted ? 0f : settings.masterVolume);
                SetMixerVolume(musicVolumeParameter, settings.GetEffectiveVolume(settings.musicVolume));
                SetMixerVolume(sfxVolumeParameter, settings.GetEffectiveVolume(settings.sfxVolume));
                Assets.Project.Core.Scripts.Audio.AudioChannels.Set(1f, 1f);
                return;
            }

            // Without a mixer only the master volume reaches AudioListener, and mute forces it to
            // 0.
            AudioListener.volume = settings.muted ? 0f : Mathf.Clamp01(settings.masterVolume);
            Assets.Project.Core.Scripts.Audio.AudioChannels.Set(settings.sfxVolume, settings.musicVolume);
        }

        /// <summary>Pushes the saved language into the localization system.</summary>
        public void ApplyLanguage()
        {
            if (Current == null) { return; }
            Assets.Project.Core.Scripts.Localization.Loc.SetLanguage(Current.language);
        }

        public void ApplyBindings()
        {
            if (Current == null || gameInputActions == null) { return; }

            try
            {
                // An empty saved string means no rebinds, so overrides already on the asset are
                // cleared.
                if (string.IsNullOrEmpty(Current.inputBindingOverridesJson))
                {
                    gameInputActions.RemoveAllBindingOverrides();
                }
                else
                {
                    // Replace any existing overrides with the saved ones.
                    gameInputActions.LoadBindingOverridesFromJson(Current.inputBindingOverridesJson, true);
                }
            }
            catch (Exception e)
            {
                // Logged, not thrown, so Apply still goes on to the language and the event.
                Debug.LogError($"SettingsService: falha ao aplicar rebinds — {e.Message}");
            }
        }

        /// <summary>
        /// Serializes the asset's binding overrides and stores them, so interactive rebinding
        /// survives the next launch.
        /// </summary>
        public void CaptureAndSaveBindings()
        {
            if (Current == null || gameInputActions == null) { return; }

            // Captures every override currently on the asset, not only the last rebind.
            Current.inputBindingOverridesJson = gameInputActions.SaveBindingOverridesAsJson();
            Save();
        }

        private void SetMixerVolume(string parameter, float linearVolume)
        {
            if (string.IsNullOrEmpty(parameter)) { return; }

            // volume(db) = 20 * log10(linear), clamped so a slider at 0 mutes cleanly.
            float db = linearVolume <= 0.0001f ? -80f : Mathf.Log10(Mathf.Clamp01(linearVolume)) * 20f;
            // Example: 0.5 gives about -6.02 dB, 1 gives 0 dB, and 0.0001 or less gives -80 dB.
            // SetFloat returns false when the parameter is not exposed.
            if (!audioMixer.SetFloat(parameter, db))
            {
                Debug.LogWarning($"SettingsService: parâmetro {parameter} não está exposto no AudioMixer.");
            }
        }
    }
}
