// Stand-in for the Unity engine: LineRenderer and TrailRenderer. Plain: they keep their points and
// settings; a trail records no points; nothing is drawn.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }
    public enum LineAlignment { View = 0, TransformZ = 1 }

    public class LineRenderer : Renderer
    {
        [SerializeField] Vector3[] m_positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };

        [field: SerializeField] public bool useWorldSpace { get; set; } = true;
        [field: SerializeField] public bool loop { get; set; }
        [field: SerializeField] public float startWidth { get; set; } = 1f;
        [field: SerializeField] public float endWidth { get; set; } = 1f;
        [field: SerializeField] public float widthMultiplier { get; set; } = 1f;
        [field: SerializeField] public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0f, 1f, 1f);
        [field: SerializeField] public Color startColor { get; set; } = Color.white;
        [field: SerializeField] public Color endColor { get; set; } = Color.white;
        [field: SerializeField] public Gradient colorGradient { get; set; } = new Gradient();
        [field: SerializeField] public int numCornerVertices { get; set; }
        [field: SerializeField] public int numCapVertices { get; set; }
        [field: SerializeField] public LineAlignment alignment { get; set; }
        [field: SerializeField] public LineTextureMode textureMode { get; set; }

        public int positionCount
        {
            get => m_positions.Length;
            set { var p = m_positions; Array.Resize(ref p, Math.Max(0, value)); m_positions = p; }
        }
        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
        public Vector3 GetPosition(int index) => m_positions[index];
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < positions.Length && i < m_positions.Length; i++) m_positions[i] = positions[i]; }
        public int GetPositions(Vector3[] positions) { int n = Math.Min(positions.Length, m_positions.Length); Array.Copy(m_positions, positions, n); return n; }

        internal override Bounds LocalBounds
        {
            get
            {
                if (m_positions.Length == 0) return base.LocalBounds;
                var pts = useWorldSpace ? m_positions.Select(transform.InverseTransformPoint).ToArray() : m_positions;
                var b = new Bounds(pts[0], Vector3.zero);
                foreach (var p in pts) b.Encapsulate(p);
                return b;
            }
        }
    }

    public class TrailRenderer : Renderer
    {
        [field: SerializeField] public bool emitting { get; set; } = true;
        [field: SerializeField] public float time { get; set; } = 5f;
        [field: SerializeField] public float minVertexDistance { get; set; } = 0.1f;
        [field: SerializeField] public float startWidth { get; set; } = 1f;
        [field: SerializeField] public float endWidth { get; set; } = 1f;
        [field: SerializeField] public float widthMultiplier { get; set; } = 1f;
        [field: SerializeField] public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0f, 1f, 1f);
        [field: SerializeField] public Color startColor { get; set; } = Color.white;
        [field: SerializeField] public Color endColor { get; set; } = Color.white;
        [field: SerializeField] public Gradient colorGradient { get; set; } = new Gradient();
        [field: SerializeField] public int numCornerVertices { get; set; }
        [field: SerializeField] public int numCapVertices { get; set; }
        [field: SerializeField] public LineAlignment alignment { get; set; }
        [field: SerializeField] public LineTextureMode textureMode { get; set; }
        /// <summary>
        /// In this stub a trail never records points, so positionCount and GetPositions stay at 0
        /// and Clear has nothing to remove. Unity's TrailRenderer adds points as its object moves
        /// and drops each one after time seconds.
        /// </summary>
        public int positionCount => 0;
        public int GetPositions(Vector3[] positions) => 0;
        public void Clear() { }
    }
}
