// Stand-in for the Unity engine: Mesh, BoneWeight and CombineInstance. The mesh keeps its vertex
// data and sub-mesh triangles; bounds and normals are recalculated from them; nothing is uploaded.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine
{
    public struct BoneWeight
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    public sealed class Mesh : Object
    {
        [SerializeField] Vector3[] m_vertices = Array.Empty<Vector3>();
        [SerializeField] Vector3[] m_normals = Array.Empty<Vector3>();
        [SerializeField] Vector4[] m_tangents = Array.Empty<Vector4>();
        [SerializeField] Vector2[] m_uv = Array.Empty<Vector2>();
        [SerializeField] Vector2[] m_uv2 = Array.Empty<Vector2>();
        [SerializeField] Color[] m_colors = Array.Empty<Color>();
        [SerializeField] BoneWeight[] m_boneWeights = Array.Empty<BoneWeight>();
        [SerializeField] Matrix4x4[] m_bindposes = Array.Empty<Matrix4x4>();
        [SerializeField] int[][] m_subMeshes = { Array.Empty<int>() };
        [SerializeField] Bounds m_bounds;

        public Mesh() { }

        /// <summary>
        /// The index format is only stored here and never limits the vertex count. Under Unity's
        /// UInt16 format a mesh holds at most 65535 vertices.
        /// </summary>
        public Rendering.IndexFormat indexFormat { get; set; }
        /// <summary>
        /// This stub always answers true; in Unity an imported mesh whose Read/Write option is off
        /// is not readable.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => m_vertices.Length;
        public Bounds bounds { get => m_bounds; set => m_bounds = value; }
        public int bindposeCount => m_bindposes.Length;
        /// <summary>
        /// This stub always answers 0 because it keeps no blend shapes; a Unity mesh can carry
        /// them.
        /// </summary>
        public int blendShapeCount => 0;
        public int subMeshCount
        {
            get => m_subMeshes.Length;
            set { var old = m_subMeshes; m_subMeshes = new int[Math.Max(1, value)][]; for (int i = 0; i < m_subMeshes.Length; i++) m_subMeshes[i] = i < old.Length ? old[i] : Array.Empty<int>(); }
        }

        public Vector3[] vertices { get => m_vertices.ToArray(); set => m_vertices = value?.ToArray() ?? Array.Empty<Vector3>(); }
        public Vector3[] normals { get => m_normals.ToArray(); set => m_normals = Attribute(value); }
        public Vector4[] tangents { get => m_tangents.ToArray(); set => m_tangents = Attribute(value); }
        public Vector2[] uv { get => m_uv.ToArray(); set => m_uv = Attribute(value); }
        public Vector2[] uv2 { get => m_uv2.ToArray(); set => m_uv2 = Attribute(value); }
        public Color[] colors { get => m_colors.ToArray(); set => m_colors = Attribute(value); }
        public BoneWeight[] boneWeights { get => m_boneWeights.ToArray(); set => m_boneWeights = Attribute(value); }
        public Matrix4x4[] bindposes { get => m_bindposes.ToArray(); set => m_bindposes = value?.ToArray() ?? Array.Empty<Matrix4x4>(); }
        public int[] triangles
        {
            get => m_subMeshes.SelectMany(s => s).ToArray();
            set { m_subMeshes = new[] { Indices(value) }; RecalculateBounds(); }
        }

        // A vertex attribute must have one entry a vertex (or none), as the engine checks.
        T[] Attribute<T>(IList<T> value)
        {
            if (value == null || value.Count == 0) return Array.Empty<T>();
            if (value.Count != m_vertices.Length) { Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array."); return Array.Empty<T>(); }
            return value.ToArray();
        }
        int[] Indices(IList<int> value)
        {
            var a = value?.ToArray() ?? Array.Empty<int>();
            if (a.Any(i => i < 0 || i >= m_vertices.Length)) { Debug.LogError("Mesh.triangles: some indices are referencing out of bounds vertices."); return Array.Empty<int>(); }
            return a;
        }
        static T[] Slice<T>(List<T> list, int start, int length) => list.Skip(start).Take(length).ToArray();

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            m_vertices = Array.Empty<Vector3>(); m_normals = Array.Empty<Vector3>(); m_tangents = Array.Empty<Vector4>();
            m_uv = m_uv2 = Array.Empty<Vector2>(); m_colors = Array.Empty<Color>(); m_boneWeights = Array.Empty<BoneWeight>();
            m_subMeshes = new[] { Array.Empty<int>() };
            m_bounds = default;
        }
        public void MarkDynamic() { }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetVertices(List<Vector3> inVertices, int start, int length) => vertices = Slice(inVertices, start, length);
        public void SetVertices(Vector3[] inVertices, int start, int length) => vertices = inVertices.Skip(start).Take(length).ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void SetColors(List<Color> inColors) => colors = inColors?.ToArray();
        public void SetColors(Color[] inColors) => colors = inColors;
        public void SetColors(List<Color> inColors, int start, int length) => colors = Slice(inColors, start, length);
        public void SetColors(Color[] inColors, int start, int length) => colors = inColors.Skip(start).Take(length).ToArray();
        /// <summary>
        /// Only channels 0 and 1 are kept here, and any other channel is ignored without a message.
        /// Unity accepts eight UV channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs?.ToArray(); else if (channel == 1) uv2 = uvs?.ToArray(); }
        public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) uv = uvs; else if (channel == 1) uv2 = uvs; }

        public void SetTriangles(int[] tris, int submesh) => SetTriangles(tris, submesh, true);
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris?.ToArray(), submesh, true);
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds, int baseVertex = 0) =>
            SetTriangles(tris, 0, tris?.Length ?? 0, submesh, calculateBounds, baseVertex);
        public void SetTriangles(List<int> tris, int trianglesStart, int trianglesLength, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetTriangles(tris?.ToArray(), trianglesStart, trianglesLength, submesh, calculateBounds, baseVertex);
        public void SetTriangles(int[] tris, int trianglesStart, int trianglesLength, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0) throw new IndexOutOfRangeException("Specified sub mesh is out of range.");
            // A sub-mesh index at or past subMeshCount grows the mesh here. Unity logs an error
            // and sets nothing, so there subMeshCount has to be raised first.
            if (submesh >= m_subMeshes.Length) subMeshCount = submesh + 1;
            m_subMeshes[submesh] = Indices((tris ?? Array.Empty<int>()).Skip(trianglesStart).Take(trianglesLength).Select(i => i + baseVertex).ToArray());
            if (calculateBounds) RecalculateBounds();
        }
        public int[] GetTriangles(int submesh) => m_subMeshes[submesh].ToArray();

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { m_bounds = default; return; }
            Vector3 min = m_vertices[0], max = m_vertices[0];
            foreach (var v in m_vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            m_bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            foreach (var tris in m_subMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    var face = Vector3.Cross(m_vertices[tris[i + 1]] - m_vertices[tris[i]], m_vertices[tris[i + 2]] - m_vertices[tris[i]]);
                    n[tris[i]] += face; n[tris[i + 1]] += face; n[tris[i + 2]] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n;
        }

        public void CombineMeshes(CombineInstance[] combine) => CombineMeshes(combine, true);
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices = true)
        {
            // Only positions, normals, colors and the first UV set survive the combine in this
            // stub, and tangents and the second UV set are dropped. Unity carries those over into
            // the combined mesh.
            var verts = new List<Vector3>(); var norms = new List<Vector3>(); var cols = new List<Color>(); var uvs = new List<Vector2>();
            var subs = new List<List<int>>();
            foreach (var c in combine)
            {
                if (c.mesh == null) continue;
                int offset = verts.Count;
                var m = useMatrices ? c.transform : Matrix4x4.identity;
                verts.AddRange(c.mesh.m_vertices.Select(v => m.MultiplyPoint3x4(v)));
                if (c.mesh.m_normals.Length == c.mesh.vertexCount) norms.AddRange(c.mesh.m_normals.Select(v => m.MultiplyVector(v).normalized));
                if (c.mesh.m_colors.Length == c.mesh.vertexCount) cols.AddRange(c.mesh.m_colors);
                if (c.mesh.m_uv.Length == c.mesh.vertexCount) uvs.AddRange(c.mesh.m_uv);
                if (!mergeSubMeshes || subs.Count == 0) subs.Add(new List<int>());
                subs[subs.Count - 1].AddRange(c.mesh.m_subMeshes[Math.Min(c.subMeshIndex, c.mesh.m_subMeshes.Length - 1)].Select(i => i + offset));
            }
            Clear();
            m_vertices = verts.ToArray();
            if (norms.Count == verts.Count) m_normals = norms.ToArray();
            if (cols.Count == verts.Count) m_colors = cols.ToArray();
            if (uvs.Count == verts.Count) m_uv = uvs.ToArray();
            m_subMeshes = subs.Count == 0 ? new[] { Array.Empty<int>() } : subs.Select(s => s.ToArray()).ToArray();
            RecalculateBounds();
        }

        // A plain stand-in for the engine's primitive meshes: a box (or a flat quad) of the primitive's size.
        internal static Mesh Primitive(PrimitiveType type)
        {
            Vector3 size = type switch
            {
                PrimitiveType.Capsule or PrimitiveType.Cylinder => new Vector3(1f, 2f, 1f),
                PrimitiveType.Plane => new Vector3(10f, 0f, 10f),
                PrimitiveType.Quad => new Vector3(1f, 1f, 0f),
                _ => Vector3.one,
            };
            var mesh = new Mesh { name = type.ToString() };
            var e = size * 0.5f;
            if (type == PrimitiveType.Plane || type == PrimitiveType.Quad)
            {
                var u = new Vector3(e.x, 0f, 0f);
                var v = type == PrimitiveType.Plane ? new Vector3(0f, 0f, e.z) : new Vector3(0f, e.y, 0f);
                mesh.vertices = new[] { -u - v, u - v, -u + v, u + v };
                mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            }
            else
            {
                var p = new Vector3[8];
                for (int i = 0; i < 8; i++) p[i] = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                mesh.vertices = p;
                mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            }
            mesh.RecalculateNormals();
            return mesh;
        }
    }
}
