/*
 * Moves a table between a home and a destination, with a materialization effect on the way.
 * Capture records each collider's enabled state, each light's intensity and a collider bounds
 * relative to the table, once. Settle places the table and restores those states. BeginTransfer
 * turns colliders off and wraps the table at home in a TravelArrivalFx, which Sample fades along
 * with the lights. MoveHiddenToDestination rebinds the effect at the destination at zero presence.
 * Because of ExecuteAlways this also runs in the editor, where navigation refresh is skipped.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Assets.Project.Core.Scripts;
using Assets.Project.Environment.Scripts;

namespace Assets.Project.NPCs.Scripts
{
    [ExecuteAlways]
    public sealed class PortableResearchTable : MonoBehaviour
    {
        [SerializeField] private Vector3 home;
        [SerializeField] private Vector3 destination;

        /// <summary>
        /// The authored enabled state of every child collider, inactive ones included, so Settle
        /// can restore exactly what was authored.
        /// </summary>
        private readonly List<(Collider collider, bool enabled)> solids = new();
        private readonly List<(UnityEngine.Light light, float intensity)> lamps = new();
        private TravelArrivalFx reveal;
        /// <summary>
        /// World-axis bounds offset from transform.position; the table's rotation is not taken into
        /// account.
        /// </summary>
        private Bounds localBounds;
        private GridSystem grid;
        private bool captured;
        private bool settled;
        public Vector3 Home => home;
        public Vector3 Destination => destination;
        /// <summary>
        /// Counts as at the destination within 0.01 units.
        /// </summary>
        public bool AtDestination => Vector3.Distance(transform.position, destination) < 0.01f;
        public bool Presenting => reveal != null;
        /// <summary>
        /// Resetting both flags forces a fresh capture and a full placement at home.
        /// </summary>
        public void Configure(Vector3 from, Vector3 to)
        {
            home = from;
            destination = to;
            captured = false;
            settled = false;
            Settle(false);
        }

        private void Capture()
        {
            if (captured)
            {
                return;
            }

            solids.Clear();
            lamps.Clear();
            bool first = true;
            foreach (Collider solid in GetComponentsInChildren<Collider>(true))
            {
                solids.Add((solid, solid.enabled));
                // Disabled and trigger colliders are still recorded for restoring, but they do not
                // widen the bounds.
                if (!solid.enabled || solid.isTrigger)
                {
                    continue;
                }

                var local = solid.bounds;
                local.center -= transform.position;
                if (first)
                {
                    localBounds = local;
                    first = false;
                }
                else
                {
                    localBounds.Encapsulate(local);
                }
            }

            foreach (UnityEngine.Light lamp in GetComponentsInChildren<UnityEngine.Light>(true))
            {
                lamps.Add((lamp, lamp.intensity));
            }

            // No enabled solid collider: fall back to a table-sized box.
            if (first)
            {
                // The fallback box is 1.8 × 0.6 × 1, centered 0.3 up so its base sits at the
                // table's origin.
                localBounds = new Bounds(Vector3.up * 0.30f, new Vector3(1.8f, 0.6f, 1f));
            }

            captured = true;
        }
        private Bounds At(Vector3 position)
        {
            return new Bounds(localBounds.center + position, localBounds.size);
        }
        private void RefreshNavigation()
        {
            // Edit-mode pose helpers must never commit live navigation.
            if (!Application.isPlaying)
            {
                return;
            }

            if (grid == null)
            {
                grid = FindAnyObjectByType<GridSystem>();
            }

            if (grid == null)
            {
                return;
            }

            // Both ends are refreshed because the table has left one spot and now occupies the
            // other.
            grid.RefreshCells(At(home));
            grid.RefreshCells(At(destination));
        }

        // Places the table at home or destination and restores its colliders and lights.
        public void Settle(bool atDestination)
        {
            Capture();
            // Skips only when the table is already settled at the requested end with no reveal; a
            // running reveal always goes through the full path.
            if (settled && !Presenting && AtDestination == atDestination)
            {
                return;
            }

            DisposeReveal();
            transform.position = atDestination ? destination : home;
            foreach ((Collider collider, bool enabled) in solids)
            {
                if (collider != null)
                {
                    collider.enabled = enabled;
                }
            }
            // Only authored light sources are restored.
            foreach ((UnityEngine.Light lamp, float intensity) in lamps)
            {
                if (lamp != null)
                {
                    lamp.intensity = intensity;
                }
            }

            // Syncing lets physics see the new position before the grid refreshes its cells.
            Physics.SyncTransforms();
            RefreshNavigation();
            settled = true;
        }
        public void BeginTransfer()
        {
            // Colliders stay off while the table is shown through the reveal.
            Settle(false);
            // Cleared so that a later Settle does not take the early return while the colliders
            // are off.
            settled = false;
            foreach ((Collider collider, _) in solids)
            {
                if (collider != null)
                {
                    collider.enabled = false;
                }
            }
            BindReveal();
            // Starts fully visible at home.
            Sample(1f);
        }
        private void BindReveal()
        {
            var holder = new GameObject("FieldTableMaterialization");
            // The holder is a sibling of the table. If it ends up in another scene, for example
            // with no parent, it is moved into the table's scene.
            holder.transform.SetParent(transform.parent, false);
            if (holder.scene != gameObject.scene)
            {
                SceneManager.MoveGameObjectToScene(holder, gameObject.scene);
            }
            reveal = holder.AddComponent<TravelArrivalFx>();
            reveal.Bind(new[] { gameObject });
        }

        public void Sample(float presence)
        {
            // Lights scale with presence: 0.5 halves each authored intensity, and 0 turns them
            // off.
            reveal?.Sample(presence);
            foreach ((UnityEngine.Light lamp, float intensity) in lamps)
            {
                if (lamp != null)
                {
                    lamp.intensity = intensity * presence;
                }
            }
        }
        public void MoveHiddenToDestination()
        {
            DisposeReveal();
            transform.position = destination;
            Physics.SyncTransforms();
            // The table starts hidden at the destination; colliders stay disabled.
            BindReveal();
            Sample(0f);
        }

        private void DisposeReveal()
        {
            if (reveal != null)
            {
                var holder = reveal.gameObject;
                // The effect is restored before its holder is destroyed. In edit mode
                // DestroyImmediate is used, because Destroy is not allowed outside play mode.
                reveal.Restore();
                reveal = null;
                if (Application.isPlaying)
                {
                    Destroy(holder);
                }
                else
                {
                    DestroyImmediate(holder);
                }
            }
        }

        private void OnDisable()
        {
            // Disabling removes any running reveal so the holder object does not outlive the
            // table's effect.
            DisposeReveal();
        }
    }
}
