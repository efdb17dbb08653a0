using System.Collections.Generic;
using Assets.Project.Enemies.Scripts.Data;
using UnityEngine;

namespace Assets.Project.Enemies.Scripts
{
    /// Marca deste script: "este inimigo tem barra de vida, e ela é de boss".
    /// O HUD busca os alvos só na lista mantida aqui — sem `FindObjectsOfType` por
    /// frame. Quem não tiver este script ativo (inimigo comum) não tem barra.
    [DisallowMultipleComponent]
    public sealed class BossHealthBarTarget : MonoBehaviour
    {
        /// <summary>
        /// This list is shared by every instance and kept current by OnEnable and OnDisable.
        /// </summary>
        private static readonly List<BossHealthBarTarget> Targets = new List<BossHealthBarTarget>();

        [SerializeField] private string displayName;
        private EnemyHealth _health;
        private EnemyBrain _brain;
        private float _lastFight = float.NegativeInfinity;

        /// <summary>
        /// The HUD gets the live list, which changes as targets are enabled or disabled.
        /// </summary>
        public static IReadOnlyList<BossHealthBarTarget> Active => Targets;
        public string DisplayName => displayName;
        public EnemyHealth Health => _health != null ? _health : _health = GetComponent<EnemyHealth>();

        /// Marca o encontro como ativo: enquanto isto vale, o alvo conta como em combate.
        public bool EncounterActive { get; set; }

        public bool Alive => isActiveAndEnabled && Health != null && Health.IsAlive;

        /// Está no combate, ou esteve há até 4 segundos?
        public bool Fighting
        {
            get
            {
                if (!Alive) return false;
                if (_brain == null) _brain = GetComponent<EnemyBrain>();
                if (EncounterActive || (_brain != null && _brain.isActiveAndEnabled && _brain.InCombat))
                    _lastFight = Time.time;
                // If combat stopped at 10 s, this stays true until 14 s. _lastFight only advances
                // when Fighting is read.
                return Time.time - _lastFight <= 4f;
            }
        }

        public void Configure(EnemyDefinition definition)
        {
            displayName = definition != null ? definition.DisplayName : "";
            bool boss = definition != null && definition.boss != null && definition.boss.IsBoss;
            if (!boss)
            {
                EncounterActive = false;           // nada de estado preso em objetos reciclados
                _lastFight = float.NegativeInfinity;
            }
            enabled = boss; // inimigo comum: o HUD nunca os vê na lista
        }

        /// <summary>
        /// Clearing the list at SubsystemRegistration drops entries left from a previous play
        /// session when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRegistry() => Targets.Clear();

        /// <summary>
        /// The Contains check keeps a re-enabled target from being listed twice.
        /// </summary>
        private void OnEnable() { if (!Targets.Contains(this)) Targets.Add(this); }
        private void OnDisable()
        {
            Targets.Remove(this);
            // Combat state is cleared so a disabled or recycled object starts its next encounter
            // fresh.
            EncounterActive = false;
            _lastFight = float.NegativeInfinity;
        }
    }
}
