using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.Menus
{
    /// <summary>Escurece as bordas da tela com uma malha de anéis concêntricos. O centro
    /// é transparente e a cor cresce até a borda; a tint de cada vértice é interpolada
    /// linearmente, o que dá um falloff contínuo.</summary>
    [UxmlElement]
    public partial class VignetteElement : VisualElement
    {
        /// <summary>Cor na borda.</summary>
        [UxmlAttribute] public Color color = new Color(0, 0, 0, 0.75f);

        /// <summary>Fração do raio máximo a partir da qual começa o escurecimento (0..1).</summary>
        [UxmlAttribute] public float inner = 0.45f;

        private const int Rings = 10, Sides = 48;

        public VignetteElement()
        {
            // Malha puramente decorativa — clique passa direto para o menu abaixo.
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Generate;
        }

        private void Generate(MeshGenerationContext context)
        {
            var rect = contentRect;
            // Before layout the rect can be empty. Nothing is allocated then.
            if (rect.width <= 0 || rect.height <= 0) return;

            var center = rect.center;
            // Raio máximo: meia diagonal em cada eixo, para o anel externo passar dos cantos.
            var radius = rect.size * 0.5f * Mathf.Sqrt(2f);
            // An out-of-range UXML value is clamped, so the first ring never lands past the outer
            // ring.
            float innerFraction = Mathf.Clamp01(inner);
            // Centro + (Rings + 1) anéis de Sides vértices; leque central e faixas entre anéis.
            int verticesMax = 1 + (Rings + 1) * Sides;
            int indicesMax = 3 * (Sides + Rings * Sides * 2);
            var md = context.Allocate(verticesMax, indicesMax);
            // The transparent end keeps the edge colour's RGB, so the blend only changes alpha.
            var clear = new Color(color.r, color.g, color.b, 0f);

            // Centro (índice 0) transparente, um único vértice compartilhado por todos os setores.
            md.SetNextVertex(new Vertex { position = new Vector3(center.x, center.y, Vertex.nearZ), tint = clear });

            // Anéis concêntricos: o raio de cada um é lerp(inner, 1, ring/Rings) do raio máximo.
            for (int ring = 0; ring <= Rings; ring++)
            {
                float outer = (float)ring / Rings;
                // Ring 0 sits at the inner fraction. With inner 0.45 the whole fan out to 45% of
                // the radius stays clear.
                float lerpValue = Mathf.Lerp(innerFraction, 1f, outer);
                // smoothstep, não lerp: a opacidade cresce de 0 na borda interna até o
                // alvo na externa, sem degrau entre anéis — tint vertex é interpolado
                // linearmente ao longo das arestas.
                var tint = Color.Lerp(clear, color, outer * outer * (3 - 2 * outer));
                for (int j = 0; j < Sides; j++)
                {
                    float angle = j / (float)Sides * Mathf.PI * 2f;
                    var p = new Vector3(
                        center.x + Mathf.Cos(angle) * radius.x * lerpValue,
                        center.y + Mathf.Sin(angle) * radius.y * lerpValue,
                        Vertex.nearZ);
                    md.SetNextVertex(new Vertex { position = p, tint = tint });
                }
            }

            // Leque do centro até o primeiro anel: um triângulo por segmento.
            for (int j = 0; j < Sides; j++)
            {
                // The fan joins the centre to ring 0, which uses vertices 1 to Sides.
                md.SetNextIndex(0);
                md.SetNextIndex((ushort)(1 + j));
                // The modulo closes the loop: the last segment joins back to vertex 1.
                md.SetNextIndex((ushort)(1 + (j + 1) % Sides));
            }

            // Faixas entre anéis consecutivos.
            for (int i = 0; i < Rings; i++)
            {
                // Offset by 1 because vertex 0 is the centre.
                int innerStart = 1 + i * Sides;
                int outerStart = 1 + (i + 1) * Sides;
                for (int j = 0; j < Sides; j++)
                {
                    int j1 = (j + 1) % Sides;
                    ushort inner0 = (ushort)(innerStart + j);
                    ushort inner1 = (ushort)(innerStart + j1);
                    ushort outer0 = (ushort)(outerStart + j);
                    ushort outer1 = (ushort)(outerStart + j1);
                    // Each segment is a quad drawn as two triangles.
                    md.SetNextIndex(inner0);
                    md.SetNextIndex(outer0);
                    md.SetNextIndex(inner1);
                    md.SetNextIndex(inner1);
                    md.SetNextIndex(outer0);
                    md.SetNextIndex(outer1);
                }
            }
        }
    }
}
