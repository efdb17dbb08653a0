using UnityEngine;

namespace Assets.Project.Core.Scripts.Combat
{
    /// <summary>Ribbon left behind a swung blade: a trail of blade segments, tapering
    /// from transparent at the grip to full color at the tip and fading with time.</summary>
    [DisallowMultipleComponent]
    public sealed class WeaponSwingTrail : MonoBehaviour
    {
        const int MaxSamples = 48;       // per anchor; oldest beyond Lifetime are dropped on push/read
        const int Subdivisions = 4;      // curve detail between samples
        /// <summary>
        /// 48 samples give 47 spans × 4 + 1 = 189 points. Each point has a grip vertex and a tip
        /// vertex, so there are 378 vertices and 188 quads.
        /// </summary>
        const int MaxPoints = (MaxSamples - 1) * Subdivisions + 1;

        readonly Vector3[] _base = new Vector3[MaxSamples];
        readonly Vector3[] _tip = new Vector3[MaxSamples];
        readonly float[] _time = new float[MaxSamples];
        /// <summary>
        /// These buffers are sized for the maximum, so Rebuild only fills them and never resizes.
        /// </summary>
        readonly Vector3[] _vertices = new Vector3[MaxPoints * 2];
        readonly Color[] _colors = new Color[MaxPoints * 2];
        readonly int[] _triangles = new int[(MaxPoints - 1) * 6];
        int _count;

        Transform _baseAnchor;           // the blade's grip and tip, sampled while emitting
        Transform _tipAnchor;
        bool _emitting;
        float _lifetime = 0.18f;
        Color _color = Color.white;
        Color _core = Color.clear;       // per-style: the ribbon's own inner color
        float _reach = 1f;               // how far the mark passes the blade's tip

        Mesh _mesh;
        MeshRenderer _renderer;
        public bool Emitting => _emitting;
        public int SortingOrder { set { if (_renderer != null) _renderer.sortingOrder = value; } }

        public void Setup(Material material)
        {
            // Setup runs once. A later call keeps the first material.
            if (_mesh != null) return;
            _mesh = new Mesh { name = "Blade trail" };
            _mesh.MarkDynamic();
            if (!TryGetComponent(out MeshFilter filter)) filter = gameObject.AddComponent<MeshFilter>();
            filter.sharedMesh = _mesh;
            if (!TryGetComponent(out _renderer)) _renderer = gameObject.AddComponent<MeshRenderer>();
            _renderer.sharedMaterial = material;
            _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            // The renderer stays hidden until at least two samples exist.
            _renderer.enabled = false;
        }
        public void Begin(Transform baseAnchor, Transform tipAnchor, Color color, float lifetime) =>
            Begin(baseAnchor, tipAnchor, color, lifetime, Color.clear, 1f);

        /// <summary>Begins emitting: the ribbon follows the anchors (the blade's grip and
        /// tip) until End(). Old points keep fading on their own after it stops.</summary>
        /// <param name="reach">How far past the blade's own tip the mark reaches,
        /// as a multiple of the measured length. 1 is the blade itself.</param>
        /// <param name="core">Per-style inner color; Color.clear (the default) is the gradient to transparent.</param>
        public void Begin(Transform baseAnchor, Transform tipAnchor, Color color, float lifetime, Color core, float reach)
        {
            _baseAnchor = baseAnchor;
            _tipAnchor = tipAnchor;
            _color = color;
            _core = core;
            // The floors keep the ribbon visible and keep age / _lifetime finite.
            _reach = Mathf.Max(0.1f, reach);
            _lifetime = Mathf.Max(0.05f, lifetime);
            // Begin discards any ribbon still fading from the previous swing.
            _count = 0;
            _emitting = baseAnchor != null && tipAnchor != null;
        }

        public void End() => _emitting = false;
        void LateUpdate() => Tick(Time.time);

        public void Tick(float now)
        {
            if (_mesh == null) return;
            // A destroyed anchor stops emitting instead of throwing on .position.
            if (_emitting && (_baseAnchor == null || _tipAnchor == null)) _emitting = false;
            if (_emitting)
            {
                Vector3 baseNow = _baseAnchor.position;
                // The tip is pushed out along grip→tip, so a reach of 1.15 places it 15% past the
                // blade.
                Push(baseNow, baseNow + (_tipAnchor.position - baseNow) * _reach, now);
            }
            // Drop expired samples from the oldest end.
            int drop = 0;
            while (drop < _count && now - _time[drop] > _lifetime) drop++;
            if (drop > 0) Shift(drop);
            Rebuild(now);
        }

