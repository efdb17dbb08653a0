// Stand-in for the Unity engine: Renderer, MeshRenderer, SkinnedMeshRenderer, MeshFilter and
// SpriteRenderer. Plain: they keep their materials, property blocks and settings; bounds follow the
// mesh and the transform; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] Material[] m_materials = Array.Empty<Material>();
        bool m_instanced;
        readonly Dictionary<int, MaterialPropertyBlock> m_blocks = new Dictionary<int, MaterialPropertyBlock>();

        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        [field: SerializeField] public bool receiveShadows { get; set; } = true;
        [field: SerializeField] public Rendering.LightProbeUsage lightProbeUsage { get; set; } = Rendering.LightProbeUsage.BlendProbes;
        [field: SerializeField] public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; } = Rendering.ReflectionProbeUsage.BlendProbes;
        [field: SerializeField] public int sortingLayerID { get; set; }
        [field: SerializeField] public int sortingOrder { get; set; }
        public bool forceRenderingOff { get; set; }
        public bool isPartOfStaticBatch => false;
        /// <summary>
        /// Always false in this stub; Unity reports true while any camera, the scene view included,
        /// renders this renderer.
        /// </summary>
        public bool isVisible => false;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public Matrix4x4 worldToLocalMatrix => transform.worldToLocalMatrix;

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set { if (m_materials.Length == 0) m_materials = new Material[1]; else m_materials = m_materials.ToArray(); m_materials[0] = value; m_instanced = false; }
        }
        public Material[] sharedMaterials { get => m_materials.ToArray(); set { m_materials = value?.ToArray() ?? Array.Empty<Material>(); m_instanced = false; } }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(m_materials); }

        // The first read of material(s) gives this renderer its own copies, as the engine does.
        public Material material { get { Instance(); return sharedMaterial; } set { sharedMaterial = value; m_instanced = true; } }
        public Material[] materials { get { Instance(); return sharedMaterials; } set { sharedMaterials = value; m_instanced = true; } }
        void Instance()
        {
            if (m_instanced) return;
            m_instanced = true;
            m_materials = m_materials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
        }

        public bool HasPropertyBlock() => m_blocks.Values.Any(b => !b.isEmpty);
        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (m_blocks.TryGetValue(materialIndex, out var b)) properties.m_values.CopyFrom(b.m_values);
            else properties.Clear();
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { m_blocks.Remove(materialIndex); return; }
            var copy = new MaterialPropertyBlock();
            copy.m_values.CopyFrom(properties.m_values);
            m_blocks[materialIndex] = copy;
        }

        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);
        public Bounds bounds => Transformed(LocalBounds, localToWorldMatrix);
        public Bounds localBounds { get => m_localBounds ?? LocalBounds; set => m_localBounds = value; }
        Bounds? m_localBounds;

        internal static Bounds Transformed(Bounds b, Matrix4x4 m)
        {
            var center = m.MultiplyPoint3x4(b.center);
            var e = b.extents;
            var size = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                var axis = new Vector3(m[i, 0], m[i, 1], m[i, 2]);
                size[i] = 2f * (Mathf.Abs(axis.x) * e.x + Mathf.Abs(axis.y) * e.y + Mathf.Abs(axis.z) * e.z);
            }
            return new Bounds(center, size);
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds { get { var f = GetComponent<MeshFilter>(); return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : base.LocalBounds; } }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }
        [field: SerializeField] public Transform[] bones { get; set; } = Array.Empty<Transform>();
        [field: SerializeField] public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds;

        // Plain: the bind pose is taken as the current pose.
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        /// <summary>
        /// useScale is ignored here; in Unity, false bakes the mesh without the renderer's
        /// transform scale.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            mesh.Clear();
            if (sharedMesh == null) return;
            mesh.vertices = sharedMesh.vertices;
            mesh.normals = sharedMesh.normals;
            mesh.uv = sharedMesh.uv;
            mesh.colors = sharedMesh.colors;
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int i = 0; i < sharedMesh.subMeshCount; i++) mesh.SetTriangles(sharedMesh.GetTriangles(i), i);
        }
    }

    public sealed class MeshFilter : Component
    {
        [SerializeField] Mesh m_Mesh;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        // Reading mesh gives the filter its own copy of a shared mesh, as the engine does.
        bool m_instanced;
        public Mesh mesh
        {
            get
            {
                if (!m_instanced && sharedMesh != null) { sharedMesh = (Mesh)Instantiate(sharedMesh); m_instanced = true; }
                return sharedMesh;
            }
            set { sharedMesh = value; m_instanced = true; }
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        [field: SerializeField] public Sprite sprite { get; set; }
        [field: SerializeField] public Color color { get; set; } = Color.white;
    }
}
