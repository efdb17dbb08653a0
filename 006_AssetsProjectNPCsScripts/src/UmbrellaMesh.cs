using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.NPCs.Scripts
{
    /// <summary>A far simple umbrella: handle, shaft, dome.</summary>
    /// <remarks>
    /// Built flat-shaded with its own palette: every part takes one square of color from it.
    /// Per-owner dome colors are chosen in NpcRainHabits.
    /// </remarks>
    public static class UmbrellaMesh
    {
        public const int PaletteSize = 8;
        /// <summary>
        /// These are palette slots. Each index selects one texel along u.
        /// </summary>
        public const int Main = 0, Stripe = 1, Wood = 2, Grip = 3, Tip = 4;

        /// <summary>One opaque square of color per part.</summary>
        public static Texture2D Palette(Color main, Color stripe)
        {
            // Point filtering and clamping keep each UV on a single texel, so neighbouring colors
            // never blend.
            Texture2D palette = new Texture2D(PaletteSize, 1, TextureFormat.RGBA32, false)
            {
                name = "UmbrellaPalette",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave,
            };
            Color[] colors = new Color[PaletteSize];
            colors[Main] = main;
            colors[Stripe] = stripe;
            colors[Wood] = new Color(0.36f, 0.24f, 0.16f);
            colors[Grip] = new Color(0.56f, 0.36f, 0.21f);
            colors[Tip] = new Color(0.93f, 0.88f, 0.72f);
            // Unused slots repeat the main color.
            for (int i = 5; i < PaletteSize; i++) colors[i] = main;
            palette.SetPixels(colors);
            // Built without mipmaps, which would average the squares together.
            palette.Apply(false, false);
            return palette;
        }

        /// <summary>The shaft from the handle (origin) to the base of the canopy, up +Y.</summary>
        public static Mesh Shaft()
        {
            Builder b = new Builder();
            // Centred at 0.5 with height 1, the box spans y 0..1, so the shaft's y scale is its
            // length.
            b.Box(new Vector3(0f, 0.5f, 0f), new Vector3(0.022f, 1f, 0.022f), Wood);
            return b.Build("UmbrellaShaft");
        }

        /// <summary>The handle: a hook below the origin, curling forward.</summary>
        public static Mesh Handle()
        {
            Builder b = new Builder();
            // The hook is a stem down from the origin, a bar forward at the bottom, and a short
            // lip back up.
            b.Box(new Vector3(0f, -0.045f, 0f), new Vector3(0.028f, 0.09f, 0.028f), Grip);
            b.Box(new Vector3(0f, -0.098f, 0.03f), new Vector3(0.028f, 0.026f, 0.086f), Grip);
            b.Box(new Vector3(0f, -0.072f, 0.064f), new Vector3(0.028f, 0.05f, 0.026f), Grip);
            return b.Build("UmbrellaHandle");
        }

        /// <summary>A stepped dome in alternating colors, with a tip on top and four rib ends at the rim.</summary>
        public static Mesh Canopy(float radius)
        {
            Builder b = new Builder();
            float[] steps = { 1f, 0.8f, 0.58f, 0.34f };
            float[] bulge = { -0.075f, -0.045f, -0.01f, 0.025f };
            float[] height = { -0.045f, -0.01f, 0.025f, 0.055f };
            for (int i = 0; i < steps.Length; i++)
            {
                float r = radius * steps[i];
                // Each band lies between its bulge (bottom) and its height (top). For step 0 that
                // gives thickness 0.03 centred at y −0.06. The steps narrow and rise toward the
                // top.
                float band = height[i] - bulge[i];
                float y = (height[i] + bulge[i]) * 0.5f;
                int color = i % 2 == 0 ? Main : Stripe;
                // Two crossed boxes of 2r by 1.4r give a rounder outline than one square.
                b.Box(new Vector3(0f, y, 0f), new Vector3(r * 2f, band, r * 1.4f), color);
                b.Box(new Vector3(0f, y, 0f), new Vector3(r * 1.4f, band, r * 2f), color);
            }
            b.Box(new Vector3(0f, 0.08f, 0f), new Vector3(0.03f, 0.05f, 0.03f), Tip);
            foreach (Vector3 direction in new[]
            {
                Vector3.right, Vector3.left, Vector3.forward, Vector3.back,
            })
                b.Box(direction * (radius * 0.97f) + Vector3.up * -0.085f, Vector3.one * 0.026f, Tip);
            return b.Build("UmbrellaCanopy");
        }

        /// <summary>Flat-shaded box builder.</summary>
        private sealed class Builder
        {
            private readonly List<Vector3> _vertices = new List<Vector3>();
            private readonly List<Vector3> _normals = new List<Vector3>();
            private readonly List<Vector2> _uvs = new List<Vector2>();
            private readonly List<int> _triangles = new List<int>();

            public void Box(Vector3 center, Vector3 size, int color)
            {
                // One palette square per part: the whole box is that color, the face normal does the shading.
                Vector2 onColor = new Vector2((color + 0.5f) / PaletteSize, 0.5f);
                Vector3 half = size * 0.5f;
                foreach (Vector3 face in Faces)
                {
                    // One face: u and v span it, face is its outward normal.
                    Vector3 u = face.x != 0f ? Vector3.forward : Vector3.right;
                    Vector3 v = Vector3.Cross(face, u);
                    // Each face gets four vertices of its own with one normal, which keeps the
                    // shading flat.
                    int start = _vertices.Count;
                    Vector3 corner = center + Vector3.Scale(face, half);
                    Vector3 du = Vector3.Scale(u, half);
                    Vector3 dv = Vector3.Scale(v, half);
                    _vertices.Add(corner - du - dv);
                    _vertices.Add(corner - du + dv);
                    _vertices.Add(corner + du + dv);
                    _vertices.Add(corner + du - dv);
                    for (int i = 0; i < 4; i++)
                    {
                        _normals.Add(face);
                        _uvs.Add(onColor);
                    }
                    // This winding is clockwise seen from outside, Unity's front face. Reversing
                    // it would cull the boxes from outside.
                    _triangles.Add(start + 0); _triangles.Add(start + 2); _triangles.Add(start + 1);
                    _triangles.Add(start + 0); _triangles.Add(start + 3); _triangles.Add(start + 2);
                }
            }

            public Mesh Build(string meshName)
            {
                // DontSave keeps these run-time meshes out of saved scenes.
                Mesh mesh = new Mesh { name = meshName, hideFlags = HideFlags.DontSave };
                mesh.SetVertices(_vertices);
                mesh.SetNormals(_normals);
                mesh.SetUVs(0, _uvs);
                mesh.SetTriangles(_triangles, 0);
                mesh.RecalculateBounds();
                return mesh;
            }
        }

        private static readonly Vector3[] Faces =
        {
            Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back,
        };
    }
}
