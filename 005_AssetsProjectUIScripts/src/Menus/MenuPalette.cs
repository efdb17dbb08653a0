using UnityEngine;

namespace Assets.Project.UI.Scripts.Menus
{
    /// <summary>Cores do menu reusadas pelos elementos desenhados em código.</summary>
    public static class MenuPalette
    {
        /// <summary>Latão das molduras e aros.</summary>
        public static readonly Color Gold = new Color(0.73f, 0.57f, 0.31f, 0.9f);
        /// <summary>Latão claro do progresso e dos destaques.</summary>
        public static readonly Color GoldLight = new Color(0.95f, 0.80f, 0.50f, 1f);
    }
}
