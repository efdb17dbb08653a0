using UnityEngine;

namespace Assets.Project.NPCs.Scripts
{
    /// <summary>
    /// Animation event receiver for the smith's forge cycle: hammer, bellows
    /// and quench are passed on to the smith. The Animator lives on the child
    /// mesh, so the component must be found upward.
    /// </summary>
    public sealed class SmithAnimationEvents : MonoBehaviour
    {
        private BlacksmithNpc smith;

        /// <summary>
        /// Searched once, starting at this object; with no smith found, every event does nothing.
        /// </summary>
        private void Awake() => smith = GetComponentInParent<BlacksmithNpc>();

        /// <summary>
        /// Animation events call these by name, so renaming them breaks the clips.
        /// </summary>
        public void Hammer() => smith?.Hammer();

        public void Bellows() => smith?.Bellows();

        public void Quench() => smith?.Quench();
    }
}
