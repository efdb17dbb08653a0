using UnityEngine;

namespace Assets.Project.Core.Scripts.Scenes
{
    /// <summary>
    /// Identifies a gameplay scene and tells the save system how to treat it.
    /// Attach it to a single object in each gameplay scene.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(SaveLoadSystem))]
    public class GameplayScene : MonoBehaviour
    {
        [Tooltip("Nome da área mostrado ao jogador (slots de save, carregamento).")]
        [SerializeField] private string displayName = "Lunária Clearing";

        [Tooltip("Versão do mapa desta cena. Aumente ao refazer o terreno: posições do jogador salvas " +
                 "numa versão anterior são ignoradas e ele nasce no ponto inicial (em vez de cair dentro de uma parede nova).")]
        [SerializeField, Min(1)] private int layoutVersion = 1;

        [Tooltip("Cena só leitura (a arena de treino): carrega o save, mas nunca grava — nada do que acontece aqui entra na partida.")]
        [SerializeField] private bool sandbox;

        /// <summary>The gameplay scene currently loaded, or null when none is.</summary>
        public static GameplayScene Current { get; private set; }

        public bool IsSandbox => sandbox;

        /// <summary>Display name of the scene, falling back to the scene's own name.</summary>
        public string DisplayName => (string.IsNullOrWhiteSpace(displayName) ? gameObject.scene.name : displayName).ToUpperInvariant();
        /// <summary>
        /// The Inspector keeps this at 1 or above.
        /// </summary>
        public int LayoutVersion => layoutVersion;

        /// <summary>
        /// Finer-grained location set by area triggers: a scene can hold several areas.
        /// Null when the player is outside any area; <see cref="LocationName"/> then falls
        /// back to <see cref="DisplayName"/>.
        /// </summary>
        public string CurrentAreaName { get; set; }

        /// <summary>Display name of the player's current area — the trigger-owned one when present.</summary>
        public string LocationName => string.IsNullOrWhiteSpace(CurrentAreaName)
            ? DisplayName
            : CurrentAreaName.ToUpperInvariant();

        /// <summary>
        /// With several gameplay scenes loaded, the one that awoke last is Current.
        /// </summary>
        private void Awake() => Current = this;

        private void OnDestroy()
        {
            // Cleared only when still this instance, so destroying an older scene does not wipe a
            // newer one.
            if (Current == this) { Current = null; }
        }
    }
}
