/*
 * Defines box-shaped areas of the world and a tracker that follows the player between them. Each
 * enabled WorldArea registers itself in a static list, and Find returns the containing area with
 * the highest priority. WorldAreaTracker polls the player's position every interval seconds. When
 * the found area changes, it updates the gameplay scene's area name, blends the day-night mood,
 * switches ambience and music, and publishes AreaChangedEvent. Leaving every area keeps the
 * previous one as current.
 */
using System.Collections.Generic;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.Scenes;
using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// A caixa deste objeto é um lugar do mundo: ao entrar, o letreiro aparece e o clima
    /// interpola pro humor da área.
    /// </summary>
    [DisallowMultipleComponent]
    public class WorldArea : MonoBehaviour
    {
        /// <summary>
        /// Registry of enabled areas, maintained by OnEnable and OnDisable and scanned by Find.
        /// </summary>
        private static readonly List<WorldArea> Active = new();

        [Tooltip("Id estável (scripts, quests, save). Ex.: vesperal_cemetery")]
        [SerializeField] private string areaId = "area";
        [Tooltip("Nome mostrado ao jogador ao entrar.")]
        [SerializeField] private string displayName = "Area";
        [Tooltip("Linha pequena do letreiro (ex. a região).")]
        [SerializeField] private string subtitle = "Aldória";
        [Tooltip("Tamanho da caixa (m), centrada no objeto.")]
        [SerializeField] private Vector3 size = new Vector3(40f, 30f, 40f);
        [Tooltip("Entre áreas sobrepostas, vale a de maior prioridade.")]
        [SerializeField] private int priority;
        [SerializeField] private AreaMood mood = AreaMood.Neutral;

        [Tooltip("Som de fundo (id do SoundBank, ex. core:forest, core:graveyard). Vazio = silêncio.")]

        [SerializeField] private string ambience = "core:forest";

        [Tooltip("Música da área (id do SoundBank). Vazio = silêncio; salas do andar usam a mesma faixa.")]

        [SerializeField] private string music;
        [Tooltip("Interior dentro de outra área (uma casa da vila): ao sair, o letreiro da área de fora não aparece de novo.")]
        [SerializeField] private bool interior;

        public string AreaId => areaId;
        /// <summary>
        /// Never null: a null name becomes empty, and the result is upper-cased with invariant
        /// culture.
        /// </summary>
        public string DisplayName => (displayName ?? "").ToUpperInvariant();
        public string Subtitle => subtitle;
        public int Priority => priority;
        public AreaMood Mood => mood;
        public string Ambience => ambience;
        public string Music => music;
        public bool Interior => interior;
        public static IReadOnlyList<WorldArea> All => Active;

        private void OnEnable()
        {
            // Guards against adding the same area twice.
            if (!Active.Contains(this))
            {
                Active.Add(this);
            }
        }

        private void OnDisable() => Active.Remove(this);

        public bool Contains(Vector3 worldPosition)
        {
            // The test runs in local space, so the box follows the object's rotation and its world
            // size is size times the object's scale; points on a face count as inside.
            var local = transform.InverseTransformPoint(worldPosition);
            var half = size * 0.5f;
            return Mathf.Abs(local.x) <= half.x
                   && Mathf.Abs(local.y) <= half.y
                   && Mathf.Abs(local.z) <= half.z;
        }

        // Distância em m de `from` (dentro da caixa) até a borda seguindo `direction`,
        // medida nas coordenadas locais da caixa.
        public float DistanceToEdge(Vector3 from, Vector3 direction)
        {
            // Slab test: for each axis with a non-negligible direction component, compute the
            // parameter to the face it heads toward and keep the smallest. Example: size.x 40,
            // start at the centre, local direction (1,0,0) gives 20. The result is in units of the
            // local direction vector; a start outside the box clamps to 0, and a zero direction
            // returns infinity.
            var start = transform.InverseTransformPoint(from);
            var dir = transform.InverseTransformVector(direction);
            var half = size * 0.5f;
            var shortest = float.PositiveInfinity;
            for (var axis = 0; axis < 3; axis++)
            {
                if (dir[axis] > 1e-5f)
                {
                    shortest = Mathf.Min(shortest, (half[axis] - start[axis]) / dir[axis]);
                }
                else if (dir[axis] < -1e-5f)
                {
                    shortest = Mathf.Min(shortest, (-half[axis] - start[axis]) / dir[axis]);
                }
            }

            return Mathf.Max(0f, shortest);
        }

        public static WorldArea Find(Vector3 worldPosition)
        {
            WorldArea best = null;
            foreach (var area in Active)
            {
                if (area == null || !area.Contains(worldPosition))
                {
                    continue;
                }

                // Strict comparison: on equal priority, the area found earlier in the registry
                // wins.
                if (best == null || area.priority > best.priority)
                {
                    best = area;
                }
            }

            return best;
        }

        /// <summary>
        /// Sets every field at once for areas built in code; interior keeps its value and is
        /// changed only through SetInterior.
        /// </summary>
        public void Configure(string id, string name, string sub, Vector3 boxSize,
            int newPriority, AreaMood newMood, string newAmbience = "core:forest",
            string newMusic = null)
        {
            ambience = newAmbience;
            music = newMusic;
            areaId = id;
            displayName = name;
            subtitle = sub;
            size = boxSize;
            priority = newPriority;
            mood = newMood;
        }

        public void SetInterior(bool isInterior) => interior = isInterior;

        private void OnDrawGizmosSelected()
        {
            // Uses the object's matrix so the drawn cube matches the rotated, scaled box that
            // Contains tests.
            Gizmos.matrix = transform.localToWorldMatrix;
            Gizmos.color = new Color(0.6f, 0.9f, 1f, 0.6f);
            Gizmos.DrawWireCube(Vector3.zero, size);
        }
    }

    /// <summary>
    /// Descobre em que área o jogador está: publica AreaChangedEvent (letreiro), troca o
    /// som de fundo e a música e manda o clima trocar de humor.
    /// </summary>
    [DisallowMultipleComponent]
    public class WorldAreaTracker : MonoBehaviour
    {
        [Tooltip("Intervalo entre as checagens (s).")]
        [SerializeField] private float interval = 0.25f;
        [Tooltip("Tempo da troca de clima entre áreas (s).")]
        [SerializeField] private float moodBlend = 2.5f;

        private Transform _player;
        private DayNightCycle _cycle;
        private float _next;

        /// <summary>
        /// Static so other code can read the player's area; null until the first area is found.
        /// </summary>
        public static WorldArea Current { get; private set; }

        private void Start()
        {
            _cycle = UnityEngine.Object.FindAnyObjectByType<DayNightCycle>();
            // Reset so a newly started tracker treats its first area as first, which makes the
            // mood apply without blending.
            Current = null;
        }

        // Esquece a área atual quando ela pertence à mesma cena deste tracker.
        private void OnDestroy()
        {
            if (Current != null && Current.gameObject.scene == gameObject.scene)
            {
                Current = null;
            }
        }

        private void Update()
        {
            // Throttles the checks to one every interval seconds.
            if (Time.time < _next)
            {
                return;
            }

            _next = Time.time + interval;
            if (_player == null)
            {
                // The player is looked up by tag, retried on each check until one exists.
                var go = GameObject.FindGameObjectWithTag("Player");
                if (go == null)
                {
                    return;
                }

                _player = go.transform;
            }

            var area = WorldArea.Find(_player.position);
            // Outside every area Current is kept, so nothing changes until the player enters a
            // different area.
            if (area == null || area == Current)
            {
                return;
            }

            var fromId = Current != null ? Current.AreaId : "";
            var first = Current == null;
            // The change counts as deliberate unless the player is leaving an interior; the event
            // carries this flag.
            var deliberate = Current == null || !Current.Interior;
            Current = area;
            if (GameplayScene.Current != null)
            {
                GameplayScene.Current.CurrentAreaName = area.DisplayName;
            }

            if (_cycle != null)
            {
                // The first area applies its mood instantly; later changes blend over moodBlend
                // seconds.
                _cycle.SetAreaMood(area.Mood, first ? 0f : moodBlend);
            }

            AmbiencePlayer.Set(area.Ambience);
            // An interior with no music skips the call, so the earlier music is not replaced;
            // every other area calls Play with its music value, even when that value is empty.
            if (!area.Interior || !string.IsNullOrEmpty(area.Music))
            {
                MusicPlayer.Play(area.Music);
            }

            EventBus.Publish(new AreaChangedEvent(area.AreaId, area.DisplayName, area.Subtitle,
                fromId, deliberate));
        }
    }
}
