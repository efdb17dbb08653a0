using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Fx;
using Assets.Project.Core.Scripts.Haptics;
using UnityEngine;

namespace Assets.Project.Player.Scripts.Stats
{
    /// <summary>
    /// Batimentos de coração no jogador quando a vida está baixa, acelerando com o que
    /// falta até a morte, na mesma escala do aro de perigo da HUD.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PlayerStats))]
    public class PlayerHeartbeat : MonoBehaviour
    {
        /// <summary>
        /// The last enabled instance. Pulse and Beating read from it.
        /// </summary>
        private static PlayerHeartbeat _active;

        [Tooltip("Fração da vida abaixo da qual o coração aparece (a mesma do aro vermelho do HUD).")]
        [SerializeField, Range(0.05f, 0.9f)] private float lowHealthFraction = 0.3f;

        [Tooltip("Batimentos por minuto no limite da vida baixa e quase sem vida.")]
        [SerializeField] private Vector2 beatsPerMinute = new Vector2(66f, 138f);

        [Tooltip("Volume no limite da vida baixa e quase sem vida.")]
        [SerializeField] private Vector2 volume = new Vector2(0.45f, 1f);

        [Tooltip("Segundo \"tum\" do arquivo, depois do primeiro (o aro do HUD pulsa nos dois).")]
        [SerializeField, Min(0f)] private float secondBeatDelay = 0.22f;

        private PlayerStats _stats;
        private float _timer;
        private float _lastBeat = -10f;
        private float _strength;

        /// <summary>
        /// Pulso do beat atual, de 0 a ~1: explode no batimento e morre em ~0.15 s
        /// (o "tum-tum" do arquivo). A HUD deforma o aro e a seta com isto.
        /// </summary>
        public static float Pulse => _active != null ? _active.CurrentPulse : 0f;

        /// <summary>Se o coração está batendo agora (vida baixa e jogador vivo).</summary>
        public static bool Beating => _active != null && _active._strength > 0f;

        private float CurrentPulse
        {
            get
            {
                if (_strength <= 0f)
                {
                    return 0f;
                }

                float age = Time.time - _lastBeat;
                // "tum" alto ao estourar o batimento + o "tum" baixo do segundo, ~0.15 s.
                float tum1 = Mathf.Exp(-age / 0.09f);
                float tum2 = age >= secondBeatDelay ? 0.7f * Mathf.Exp(-(age - secondBeatDelay) / 0.08f) : 0f;
                return Mathf.Clamp01(tum1 + tum2);
            }
        }

        private void Awake()
        {
            _stats = GetComponent<PlayerStats>();
        }

        private void OnEnable()
        {
            _active = this;
        }

        private void OnDisable()
        {
            if (_active == this)
            {
                _active = null;
            }
        }

        /// <summary>
        /// A cada quadro, lê a vida: abaixo do limite, o coração bate mais rápido e mais
        /// forte quanto menos vida resta.
        /// </summary>
        private void Update()
        {
            // Zero max health is treated as full health, so there is no heartbeat.
            float danger = Danger(_stats.MaxHealth > 0f ? _stats.CurrentHealth / _stats.MaxHealth : 1f,
                lowHealthFraction);

            if (_stats.IsDead || danger <= 0f)
            {
                _strength = 0f;
                // The timer is reset to zero so the first beat plays immediately when health drops
                // below the threshold.
                _timer = 0f;
                return;
            }

            _strength = danger;
            _timer -= Time.deltaTime;
            if (_timer > 0f)
            {
                return;
            }

            // Tempo is picked at each beat, so a health change is heard from the next beat on.
            // Example: 66–138 bpm at danger 0.5 gives 102 bpm, a 0.59 s interval.
            _timer = IntervalFor(danger, beatsPerMinute);
            _lastBeat = Time.time;
            float pitch = Mathf.Lerp(1f, 1.06f, danger);
            Sfx.Play("core:heartbeat", transform.position, Mathf.Lerp(volume.x, volume.y, danger), pitch);
            Rumble.Play(Rumble.Heartbeat.Scaled(Mathf.Lerp(0.5f, 1f, danger)));
        }

        /// <summary>
        /// Fração de perigo de uma vida: 0 (nunca bate) a 1 (vida no chão) — a mesma
        /// curva do aro da HUD.
        /// </summary>
        public static float Danger(float healthFraction, float threshold)
        {
            // Health of exactly zero or less returns 0, so the heart stops at death. Example:
            // threshold 0.3 and health 0.15 give danger 0.5.
            if (healthFraction <= 0f || healthFraction >= threshold || threshold <= 0f)
            {
                return 0f;
            }

            return Mathf.Clamp01(1f - healthFraction / threshold);
        }

        /// <summary>Intervalo entre batimentos para a fração de perigo e bpm informados.</summary>
        public static float IntervalFor(float danger, Vector2 beatsPerMinute)
        {
            float bpm = Mathf.Lerp(beatsPerMinute.x, beatsPerMinute.y, Mathf.Clamp01(danger));
            // The 1 bpm floor avoids dividing by zero or a negative and caps the interval at 60 s.
            return 60f / Mathf.Max(1f, bpm);
        }
    }
}