        void Push(Vector3 basePoint, Vector3 tipPoint, float now)
        {
            // When the buffer is full, the oldest sample is dropped to make room.
            if (_count == MaxSamples) Shift(1);
            _base[_count] = basePoint; _tip[_count] = tipPoint; _time[_count] = now; _count++;
        }
        void Shift(int amount)
        {
            amount = Mathf.Min(amount, _count);
            for (int i = amount; i < _count; i++)
            {
                _base[i - amount] = _base[i];
                _tip[i - amount] = _tip[i];
                _time[i - amount] = _time[i];
            }
            _count -= amount;
        }
        void Rebuild(float now)
        {
            // _renderer is non-null here because _mesh only exists after Setup created both.
            if (_count < 2) { if (_renderer.enabled) { _mesh.Clear(); _renderer.enabled = false; } return; }
            int v = 0;
            for (int i = 0; i < _count - 1; i++)
            {
                // The last span also emits its end point, so the mark reaches the newest sample.
                int steps = i == _count - 2 ? Subdivisions + 1 : Subdivisions;
                for (int s = 0; s < steps; s++)
                {
                    // On the extra last step s equals Subdivisions, so u reaches 1 at the newest
                    // sample.
                    float u = s / (float)Subdivisions;
                    Vector3 a = CatmullRom(_base, i, u), b = CatmullRom(_tip, i, u);
                    float age = now - Mathf.Lerp(_time[i], _time[i + 1], u);
                    // Alpha fades with the square of remaining life: halfway through the lifetime,
                    // t is 0.5 and alpha is 25%.
                    float t = Mathf.Clamp01(1f - age / _lifetime);
                    float a01 = _color.a * t * t;
                    int k = v * 2;
                    // Points are sampled in world space but the mesh is drawn with this transform,
                    // so they are converted to local space.
                    _vertices[k] = transform.InverseTransformPoint(a);
                    _vertices[k + 1] = transform.InverseTransformPoint(b);
                    // The grip edge takes the core color when it has alpha. Otherwise it gets 20%
                    // of the tip's alpha.
                    _colors[k] = _core.a > 0f ? new Color(_core.r, _core.g, _core.b, _core.a * t * t)
                        : new Color(_color.r, _color.g, _color.b, a01 * 0.2f);
                    _colors[k + 1] = new Color(_color.r, _color.g, _color.b, a01);
                    v++;
                }
            }
            int tri = 0;
            // Each consecutive pair of points forms a quad of two triangles between the grip and
            // tip edges.
            for (int s = 0; s < v - 1; s++)
            {
                int k = s * 2;
                _triangles[tri++] = k; _triangles[tri++] = k + 2; _triangles[tri++] = k + 1;
                _triangles[tri++] = k + 1; _triangles[tri++] = k + 2; _triangles[tri++] = k + 3;
            }
            _mesh.Clear();
            _mesh.SetVertices(_vertices, 0, v * 2);
            _mesh.SetColors(_colors, 0, v * 2);
            _mesh.SetTriangles(_triangles, 0, tri, 0, true);
            _mesh.RecalculateBounds();
            _renderer.enabled = true;
        }

        Vector3 CatmullRom(Vector3[] samples, int i, float u)
        {
            // End indices are clamped, so the first and last spans reuse their end sample as the
            // missing neighbour.
            Vector3 p0 = samples[Mathf.Max(0, i - 1)];
            Vector3 p1 = samples[i];
            Vector3 p2 = samples[i + 1];
            Vector3 p3 = samples[Mathf.Min(_count - 1, i + 2)];
            float u2 = u * u, u3 = u2 * u;
            return 0.5f * (2f * p1 + (p2 - p0) * u + (2f * p0 - 5f * p1 + 4f * p2 - p3) * u2
                + (3f * p1 - p0 - 3f * p2 + p3) * u3);
        }

        /// <summary>
        /// Dropping the samples means re-enabling does not flash a stale ribbon.
        /// </summary>
        void OnDisable()
        {
            _emitting = false;
            _count = 0;
            if (_mesh != null) _mesh.Clear();
            if (_renderer != null) _renderer.enabled = false;
        }

        void OnDestroy()
        {
            if (_mesh == null) return;
            // Destroy is only allowed in Play Mode. Edit mode needs DestroyImmediate.
            if (Application.isPlaying) Destroy(_mesh); else DestroyImmediate(_mesh);
        }
    }
}
