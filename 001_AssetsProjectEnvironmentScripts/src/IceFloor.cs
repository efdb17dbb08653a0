using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// A frozen stretch of floor: while enabled, its cells read as <b>ice</b> to
    /// the push-block mover. Disabling it removes its cells from the ice set.
    /// </summary>
    [DisallowMultipleComponent]
    public class IceFloor : MonoBehaviour
    {
        [SerializeField] private List<Vector2Int> cells = new List<Vector2Int>();

        /// <summary>
        /// Live ice cells, count-held — several sheets may share a cell, and only the
        /// last one removed clears it — so <see cref="IsIce"/> is a dictionary lookup
        /// rather than a walk of every sheet in the scene. Cleared on a domain reload.
        /// </summary>
        private static readonly Dictionary<Vector2Int, int> Ice = new Dictionary<Vector2Int, int>();

        /// <summary>
        /// Runs before the first scene loads, so counts from an earlier play session without a
        /// domain reload do not linger.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Ice.Clear();

        /// <summary>The listed cells.</summary>
        public IReadOnlyList<Vector2Int> Cells => cells;

        /// <summary>True when any live ice sheet lists this cell.</summary>
        public static bool IsIce(Vector2Int cell) => Ice.TryGetValue(cell, out var count) && count > 0;

        /// <summary>Replaces the listed cells; re-registers while active.</summary>
        public void Configure(IEnumerable<Vector2Int> iceCells)
        {
            // The old cells must be removed before they are replaced, or their counts would never
            // drop.
            var was = isActiveAndEnabled;
            if (was) Remove();
            cells = new List<Vector2Int>(iceCells);
            if (was) Add();
        }

        private void OnEnable() => Add();
        private void OnDisable() => Remove();

        private void Add()
        {
            for (int index = 0; index < cells.Count; index++)
            {
                Ice.TryGetValue(cells[index], out var count);
                // A missing key reads as 0. A cell listed twice counts twice and is removed twice.
                Ice[cells[index]] = count + 1;
            }
        }

        private void Remove()
        {
            for (int index = 0; index < cells.Count; index++)
                if (Ice.TryGetValue(cells[index], out var count))
                {
                    // The key is dropped at zero, so the dictionary never holds spent entries.
                    if (count <= 1) Ice.Remove(cells[index]);
                    else Ice[cells[index]] = count - 1;
                }
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(.7f, .9f, 1f, .5f);
            for (int index = 0; index < cells.Count; index++)
                Gizmos.DrawWireCube(new Vector3(cells[index].x + .5f, transform.position.y + .05f, cells[index].y + .5f), new Vector3(1f, .1f, 1f));
        }
    }
}
