using UnityEngine;

namespace Assets.Project.Core.Scripts.Feedback
{
    /// <summary>
    /// Fachada do floating text (dano e mensagens identificadas). O gameplay nao
    /// conhece a View: a composition root instala a impl em
    /// <see cref="View"/> e as chamadas viram nada se ela nao estiver presente.
    /// </summary>
    public static class FloatingText
    {
        /// <summary>
        /// While this is null, every call below is silently dropped.
        /// </summary>
        public static IFloatingTextView View { get; set; }

        public static void ShowDamage(int amount, Vector3 worldPos, bool critical = false)
            => View?.ShowDamage(amount, worldPos, critical);

        public static void ShowText(string text, Vector3 worldPos, FloatingTextStyle style)
            => View?.ShowText(text, worldPos, style);

        /// <summary>
        /// Counter damage goes through ShowText with the Counter style, so it has no critical flag.
        /// </summary>
        public static void ShowCounterDamage(int amount, Vector3 worldPos)
            => View?.ShowText(amount.ToString(), worldPos, FloatingTextStyle.Counter);

        /// <summary>
        /// Stops a View from an earlier play session surviving when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => View = null;
    }
}
