using UnityEngine;

namespace Assets.Project.Core.Scripts.Audio
{
    /// <summary>
    /// A música da área e, por cima, a de batalha: quem começa uma batalha pede
    /// MusicPlayer.HoldBattle e, ao fim, ReleaseBattle.
    ///
    /// O laço entra e sai por um cruzamento de volume (LoopLayers): a chegada numa
    /// área e a batalha que começa não cortam a nota que estava tocando.
    /// </summary>
    [DisallowMultipleComponent]
    public class MusicPlayer : MonoBehaviour
    {
        /// <summary>Tempo (s) de entrada e saída de uma faixa.</summary>
        [Tooltip("Tempo (s) de entrada e saída de uma faixa.")]
        [SerializeField] private float fadeSeconds = 2f;

        private static MusicPlayer _instance;

        private readonly MusicSelection _selection = new MusicSelection();

        private LoopLayers _layers;
        private string _current;

        /// <summary>Troca a faixa: passar null ou "" para fundir para o silêncio.</summary>
        public static void Play(string soundId)
        {
            if (!Application.isPlaying) return;
            // Silence requested with no player alive creates nothing.
            if (string.IsNullOrEmpty(soundId) && _instance == null) return;

            Ensure();
            _instance._selection.Area = soundId;
            _instance.Refresh();
        }

        public static void HoldBattle(object owner, string soundId)
        {
            if (!Application.isPlaying || owner == null || string.IsNullOrEmpty(soundId)) return;

            Ensure();
            _instance._selection.Hold(owner, soundId);
            _instance.Refresh();
        }

        public static void ReleaseBattle(object owner)
        {
            // A release with no player alive is a no-op.
            if (_instance == null) return;

            _instance._selection.Release(owner);
            _instance.Refresh();
        }

        /// <summary>Returning to a menu/lobby stops the area music instead of carrying the last zone.</summary>
        public static void FadeOut(float seconds)
        {
            if (_instance == null) return;

            // The fade time is stored on the player, so every later track change uses it until it
            // is set again.
            _instance.fadeSeconds = seconds;
            // This drops the battles and the area track both.
            _instance._selection.Clear();
            _instance.Refresh();
        }

        private static void Ensure()
        {
            if (_instance == null)
                _instance = new GameObject("MusicPlayer").AddComponent<MusicPlayer>();
        }

        private void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Destroy(this);
                return;
            }

            _instance = this;
            _layers = new LoopLayers(transform);
        }

        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }

        private void Refresh()
        {
            string next = _selection.Current;
            // Requesting the track that is already playing never restarts it, even through a
            // battle hold with the same id.
            if (next == _current) return;

            _current = next;
            // If next is a layer still fading out, Add reverses that fade instead of creating a
            // new layer.
            _layers.LeaveAll();

            // A faixa nova começa do início, não de um ponto sorteado
            if (!string.IsNullOrEmpty(next)) _layers.Add(next, randomStart: false);
        }

        private void Update()
        {
            // Music layers are day-and-night, so no night factor is passed and they rise to full
            // weight.
            _layers.Tick(fadeSeconds);
        }
    }
}
