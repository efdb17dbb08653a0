/*
 * Builds procedural decal textures for surface marks. Get maps a mark kind and variant to a cache
 * key and, on a miss, has Draw rasterise one shading function per kind. Cut layers one or two
 * Gouge calls, while Crack and Puncture work on a centred [-1,1] frame. Each shader returns x as
 * the mark floor and y as the raised border, and all use Noise, Step, Band and Segment.
 */
using System.Collections.Generic;
using Assets.Project.Core.Scripts.Combat;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Fx
{
    /// <summary>
    /// Texturas procedurais de marca de superficie (corte, rachadura, furo)
    /// para decal. Canal R = fundo da marca, canal G = borda levantada;
    /// o alpha e o maior dos dois. Cada textura e gerada uma vez e fica em
    /// cache por tipo e variante.
    /// </summary>
    public static class SurfaceScarTextures
    {
        /// <summary>Quantidade de variantes por <see cref="SurfaceMarkKind"/>.</summary>
        public const int Variants = 2;

        static readonly Dictionary<int, Texture2D> Cache = new Dictionary<int, Texture2D>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            Cache.Clear();
        }

        /// <summary>
        /// Textura da marca pedida. A variante e reduzida ao intervalo
        /// [0, <see cref="Variants"/>).
        /// </summary>
        public static Texture2D Get(SurfaceMarkKind kind, int variant)
        {
            // With Variants at 2, a variant of 5 or -5 both become 1. The key spaces kinds 8
            // apart, so an enum value of 2 with variant 1 gives key 17, and keys stay unique while
            // Variants is no more than 8.
            variant = Mathf.Abs(variant) % Variants;
            int key = (int)kind * 8 + variant;
            // The null check relies on Unity's overloaded equality, so a cached texture that has
            // been destroyed counts as missing and is drawn again.
            if (Cache.TryGetValue(key, out Texture2D cached) && cached != null) return cached;

            Texture2D tex;
            switch (kind)
            {
                case SurfaceMarkKind.Crack:
                    tex = Draw(320, 320, (u, v, px) => Crack(u, v, px, variant));
                    break;
                case SurfaceMarkKind.Cut:
                    tex = Draw(512, 144, (u, v, px) => Cut(u, v, px, variant));
                    break;
                default:
                    tex = Draw(160, 160, (u, v, px) => Puncture(u, v, px, variant));
                    break;
            }

            // The texture is stored under the reduced variant, so any later call whose variant
            // reduces to the same value gets this object back.
            tex.name = "Scar " + kind + " " + variant;
            Cache[key] = tex;
            return tex;
        }

        // ------------------------------------------------------------------
        // Raster.

        delegate Vector2 Shade(float u, float v, float pixel);

        static Texture2D Draw(int width, int height, Shade shade)
        {
            var pixels = new Color32[width * height];
            // This is one pixel's size in the normalised units of the shorter side, for example
            // 1/144 for a cut. The shaders use it to soften edges by about one texel.
            float pixel = 1f / Mathf.Min(width, height);

            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    // Samples are taken at texel centres, so u and v lie strictly between 0 and 1.
                    Vector2 s = shade((x + 0.5f) / width, (y + 0.5f) / height, pixel);
                    float r = Mathf.Clamp01(s.x);
                    // The border is scaled down by the floor value, so the two channels never both
                    // read full at one texel. For example, s = (0.6, 0.9) gives r 0.6, g 0.36 and
                    // alpha 0.6, stored as bytes 153, 91, 0, 153.
                    float g = Mathf.Clamp01(s.y) * (1f - r);
                    pixels[y * width + x] = new Color32(
                        (byte)(r * 255f), (byte)(g * 255f), 0,
                        (byte)(Mathf.Max(r, g) * 255f));
                }

            // The texture has mipmaps and linear colour data, and DontSave keeps it out of saved
            // scenes and assets.
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, true, true)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4,
                hideFlags = HideFlags.DontSave
            };
            tex.SetPixels32(pixels);
            // This recalculates the mip chain from the new pixels and keeps the texture readable.
            tex.Apply(true, false);
            return tex;
        }

        // Ruido 1D com suavizacao cubica entre valores de hash inteiros.
        static float Noise(float x, int seed)
        {
            int i = Mathf.FloorToInt(x);
            float t = x - i;
            float a = SurfaceImpactMarks.Hash(i, seed);
            float b = SurfaceImpactMarks.Hash(i + 1, seed);
            // The smoothstep weight makes the value flat at each integer and curved in between,
            // with no kinks.
            return Mathf.Lerp(a, b, t * t * (3f - 2f * t));
        }

        static float Step(float edge0, float edge1, float x)
        {
            float t = Mathf.Clamp01((x - edge0) / (edge1 - edge0));
            return t * t * (3f - 2f * t);
        }

        // Faixa centrada com borda suavizada em um pixel: 1 dentro de
        // `width`, 0 fora.
        static float Band(float distance, float width, float pixel)
        {
            // For example, with width 0.2 and pixel 0.01, a distance of 0.19 gives 1, 0.2 gives
            // 0.5 and 0.21 gives 0.
            return 1f - Step(width - pixel, width + pixel, distance);
        }

        // Distancia a um segmento; `along` devolve a posicao projetada (0..1).
        static float Segment(Vector2 p, Vector2 a, Vector2 b, out float along)
        {
            Vector2 d = b - a;
            // The floor of 1e-8 stops a division by zero when a and b coincide, and the result is
            // then the distance to a.
            along = Mathf.Clamp01(Vector2.Dot(p - a, d) / Mathf.Max(d.sqrMagnitude, 1e-8f));
            return Vector2.Distance(p, a + d * along);
        }

        // CORTE -- um sulco ao longo de u; a variante 1 soma um segundo
        // sulco menor e deslocado.
        static Vector2 Cut(float u, float v, float pixel, int variant)
        {
            Vector2 body = Gouge(u, v, pixel, variant * 31 + 3, 0f, 1f, 0.5f);
            if (variant == 1)
            {
                // InverseLerp clamps, so outside 0.18–0.86 the value becomes 0 or 1, and Gouge
                // returns zero there. This makes the second groove shorter than the first.
                float t = Mathf.InverseLerp(0.18f, 0.86f, u);
                Vector2 body2 = Gouge(t, v, pixel, 77, 0.2f, 0.45f, 0.23f);
                body = Vector2.Max(body, body2);
            }

            // These ramps fade the mark to zero at each edge of the texture, over 5% of its length
            // and 12% of its height.
            float mask = Step(0f, 0.05f, u) * (1f - Step(0.95f, 1f, u))
                       * Step(0f, 0.12f, v) * (1f - Step(0.88f, 1f, v));
            return body * mask;
        }

        // Corpo de UM corte (x = fundo, y = borda levantada). Todo o ruido
        // deriva do mesmo seed.
        static Vector2 Gouge(float u, float v, float pixel, int seed, float offset, float depth, float center)
        {
            if (u <= 0f || u >= 1f) return Vector2.zero;

            // Linha central do corte, tremida ao longo de u.
            float edge = (Noise(u * 2.2f, seed) - 0.5f) * 0.14f + (u - 0.5f) * 0.05f;
            // Offset moves the groove sideways by 0.3 of its value, and center sets where across v
            // it runs.
            float reference = center + offset * 0.3f + edge;
            // This envelope is zero at both ends and peaks where u^0.75 is 0.5, at u of about 0.4,
            // so the groove starts and ends in a point.
            float below = Mathf.Pow(Mathf.Sin(Mathf.PI * Mathf.Pow(u, 0.75f)), 0.7f);

            // Meia largura do corte: maior no meio, fina nas pontas.
            float bag = (0.15f + 0.04f * depth) * below * (0.85f + 0.3f * Noise(u * 9f, seed + 1));
            // A groove narrower than a pixel would alias, so those columns are left empty.
            if (bag <= pixel) return Vector2.zero;

            // Serrilha da borda.
            float detail = (Noise(u * 34f, seed + 2) - 0.5f) * 0.045f * below;

            // This is the distance across the groove in half-widths. An absolute value below 1 is
            // inside the groove, and the sign tells which edge is nearer.
            float signed = (v - reference) / (bag + detail);
            float bulb = Mathf.Abs(signed);

            // This converts the pixel softening into the same half-width units, so the edges stay
            // about 2.5 pixels soft whether the groove is wide or narrow.
            float twin = pixel * 2.5f / Mathf.Max(bag, 0.001f);

            float clean = Band(bulb, 1f, twin) * Mathf.Lerp(0.55f, 1f, 1f - bulb * bulb) * depth;
            // The side where signed is negative is deepened by 15%, capped at 1.
            if (signed < 0f) clean = Mathf.Min(1f, clean * 1.15f);

            // The raised border lies only just past the positive edge, for signed from 1 to about
            // 1.65, and its strength varies with noise along the groove.
            float sharp = signed > 0f ? Band(signed - 1f, 0.65f, twin) * (signed > 1f ? 1f : 0f)
                                      * (0.55f + 0.45f * Noise(u * 22f, seed + 3)) : 0f;
            float inner = signed < -1f ? Band(-signed - 1f, 0.35f, twin) * 0.35f * depth : 0f;

            // Estilhas soltas perto das bordas.
            float chirp = 0f;
            for (int i = 0; i < 6; i++)
            {
                // Each chip position comes only from the seed and index, so a given seed always
                // yields the same six chips.
                float x = 0.08f + 0.84f * SurfaceImpactMarks.Hash(seed, 10 + i);
                float dir = SurfaceImpactMarks.Hash(seed, 30 + i) < 0.7f ? 1f : -1f;
                float line = v - (reference + dir * bag * (1.08f + 0.35f * SurfaceImpactMarks.Hash(seed, 50 + i)));
                float h = 0.018f + 0.02f * SurfaceImpactMarks.Hash(seed, 70 + i);
                // The u offset is stretched by 3.5, so each chip is a short sliver along the
                // groove.
                chirp = Mathf.Max(chirp, Band(new Vector2((u - x) * 3.5f, line).magnitude, h * below, pixel * 1.5f));
            }

            return new Vector2(Mathf.Max(clean, inner), Mathf.Max(sharp, chirp * 0.8f) * depth);
        }

        // RACHADURA -- cratera central, rachaduras ramificadas saindo dela
        // e lascas em volta.
        static Vector2 Crack(float u, float v, float pixel, int variant)
        {
            int seed = 101 + variant * 17;
            Vector2 p = new Vector2(u * 2f - 1f, v * 2f - 1f);
            float r = p.magnitude;
            float a = Mathf.Atan2(p.y, p.x);

            float wiggle = (Noise((a + Mathf.PI) * 3.2f, seed) - 0.5f) * 0.07f;
            float core = 0.2f + wiggle;

            // The floor is strongest at the centre and falls to 0.65 at the crater rim.
            float body = Band(r, core, pixel * 2f) * Mathf.Lerp(0.65f, 1f, 1f - r / Mathf.Max(core, 0.01f));

            // Direcao de luz fixa: escurece um lado da cratera e ergue a
            // borda do outro.
            Vector2 light = new Vector2(-0.6f, 0.8f);
            float facing = Vector2.Dot(p / Mathf.Max(r, 0.001f), light);
            // Inside the crater, texels facing away from the light are brightened up to 1.1 and
            // texels facing it are dimmed to 0.75.
            if (r < core) body *= Mathf.Lerp(0.75f, 1.1f, Mathf.Clamp01(-facing * 0.5f + 0.5f));

            float lip = r > core ? Band(r - core, 0.06f + 0.03f * Noise(a * 5f, seed + 1), pixel * 2f)
                                   * Mathf.Clamp01(0.45f + facing * 0.55f) : 0f;

            float cracks = 0f;
            float shadow = 0f;
            int arms = 6 + variant;
            // Each arm has 5 segments, and every segment turns by a hashed angle, so the crack
            // wanders.
            for (int i = 0; i < arms; i++)
            {
                float angle = i * Mathf.PI * 2f / arms + (SurfaceImpactMarks.Hash(seed, i) - 0.5f) * 0.7f;
                Vector2 from = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * core * 0.9f;
                float length = 0.55f + 0.35f * SurfaceImpactMarks.Hash(seed, 20 + i);
                const int steps = 5;
                for (int s = 0; s < steps; s++)
                {
                    angle += (SurfaceImpactMarks.Hash(seed, 40 + i * 8 + s) - 0.5f) * 0.75f;
                    Vector2 to = from + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (length / steps);
                    float progress = (float)s / steps;
                    float dist = Segment(p, from, to, out float along);
                    // The progress term plus along/steps runs from 0 to 1 over the whole arm, so
                    // the width tapers smoothly from 0.034 to 0.006 across segment joins.
                    float width = Mathf.Lerp(0.034f, 0.006f, progress + along / steps);
                    cracks = Mathf.Max(cracks, Band(dist, width, pixel * 1.5f));
                    // The shadow is the same segment shifted along the light direction and a
                    // little thinner, at half strength.
                    shadow = Mathf.Max(shadow, Band(Segment(p - light * width * 1.6f, from, to, out _), width * 0.8f, pixel * 1.5f) * 0.5f);

                    // A branch can only start at the end of the third segment, and only when the
                    // hash exceeds 0.35. It bends 0.7 radians to one side.
                    if (s == 2 && SurfaceImpactMarks.Hash(seed, 90 + i) > 0.35f)
                    {
                        float branch = angle + (SurfaceImpactMarks.Hash(seed, 95 + i) > 0.5f ? 0.7f : -0.7f);
                        Vector2 tip = to + new Vector2(Mathf.Cos(branch), Mathf.Sin(branch)) * length * 0.3f;
                        cracks = Mathf.Max(cracks, Band(Segment(p, to, tip, out float branchAlong), Mathf.Lerp(0.014f, 0.004f, branchAlong), pixel * 1.5f));
                    }

                    from = to;
                }
            }

            float damaged = 0f;
            for (int i = 0; i < 12; i++)
            {
                float j = SurfaceImpactMarks.Hash(seed, 200 + i) * Mathf.PI * 2f;
                // Chips sit in a ring between 0.1 and 0.4 beyond the crater radius.
                float dist = core + 0.1f + 0.3f * SurfaceImpactMarks.Hash(seed, 220 + i);
                Vector2 center = new Vector2(Mathf.Cos(j), Mathf.Sin(j)) * dist;
                damaged = Mathf.Max(damaged, Band(Vector2.Distance(p, center), 0.015f + 0.015f * SurfaceImpactMarks.Hash(seed, 240 + i), pixel * 1.5f));
            }

            // Apaga a marca perto da borda do quadro ([-1, 1]).
            float justInside = 1f - Step(0.8f, 1f, r);
            return new Vector2(Mathf.Max(body, cracks * 0.9f) * justInside, Mathf.Max(Mathf.Max(lip, shadow), damaged * 0.7f) * justInside);
        }

        // FURO -- buraco redondo com anel deslocado, borda amassada e
        // rastros curtos saindo para fora.
        static Vector2 Puncture(float u, float v, float pixel, int variant)
        {
            int seed = 301 + variant * 13;
            Vector2 p = new Vector2(u * 2f - 1f, v * 2f - 1f);
            float r = p.magnitude;
            float a = Mathf.Atan2(p.y, p.x);

            float bore = 0.24f + (Noise((a + Mathf.PI) * 2.4f, seed) - 0.5f) * 0.05f;
            // This fill is 1 at the centre and fades to 0.75 at the bore radius.
            float bat = Band(r, bore, pixel * 2f) * Mathf.Lerp(0.75f, 1f, 1f - r / bore);
            // The ring is drawn off centre at 0.45 strength, so one side of the hole looks deeper.
            float ring = Band(Vector2.Distance(p, new Vector2(0.05f, -0.07f)), bore * 1.12f, pixel * 3f) * 0.45f;
            // The sixth power sharpens the peaks. The absolute sine with factor 3 + variant gives
            // 2·(3 + variant) lobes around the hole, so variant 0 gives six.
            float rays = Mathf.Pow(Mathf.Abs(Mathf.Sin(a * (3f + variant) + seed)), 6f);
            // The bead width goes from 0.07 up to 0.29 at the lobes, giving the dented, uneven
            // rim.
            float bead = r > bore ? Band(r - bore, 0.07f + 0.22f * rays, pixel * 2f) * (0.6f + 0.4f * Noise(a * 6f, seed + 1)) : 0f;

            float reentry = 0f;
            for (int i = 0; i < 4 + variant; i++)
            {
                float ri = SurfaceImpactMarks.Hash(seed, i) * Mathf.PI * 2f;
                Vector2 from = new Vector2(Mathf.Cos(ri), Mathf.Sin(ri)) * bore;
                // Each trail starts on the bore circle and runs outward radially to 1.7 times the
                // bore radius plus up to 0.6 times the hash.
                Vector2 to = from * (1.7f + 0.6f * SurfaceImpactMarks.Hash(seed, 10 + i));
                reentry = Mathf.Max(reentry, Band(Segment(p, from, to, out float along), Mathf.Lerp(0.035f, 0.008f, along), pixel * 1.5f));
            }

            // Apaga a marca perto da borda do quadro ([-1, 1]).
            float justInside = 1f - Step(0.82f, 1f, r);
            return new Vector2(Mathf.Max(bat, Mathf.Max(ring, reentry * 0.85f)) * justInside, bead * justInside);
        }
    }
}
