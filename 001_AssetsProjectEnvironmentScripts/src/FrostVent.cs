using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// Grade gélida: sopra uma nuvem gelada sobre o tile. O herói que fica
    /// dentro dela acumula gelo em ticks de 0,2 s.
    /// </summary>
    [DisallowMultipleComponent]
    public class FrostVent : TrapBase
    {
        [Header("Sopro")]
        [SerializeField, Min(0.3f)] private float radius = 1.5f;
        [SerializeField, Min(0.3f)] private float cloudHeight = 1.8f;
        [SerializeField, Min(0f)] private float buildupPerSecond = 40f;
        [Tooltip("O sopro ainda gela um pouco depois de a grade parar (s).")]
        [SerializeField, Min(0f)] private float linger = 0.5f;
        [Header("Partes")]
        [SerializeField] private ParticleSystem gas;

        private const float Interval = 0.2f;
        private float _activeUntil = float.NegativeInfinity;
        private float _nextTick;
        private bool _capped;
        private float _nextCapCheck;

        /// <summary>
        /// O bloco de empurrar fecha a boca. Capada, a grade não sopra e não
        /// acumula, e continua assim enquanto o bloco ficar no tile.
        /// </summary>
        public bool Capped => _capped;

        /// <summary>Raio da nuvem.</summary>
        public float Radius => radius;

        /// <summary>Tile da boca (posição truncada para baixo em x e z).</summary>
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
            // A null argument keeps the particle system from the prefab.
            if (gasParticles != null) gas = gasParticles;
        }

        private void Awake()
        {
            // Stops and clears the gas so the emitter does not play before the first Active phase.
            if (gas != null) gas.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        /// <summary>
        /// Confere o bloco sobre a boca a cada 0,15 s; capada, a grade fica
        /// parada.
        /// </summary>
        protected override TrapPhase NextPhase(bool near)
        {
            // The block check runs every 0.15 s. The sound plays only on the change to capped, not
            // while the vent stays capped.
            if (Time.time >= _nextCapCheck)
            {
                _nextCapCheck = Time.time + 0.15f;
                bool capped = PushBlock.At(Cell) != null;
                if (capped != _capped)
                {
                    _capped = capped;
                    if (capped)
                        Play("core:vent_capped", transform.position, near);
                }
            }
            // While capped, the cycle is ignored and the vent stays Idle.
            return _capped ? TrapPhase.Idle : base.NextPhase(near);
        }

        protected override void OnPhaseChanged(TrapPhase from, TrapPhase to, bool near)
        {
            if (to == TrapPhase.Active)
            {
                if (gas != null) gas.Play(true);
                if (cycle.IsAlways)
                    SetLoop("core:frost_vent_loop", near);
                else
                    Play("core:frost_vent_hiss", transform.position + Vector3.up * 0.4f, near);
            }
            else if (from == TrapPhase.Active)
            {
                if (gas != null) gas.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                SetLoop(null, false);
                // Leaving Active opens a window of linger seconds in which the cloud still
                // freezes.
                _activeUntil = Time.time + linger;
            }
        }

        protected override void Tick(TrapPhase phase, bool near)
        {
            // Blowing counts during Active and during the linger window after it, unless capped.
            bool blowing = phase == TrapPhase.Active || !_capped && Time.time < _activeUntil;
            if (phase == TrapPhase.Active && cycle.IsAlways)
                SetLoop("core:frost_vent_loop", near);
            if (!blowing || !near || Time.time < _nextTick) return;
            _nextTick = Time.time + Interval;
            // The box reaches from the floor up to cloudHeight. The horizontal radius test below
            // trims its corners, so the cloud acts as a cylinder.
            var half = new Vector3(radius, cloudHeight * 0.5f, radius);
            var hits = HazardTargets.InBox(
                transform.position + Vector3.up * (cloudHeight * 0.5f),
                half, Quaternion.identity);
            for (int i = 0; i < hits.Count; i++)
            {
                var victim = hits[i];
                // Only the hero takes frost; other targets inside the box are skipped.
                if (!HazardTargets.IsHero(victim)) continue;
                var d = victim.transform.position - transform.position;
                d.y = 0f;
                if (d.sqrMagnitude > radius * radius) continue;
                // Each tick adds rate × Interval: 40 × 0.2 = 8 frost.
                HazardTargets.Frost(victim, buildupPerSecond * Interval);
            }
        }

        protected override void OnDisabledChanged(bool disabled, bool live)
        {
            // While live, the gas in the air is left to fade out; otherwise it is cleared at once.
            if (disabled && gas != null)
                gas.Stop(true, live ? ParticleSystemStopBehavior.StopEmitting : ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(0.6f, 0.85f, 1f, 0.6f);
            Gizmos.DrawWireSphere(transform.position + Vector3.up * 0.9f, radius);
        }
    }
}
