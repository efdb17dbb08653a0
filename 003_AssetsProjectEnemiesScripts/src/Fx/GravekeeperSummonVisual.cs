/*
 * Animates a summoning circle: a pulsing ring, soil chunks and bone and wisp cubes are posed and
 * tinted each frame from elapsed time alone. Play spawns the object and wires materials from
 * EnemyFx.Instance. Initialize builds the child parts and the property block. Update feeds Sample
 * with the time since spawn and destroys the object after Duration. Sample can also be called
 * directly with any elapsed value, because it keeps no per-frame state.
 */
using UnityEngine;

namespace Assets.Project.Enemies.Scripts.Fx
{
    /// <summary>
    /// Gravekeeper's wind-up: bones, soil, and souls converge on the spawn circle.
    /// </summary>
    public sealed class GravekeeperSummonVisual : MonoBehaviour
    {
        private static readonly Color Bone = new Color(0.83f, 0.85f, 0.70f, 1f);
        private static readonly Color Spirit = new Color(0.36f, 0.95f, 0.74f, 0.9f);
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

        public const float GatherSeconds = 1.25f;
        public const float RiseSeconds = 1.6f;
        /// <summary>
        /// Equals GatherSeconds plus RiseSeconds, so the fade reaches zero just as Update destroys
        /// the object.
        /// </summary>
        public const float Duration = 2.85f;

        private readonly Transform[] bones = new Transform[18];
        private readonly Transform[] cracks = new Transform[12];
        private readonly Transform[] motes = new Transform[24];
        private readonly Renderer[] boneRenderers = new Renderer[18];
        private readonly Renderer[] crackRenderers = new Renderer[12];
        private readonly Renderer[] moteRenderers = new Renderer[24];
        private Transform ring;
        private Renderer ringRenderer;
        private Mesh cubeMesh;
        private Mesh ringMesh;
        private MaterialPropertyBlock block;
        private float born;
        /// <summary>
        /// Only Play sets this. An object set up through Initialize alone stays still unless
        /// something else calls Sample.
        /// </summary>
        private bool ticking;

        public static GravekeeperSummonVisual Play(Vector3 at)
        {
            var fx = EnemyFx.Instance;
            var visual = new GameObject("Gravekeeper — gathering bones") { transform = { position = at } }
                .AddComponent<GravekeeperSummonVisual>();
            visual.Initialize(fx.GlowMaterial, fx.ShadeMaterial);
            visual.born = Time.time;
            visual.ticking = true;
            return visual;
        }

        public void Initialize(Material glow, Material shade)
        {
            // The block must exist before Sample runs, because Sample returns early without it.
            // The cube mesh is a private copy, so OnDestroy can free it.
            block = new MaterialPropertyBlock();
            cubeMesh = Instantiate(EnemyFxMeshes.Cube());
            ringMesh = EnemyFxMeshes.Ring(0.94f);
            ring = Part("Burial seal", ringMesh, glow, out ringRenderer);
            for (int i = 0; i < bones.Length; i++) bones[i] = Part("Bone fragment", cubeMesh, shade, out boneRenderers[i]);
            for (int i = 0; i < cracks.Length; i++) cracks[i] = Part("Broken earth", cubeMesh, shade, out crackRenderers[i]);
            for (int i = 0; i < motes.Length; i++) motes[i] = Part("Cold wisp", cubeMesh, glow, out moteRenderers[i]);
            // Poses every part at time zero, so the first rendered frame is not at default
            // transforms.
            Sample(0f);
        }

