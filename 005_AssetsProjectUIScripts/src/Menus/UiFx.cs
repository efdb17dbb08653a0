using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.Menus
{
    /// <summary>Mostra e esconde telas e painéis do menu.</summary>
    public static class UiFx
    {
        /// <summary>Esconde já, sem transição; null não faz nada.</summary>
        public static void HideImmediate(VisualElement element)
        {
            if (element == null) return;
            element.style.opacity = 0f;
            element.style.display = DisplayStyle.None;
        }

        public static void Show(VisualElement element)
        {
            if (element == null) return;
            element.style.display = DisplayStyle.Flex;
            element.style.opacity = 1f;
        }
    }
}
