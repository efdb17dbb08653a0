using UnityEngine;

namespace Assets.Project.Core.Scripts.Combat
{
    /// <summary>Ordered attacks a weapon performs, authored in the Inspector.</summary>
    [CreateAssetMenu(fileName = "Moveset_New", menuName = "Bread And Blades/Moveset de arma")]
    public sealed class WeaponMoveset : ScriptableObject
    {
        /// <summary>
        /// Array order is chain order. Element 0 also becomes the swap entry when swapAttack is
        /// empty.
        /// </summary>
        [Tooltip("Sequência do ataque leve.")]
        public AttackData[] lightAttacks;

        [Tooltip("Sequência do ataque pesado.")]
        public AttackData[] heavyAttacks;

        [Tooltip("Ataque leve no ar.")]
        public AttackData jumpAttack;

        [Tooltip("Ataque pesado no ar.")]
        public AttackData jumpHeavyAttack;

        [Tooltip("Combos desta arma: o último comando da sequência executa o finalizador.")]
        public ComboDefinition[] combos;

        /// <summary>
        /// If swapAttack is empty and there are no light attacks, EntryAttack is null, so callers
        /// must handle having no hand-off attack.
        /// </summary>
        [Tooltip("Golpe de entrada da troca ofensiva: trocar para esta arma no meio de um combo (janela aberta, com vigor) guarda a outra e já ataca com este. Vazio = o primeiro leve. Um por arma, não um por par de armas.")]
        public AttackData swapAttack;

        /// <summary>The hand-off entry: swap_attack if set, otherwise the first light.</summary>
        public AttackData EntryAttack => swapAttack != null ? swapAttack
            : (lightAttacks == null || lightAttacks.Length == 0) ? null : lightAttacks[0];

        // One chain per equipped weapon: collapsing and combo windows stay isolated.
        public AttackChain CreateChain() => new AttackChain(lightAttacks, heavyAttacks, jumpAttack, jumpHeavyAttack, combos);
    }
}
