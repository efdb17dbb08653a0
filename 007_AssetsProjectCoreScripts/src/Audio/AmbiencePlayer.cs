using Assets.Project.Core.Scripts.Weather;
using Assets.Project.Core.Scripts.WorldTime;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Audio
{
    /// <summary>
    /// Os sons da área atual: laços que se cruzam (dia/noite e chuva/tempo limpo) e
    /// cantos de animais soltos entre uma chamada e outra.
    /// </summary>
    [DisallowMultipleComponent]
    public class AmbiencePlayer : MonoBehaviour
    {
        /// <summary>Tempo (s) da troca entre ambientes.</summary>
        [Tooltip("Tempo (s) da troca entre ambientes.")]
        [SerializeField] private float fadeSeconds = 2.5f;

        private static AmbiencePlayer _instance;

        private LoopLayers _layers;
        private AmbienceDefinition _current;
        private float _nextCall;
        private float _rainDuck;

        /// <summary>Troca os sons do ambiente: passar null ou "" silencia.</summary>
        public static void Set(string ambienceId)
        {
            // Outside play mode nothing happens, so editor-time calls never spawn a player object.
            if (!Application.isPlaying) return;

            AmbienceDefinition ambience = null;
            // An empty id means silence on purpose. An id the bank doesn't know also ends in
            // silence, but it logs a warning first.
            if (!string.IsNullOrEmpty(ambienceId) && !SoundBank.TryGetAmbience(ambienceId, out ambience))
                SoundClips.WarnUnknown(ambienceId);

            // Silencing with no player alive is a no-op, so no object is created just to play
            // nothing.
            if (ambience == null && _instance == null) return;

            if (_instance == null)
                _instance = new GameObject("AmbiencePlayer").AddComponent<AmbiencePlayer>();

            _instance.Change(ambience);
        }

        private void Awake()
        {
            // A second player removes only its own component. The existing static instance stays
            // the only one.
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

        private void Change(AmbienceDefinition next)
        {
            // Asking for the same definition again keeps the running loops and the call timer
            // untouched.
            if (next == _current) return;

            _current = next;
            _layers.LeaveAll();

            if (next == null) return;

            // When day and night share one loop, it becomes a single layer flagged for both, so it
            // never crossfades against itself.
            bool sameLoop = next.DayLoop == next.NightLoop;
            _layers.Add(next.DayLoop, next.LoopVolume, day: true, night: sameLoop);
            if (!sameLoop) _layers.Add(next.NightLoop, next.LoopVolume, day: false, night: true);

            // O primeiro canto da área nova chega mais cedo que os seguintes
            _nextCall = Time.unscaledTime + Random.Range(next.CallMin, next.CallMax) * 0.5f;
        }

        private void Update()
        {
            // Without a world clock the ambience stays at full day (night factor 0).
            float night = WorldClock.Current != null ? DayCycle.NightFactor(WorldClock.Current.Hour) : 0f;

            // A chuva ouvida tapa parte do som da área: o ambiente "afunda" quando chove
            // e volta quando a chuva passa.
            _rainDuck = Mathf.MoveTowards(_rainDuck, Mathf.Clamp01(WorldWeather.HeardRain), Time.unscaledDeltaTime * 0.5f);

            // The rain duck moves 0.5 per second, so full rain settles in 2 s. At full duck the
            // loops play at half volume (1 - 0.5 × 1).
            _layers.Tick(fadeSeconds, night, 1f - 0.5f * _rainDuck);
            TickCalls(night);
        }

        private void TickCalls(float night)
        {
            // Unscaled time keeps calls coming when Time.timeScale is 0.
            if (_current == null || Time.unscaledTime < _nextCall) return;
            // The timer is re-armed before the rain and camera checks, so a skipped call still
            // waits a full interval instead of retrying every frame.
            _nextCall = Time.unscaledTime + Random.Range(_current.CallMin, _current.CallMax);

            // Chovendo, ninguém canta
            if (_rainDuck > 0.3f) return;

            Camera cam = Camera.main;
            if (cam == null) return;

            // The night call takes over once the night factor reaches 0.5.
            string id = night >= 0.5f ? _current.NightCall : _current.DayCall;
            // Cantos soltos vêm de um ponto sorteado num anel em volta da câmera
            Vector2 ring = Random.insideUnitCircle.normalized * Random.Range(_current.CallDistanceMin, _current.CallDistanceMax);
            // The call sits 1 to 5 m above the camera, at a horizontal distance between
            // CallDistanceMin and CallDistanceMax.
            Vector3 from = cam.transform.position + new Vector3(ring.x, Random.Range(1f, 5f), ring.y);

            Sfx.Play(id, from);
        }
    }
}
