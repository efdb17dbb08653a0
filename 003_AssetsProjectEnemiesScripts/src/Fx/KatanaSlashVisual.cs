/*
 * Draws a katana slash as four stacked crescent layers sharing one material, each tinted through
 * one reused property block. Setup must run before Sample, because Sample uses the block and
 * renderers created there. Sample places and tints the layers for one moment of the slash.
 * OnDestroy frees the two generated meshes.
 */
using UnityEngine;

namespace Assets.Project.Enemies.Scripts.Fx
{
    public sealed class KatanaSlashVisual : MonoBehaviour
    {
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        private readonly Transform[] layers = new Transform[4];
        private readonly MeshRenderer[] renderers = new MeshRenderer[4];
        private Mesh bodyMesh;
        private Mesh edgeMesh;
        private MaterialPropertyBlock block;

        public void Setup(Material material)
        {
            bodyMesh = Blade(0.29f);
            edgeMesh = Blade(0.045f);
            block = new MaterialPropertyBlock();
            for (int i = 0; i < 4; i++)
            {
                var layer = new GameObject(i == 1 ? "White cutting edge" : "Violet slash layer");
                layer.transform.SetParent(transform, false);
                layers[i] = layer.transform;
                layer.AddComponent<MeshFilter>().sharedMesh = i == 1 ? edgeMesh : bodyMesh;
                renderers[i] = layer.AddComponent<MeshRenderer>();
                renderers[i].sharedMaterial = material;
                renderers[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderers[i].receiveShadows = false;
            }
        }

        /// <summary>
        /// Spans 154 degrees centred on +Z. The inner edge is inset by thickness times sin^0.75, so
        /// it is pointed at both tips and thickest mid-arc; with 0.29 the middle inner radius is
        /// 0.71. Clamp01 keeps Pow from receiving a tiny negative sine at the end tip.
        /// </summary>
        public static Mesh Blade(float thickness)
        {
            const int d = 32;
            var p = new Vector3[(d + 1) * 2];
            var c = new Color[p.Length];
            var tri = new int[d * 6];
            for (int i = 0; i <= d; i++)
            {
                float v = i / (float)d;
                float arc = (v - 0.5f) * 154f * Mathf.Deg2Rad;
                var direction = new Vector3(Mathf.Sin(arc), 0f, Mathf.Cos(arc));
                float offset = thickness * Mathf.Pow(Mathf.Clamp01(Mathf.Sin(Mathf.PI * v)), 0.75f);
                p[i * 2] = direction * (1f - offset);
                p[i * 2 + 1] = direction;
                c[i * 2] = new Color(1, 1, 1, 0.08f);
                c[i * 2 + 1] = Color.white;
                if (i == d) continue;
                int a = i * 2;
                int t = i * 6;
                tri[t] = a; tri[t + 1] = a + 2; tri[t + 2] = a + 1;
                tri[t + 3] = a + 1; tri[t + 4] = a + 2; tri[t + 5] = a + 3;
            }
            var mesh = new Mesh { name = "Katana pointed slash", vertices = p, colors = c, triangles = tri };
            mesh.RecalculateBounds();
            return mesh;
        }

        public void Sample(Vector3 front, Vector3 direction, float radius, float age)
        {
            // The width is at least 0.7; radius 1 gives 1.3. Stepping back by the width puts the
            // arc's middle on the front point, and the 68 degree roll tilts the slash plane.
            float width = Mathf.Max(0.7f, radius * 1.3f);
            transform.SetPositionAndRotation(front - direction * width, Quaternion.LookRotation(direction)
                * Quaternion.Euler(0f, 0f, 68f));
            transform.localScale = Vector3.one * width;
            for (int i = 0; i < layers.Length; i++)
            {
                // Layers 2 and 3 trail behind, inset by 0.15 and 0.3 and scaled to 0.955 and 0.91.
                // Odd layers are lifted slightly so they do not share a plane with the others.
                float inset = i < 2 ? 0f : (i - 1) * 0.15f;
                layers[i].localPosition = new Vector3(0f, (i % 2) * 0.004f, -inset);
                layers[i].localScale = Vector3.one * (i < 2 ? 1f : 1f - inset * 0.3f);
                Color color = i == 1 ? new Color(1.8f, 1.4f, 2.5f, 0.95f)
                    : new Color(0.8f, 0.08f, 1.7f, i == 0 ? 0.7f : 0.23f / (i - 1));
                // Each layer fades in over the first 0.035 s of age, from base alphas of 0.7,
                // 0.95, 0.23 and 0.115.
                color.a *= Mathf.Clamp01(age / 0.035f);
                block.SetColor(BaseColor, color);
                renderers[i].SetPropertyBlock(block);
            }
        }

        private void OnDestroy()
        {
            // The null checks cover destruction before Setup has built the meshes.
            if (bodyMesh != null) { if (Application.isPlaying) Destroy(bodyMesh); else DestroyImmediate(bodyMesh); }
            if (edgeMesh != null) { if (Application.isPlaying) Destroy(edgeMesh); else DestroyImmediate(edgeMesh); }
        }
    }
}
