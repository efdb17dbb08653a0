using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Combat
{
    /// <summary>
    /// Draws a default grimoire icon for a spell that has no art of its own: a 64x64
    /// pixel-art badge in the spell's colour, with a glyph picked by style.
    ///
    /// This is the look of a classic grimoire, not a game-engine render: a block of solid
    /// colour, an ordered-dither vignette between two ramps, the glyph in a brighter step
    /// than the panel with its own shading, and a one-pixel outline that keeps it
    /// readable on any backdrop.
    /// </summary>
    public static class SpellIconPainter
    {
        /// <summary>The art size, before the pixel-art pass that scales it.</summary>
        public const int Size = 64;

        /// <summary>
        /// Painted badges keyed by spell id and colour. Entries are only replaced, never removed,
        /// until the next play session starts.
        /// </summary>
        static readonly Dictionary<string, Sprite> Painted = new Dictionary<string, Sprite>();

        // The 4x4 ordered-dither matrix.
        static readonly float[] Bayer = { 0f, 8f, 2f, 10f, 12f, 4f, 14f, 6f, 3f, 11f, 1f, 9f, 15f, 7f, 13f, 5f };

        /// <summary>
        /// Runs before the first scene loads, so a session started without a domain reload does not
        /// hand out sprites left from the previous one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetCache() => Painted.Clear();

        /// <summary>The icon to show for this spell: its own art, else the painted badge
        /// in its colour, else null for a spell with neither.</summary>
        public static Sprite IconOf(SpellDefinition spell)
        {
            if (spell == null) return null;
            // Own art always wins, and nothing is painted or cached for such a spell.
            if (spell.icon != null) return spell.icon;

            // Keyed by colour as well as id, because the fallback badge is painted from
            // the spell's colour and balancing can change one without the other.
            string key = spell.Id + "#" + ColorUtility.ToHtmlStringRGB(spell.color);
            // Unity's null test also catches a cached sprite that has already been destroyed. It
            // is then painted again and the entry replaced.
            if (Painted.TryGetValue(key, out Sprite sprite) && sprite != null) return sprite;

            // Every fallback badge uses the Rune style. At scale 2 the sprite is 128x128 pixels,
            // which is 1.28 units across at 100 pixels per unit.
            var texture = Paint(SpellIconStyle.Rune, spell.color, scale: 2);
            sprite = Sprite.Create(texture,
                new Rect(0, 0, texture.width, texture.height),
                new Vector2(0.5f, 0.5f), pixelsPerUnit: 100f);
            sprite.name = spell.Id + "_icon";
            Painted[key] = sprite;
            return sprite;
        }

        /// <summary>Paints the badge at design size and enlarges it by a plain
        /// whole-pixel repeat of `scale`.</summary>
        public static Texture2D Paint(SpellIconStyle style, Color color, int scale = 2)
        {
            // Two layers, both starting fully transparent: the panel, and the glyph painted apart
            // so the glow and outline can find its shape.
            var art = new Color[Size * Size];
            var emblem = new Color[Size * Size];

            Background(art, color);
            switch (style)
            {
                case SpellIconStyle.Bolt:  Bolt(emblem, color); break;
                case SpellIconStyle.Orb:   Orb(emblem); break;
                case SpellIconStyle.Lance: Lance(emblem); break;
                default:                   Rune(emblem, color); break;
            }
            // Order matters here. The glow reads the glyph before it is composited, the ink ring
            // then overwrites glow on its pixels, and only after both does the glyph go on top.
            Glow(art, emblem, Lighten(color, 0.35f));
            Outline(art, emblem);
            for (int i = 0; i < art.Length; i++) art[i] = Over(art[i], emblem[i]);

            // A scale of zero or less paints at design size.
            scale = Mathf.Max(1, scale);
            var texture = new Texture2D(Size * scale, Size * scale, TextureFormat.RGBA32, mipChain: false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                name = style + "_spell_icon"
            };
            var pixels = new Color[texture.width * texture.height];
            for (int y = 0; y < texture.height; y++)
                for (int x = 0; x < texture.width; x++)
                    pixels[y * texture.width + x] = art[(y / scale) * Size + x / scale];
            texture.SetPixels(pixels);
            // The texture stays readable on the CPU after upload.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return texture;
        }

        // The panel: a dark border, a radial backdrop stepped with ordered dither, and
        // rounded corners.
        static void Background(Color[] art, Color color)
        {
            var deep = new Color(0.05f, 0.035f, 0.03f) + color * 0.1f;
            var bright = color * 0.42f + new Color(0.04f, 0.03f, 0.03f) * 1.0f;
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    // Pixels outside the outer rounded square stay transparent, and the later
                    // passes skip them by their alpha.
                    if (!InsideRounded(x, y, 2, 7)) continue;
                    // Distance from a light spot two pixels above the art's centre, normalised by
                    // 34.
                    float r = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(32f, 34f)) / 34f;
                    float p = Mathf.Clamp01(1f - r);
                    // Five dithered bands. Where p*p*5 is 2.5, the half of the 4x4 cells with a
                    // threshold of 0.5 or more step up to 3/5, and the rest stay at 2/5.
                    float t = Mathf.Floor(p * p * 5f + Bayer[(y % 4) * 4 + (x % 4)] / 16f) / 5f;
                    Color c = Color.Lerp(deep, bright, Mathf.Clamp01(t));
                    c.a = 1f;
                    // The one-pixel ring between inset 2 and inset 3 becomes the dark border.
                    if (!InsideRounded(x, y, 3, 6)) c = new Color(0.03f, 0.02f, 0.02f, 1f);
                    art[y * Size + x] = c;
                }
        }

        // A square with soft circular corners, in art pixel space (pixel centres at +0.5).
        static bool InsideRounded(int x, int y, int inset, int radius)
        {
            float px = x + 0.5f, py = y + 0.5f;
            float low = inset, high = Size - inset;
            // Bounds are tested on pixel centres.
            if (px < low || px > high || py < low || py > high) return false;
            // Clamping into the rectangle shrunk by the radius gives the nearest corner-circle
            // centre. Along the straight edges the clamp returns the point itself, so its distance
            // is zero. With inset 2 and radius 7, pixel (2, 2) lies 6.5 off (9, 9) on each axis,
            // and 84.5 > 49, so it is cut.
            float cx = Mathf.Clamp(px, low + radius, high - radius);
            float cy = Mathf.Clamp(py, low + radius, high - radius);
            return (px - cx) * (px - cx) + (py - cy) * (py - cy) <= radius * radius;
        }

        // A dithered halo around the emblem, drawn over the panel only. Out of a 13x13
        // window (radius six), falling off by squared distance.
        static void Glow(Color[] art, Color[] emblem, Color glow)
        {
            var vignette = new float[Size * Size];
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    // Only panel pixels get a halo value.
                    if (art[y * Size + x].a <= 0f) continue;
                    float max = 0f;
                    for (int dy = -6; dy <= 6; dy++)
                        for (int dx = -6; dx <= 6; dx++)
                        {
                            int ax = x + dx, ay = y + dy;
                            if (ax < 0 || ay < 0 || ax >= Size || ay >= Size) continue;
                            // The same 0.5 alpha threshold as Outline and Over decides what counts
                            // as glyph.
                            if (emblem[ay * Size + ax].a < 0.5f) continue;
                            // Keeps the strength of the nearest glyph pixel: about 0.93 one step
                            // away, 0.08 six steps straight out, and under 0.01 at the window's
                            // corner.
                            float k = Mathf.Exp(-(dx * dx + dy * dy) / 14f);
                            if (k > max) max = k;
                        }
                    vignette[y * Size + x] = max;
                }
            for (int i = 0; i < art.Length; i++)
            {
                // Pixels with no glyph pixel within six steps keep their colour.
                if (art[i].a <= 0f || vignette[i] <= 0f) continue;
                int x = i % Size, y = i / Size;
                // Quarter steps, dithered by the same matrix as the panel. The brightening is
                // added on top rather than blended.
                float t = Mathf.Floor(vignette[i] * 4f + Bayer[(y % 4) * 4 + (x % 4)] / 16f) / 4f;
                Color c = art[i] + glow * t * 0.45f;
                c.a = 1f;
                art[i] = c;
            }
        }

        // A dark one-pixel ring on the panel around the emblem, so the glyph reads on
        // any backdrop.
        static void Outline(Color[] art, Color[] emblem)
        {
            var ink = new Color(0.04f, 0.03f, 0.05f, 1f);
            // Skipping the outer row and column keeps i - 1, i + 1 and i ± Size inside the array.
            // The panel's inset leaves those pixels transparent anyway.
            for (int y = 1; y < Size - 1; y++)
                for (int x = 1; x < Size - 1; x++)
                {
                    int i = y * Size + x;
                    if (emblem[i].a >= 0.5f || art[i].a <= 0f) continue;
                    // A four-neighbour test, so the glyph's diagonal corners get no ink.
                    if (emblem[i - 1].a >= 0.5f || emblem[i + 1].a >= 0.5f ||
                        emblem[i - Size].a >= 0.5f || emblem[i + Size].a >= 0.5f)
                        art[i] = ink;
                }
        }

        // A diagonal shard in the spell's colour: pale highlight, edge and deep shade,
        // with a cool-white core and the corner sparkles.
        static void Bolt(Color[] e, Color color)
        {
            // A white stroke down the middle of the shard, with three small shards
            // thrown clear of it to the lower left.
            var axis = new Vector2(1f, 1f).normalized;
            var normal = new Vector2(-axis.y, axis.x);
            var center = new Vector2(35f, 35f);
            var light = Lighten(color, 0.55f);
            var edge = color;
            var deep = color * 0.7f;

            // Drawn before the body so the body wins wherever they overlap. The shards sit 25, 31
            // and 37 back along the axis on alternating sides, with half sizes of 2.4, 1.8 and
            // 1.2.
            for (int i = 0; i < 3; i++)
            {
                var p = center - axis * (25f + i * 6f) + normal * (i % 2 == 0 ? 1.5f : -1.5f);
                Square(e, p, 2.4f - i * 0.6f, WithAlpha(light, 1f));
            }

            Each((x, i) =>
            {
                var d = x - center;
                float along = Vector2.Dot(d, axis), across = Vector2.Dot(d, normal);
                // A diamond 42 long and 13 wide about the centre.
                float r = Mathf.Abs(along) / 21f + Mathf.Abs(across) / 6.5f;
                if (r > 1f) return;
                Color c;
                if (r < 0.38f) c = new Color(0.96f, 0.99f, 1f);
                else if (Mathf.Abs(across) < 1.3f && along > -12f) c = new Color(0.96f, 0.99f, 1f);
                else if (r < 0.7f) c = light;
                else c = across > 0 ? deep : edge;
                e[i] = WithAlpha(c, 1f);
            });

            Sparkle(e, new Vector2(15, 47), 3, light);
            Sparkle(e, new Vector2(49, 17), 2, light);
            Sparkle(e, new Vector2(47, 50), 2, Color.white);
        }

        // A fireball with a licking flame body.
        static void Orb(Color[] e)
        {
            var center = new Vector2(32f, 27f);
            // The body: a flat bottom under a rippling, tapering top.
            Each((x, i) =>
            {
                var d = x - center;
                // Texture rows grow upward, so only pixels more than 2.6 above the ball's centre
                // get flame.
                if (d.y < 2.6f) return;
                float wobble = 10f * (1f - Mathf.Abs(d.x) / 14f) + 4f * Mathf.Sin(d.x * 0.85f + 1f);
                if (Mathf.Abs(d.x) > 14f || d.y > 13f + wobble) return;
                // Height through the flame runs from 0 at its base to 1 at its tip and picks one
                // of three bands.
                float t = Mathf.Clamp01((d.y - 2.6f) / (13f + wobble - 2.6f));
                Color c = t > 0.75f ? new Color(1f, 0.93f, 0.55f) : t > 0.45f ? new Color(1f, 0.62f, 0.15f) : new Color(0.92f, 0.28f, 0.07f);
                e[i] = WithAlpha(c, 1f);
            });

            // The ball: a spherical shade under a sunlit crescent, the way a
            // free-standing fire ball looks.
            var light = new Vector3(-0.45f, 0.55f, 0.7f).normalized;
            // Painted after the body, so the ball covers the flame's base.
            Each((x, i) =>
            {
                var n = (x - center) / 13f;
                float r = n.sqrMagnitude;
                if (r > 1f) return;
                // The sphere normal comes from the disc offset at radius 13, lit from the upper
                // left and toward the viewer.
                float lit = Vector3.Dot(new Vector3(n.x, n.y, Mathf.Sqrt(1f - r)), light);
                // The outer rim, above 0.86, is the dark edge whatever the lighting.
                Color c = r > 0.86f ? new Color(0.5f, 0.09f, 0.04f) : lit > 0.78f ? new Color(1f, 0.97f, 0.78f) : lit > 0.5f ? new Color(1f, 0.8f, 0.28f) : lit > 0.2f ? new Color(1f, 0.5f, 0.1f) : new Color(0.78f, 0.2f, 0.06f);
                e[i] = WithAlpha(c, 1f);
            });

            Square(e, new Vector2(14, 22), 1.2f, new Color(1f, 0.7f, 0.2f));
            Square(e, new Vector2(50, 32), 1.2f, new Color(1f, 0.85f, 0.4f));
            Square(e, new Vector2(46, 14), 0.8f, new Color(1f, 0.55f, 0.15f));
            Square(e, new Vector2(18, 44), 0.8f, new Color(1f, 0.85f, 0.4f));
        }

        // An icicle lance: a pale cyan shaft with a brighter edge, two wings at its
        // foot, and a shaded diamond head. Head up the right, foot down the left.
        static void Lance(Color[] e)
        {
            var head = new Vector2(52f, 52f);
            var tail = new Vector2(12f, 12f);
            var dir = (head - tail).normalized;
            var normal = new Vector2(-dir.y, dir.x);
            var pale = new Color(0.78f, 0.92f, 1f);
            var bright = new Color(0.95f, 0.99f, 1f);
            var mid = new Color(0.5f, 0.78f, 1f);
            var deep = new Color(0.27f, 0.52f, 0.86f);

            Each((x, i) =>
            {
                var d = x - tail;
                float along = Vector2.Dot(d, dir), across = Vector2.Dot(d, normal);
                float shaftLength = (head - tail).magnitude;
                // The diamond head is centred 9 short of the head point and reaches 9.5 along and
                // 4.8 across each way.
                float r = Mathf.Abs(along - (shaftLength - 9f)) / 9.5f + Mathf.Abs(across) / 4.8f;
                if (r <= 1f) { e[i] = WithAlpha(across < -0.4f ? bright : r > 0.78f ? deep : mid, 1f); return; }
                // The shaft runs from the tail to 15 short of the head, 1.6 to each side of the
                // line.
                if (along > 0f && along < shaftLength - 15f && Mathf.Abs(across) <= 1.6f) { e[i] = WithAlpha(across < 0f ? bright : pale, 1f); return; }
                // The foot is two tapering wings rather than a box, one to either side
                // of the shaft, canted the way the shaft reaches.
                foreach (float s in new[] { -1f, 1f })
                {
                    // The wing centres sit 9 up the shaft and 4.5 to each side, each tilted toward
                    // the head.
                    var o = tail + dir * 9f + normal * s * 4.5f;
                    var axis = (dir * 0.4f + normal * s).normalized;
                    var nn = new Vector2(-axis.y, axis.x);
                    var q = x - o;
                    float wa = Vector2.Dot(q, axis), wb = Vector2.Dot(q, nn);
                    if (Mathf.Abs(wa) / 4.5f + Mathf.Abs(wb) / 1.8f <= 1f) { e[i] = WithAlpha(wa > 0f ? bright : mid, 1f); return; }
                }
            });

            Sparkle(e, new Vector2(48, 22), 3, bright);
            Sparkle(e, new Vector2(20, 46), 2, pale);
            Sparkle(e, new Vector2(30, 55), 1, bright);
        }

        // The shared rune: a ring in the spell's colour around a tall diamond with a
        // white spine, and three tapered points outside the ring.
        static void Rune(Color[] e, Color color)
        {
            var center = new Vector2(32f, 33f);
            var light = Lighten(color, 0.55f);
            Each((x, i) =>
            {
                var d = x - center;
                // A ring of radius 16, three pixels thick.
                if (Mathf.Abs(d.magnitude - 16f) <= 1.5f) { e[i] = WithAlpha(color, 1f); return; }
                // A diamond 12 wide and 18 tall, with a white spine 2.4 wide down its middle.
                if (Mathf.Abs(d.x) / 6f + Mathf.Abs(d.y) / 9f <= 1f) { e[i] = WithAlpha(Mathf.Abs(d.x) < 1.2f ? Color.white : light, 1f); return; }
                for (int k = 0; k < 3; k++)
                {
                    float a = (90f + k * 120f) * Mathf.Deg2Rad;
                    var axis = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                    float along = Vector2.Dot(d, axis);
                    float across = Mathf.Abs(Vector2.Dot(d, new Vector2(-axis.y, axis.x)));
                    // Points at 90, 210 and 330 degrees, from 18 to 24 out, which is past the
                    // ring's outer edge at 17.5. They narrow from 3.5 to 0.2 on each side.
                    if (along > 18f && along < 24f && across < 3.5f - (along - 18f) * 0.55f) { e[i] = WithAlpha(light, 1f); return; }
                }
            });
            Sparkle(e, new Vector2(13, 50), 2, light);
            Sparkle(e, new Vector2(51, 14), 2, light);
        }

        // Walks every pixel of the art with its centre coordinates in art space.
        static void Each(System.Action<Vector2, int> paint)
        {
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                    paint(new Vector2(x + 0.5f, y + 0.5f), y * Size + x);
        }

        // A square sprinkle of a few pixels.
        static void Square(Color[] e, Vector2 center, float half, Color color)
        {
            // Covers pixels whose centres lie within half of the centre on both axes. Pixels off
            // the art are dropped.
            for (int y = Mathf.FloorToInt(center.y - half); y <= Mathf.CeilToInt(center.y + half); y++)
                for (int x = Mathf.FloorToInt(center.x - half); x <= Mathf.CeilToInt(center.x + half); x++)
                    if (x >= 0 && y >= 0 && x < Size && y < Size && Mathf.Abs(x + 0.5f - center.x) <= half && Mathf.Abs(y + 0.5f - center.y) <= half)
                        e[y * Size + x] = WithAlpha(color, 1f);
        }

        // A four-point sparkle, its arm in whole pixels.
        static void Sparkle(Color[] e, Vector2 center, int arm, Color color)
        {
            int cx = Mathf.FloorToInt(center.x), cy = Mathf.FloorToInt(center.y);
            // A plus of 4 * arm + 1 pixels, so an arm of 0 sets a single pixel.
            for (int k = -arm; k <= arm; k++) { Set(e, cx + k, cy, color); Set(e, cx, cy + k, color); }
        }

        static void Set(Color[] e, int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < Size && y < Size) e[y * Size + x] = WithAlpha(color, 1f);
        }

        // Steps a colour towards white by the given amount.
        static Color Lighten(Color c, float amount) => Color.Lerp(c, Color.white, amount);

        static Color WithAlpha(Color c, float a) { c.a = a; return c; }

        /// <summary>Hard-opaque compositing, like the icons are: any emblem pixel the
        /// palette put an alpha on steps up to full strength instead of ghosting out.</summary>
        static Color Over(Color under, Color over)
        {
            // Below half alpha the panel shows through. At or above it the glyph is fully opaque.
            return over.a < 0.5f ? under : WithAlpha(over, 1f);
        }
    }
}
