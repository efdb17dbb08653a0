using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.HUD
{
    // A radial vignette: the colour at the centre, fading to transparent at
    // the edges.
    [UxmlElement]
    public partial class HudShade : VisualElement
    {
        /// <summary>
        /// Sets how smooth the ellipse edge is. The index arithmetic uses ushort, so vertex count
        /// (Segments + 1) must stay within that range.
        /// </summary>
        const int Segments = 40;

        [UxmlAttribute]
        public Color color = new Color(0f, 0f, 0f, 0.5f);

        public HudShade()
        {
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Generate;
        }

        void Generate(MeshGenerationContext context)
        {
            var rect = contentRect;
            if (rect.width <= 0 || rect.height <= 0)
                return;

            // A triangle fan: a hub vertex in the full colour at the centre,
            // rim vertices at the ellipse's radii with the colour at zero alpha.
            var mesh = context.Allocate(Segments + 1, Segments * 3);
            var center = rect.center;
            var rx = rect.width * 0.5f;
            var ry = rect.height * 0.5f;
            var edge = new Color(color.r, color.g, color.b, 0f);

            mesh.SetNextVertex(new Vertex
            {
                position = new Vector3(center.x, center.y, Vertex.nearZ),
                tint = color,
            });

            for (var i = 0; i < Segments; i++)
            {
                // Evenly spaced rim points, 9° apart at 40 segments.
                var angle = i / (float)Segments * Mathf.PI * 2f;
                var point = new Vector3(
                    center.x + Mathf.Cos(angle) * rx,
                    center.y + Mathf.Sin(angle) * ry,
                    Vertex.nearZ);
                mesh.SetNextVertex(new Vertex { position = point, tint = edge });
            }

            for (var i = 0; i < Segments; i++)
            {
                mesh.SetNextIndex(0);
                mesh.SetNextIndex((ushort)(1 + i));
                // The modulo closes the fan: the last triangle wraps back to rim vertex 1.
                mesh.SetNextIndex((ushort)(1 + (i + 1) % Segments));
            }
        }
    }
}