        private Transform Part(string label, Mesh mesh, Material material, out Renderer renderer)
        {
            var go = new GameObject(label, typeof(MeshFilter), typeof(MeshRenderer));
            // Parenting without keeping world position keeps each part's local pose relative to
            // the spawn point.
            go.transform.SetParent(transform, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            renderer = go.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return go.transform;
        }

        public void Sample(float elapsed)
        {
            if (block == null) return;
            // Gather runs 0 to 1 over the first 1.25 s and rise over the next 1.6 s. For example,
            // at 2.05 s rise is 0.5 and fade is 0.5.
            float gather = Mathf.Clamp01(elapsed / GatherSeconds);
            float rise = Mathf.Clamp01((elapsed - GatherSeconds) / RiseSeconds);
            float fade = 1f - Mathf.SmoothStep(0f, 1f, rise);
            ring.localPosition = Vector3.up * 0.035f;
            ring.localScale = Vector3.one * (1.05f + 0.08f * Mathf.Sin(elapsed * 11f));
            Paint(ringRenderer, Spirit, (0.35f + 0.5f * gather) * fade);
            for (int i = 0; i < cracks.Length; i++)
            {
                // The 137.5 degree step scatters the chunks around the circle, and i%3 places them
                // at 0.35, 0.59 or 0.83. Their lift peaks mid-rise.
                float angle = i * 137.5f * Mathf.Deg2Rad;
                Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                cracks[i].localPosition = direction * (0.35f + (i % 3) * 0.24f) + Vector3.up * (0.025f + Mathf.Sin(rise * Mathf.PI) * 0.16f);
                cracks[i].localRotation = Quaternion.Euler(rise * 70f, -angle * Mathf.Rad2Deg, 8f * Mathf.Sin(i));
                cracks[i].localScale = new Vector3(0.16f, 0.05f, 0.32f) * Mathf.Lerp(0.6f, 1f, gather);
                Paint(crackRenderers[i], new Color(0.19f, 0.15f, 0.12f, 1), fade);
            }
            for (int i = 0; i < bones.Length; i++)
            {
                float phase = i / (float)bones.Length;
                float angle = phase * Mathf.PI * 2f + elapsed * (1.1f + phase);
                // Bones spiral in from 1.12 to 0.3 while gathering, then drift 0.75 outward as
                // they rise and shrink away.
                float radius = Mathf.Lerp(1.12f, 0.3f, gather) + rise * 0.75f;
                float height = Mathf.Sin(gather * Mathf.PI) * (0.25f + phase * 0.7f) + rise * (0.3f + phase * 0.6f);
                bones[i].localPosition = new Vector3(Mathf.Cos(angle) * radius, 0.08f + height, Mathf.Sin(angle) * radius);
                bones[i].localRotation = Quaternion.Euler(elapsed * 85f + i * 23f, angle * Mathf.Rad2Deg, i * 41f);
                bones[i].localScale = new Vector3(0.055f, 0.055f, 0.13f + (i % 3) * 0.04f) * fade;
                // Multiplying gather by 5 makes bones fully opaque after the first 0.25 s.
                Paint(boneRenderers[i], Bone, Mathf.Clamp01(gather * 5f) * fade);
            }
            for (int i = 0; i < motes.Length; i++)
            {
                float phase = i / (float)motes.Length;
                float angle = phase * Mathf.PI * 6f - elapsed * 3f;
                float radius = 0.85f * (1f - gather * 0.45f) + rise * 0.45f;
                // Wisps loop upward, reaching at most 1.55 in height. That keeps the sine below
                // pi, so alpha stays positive, peaking near 0.9.
                float height = Mathf.Repeat(phase + elapsed * 0.55f, 1f) * (0.4f + gather * 1.15f);
                motes[i].localPosition = new Vector3(Mathf.Cos(angle) * radius, 0.08f + height, Mathf.Sin(angle) * radius);
                motes[i].localScale = new Vector3(0.035f, 0.09f, 0.035f) * fade;
                Paint(moteRenderers[i], Spirit, Mathf.Sin(height / 1.8f * Mathf.PI) * fade);
            }
        }

        private void Paint(Renderer renderer, Color color, float alpha)
        {
            // The block is reused for every part, so each call overwrites the colour before
            // applying it. Both colour properties are set so shaders using either one get the
            // tint.
            color.a *= alpha;
            block.SetColor(BaseColor, color);
            block.SetColor("_Color", color);
            renderer.SetPropertyBlock(block);
        }

        private void Update()
        {
            if (!ticking) return;
            float elapsed = Time.time - born;
            Sample(elapsed);
            if (elapsed >= Duration) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // Both meshes were created by this component, so it frees them; edit mode needs
            // DestroyImmediate.
            if (Application.isPlaying) Destroy(cubeMesh);
            else DestroyImmediate(cubeMesh);
            if (Application.isPlaying) Destroy(ringMesh);
            else DestroyImmediate(ringMesh);
        }
    }
}
