// Stand-in for the Unity engine: UI Toolkit's MeshGenerationContext, MeshWriteData, Vertex and Painter2D. The game's
// drawing code runs; its paths and meshes are kept nowhere and nothing is drawn.
using System;

namespace UnityEngine.UIElements
{
    public enum LineCap { Butt, Round }
    public enum LineJoin { Miter, Bevel, Round }
    public enum ArcDirection { Clockwise, CounterClockwise }
    public enum FillRule { NonZero, OddEven }

    public class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement element) { visualElement = element; }
        public VisualElement visualElement { get; }
        public Painter2D painter2D { get; } = new Painter2D();
        public MeshWriteData Allocate(int vertexCount, int indexCount) => new MeshWriteData(vertexCount, indexCount);
    }

    public struct Vertex
    {
        public const float nearZ = -1f;
        public Vector3 position;
        public Color32 tint;
        public Vector2 uv;
    }

    public class MeshWriteData
    {
        readonly Vertex[] m_vertices; readonly ushort[] m_indices;
        int m_v, m_i;
        internal MeshWriteData(int vertexCount, int indexCount) { m_vertices = new Vertex[vertexCount]; m_indices = new ushort[indexCount]; }
        public int vertexCount => m_vertices.Length;
        public int indexCount => m_indices.Length;
        public void SetNextVertex(Vertex vertex) => m_vertices[m_v++] = vertex;
        public void SetNextIndex(ushort index) => m_indices[m_i++] = index;
        public void SetAllVertices(Vertex[] vertices) => Array.Copy(vertices, m_vertices, Math.Min(vertices.Length, m_vertices.Length));
        public void SetAllIndices(ushort[] indices) => Array.Copy(indices, m_indices, Math.Min(indices.Length, m_indices.Length));
    }

    public class Painter2D : IDisposable
    {
        public Color strokeColor { get; set; } = new Color(0f, 0f, 0f, 1f);
        public Color fillColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float lineWidth { get; set; } = 1f;
        public LineCap lineCap { get; set; }
        public LineJoin lineJoin { get; set; }
        public float miterLimit { get; set; } = 10f;
        public void BeginPath() { }
        public void ClosePath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise) { }
        public void ArcTo(Vector2 p1, Vector2 p2, float radius) { }
        public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p3) { }
        public void QuadraticCurveTo(Vector2 p1, Vector2 p2) { }
        public void Stroke() { }
        public void Fill(FillRule fillRule = FillRule.NonZero) { }
        public void Dispose() { }
    }
}
