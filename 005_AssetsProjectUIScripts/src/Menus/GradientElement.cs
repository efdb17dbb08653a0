using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.Menus
{
    /// <summary>Retângulo com degradê linear de startColor a endColor: de cima para baixo,
    /// ou da esquerda para a direita quando horizontal.</summary>
    [UxmlElement]
    public partial class GradientElement : VisualElement
    {
        [UxmlAttribute] public bool horizontal;
        [UxmlAttribute] public Color startColor = Color.clear;
        [UxmlAttribute] public Color endColor = Color.black;

        public GradientElement()
        {
            // Decorativo: o clique passa para o que está embaixo.
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Generate;
        }

        private void Generate(MeshGenerationContext context)
        {
            var rect = contentRect;
            if (rect.width <= 0 || rect.height <= 0) return;
            var md = context.Allocate(4, 6);
            // Cantos em ordem: topo-esquerda, topo-direita, base-direita, base-esquerda.
            md.SetNextVertex(new Vertex { position = new Vector3(rect.xMin, rect.yMin, Vertex.nearZ), tint = startColor });
            md.SetNextVertex(new Vertex { position = new Vector3(rect.xMax, rect.yMin, Vertex.nearZ), tint = horizontal ? endColor : startColor });
            md.SetNextVertex(new Vertex { position = new Vector3(rect.xMax, rect.yMax, Vertex.nearZ), tint = endColor });
            md.SetNextVertex(new Vertex { position = new Vector3(rect.xMin, rect.yMax, Vertex.nearZ), tint = horizontal ? startColor : endColor });
            md.SetNextIndex(0); md.SetNextIndex(1); md.SetNextIndex(2);
            md.SetNextIndex(0); md.SetNextIndex(2); md.SetNextIndex(3);
        }
    }
}
