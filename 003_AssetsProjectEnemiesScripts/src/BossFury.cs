/*
 * Puts a boss into its fury phase in two steps: a health change past the furyAt fraction only
 * marks the fury as pending, and Unleash applies it. Unleash speeds up the EnemyController from
 * speeds captured on first use and plays sounds, text, camera shake, rumble and ring, spark and
 * dust effects. It also knocks back the "Player"-tagged object inside roarPushRadius and paints
 * the aura in the boss colour. While furious, the scale properties return the settings' fury
 * factors. ResetEncounter restores speed and aura and clears both flags.
 */
using Assets.Project.Enemies.Scripts.Data;
using Assets.Project.Enemies.Scripts.Fx;
using Assets.Project.Enemies.Scripts.Setup;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Combat;
using Assets.Project.Core.Scripts.Combat.Interfaces;
using Assets.Project.Core.Scripts.Feedback;
using Assets.Project.Core.Scripts.Haptics;
using UnityEngine;

namespace Assets.Project.Enemies.Scripts
{
    /// Fúria de um boss. Abaixo de furyAt do HP ela fica pendente; ao ser
    /// liberada, o boss fica mais rápido, berra, empurra quem está no alcance
    /// e acende a aura na cor dele. Dano, cooldown e follow-up passam a usar
    /// os fatores de fúria.
    [DisallowMultipleComponent]
    public class BossFury : MonoBehaviour
    {
        private EnemyDefinition.BossSettings _settings;
        private EnemyHealth _health;
        private bool _pending;
        private bool _furious;
        private bool _hadAura;
        private Color _previousAura;
        /// <summary>
        /// The value -1 means not yet captured. The base speeds are read only once, so a later
        /// Unleash after ResetEncounter scales the original speeds, not boosted ones.
        /// </summary>
        private float _baseMoveSpeed = -1f;
        private float _baseChaseSpeed = -1f;

        public bool IsFurious => _furious;

        /// A fúria foi disparada pelo HP mas ainda não foi liberada.
        public bool WantsToRoar => _pending && !_furious;
        /// <summary>
        /// Falls back to 1.5 s when no settings were given.
        /// </summary>
        public float RoarTime => _settings != null ? _settings.roarTime : 1.5f;
        /// <summary>
        /// These three values stay neutral (1, 1, 0) until Unleash has run.
        /// </summary>
        public float DamageScale => _furious && _settings != null ? _settings.furyDamage : 1f;
        public float CooldownScale => _furious && _settings != null ? _settings.furyCooldown : 1f;
        public float FollowUpBonus => _furious && _settings != null ? _settings.furyFollowUp : 0f;

        public void Configure(EnemyDefinition.BossSettings settings)
        {
            _settings = settings;
            // The component stays disabled unless the settings describe a boss; OnEnable and
            // OnDisable then subscribe to and unsubscribe from health changes.
            enabled = settings is { IsBoss: true };
        }

        private void OnEnable()
        {
            _health = GetComponent<EnemyHealth>();
            if (_health != null) _health.OnHealthChanged += OnHealthChanged;
        }

        private void OnDisable()
        {
            if (_health != null) _health.OnHealthChanged -= OnHealthChanged;
        }

        private void OnHealthChanged(float current, float max)
        {
            if (_settings == null || !_settings.IsBoss || _furious ||
                current <= 0f || max <= 0f) return;      // <=0: a morte não é fúria
            // With max 1000 and furyAt 0.5, the fury becomes pending from 500 HP downward. It
            // stays pending until Unleash or ResetEncounter, even if HP rises again.
            if (current <= max * _settings.furyAt) _pending = true;
        }

