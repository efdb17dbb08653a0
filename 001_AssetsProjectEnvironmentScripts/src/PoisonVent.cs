using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// Grade de veneno: sopra uma nuvem sobre o tile, e o herói exposto a
    /// ela envenena em ticks de 0,2 s (e pode levar dano por exposição).
    /// </summary>
    [DisallowMultipleComponent]
    public class PoisonVent : TrapBase
    {
        [Header("Nuvem")]
        [SerializeField, Min(0.3f)] private float radius = 1.5f;
        [SerializeField, Min(0.3f)] private float cloudHeight = 1.6f;
        [SerializeField, Min(0f)] private float buildupPerSecond = 32f;
        [Tooltip("A nuvem ainda envenena um pouco depois de a grade parar de soprar (s).")]
        [SerializeField, Min(0f)] private float linger = 0.6f;
        [Header("Partes")]
        [SerializeField] private ParticleSystem gas;

        /// <summary>
        /// Zero means the gas only builds poison and deals no exposure damage.
        /// </summary>
        [SerializeField, Min(0f)] private float exposureDamagePerSecond;

        /// <summary>Dano por segundo de exposição ao gás.</summary>
        public void ConfigureExposure(float damagePerSecond)
        {
            exposureDamagePerSecond = damagePerSecond;
        }

        private const float Interval = 0.2f;
        private float _activeUntil = float.NegativeInfinity;
        private float _nextTick;
        private bool _capped;
        private float _nextCapCheck;

        /// <summary>
        /// O bloco de empurrar fecha a boca. Capada, a grade não sopra e não
        /// envenena, e continua assim enquanto o bloco ficar no tile.
        /// </summary>
        public bool Capped => _capped;

        /// <summary>Raio da nuvem.</summary>
        public float Radius => radius;

        /// <summary>Tile da boca (como na <see cref="FrostVent"/>).</summary>
        public Vector2Int Cell => new Vector2Int(
            Mathf.FloorToInt(transform.position.x), Mathf.FloorToInt(transform.position.z));

        /// <summary>
        /// Parâmetros e partes: sobrescrevem os padrões do prefab nesta
        /// instância.
        /// </summary>
        public void ConfigureVent(float cloudRadius, float buildup, ParticleSystem gasParticles)
        {
            radius = cloudRadius;
            buildupPerSecond = buildup;
            if (gasParticles != null) gas = gasParticles;
        }

        private void Awake()
        {
            if (gas != null) gas.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        /// <summary>
        /// Confere o bloco sobre a boca a cada 0,15 s; capada, a grade fica
        /// parada.
        /// </summary>
        protected override TrapPhase NextPhase(bool near)
        {
            if (Time.time >= _nextCapCheck)
            {
                _nextCapCheck = Time.time + 0.15f;
                bool capped = PushBlock.At(Cell) != null;
                if (capped != _capped)
                {
                    _capped = capped;
                    if (capped)
                    {
                        // O gás some NA HORA, sem o linger do sopro que acabou.
                        _activeUntil = float.NegativeInfinity;
                        // Capping clears the gas at once, unlike the slow fade when the vent
                        // simply stops.
                        if (gas != null) gas.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                        Play("core:vent_capped", transform.position, near);
                    }
                }
            }
            // While capped, the cycle is ignored and the vent stays Idle.
            return _capped ? TrapPhase.Idle : base.NextPhase(near);
        }

        /// <summary>
        /// Na subida acende o gás e toca o loop (ciclo contínuo) ou o sopro;
        /// na descida apaga e começa o linger.
        /// </summary>
        protected override void OnPhaseChanged(TrapPhase from, TrapPhase to, bool near)
        {
            if (to == TrapPhase.Active)
            {
                if (gas != null) gas.Play(true);
                if (cycle.IsAlways)
                    SetLoop("core:poison_vent_loop", near);
                else
                    Play("core:poison_vent_hiss", transform.position + Vector3.up * 0.4f, near);
            }
            else if (from == TrapPhase.Active)
            {
                if (gas != null) gas.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                SetLoop(null, false);
                // Leaving Active opens a window of linger seconds in which the cloud still
                // poisons.
                _activeUntil = Time.time + linger;
            }
        }

        /// <summary>
        /// Nuvem viva: acumula veneno no herói exposto (<see cref="IsExposed"/>).
        /// </summary>
        protected override void Tick(TrapPhase phase, bool near)
        {
            // Blowing counts during Active and during the linger window after it.
            bool blowing = phase == TrapPhase.Active || Time.time < _activeUntil;
            if (phase == TrapPhase.Active && cycle.IsAlways)
                SetLoop("core:poison_vent_loop", near);
            if (!blowing || !near || Time.time < _nextTick) return;
            _nextTick = Time.time + Interval;
            // A caixa sobe do chão e cobre o prisma da nuvem.
            var half = new Vector3(radius, cloudHeight * 0.5f, radius);
            var hits = HazardTargets.InBox(
                transform.position + Vector3.up * (cloudHeight * 0.5f),
                half, Quaternion.identity);
            for (int i = 0; i < hits.Count; i++)
            {
                var victim = hits[i];
                // Only a hero that passes the radius, cap and wall tests is poisoned.
                if (!HazardTargets.IsHero(victim) || !IsExposed(victim.transform.position)) continue;
                // Each tick gives rate × Interval: 32 × 0.2 = 6.4 poison, plus exposure damage
                // scaled by the same 0.2 s.
                HazardTargets.Poison(victim, buildupPerSecond * Interval,
                    exposureDamagePerSecond * Interval);
            }
        }

        /// <summary>
        /// Dentro do raio E sem parede entre a grade e o corpo (linecast
        /// horizontal à altura de 0,4 m). Capada, ninguém fica exposto.
        /// </summary>
        public bool IsExposed(Vector3 feet)
        {
            // The block is checked directly here, not through the cached _capped, so this holds at
            // the moment of the call even between the 0.15 s checks.
            if (PushBlock.At(Cell) != null) return false;
            var d = feet - transform.position;
            d.y = 0f;
            // Only horizontal distance counts; height is limited by the box in Tick.
            if (d.sqrMagnitude > radius * radius) return false;
            // The line runs at a height of 0.4 m from the vent to a point above the feet. Any wall
            // on the blocking layers hides the hero from the gas.
            var chest = transform.position + Vector3.up * 0.4f;
            var probe = new Vector3(feet.x, chest.y, feet.z);
            return !Physics.Linecast(chest, probe, LayerMask.GetMask("Default", "Ground", "Obstacle"),
                QueryTriggerInteraction.Ignore);
        }

        protected override void OnDisabledChanged(bool disabled, bool live)
        {
            // While live, the gas in the air is left to fade out; otherwise it is cleared at once.
            if (disabled && gas != null)
                gas.Stop(true, live ? ParticleSystemStopBehavior.StopEmitting : ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(0.5f, 1f, 0.2f, 0.6f);
            Gizmos.DrawWireSphere(transform.position + Vector3.up * 0.8f, radius);
        }
    }
}
