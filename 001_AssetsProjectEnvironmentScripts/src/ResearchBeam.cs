/*
 * Draws a beam between two points using two line renderers, an impact particle system and a point
 * light, plus a generated mesh and up to six filament lines. Set stores the endpoints and clamps
 * the reflection and focus counts into EnergyStage. It then sizes, colours and enables or disables
 * each part together. Sample runs each frame from Update in play mode, or when other code calls
 * it; it shimmers the halo width and rebuilds the flow through SampleFlow, which creates the mesh
 * and filaments on first use. OnDisable destroys the generated mesh and host object, and the next
 * sample creates them again.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// O facho da Lunária visível entre o bocal e o alvo.
    /// `Set` o liga e desliga: a linha de luz (dois
    /// <see cref="LineRenderer"/>, o núcleo fino e o halo largo), a faísca de impacto no
    /// alvo e o brilho curto de chegada. `Sample(t)` anima o halo e os filamentos.
    /// </summary>
    [ExecuteAlways]
    public sealed class ResearchBeam : MonoBehaviour
    {
        [SerializeField] private LineRenderer core;
        [SerializeField] private LineRenderer halo;
        [SerializeField] private ParticleSystem impact;
        [SerializeField] private Light hitLight;
        /// <summary>
        /// Scratch buffer of 256 points, passed to every ArcaneChannelShape.Draw call and reused
        /// between them.
        /// </summary>
        private readonly Vector3[] channelCurve = new Vector3[256];
        private readonly List<Vector3> flowVertices = new List<Vector3>(2200);
        private readonly List<Color> flowColors = new List<Color>(2200);
        private readonly List<int> flowTriangles = new List<int>(3300);
        private readonly List<Vector2> flowUv = new List<Vector2>(2200);
        private GameObject flowHost;
        private Mesh flowMesh;
        private LineRenderer[] flowStrands;

        private void EnsureFlow()
        {
            // The host object marks whether setup has run, so once OnDisable clears it, the next
            // sample rebuilds everything.
            if (flowHost != null) return;
            // The traveling forms and sparkling facets are one generated mesh,
            // owned by the beam and disposed with it.
            flowHost = new GameObject("LunariaFilaments") { hideFlags = HideFlags.DontSave };
            flowHost.transform.SetParent(transform, false);
            // HideAndDontSave keeps the mesh out of saved scenes, so OnDisable is what frees it.
            flowMesh = new Mesh { name = "Flowing lunaria facets", hideFlags = HideFlags.HideAndDontSave };
            flowMesh.MarkDynamic();
            flowHost.AddComponent<MeshFilter>().sharedMesh = flowMesh;
            MeshRenderer flowRenderer = flowHost.AddComponent<MeshRenderer>();
            // The mesh reuses the halo's material, and each filament reuses the core's.
            flowRenderer.sharedMaterial = halo.sharedMaterial;
            flowRenderer.shadowCastingMode = ShadowCastingMode.Off;
            flowRenderer.receiveShadows = false;
            flowStrands = new LineRenderer[6];
            for (int i = 0; i < flowStrands.Length; i++)
            {
                var strand = new GameObject("Filament_" + i);
                strand.transform.SetParent(flowHost.transform, false);
                var line = strand.AddComponent<LineRenderer>();
                line.useWorldSpace = true;
                line.sharedMaterial = core.sharedMaterial;
                line.textureMode = LineTextureMode.Stretch;
                line.alignment = LineAlignment.View;
                line.numCapVertices = 2;
                line.shadowCastingMode = ShadowCastingMode.Off;
                line.receiveShadows = false;
                flowStrands[i] = line;
            }
        }

        private void SampleFlow(float clock)
        {
            EnsureFlow();
            // The host's active state follows the on flag at every sample, and nothing is rebuilt
            // while the beam is off.
            flowHost.SetActive(on);
            if (!on) return;
            Vector3 offset = b - a;
            float lineLength = offset.magnitude;
            // A beam shorter than 0.01 keeps the previous mesh and avoids dividing by a near-zero
            // length.
            if (lineLength < 0.01f) return;
            Vector3 axis = offset / lineLength;
            // side is perpendicular to the beam. A nearly vertical beam gives a tiny cross
            // product, so side falls back to world right. up completes the frame used for the
            // facets and rings.
            Vector3 side = Vector3.Cross(axis, Vector3.up).normalized;
            if (side.sqrMagnitude < 0.1f) side = Vector3.right;
            Vector3 up = Vector3.Cross(side, axis).normalized;
            flowVertices.Clear(); flowColors.Clear(); flowTriangles.Clear(); flowUv.Clear();
            // Maps EnergyStage to 0..1; the clamps in Set cap the stage at 8.
            float stage = EnergyStage / 8f;
            // Core and halo are reshaped with the same clock and travelOffset as the filaments, so
            // all of them share one phase.
            ArcaneChannelShape.Draw(core, channelCurve, a, axis, b, -1, 2,
                clock, EnergyStage, 1f, travelOffset, false);
            ArcaneChannelShape.Draw(halo, channelCurve, a, axis, b, -1, 2,
                clock, EnergyStage, 1f, travelOffset, false);
            // Threads join as the energy stage rises.
            int strands = Mathf.Min(6, 2 + EnergyStage / 2);
            for (int i = 0; i < flowStrands.Length; i++)
            {
                LineRenderer strand = flowStrands[i];
                strand.enabled = i < strands;
                if (!strand.enabled) continue;
                strand.startWidth = strand.endWidth = 0.014f + EnergyStage * 0.004f;
                strand.startColor = strand.endColor = ArcaneChannelShape.ThreadColor(EnergyStage, 0.78f);
                ArcaneChannelShape.Draw(strand, channelCurve, a, axis, b, i, strands, clock,
                    EnergyStage, 1f, travelOffset, false);
            }
            // Small brilliants travelling forward along the channel; more of them on a longer,
            // stronger beam.
            int count = Mathf.Clamp(Mathf.CeilToInt(lineLength * (1.4f + stage * 2.8f)), 3, 100);
            for (int i = 0; i < count; i++)
            {
                // Each brilliant is staggered by i times a fixed fraction of the length. It then
                // moves forward at a speed that rises with stage, is shifted back by travelOffset,
                // and is wrapped into 0..lineLength.
                float along = Mathf.Repeat(i * 0.618034f * lineLength
                    + clock * (1.6f + stage * 1.4f) - travelOffset, lineLength);
                // Alpha follows a sine along the beam: zero at both ends, highest midway, and
                // scaled up with stage.
                float fade = Mathf.Sin(Mathf.PI * along / lineLength) * (0.35f + stage * 0.45f);
                Vector3 centre = a + axis * along;
                float size = 0.012f + stage * 0.014f;
                Color basec = new Color(0.6f, 1.6f, 1.1f, fade);
                // The lenticular cross-section is what makes every model a glinting facet.
                FlowQuad(centre - axis * size * 2.8f, centre + side * size,
                         centre - side * size, centre + axis * size * 2.8f, basec);
                FlowQuad(centre - axis * size * 2.8f, centre + up * size,
                         centre - up * size, centre + axis * size * 2.8f, basec);
            }
            // Two counter-rotating broken rings around the target.
            for (int band = 0; band < 2; band++)
            {
                for (int i = 0; i < 20; i++)
                {
                    // Skipping i = 4, 9, 14 and 19 leaves 16 of the 20 segments and breaks each
                    // ring into four arcs.
                    if (i % 5 == 4) continue;
                    // Segments are 0.1π apart, so 20 of them span a full turn. The first band
                    // spins forward and the second spins backward, more slowly.
                    float theta = i * Mathf.PI * 0.1f + clock * (band == 0 ? 0.8f : -0.65f);
                    float half = 0.075f + stage * 0.07f + band * 0.035f;
                    // The rings sit just in front of the target, on the source side, with the
                    // wider second band slightly nearer the source.
                    Vector3 centre = b - axis * (0.025f + band * 0.015f);
                    Vector3 Ring(float th, float ga) =>
                        centre + (side * Mathf.Cos(th) + up * Mathf.Sin(th)) * ga;
                    Color prism = new Color(0.35f, 1.2f, 0.9f,
                        (0.12f + stage * 0.23f) * (1f - band * 0.3f));
                    // Each segment is a strip 0.008 wide that spans 0.12 radians of the ring.
                    FlowQuad(Ring(theta, half - 0.004f), Ring(theta, half + 0.004f),
                        Ring(theta + 0.12f, half - 0.004f), Ring(theta + 0.12f, half + 0.004f), prism);
                }
            }
            // Clearing before assigning keeps an old, longer triangle list from pointing at
            // vertices the new set lacks.
            flowMesh.Clear();
            flowMesh.SetVertices(flowVertices);
            flowMesh.SetColors(flowColors);
            flowMesh.SetUVs(0, flowUv);
            flowMesh.SetTriangles(flowTriangles, 0);
            flowMesh.RecalculateBounds();
        }

        private void FlowQuad(Vector3 a0, Vector3 a1, Vector3 b0, Vector3 b1, Color color)
        {
            int start = flowVertices.Count;
            // Corners arrive in world space but are stored in this transform's local space,
            // because the host is parented here at the local origin.
            flowVertices.Add(transform.InverseTransformPoint(a0));
            flowVertices.Add(transform.InverseTransformPoint(a1));
            flowVertices.Add(transform.InverseTransformPoint(b0));
            flowVertices.Add(transform.InverseTransformPoint(b1));
            flowColors.Add(color); flowColors.Add(color); flowColors.Add(color); flowColors.Add(color);
            flowUv.Add(Vector2.zero); flowUv.Add(Vector2.up); flowUv.Add(Vector2.right); flowUv.Add(Vector2.one);
            // The two triangles share the a1–b0 diagonal, with a0/a1 and b0/b1 as the two ends of
            // the quad.
            flowTriangles.Add(start); flowTriangles.Add(start + 1); flowTriangles.Add(start + 2);
            flowTriangles.Add(start + 2); flowTriangles.Add(start + 1); flowTriangles.Add(start + 3);
        }

        private void OnDisable()
        {
            // A scene reload must not leak procedural flow meshes/GameObjects into the editor.
            if (flowMesh != null)
            {
                // Destroy is deferred and meant for play mode. In edit mode, reached through
                // ExecuteAlways, DestroyImmediate is used instead.
                if (Application.isPlaying) Object.Destroy(flowMesh); else Object.DestroyImmediate(flowMesh);
                flowMesh = null;
            }
            if (flowHost != null)
            {
                if (Application.isPlaying) Object.Destroy(flowHost); else Object.DestroyImmediate(flowHost);
                flowHost = null;
            }
            flowStrands = null;
        }

        private Vector3 a, b;
        private bool on;
        private int reflections, focuses;
        private float travelOffset;
        public int Reflections => reflections;
        public int Focuses => focuses;
        /// <summary>
        /// Set clamps reflections to 0..6 and focuses to 0..2, so the stage runs from 0 to 8 and
        /// Energy from 1 to 6.2.
        /// </summary>
        public int EnergyStage => reflections + focuses;
        public float Energy => 1f + EnergyStage * 0.65f;
        /// <summary>
        /// For example, count 3 gives 0.035 + 0.054 = 0.089. Any count above 8 is capped at 0.179.
        /// </summary>
        public static float CoreWidth(int count) => 0.035f + Mathf.Clamp(count, 0, 8) * 0.018f;
        public bool On => on;
        public Vector3 End => b;

        public void Configure(LineRenderer coreLine, LineRenderer haloLine, ParticleSystem sparkle, Light light)
        {
            core = coreLine; halo = haloLine; impact = sparkle; hitLight = light;
            // Starts the beam switched off, so the newly assigned parts stay hidden until the
            // first real Set.
            Set(false, Vector3.zero, Vector3.zero, 0, 0, 0f);
        }

        /// <param name="pathOffset">How much of the per-link travel clock has ALREADY been lived
        /// (m): the traveling form moves WITH the route instead of starting from the cannon.</param>
        public void Set(bool active, Vector3 from, Vector3 to, int reflectionCount = 0, int focusCount = 0,
            float pathOffset = 0f)
        {
            on = active;
            a = from; b = to;
            reflections = Mathf.Clamp(reflectionCount, 0, 6);
            focuses = Mathf.Clamp(focusCount, 0, 2);
            travelOffset = pathOffset;
            // f maps the stage to 0..1 and drives the widths, colours, sizes, rate and light
            // values below. For example, stage 4 gives f = 0.5, 16.5 particles per second and a
            // light intensity of 0.57.
            float f = EnergyStage / 8f;

            // The hot core is narrow; the halo, sparkle and light grow with the stage.
            if (core != null)
            {
                core.startWidth = core.endWidth = CoreWidth(EnergyStage);
                core.startColor = core.endColor = Color.Lerp(new Color(0.84f, 1f, 0.93f, 0.95f),
                    new Color(1.15f, 1.25f, 1.12f, 1f), f);
            }
            if (halo != null)
                halo.startColor = halo.endColor = Color.Lerp(
                    new Color(0.27f, 0.88f, 0.68f, 0.25f), new Color(0.55f, 1.1f, 0.85f, 0.42f), f);
            if (impact != null)
            {
                var main = impact.main;
                main.startSize = new ParticleSystem.MinMaxCurve(0.012f + f * 0.02f, 0.025f + f * 0.04f);
                var emission = impact.emission;
                emission.rateOverTime = 5f + f * 23f;
            }
            if (hitLight != null) { hitLight.intensity = 0.12f + f * 0.9f; hitLight.range = 0.7f + f * 1.3f; }

            if (core != null)
            {
                core.enabled = active;
                if (active) { core.SetPosition(0, from); core.SetPosition(1, to); }
            }
            if (halo != null)
            {
                halo.enabled = active;
                if (active) { halo.SetPosition(0, from); halo.SetPosition(1, to); }
            }
            if (impact != null)
            {
                if (active)
                {
                    impact.transform.position = to;
                    // Plays only when stopped, so repeated Set calls with the beam on don't
                    // restart the effect.
                    if (!impact.isPlaying) impact.Play();
                }
                else if (impact.isPlaying)
                    impact.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            if (hitLight != null)
            {
                hitLight.enabled = active;
                if (active) hitLight.transform.position = to;
            }
            // Off at once — don't leave a stale flow behind while the next Set refreshes.
            if (flowHost != null) flowHost.SetActive(active);
            // Disabled strands stay off if the host is switched on again, until the next sample
            // enables the ones needed.
            if (!active && flowStrands != null)
                foreach (LineRenderer strand in flowStrands) strand.enabled = false;
        }

        private void Update()
        {
            // Only play mode advances the clock here; in edit mode, Sample runs only when other
            // code calls it.
            if (Application.isPlaying) Sample(Time.time);
        }

        /// <summary>The halo width shimmers slightly; the traveling flow is redrawn.</summary>
        public void Sample(float clock)
        {
            if (!on || halo == null) return;
            // The width grows 0.04 per stage and wobbles with a sine at 6 radians per second. For
            // example, at stage 0 it swings between 0.131 and 0.149.
            float width = 0.14f + EnergyStage * 0.04f
                + (0.009f + EnergyStage * 0.003f) * Mathf.Sin(clock * 6f);
            halo.startWidth = halo.endWidth = width;
            SampleFlow(clock);
        }
    }
}