        public void Unleash()
        {
            // Unleash runs once per encounter and does not require the pending flag, so it also
            // works when HP never crossed the threshold.
            if (_furious || _settings == null) return;
            _pending = false;
            _furious = true;

            // Mais rápido.
            var controller = GetComponent<EnemyController>();
            if (controller != null)
            {
                if (_baseMoveSpeed < 0f)
                {
                    _baseMoveSpeed = controller.MoveSpeed;
                    _baseChaseSpeed = controller.ChaseSpeed;
                }
                controller.MoveSpeed = _baseMoveSpeed * _settings.furySpeed;
                controller.ChaseSpeed = _baseChaseSpeed * _settings.furySpeed;
            }

            float height = 1f;
            var cc = GetComponent<CharacterController>();
            if (cc != null) height = cc.center.y + cc.height * 0.5f;
            // The torso point sits at 60% of the controller top and is used for the sounds and
            // embers.
            Vector3 torso = transform.position + Vector3.up * height * 0.6f;
            Color accent = _settings.auraColor;

            // O alerta do dono e, por cima, o som da fúria em si.
            Sfx.Play(EnemyIdentity.SoundsOf(GetComponent<EnemyIdentity>())
                .alert, torso, 1f, 1f);
            // An empty furySound falls back to the shared "core:boss_fury" sound.
            Sfx.Play(string.IsNullOrEmpty(_settings.furySound)
                ? "core:boss_fury" : _settings.furySound, torso,
                1f, 1f);

            if (!string.IsNullOrEmpty(_settings.furyText))
                FloatingText.ShowText(_settings.furyText,
                    transform.position + Vector3.up * (height + 0.45f),
                    FloatingTextStyle.Telegraph);

            CameraShake.Add(0.55f);
            Rumble.Play(Rumble.Slam);

            EnemyFx fx = EnemyFx.Instance;
            if (fx != null)
            {
                // The effects use a radius of at least 1.5, so they stay visible when
                // roarPushRadius is zero or small, even though no push happens then.
                float roar = Mathf.Max(1.5f, _settings.roarPushRadius);
                fx.Ring(transform.position, 0.3f, roar * 1.3f, 0.5f, accent, false);
                fx.Ring(transform.position, 0.2f, roar, 0.7f, accent * 0.8f, true);
                fx.GroundFlash(transform.position, roar * 0.5f, 0.35f, accent);
                fx.Sparks(transform.position + Vector3.up * 0.2f, roar * 0.5f, accent, 30, 3.5f);
                fx.Embers(torso, new Vector3(0.6f, height * 0.4f, 0.6f), accent, 30, 1.6f, 1.4f);
                fx.Dust(transform.position, roar * 0.6f, 8, new Color(0.42f, 0.36f, 0.3f, 0.4f), 0.5f, 1.1f);
            }

            // Quem está no alcance é empurrado pra trás.
            if (_settings.roarPushRadius > 0f)
            {
                var player = GameObject.FindGameObjectWithTag("Player");
                if (player != null)
                {
                    Vector3 delta = player.transform.position - transform.position;
                    delta.y = 0f;
                    float dist = delta.magnitude;
                    var receiver = player.GetComponent<IKnockbackReceiver>();
                    if (receiver != null && dist < _settings.roarPushRadius &&
                        !receiver.IsInvulnerable)
                    {
                        // When the player stands almost on the boss, the horizontal direction is
                        // undefined, so the push goes toward the boss's back.
                        Vector3 dir = dist > 0.01f ? delta / dist : -transform.forward;
                        // The force falls from 16 at the centre to 8 at the edge; radius 4 and
                        // distance 2 give 12.
                        receiver.ApplyKnockback(dir * Mathf.Lerp(16f, 8f, dist / _settings.roarPushRadius));
                    }
                }
            }

            // A aura da fúria: o corpo inteiro na cor dela. Guarda a aura que já
            // tinha e volta pra ela no ResetEncounter.
            if (!TryGetComponent(out EnemyAttackFx attackFx))
                attackFx = gameObject.AddComponent<EnemyAttackFx>();
            // The current aura is saved before it is overwritten, so ResetEncounter can return to
            // it.
            _hadAura = attackFx.HasAura;
            _previousAura = attackFx.AuraColor;
            attackFx.SetAura(accent);
        }

        internal void ResetEncounter()
        {
            if (_furious)
            {
                var controller = GetComponent<EnemyController>();
                if (controller != null)
                {
                    // Only values that Unleash actually captured are restored.
                    if (_baseMoveSpeed >= 0f) controller.MoveSpeed = _baseMoveSpeed;
                    if (_baseChaseSpeed >= 0f) controller.ChaseSpeed = _baseChaseSpeed;
                }
                // A fúria é em cima daquela luta; a próxima começa no normal.
                if (TryGetComponent(out EnemyAttackFx attackFx))
                {
                    // The boss returns to the saved aura, or the aura is removed if it had none
                    // before.
                    if (_hadAura) attackFx.SetAura(_previousAura);
                    else attackFx.ClearAura();
                }
            }
            // Both flags are cleared, even when the fury was only pending.
            _pending = _furious = false;
        }
    }
}
