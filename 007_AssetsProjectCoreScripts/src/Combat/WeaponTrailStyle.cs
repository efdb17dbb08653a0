/*
 * Holds a weapon's trail colors and ink settings as Inspector fields; every color starts fully
 * transparent, so each Has flag stays false until that color is given an alpha above zero.
 */
using UnityEngine;

namespace Assets.Project.Core.Scripts.Combat
{
    /// <summary>Per-weapon colors for the swing trail: its core, an ink smear and
    /// the petals thrown on hit. Alpha 0 on a color keeps the default look.</summary>
    [DisallowMultipleComponent]
    public sealed class WeaponTrailStyle : MonoBehaviour
    {
        /// <summary>
        /// Unlike the other colors, effect has no tooltip; HasEffect is its only reader here.
        /// </summary>
        public Color effect = new Color(0, 0, 0, 0);

        [Tooltip("Cor do miolo do rastro, no TrailBase (a ponta fica com a cor do golpe). Alfa 0 = o de sempre (a cor do golpe sumindo para o cabo).")]
        public Color core = new Color(1f, 1f, 1f, 0f);

        [Tooltip("Borrão de tinta que segue o rastro, por baixo dele e durando mais. Alfa 0 = sem tinta.")]
        public Color ink = new Color(0f, 0f, 0f, 0f);

        /// <summary>
        /// Min(1f) keeps Inspector input at 1 or more, so the ink lasts at least as long as the
        /// trail.
        /// </summary>
        [Tooltip("Quanto o borrão de tinta dura a mais que o rastro (×).")]
        [Min(1f)]
        public float inkLifetime = 1.8f;

        /// <summary>
        /// The same Inspector floor means the ink reaches at least as far as the trail's own tip.
        /// </summary>
        [Tooltip("O borrão passa da ponta da lâmina (× a distância do TrailBase ao TrailTip).")]
        [Min(1f)]
        public float inkReach = 1.15f;

        [Tooltip("Pétalas que voam da lâmina no acerto da ceifa. Alfa 0 = faíscas da cor do golpe.")]
        public Color petals = new Color(0, 0, 0, 0);

        public bool HasEffect => effect.a > 0f;
        public bool HasCore => core.a > 0f;
        public bool HasInk => ink.a > 0f;
        public bool HasPetals => petals.a > 0f;
    }
}
