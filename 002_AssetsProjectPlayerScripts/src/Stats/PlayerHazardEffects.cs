/*
 * Runs burning and bleeding as damage over time on the player. Apply raises each timer to the
 * longer of its remaining and new duration, shows a text when a hazard begins, and creates and
 * plays the matching effect rig on first use. Update passes the frame time to Step, which deals
 * damage scaled by max health, counts both timers down, stops each rig when its timer runs out and
 * shows a damage number about once a second. Clear zeroes the timers and stops both rigs; it runs
 * on death and on disable.
 */
using Assets.Project.Core.Scripts.Fx;
using Assets.Project.Core.Scripts.Feedback;
using UnityEngine;

namespace Assets.Project.Player.Scripts.Stats
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PlayerStats))]
    public class PlayerHazardEffects : MonoBehaviour
    {
        private PlayerStats _stats;
        /// <summary>
        /// Seconds gathered toward the next floating damage number.
        /// </summary>
        private float _tick;
        private StatusFxRig _fire;
        private StatusFxRig _blood;

        public float BurningRemaining { get; private set; }

        public float BleedingRemaining { get; private set; }

        private void Awake()
        {
            _stats = GetComponent<PlayerStats>();
        }

        /// <summary>Clears active hazards when the player dies.</summary>
        private void OnEnable()
        {
            if (_stats != null)
            {
                _stats.Died += Clear;
            }
        }

        private void OnDisable()
        {
            if (_stats != null)
            {
                _stats.Died -= Clear;
            }

            Clear();
        }

        /// <summary>
        /// Tops up burn and bleed durations (the longer remaining time wins) and starts
        /// their visuals.
        /// </summary>
        public void Apply(float burnSeconds, float bleedSeconds)
        {
            if (_stats == null || _stats.IsDead)
            {
                return;
            }

            // The text appears only when the hazard was not already running.
            if (burnSeconds > 0f && BurningRemaining <= 0f)
            {
                FloatingText.ShowText("Burning!", transform.position + Vector3.up * 1.5f, FloatingTextStyle.Damage);
            }
            if (bleedSeconds > 0f && BleedingRemaining <= 0f)
            {
                FloatingText.ShowText("Bleeding!", transform.position + Vector3.up * 1.5f, FloatingTextStyle.Damage);
            }

            // Max means a shorter new duration never cuts a longer one short.
            BurningRemaining = Mathf.Max(BurningRemaining, burnSeconds);
            BleedingRemaining = Mathf.Max(BleedingRemaining, bleedSeconds);

            if (burnSeconds > 0f)
            {
                // Rigs are created on first use and then reused by later applications.
                if (_fire == null)
                {
                    _fire = CreateVisual(transform, fire: true);
                }

                if (!_fire.IsPlaying)
                {
                    _fire.Play();
                }
            }

            if (bleedSeconds > 0f)
            {
                if (_blood == null)
                {
                    _blood = CreateVisual(transform, fire: false);
                }

                if (!_blood.IsPlaying)
                {
                    _blood.Play();
                }
            }
        }

        /// <summary>Stops burning and bleeding and their visuals.</summary>
        public void Clear()
        {
            BurningRemaining = BleedingRemaining = _tick = 0f;
            if (_fire != null)
            {
                _fire.Stop(true);
            }
            if (_blood != null)
            {
                _blood.Stop(true);
            }
        }

        public static StatusFxRig CreateVisual(Transform owner, bool fire)
        {
            return StatusFxRig.Create(owner, fire ? StatusFxKind.Fire : StatusFxKind.Bleed);
        }

        private void Update()
        {
            Step(Time.deltaTime);
        }

        /// <summary>
        /// Advances burn and bleed timers, dealing damage over time scaled by max health,
        /// with a damage number about once a second.
        /// </summary>
        public void Step(float dt)
        {
            // A non-positive dt is skipped, which also keeps the per-second number below from
            // dividing by zero.
            if (_stats == null || _stats.IsDead || dt <= 0f)
            {
                return;
            }

            // Burn deals 4 + 2.5% of max health per second and bleed deals 3 + 2%. Min(dt,
            // remaining) charges only the part of the frame a timer still covers. With 200 max
            // health, both hazards active and dt = 0.02, the frame deals 0.02·9 + 0.02·7 = 0.32.
            float burstDamage = Mathf.Min(dt, BurningRemaining) * (4f + _stats.MaxHealth * 0.025f)
                                + Mathf.Min(dt, BleedingRemaining) * (3f + _stats.MaxHealth * 0.02f);

            BurningRemaining = Mathf.Max(0f, BurningRemaining - dt);
            BleedingRemaining = Mathf.Max(0f, BleedingRemaining - dt);

            if (BurningRemaining <= 0f && _fire != null && _fire.IsPlaying)
            {
                _fire.Stop(false);
            }
            if (BleedingRemaining <= 0f && _blood != null && _blood.IsPlaying)
            {
                _blood.Stop(false);
            }

            if (burstDamage <= 0f)
            {
                return;
            }

            _stats.TakeDamage(burstDamage);
            _tick += dt;
            if (_tick >= 1f)
            {
                // The modulo keeps the overflow, so numbers keep a roughly one-second rhythm. The
                // value shown is this frame's rate per second rounded up; 0.32 / 0.02 shows "-16".
                _tick %= 1f;
                FloatingText.ShowText("-" + Mathf.CeilToInt(burstDamage / dt),
                    transform.position + Vector3.up * 1.2f, FloatingTextStyle.Damage);
            }
        }
    }
}
