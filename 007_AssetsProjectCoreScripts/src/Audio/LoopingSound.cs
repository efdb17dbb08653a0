using System.Collections.Generic;
using Assets.Project.Core.Scripts.QA.Replay;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Audio
{
    /// <summary>
    /// Som que repete (fogueira, cachoeira, rio, lago...) num ponto 3D do objeto.
    ///
    /// <para>
    /// followMesh: em vez de sentar em um ponto fixo, a fonte anda pelos pontos do próprio mesh do objeto
    /// (guardados num quadriculado de meshResolution) e vai até o mais próximo da câmera.
    /// </para>
    /// </summary>
    [DisallowMultipleComponent]
    public class LoopingSound : MonoBehaviour
    {
        /// <summary>Id do som (SoundBank), ex. core:fire_loop.</summary>
        [Tooltip("Id do som (SoundBank), ex. core:fire_loop.")]
        [SerializeField] private string soundId = "core:fire_loop";

        /// <summary>A fonte acompanha o ponto da malha mais perto de quem ouve (rios, lagos).</summary>
        [Tooltip("A fonte acompanha o ponto da malha mais perto de quem ouve (rios, lagos).")]
        [SerializeField] private bool followMesh;

        /// <summary>Distância (m) entre os pontos guardados da malha.</summary>
        [Tooltip("Distância (m) entre os pontos guardados da malha.")]
        [SerializeField] private float meshResolution = 1.5f;

        /// <summary>Tempo (s) entre trocas de alvo.</summary>
        private const float FollowInterval = 0.2f;

        private AudioSource _source;
        private SoundDefinition _sound;
        private Vector3[] _points;
        private Vector3 _target;
        private float _nextFollow;
        private float _gain = 1f;

        public string SoundId => soundId;

        /// <summary>Ganho 0..1 do som, ajustável enquanto toca.</summary>
        public float Gain
        {
            get => _gain;
            set
            {
                // Before Start there is no source yet. The clamped gain is kept and used once the
                // source exists.
                _gain = Mathf.Clamp01(value);
                ApplyVolume();
            }
        }

        /// <summary>Ajusta o id antes do Start</summary>
        public void Configure(string id, bool follow = false)
        {
            // Both values are read only in Start, so calling this afterwards changes nothing
            // audible.
            soundId = id;
            followMesh = follow;
        }

        private void Start()
        {
            // On failure there is no source and no subscription, and Update returns early.
            if (!SoundBank.TryGet(soundId, out _sound))
            {
                SoundClips.WarnUnknown(soundId);
                return;
            }

            AudioClip[] clips = SoundClips.Of(_sound);
            if (clips.Length == 0) return;

            // A child source can move along the mesh without moving its owner.
            GameObject go = new GameObject("LoopingSound_Source");
            go.transform.SetParent(transform, false);

            _source = go.AddComponent<AudioSource>();
            // Unlike LoopLayers, the definition's own spatial blend is kept, so this plays in 3D.
            Sfx.Configure(_source, _sound);
            _source.loop = true;
            // Loop is forced here because Configure copied the definition's flag.
            _source.clip = clips[0];
            // Cada laço começa num ponto sorteado, para não soarem em fase
            _source.timeSamples = Random.Range(0, Mathf.Max(1, clips[0].samples - 1));
            ApplyVolume();
            _source.Play();

            QaReplayAudioEvents.Played(_source);

            // Points are world positions sampled once. They don't follow the object if it moves
            // later.
            if (followMesh) _points = SampleMesh();
            if (_points != null && _points.Length > 0)
            {
                // The source is placed directly on the nearest point, so the first frames don't
                // glide in from the object's origin.
                _target = Nearest(ListenerPosition());
                go.transform.position = _target;
            }

            // The subscription happens only once a source exists. Unsubscribing in OnDestroy
            // without a subscription does nothing.
            AudioChannels.Changed += ApplyVolume;
        }

        private void OnDestroy()
        {
            AudioChannels.Changed -= ApplyVolume;
        }

        /// <summary>Volume do som pelo canal e pelo ganho</summary>
        private void ApplyVolume()
        {
            if (_source != null)
                _source.volume = _sound.Volume * AudioChannels.Of(_sound) * _gain;
        }

        private void Update()
        {
            // Sounds that don't follow the mesh stay where Start put them.
            if (_source == null || _points == null || _points.Length == 0) return;

            // De tempos em tempos o alvo passa a ser o ponto da malha mais perto de quem ouve
            if (Time.time >= _nextFollow)
            {
                // Each search scans every point, so it runs every 0.2 s rather than every frame.
                _nextFollow = Time.time + FollowInterval;
                _target = Nearest(ListenerPosition());
            }

            Transform t = _source.transform;
            // The source moves at 12 m/s, so a 6 m jump takes 0.5 s. It uses scaled time, so it
            // stops while the game is paused.
            t.position = Vector3.MoveTowards(t.position, _target, 12f * Time.deltaTime);
        }

        private static Vector3 ListenerPosition()
        {
            Camera cam = Camera.main;
            // With no main camera, the world origin stands in as the listener.
            return cam != null ? cam.transform.position : Vector3.zero;
        }

        private Vector3 Nearest(Vector3 from)
        {
            Vector3 best = _points[0];
            // MaxValue makes the first point always win. Callers only search when _points is
            // non-empty.
            float bestSqr = float.MaxValue;

            foreach (Vector3 point in _points)
            {
                float sqr = (point - from).sqrMagnitude;
                if (sqr < bestSqr) { bestSqr = sqr; best = point; }
            }

            return best;
        }

        private Vector3[] SampleMesh()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            // The mesh must be readable. Otherwise there are no points and the source stays at the
            // object.
            if (mesh == null || !mesh.isReadable) return null;

            // Cells are at least 0.25 m, and only the first vertex in each cube is kept. With cell
            // 1.5, x 2.9 falls in cell 1 and x 3.1 in cell 2.
            float cell = Mathf.Max(0.25f, meshResolution);
            HashSet<Vector3Int> seen = new HashSet<Vector3Int>();
            List<Vector3> points = new List<Vector3>();

            // Pontos no mundo, já com a escala e a rotação do objeto
            foreach (Vector3 vertex in mesh.vertices)
            {
                // TransformPoint applies the object's position, rotation and scale.
                Vector3 world = transform.TransformPoint(vertex);
                Vector3Int key = new Vector3Int(
                    Mathf.FloorToInt(world.x / cell),
                    Mathf.FloorToInt(world.y / cell),
                    Mathf.FloorToInt(world.z / cell));

                if (seen.Add(key)) points.Add(world);
            }

            return points.ToArray();
        }
    }
}
