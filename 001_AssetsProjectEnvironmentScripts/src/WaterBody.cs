using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// Marca o volume de água de um corte do Campo: diz se um ponto está SOBRE a água e em que
    /// altura fica a superfície. A superfície vem dos vértices do próprio mesh (em coordenadas do
    /// mundo); se o mesh não for legível, vale a caixa do Renderer.
    /// Grupo de Colliders = as paredes invisíveis sobre esta água.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WaterBody : MonoBehaviour
    {
        /// <summary>
        /// Registry of enabled waters, filled by OnEnable and emptied by OnDisable. ResetStatics
        /// clears it when play starts without a domain reload.
        /// </summary>
        static readonly List<WaterBody> Active = new List<WaterBody>();

        /// <summary>Lado da grade de células da superfície real (amostrada do mesh na 1ª consulta).</summary>
        float _cellSize = 0.5f;

        [Tooltip("Paredes invisíveis sobre esta água (o herói não entra, quem nada ignora).")]
        [SerializeField] List<Collider> barriers = new List<Collider>();

        public static IReadOnlyList<WaterBody> All => Active;
        public IReadOnlyList<Collider> Barriers => barriers;

        /// <summary>Altura atual do topo da água (acompanha o deslocamento vertical do objeto).</summary>
        public float SurfaceHeight
        {
            get
            {
                Build();
                // Only vertical movement is followed: built at y = 2 with its top at 3, then moved
                // to y = 2.5, it reads 3.5. The XZ cells stay where the first build put them.
                return _surface + transform.position.y - _builtY;
            }
        }

        readonly HashSet<long> _cells = new HashSet<long>();
        float _surface;
        float _builtY;
        Bounds _bounds;
        bool _wholeBounds;
        bool _built;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Active.Clear(); // a domain do Unity pode estar desligada

        void OnEnable() { if (!Active.Contains(this)) Active.Add(this); }
        void OnDisable() => Active.Remove(this);

        /// <summary>
        /// Liga as paredes invisíveis deste corte pelo código. Nulos e repetidos são ignorados.
        /// </summary>
        public void SetBarriers(IEnumerable<Collider> colliders)
        {
            barriers.Clear();
            if (colliders == null) return;
            foreach (Collider b in colliders)
                if (b != null && !barriers.Contains(b)) barriers.Add(b);
        }

        /// <summary>
        /// A superfície desta água sob o ponto, ou false se o ponto não está SOBRE o volume d'água.
        /// Com vértices legíveis confere a célula exata; fora disso, a caixa do Renderer.
        /// </summary>
        public bool TryGetSurface(Vector3 point, out float surfaceY)
        {
            Build();
            surfaceY = _surface + transform.position.y - _builtY;
            // With no mesh yet the body is not built and answers false, though surfaceY was still
            // written.
            if (!_built) return false;
            if (_wholeBounds)
                return point.x >= _bounds.min.x && point.x <= _bounds.max.x &&
                       point.z >= _bounds.min.z && point.z <= _bounds.max.z;
            // FloorToInt, not truncation, so negative coordinates land in the right cell: x = -0.2
            // with a 0.5 cell gives -1, not 0.
            return _cells.Contains(Key(Mathf.FloorToInt(point.x / _cellSize), Mathf.FloorToInt(point.z / _cellSize)));
        }

        /// <summary>A água ativa cuja superfície está sob <paramref name="point"/> (TryGetSurface).</summary>
        public static bool TryGetSurfaceAt(Vector3 point, out float surfaceY, out WaterBody body)
        {
            for (int i = 0; i < Active.Count; i++)
            {
                WaterBody body2 = Active[i];
                // Where waters overlap, the first one enabled wins.
                if (body2 != null && body2.TryGetSurface(point, out surfaceY)) { body = body2; return true; }
            }
            surfaceY = 0f; body = null; return false;
        }

        /// <summary>
        /// Acha na cena os volumes d'água (layer Water) sem WaterBody e lhes acrescenta um.
        /// Quem já tem fica como está.
        /// </summary>
        public static void DiscoverInScene()
        {
            int layer = LayerMask.NameToLayer("Water");
            if (layer < 0) return;
            foreach (MeshFilter mf in Object.FindObjectsByType<MeshFilter>(FindObjectsSortMode.None))
            {
                if (mf == null || mf.gameObject.layer != layer || mf.sharedMesh == null) continue;
                // Keeps a single WaterBody per object, as DisallowMultipleComponent requires.
                if (mf.GetComponent<WaterBody>() != null) continue;
                WaterBody body = mf.gameObject.AddComponent<WaterBody>();
                // Barreiras: o irmão "RiverBarrier" sob o mesmo pai.
                Transform parent = mf.transform.parent;
                Transform walls = parent != null ? parent.Find("RiverBarrier") : null;
                if (walls != null) body.SetBarriers(walls.GetComponents<Collider>());
            }
        }

        /// <summary>
        /// Runs lazily on the first query. While the mesh is missing, it retries on every call.
        /// </summary>
        void Build()
        {
            if (_built) return;
            MeshFilter mf = GetComponent<MeshFilter>();
            Mesh mesh = mf != null ? mf.sharedMesh : null;
            if (mesh == null) return; // sem mesh: nada a montar ainda
            _built = true;
            _builtY = transform.position.y;
            _bounds = GetComponent<Renderer>() != null ? GetComponent<Renderer>().bounds : new Bounds(transform.position, Vector3.zero);
            _surface = _bounds.max.y; // padrão: topo da caixa
            if (!mesh.isReadable) { _wholeBounds = true; return; } // Read/Write off: borda da caixa basta
            Vector3[] v = mesh.vertices;
            // Célula = lado real do corte, medido entre os vértices 0 e 2.
            if (v.Length >= 3)
            {
                // Vertices 0 and 2 are taken as opposite corners of the first quad. Corners (0, 0)
                // and (2, 1.5) give a 2-unit cell. Sides up to 0.01 keep the 0.5 default and avoid
                // a near-zero divisor.
                Vector3 p0 = transform.TransformPoint(v[0]), p1 = transform.TransformPoint(v[2]);
                float side = Mathf.Max(Mathf.Abs(p1.x - p0.x), Mathf.Abs(p1.z - p0.z));
                if (side > 0.01f) _cellSize = side;
            }
            // Os quads vêm com 4 vértices por corte: cada um marca a célula do seu centro.
            float max = float.MinValue;
            // Only whole groups of four vertices count. Trailing extras are ignored.
            for (int k = 0; k + 3 < v.Length; k += 4)
            {
                Vector3 a = transform.TransformPoint(v[k]), b = transform.TransformPoint(v[k + 2]);
                if (a.y > max) max = a.y;
                // When quads align to the cell grid, their centre sits mid-cell, so flooring it
                // cannot fall on a shared edge.
                float cx = (a.x + b.x) * 0.5f, cz = (a.z + b.z) * 0.5f;
                _cells.Add(Key(Mathf.FloorToInt(cx / _cellSize), Mathf.FloorToInt(cz / _cellSize)));
            }
            // The surface is the highest first corner seen, not the highest vertex overall.
            if (max > float.MinValue) _surface = max;
            if (_cells.Count == 0) _wholeBounds = true; // sem cortes legíveis: volta à caixa toda
        }

        /// <summary>
        /// The uint cast keeps a negative j from sign-extending over i: (1, -1) gives 0x1FFFFFFFF.
        /// </summary>
        static long Key(int i, int j) => ((long)i << 32) ^ (uint)j; // chave 64 bits da célula (i, j)
    }
}
