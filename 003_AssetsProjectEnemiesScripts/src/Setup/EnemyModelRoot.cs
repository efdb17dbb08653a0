using UnityEngine;

namespace Assets.Project.Enemies.Scripts.Setup
{
    /// <summary>
    /// Marca o filho que carrega a malha do inimigo. O <see cref="EnemyAssembler"/> descarta
    /// tudo com esse componente antes de montar o correto — assim trocar de inimigo nunca
    /// deixa um GameObject do goblin velho espetado no meio do lutador.
    /// </summary>
    [DisallowMultipleComponent]
    public class EnemyModelRoot : MonoBehaviour
    {
    }
}
