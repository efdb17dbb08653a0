using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Enemies.Scripts.Data;
using UnityEngine;

namespace Assets.Project.Enemies.Scripts
{
    /// Música de um boss (boss.music): enquanto ele está vivo e a briga continua,
    /// a faixa toca. Quando a briga acaba, ela continua `grace` segundos e depois
    /// a música da área volta.
    [DisallowMultipleComponent]
    public class BossBattleMusic : MonoBehaviour
    {
        /// Faixa (id do SoundBank, canal de música). Vazio = a música da área continua.
        [Tooltip("Faixa (id do SoundBank, canal de música). Vazio = a música da área continua.")]
        public string track = "";

        /// Segundos fora da briga até a música da área voltar.
        [Tooltip("Segundos fora da briga até a música da área voltar."), Min(0f)]
        public float grace = 4f;

        private EnemyBrain _brain;
        private EnemyHealth _health;
        private float _lastFight = float.NegativeInfinity;
        private bool _holding;

        public void Configure(EnemyDefinition.BossSettings settings)
        {
            // Null or non-boss settings give a null track and disable the component, so OnDisable
            // releases any battle music it held.
            track = settings is { IsBoss: true } ? settings.music : null;
            enabled = !string.IsNullOrEmpty(track);
        }

        private void Awake()
        {
            _brain = GetComponent<EnemyBrain>();
            _health = GetComponent<EnemyHealth>();
        }

        private void Update()
        {
            bool alive = (_health == null || _health.CurrentHealth > 0f) &&
                         (_brain == null || !_brain.IsFieldBossEvading); // campo: fugiu cicatrizando = combate encerrado
            // _lastFight only advances while the boss is alive and its brain is in combat. Death
            // or field evasion releases the track immediately, because ShouldHold also requires
            // alive.
            if (alive && _brain != null && _brain.isActiveAndEnabled && _brain.InCombat)
                _lastFight = Time.time;
            SetHolding(ShouldHold(track, alive, Time.time - _lastFight, grace));
        }

        private void OnDisable() => SetHolding(false);

        /// <summary>
        /// With a grace of 4, a fight 3 s ago keeps the track held and one 5 s ago releases it.
        /// </summary>
        internal static bool ShouldHold(string track, bool alive, float sinceFight, float grace)
            => !string.IsNullOrEmpty(track) && alive && sinceFight <= grace;

        private void SetHolding(bool hold)
        {
            // The music player is called only when the state changes, never on every frame.
            if (hold == _holding) return;
            _holding = hold;
            if (hold) MusicPlayer.HoldBattle(this, track);
            else MusicPlayer.ReleaseBattle(this);
        }
    }
}
