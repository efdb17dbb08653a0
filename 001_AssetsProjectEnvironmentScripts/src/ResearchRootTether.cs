using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// Keeps a decorative root line drawn from the stone through a branch point to the grip,
    /// every frame, in edit mode and in play mode.
    /// </summary>
    [ExecuteAlways]
    public sealed class ResearchRootTether : MonoBehaviour
    {
        [SerializeField] private Transform stone;
        [SerializeField] private Transform grip;
        [SerializeField] private Vector3 branch;
        [SerializeField] private LineRenderer root;

        public void Configure(Transform crystal, Transform handle, Vector3 anchor, LineRenderer line)
        {
            stone = crystal;
            grip = handle;
            branch = anchor;
            root = line;
            Sample();
        }

        /// <summary>
        /// Runs after Update so the line follows stone and grip wherever they moved this frame.
        /// </summary>
        private void LateUpdate() => Sample();

        /// <summary>Editor/play callable: rebuilds the line's six points.</summary>
        public void Sample()
        {
            // Until all three are wired, the line keeps whatever points it had.
            if (stone == null || grip == null || root == null) return;

            // The offsets are along world axes, so the bends keep their direction however the
            // stone or grip is rotated.
            root.positionCount = 6;
            root.SetPosition(0, stone.position + Vector3.up * 0.28f);
            root.SetPosition(1, Vector3.Lerp(stone.position, branch, 0.6f) + Vector3.left * 0.09f);
            root.SetPosition(2, branch);
            root.SetPosition(3, branch + Vector3.left * 0.28f + Vector3.down * 0.15f);
            root.SetPosition(4, Vector3.Lerp(branch, grip.position, 0.7f) + Vector3.back * 0.07f);
            root.SetPosition(5, grip.position);
        }
    }
}
