/*
 * Drives gamepad vibration. Rumble holds Pulse presets and a Play entry point that drops empty
 * pulses and forwards the rest to the RumblePlayer singleton, which is created on first use in
 * play mode. Each frame RumblePlayer expires finished pulses, takes the strongest faded value per
 * motor among those still running, and sends it to the last-used gamepad only when it changed.
 * Pausing, losing focus, turning vibration off in settings or not using a gamepad clears every
 * pending pulse.
 */
using System.Collections.Generic;
using Assets.Project.Core.Scripts.Settings;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Assets.Project.Core.Scripts.Haptics
{
    /// <summary>Gamepad rumble presets; <see cref="Play"/> hands a pulse to
    /// <see cref="RumblePlayer"/>, which stacks concurrent pulses.</summary>
    public static class Rumble
    {
        /// <summary>One vibration: both motors' peak strength and how long to
        /// hold it.</summary>
        public readonly struct Pulse
        {
            /// <summary>
            /// Low and High go to SetMotorSpeeds as the low- and high-frequency speeds, clamped to
            /// 0..1 only when applied; Seconds runs in real time.
            /// </summary>
            public readonly float Low;
            public readonly float High;
            public readonly float Seconds;

            public Pulse(float low, float high, float seconds)
            {
                Low = low;
                High = high;
                Seconds = seconds;
            }/// <summary>Escala os dois motores; dura o mesmo.</summary>
            public Pulse Scaled(float strength) => new Pulse(Low * strength, High * strength, Seconds);
        }

        /// <summary>Plays a pulse unless it is empty.</summary>
        public static void Play(Pulse pulse)
        {
            // A pulse with no duration, or with neither motor above zero, is dropped; ChargeReady
            // passes because its High is set.
            if (pulse.Seconds <= 0f || (pulse.Low <= 0f && pulse.High <= 0f))
            {
                return;
            }

            // Instance is null outside play mode, so Play then does nothing.
            RumblePlayer.Instance?.Add(pulse);
        }

        public static readonly Pulse Hit = new Pulse(0.15f, 0.45f, 0.08f);

        public static readonly Pulse HeavyHit = new Pulse(0.45f, 0.6f, 0.14f);

        public static readonly Pulse Slam = new Pulse(0.8f, 0.4f, 0.22f);

        public static readonly Pulse Hurt = new Pulse(0.6f, 0.25f, 0.2f);

        public static readonly Pulse Block = new Pulse(0.3f, 0.35f, 0.1f);

        public static readonly Pulse Parry = new Pulse(0.2f, 0.6f, 0.1f);

        public static readonly Pulse PerfectParry = new Pulse(0.35f, 1f, 0.12f);

        public static readonly Pulse GuardBreak = new Pulse(0.9f, 0.5f, 0.35f);

        /// <summary>A faint high-motor tick when a charge is ready; much weaker
        /// than <see cref="Hit"/>.</summary>
        public static readonly Pulse ChargeReady = new Pulse(0f, 0.3f, 0.06f);

        public static readonly Pulse Riposte = new Pulse(0.9f, 0.8f, 0.3f);

        public static readonly Pulse LevelUp = new Pulse(0.25f, 0.25f, 0.4f);

        public static readonly Pulse Heartbeat = new Pulse(0.35f, 0f, 0.09f);

        public static readonly Pulse Death = new Pulse(1f, 0.55f, 0.6f);

        public static readonly Pulse BodyFall = new Pulse(0.7f, 0.15f, 0.18f);

        public static readonly Pulse Revive = new Pulse(0.15f, 0.3f, 0.35f);
    }

    /// <summary>Rumble over the Input System's Gamepad API. A
    /// <see cref="Rumble.Pulse"/> is added, not set: concurrent pulses stack,
    /// the strongest current contribution wins, and each fades linearly to
    /// zero over its last third.</summary>
    [DisallowMultipleComponent]
    public class RumblePlayer : MonoBehaviour
    {
        private static RumblePlayer _instance;

        private UnityEngine.InputSystem.Gamepad _pad;
        private float _low;
        private float _high;

        public static RumblePlayer Instance
        {
            get
            {
                // Creates a host object on first access during play; in edit mode it returns
                // whatever instance exists, possibly null.
                if (_instance == null && Application.isPlaying)
                {
                    _instance = new GameObject("RumblePlayer").AddComponent<RumblePlayer>();
                }

                return _instance;
            }
        }

        private static bool Enabled
        {
            get
            {
                var s = SettingsService.Instance != null ? SettingsService.Instance.Current : null;

                // With no settings service or no current settings, vibration counts as on.
                return s == null || s.vibration;
            }
        }

    private readonly List<Active> _active = new List<Active>();

        private struct Active
        {
            public Rumble.Pulse Pulse;
            public float EndsAt;
        }

        private void Awake()
        {
            // A second RumblePlayer removes only its own component and leaves its GameObject in
            // place.
            if (_instance != null && _instance != this)
            {
                Destroy(this);
                return;
            }

            _instance = this;
        }

        public void Add(Rumble.Pulse pulse)
        {
            // Pulses requested while vibration is off or no gamepad is in use are discarded, not
            // delayed.
            if (!Enabled || !InputDeviceTracker.UsingGamepad)
            {
                return;
            }

            // Unscaled time keeps a pulse's length unchanged under a slowed time scale.
            _active.Add(new Active { Pulse = pulse, EndsAt = Time.unscaledTime + pulse.Seconds });
        }

        private void Update()
        {
            var now = Time.unscaledTime;
            float low = 0f, high = 0f;

            // Walking backward means RemoveAt does not skip the next entry.
            for (var i = _active.Count - 1; i >= 0; i--)
            {
                var a = _active[i];
                var remaining = a.EndsAt - now;

                if (remaining <= 0f)
                {
                    _active.RemoveAt(i);
                    continue;
                }

                // Strength stays at 1 until the last third of the pulse, then falls linearly. With
                // Seconds 0.3 and 0.05 left, 0.05/0.1 gives 0.5, so a Low of 0.9 plays at 0.45.
                var strength = Mathf.Clamp01(remaining / (a.Pulse.Seconds / 3f));
                // Each motor takes the maximum, not the sum: Hit and Slam together give low 0.8
                // and high 0.45.
                low = Mathf.Max(low, a.Pulse.Low * strength);
                high = Mathf.Max(high, a.Pulse.High * strength);
            }

            // Pending pulses are cleared, not just muted, so they cannot resume after a pause or a
            // focus loss.
            if (Time.timeScale <= 0f || !Application.isFocused || !Enabled || !InputDeviceTracker.UsingGamepad)
            {
                _active.Clear();
                low = high = 0f;
            }

            Apply(low, high);
        }

        private void Apply(float low, float high)
        {
            var pad = InputDeviceTracker.LastGamepad ?? UnityEngine.InputSystem.Gamepad.current;

            // On a device change the old pad is reset so it stops, and -1 makes sure the next
            // values are sent to the new pad.
            if (pad != _pad)
            {
                _pad?.ResetHaptics();
                _pad = pad;
                _low = _high = -1f;
            }

            if (_pad == null)
            {
                return;
            }

            low = Mathf.Clamp01(low);
            high = Mathf.Clamp01(high);

            // Skips the device call when the values match what was last sent.
            if (Mathf.Approximately(low, _low) && Mathf.Approximately(high, _high))
            {
                return;
            }

            _low = low;
            _high = high;

            if (low <= 0f && high <= 0f)
            {
                _pad.ResetHaptics();
            }
            else
            {
                _pad.SetMotorSpeeds(low, high);
            }
        }

        private void OnDisable()
        {
            StopAll();
        }

        private void OnDestroy()
        {
            StopAll();

            // Only the registered instance clears the static, so destroying a duplicate leaves it
            // alone.
            if (_instance == this)
            {
                _instance = null;
            }
        }

        private void OnApplicationFocus(bool focused)
        {
            if (!focused)
            {
                StopAll();
            }
        }

        private void StopAll()
        {
            _active.Clear();
            _pad?.ResetHaptics();
            // Set to zero, not -1: after the reset, a silent frame counts as already sent.
            _low = _high = 0f;
        }
    }
}
