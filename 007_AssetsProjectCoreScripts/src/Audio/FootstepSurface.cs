using UnityEngine;

namespace Assets.Project.Core.Scripts.Audio
{
    /// <summary>
    /// Piso fixo de um objeto: todo ponto dele soa igual.
    /// </summary>
    [DisallowMultipleComponent]
    public class FootstepSurface : MonoBehaviour, IFootstepSurface
    {
        /// <summary>Id do piso (core:wood, core:stone...). Ver SurfaceIds; mods podem registrar pisos novos.</summary>
        [Tooltip("Id do piso (core:wood, core:stone...). Ver SurfaceIds; mods podem registrar pisos novos.")]
        [SerializeField] private string surface = "core:stone";

        public string Surface { get => surface; set => surface = value; }
        /// <summary>
        /// The point is ignored. An empty id here makes Footsteps fall back to dirt.
        /// </summary>
        public string SurfaceAt(Vector3 point) => surface;
    }
}
