using System;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Interaction
{
    /// <summary>Furniture with sitting points.
    ///
    /// Children whose name starts with "Seat" are the points (one bench can hold
    /// several); <see cref="Points"/> lists them. Interacting hands (object, point)
    /// to <see cref="SitHandler"/>.</summary>
    [DisallowMultipleComponent]
    public sealed class Seat : MonoBehaviour, IInteractable
    {
        /// <summary>Prefixo do nome do objeto para um ponto de sentar.</summary>
        public const string PointPrefix = "Seat";

        /// <summary>
        /// Receives the seat and the chosen point. Interact ignores the bool it returns.
        /// </summary>
        public static Func<Seat, Transform, bool> SitHandler;

        /// <summary>
        /// Shared by every seat: while it is non-null, CanInteract is false on all of them.
        /// </summary>
        public static Transform Occupied;

        /// <summary>Consulta externa: algum agente ocupa o ponto?</summary>
        public static Func<Vector3, bool> TakenByOther;

        /// <summary>
        /// The full radius. IsFree probes with half of it (0.16 m), centred 0.2 m above the point.
        /// </summary>
        public const float TakenRadius = 0.32f;

        [Tooltip("Distância (m) em que o prompt aparece.")]
        [SerializeField, Min(0.3f)] private float radius = 1.1f;

        private readonly List<Transform> _points = new();
        /// <summary>
        /// One buffer of 16 shared by all seats, so colliders past the 16th are not seen. Each slot
        /// is nulled after reading so no collider stays referenced.
        /// </summary>
        private static readonly Collider[] Overlap = new Collider[16];

        /// <summary>Os pontos de sentar.</summary>
        public IReadOnlyList<Transform> Points
        {
            get
            {
                // Fills the list on access before Awake. A seat with no matching children rescans
                // on every read.
                if (_points.Count == 0)
                {
                    Collect();
                }

                return _points;
            }
        }

        /// <summary>This object's Transform.</summary>
        public Transform Transform => transform;

        /// <summary>Distância (m) em que o prompt aparece.</summary>
        public float InteractionRadius => radius;

        /// <summary>Limpa os static da partida anterior (recarregar domínio).</summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            SitHandler = null;
            Occupied = null;
            TakenByOther = null;
        }

        private void Awake()
        {
            Collect();
        }

        private void Collect()
        {
            _points.Clear();

            foreach (Transform child in transform)
            {
                // Only direct children match, and the prefix is case-sensitive: "SeatLeft" counts,
                // "seat" or a grandchild does not.
                if (child.name.StartsWith(PointPrefix, StringComparison.Ordinal))
                {
                    _points.Add(child);
                }
            }
        }

        /// <summary>True when a handler exists, nobody is seated and some point is free.</summary>
        public bool CanInteract()
        {
            // Searching from the seat's own position just asks whether any point is free.
            return SitHandler != null && Occupied == null && Nearest(transform.position) != null;
        }

        public string GetPromptText()
        {
            return "Sit";
        }

        public bool Interact()
        {
            // Picks the point nearest the Player-tagged object, or nearest the seat itself when
            // there is no such object.
            var player = GameObject.FindGameObjectWithTag("Player");
            var point = Nearest(player != null ? player.transform.position : transform.position);
            if (point != null) SitHandler?.Invoke(this, point);
            // Always reports false; sitting is left entirely to SitHandler.
            return false;
        }

        /// <summary>A point counts as taken when the external check says so, or
        /// when an Animator that is not the player's stands over it.</summary>
        public bool IsFree(Transform point)
        {
            if (point == null)
            {
                return false;
            }

            // The external check runs first; when it says taken, the physics probe is skipped.
            if (TakenByOther != null && TakenByOther(point.position))
            {
                return false;
            }

            var count = Physics.OverlapSphereNonAlloc(
                point.position + Vector3.up * 0.2f, TakenRadius * 0.5f, Overlap, ~0,
                QueryTriggerInteraction.Ignore);

            for (var i = 0; i < count; i++)
            {
                var col = Overlap[i];
                Overlap[i] = null;

                // The seat's own colliders never block a point.
                if (col == null || col.transform.IsChildOf(transform))
                {
                    continue;
                }

                // Searches up, then down, so a body's collider counts whether it sits above or
                // below its Animator.
                var animator = col.GetComponentInParent<Animator>();
                if (animator == null) animator = col.GetComponentInChildren<Animator>();

                // The player never blocks, by its own tag or its root's tag. Any other animated
                // body does.
                if (animator != null && !animator.CompareTag("Player")
                    && !animator.transform.root.CompareTag("Player"))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Nearest free point to from, on the ground plane.</summary>
        public Transform Nearest(Vector3 from)
        {
            Transform best = null;
            var bestDist = float.MaxValue;

            foreach (var point in Points)
            {
                if (point == null || !IsFree(point)) continue;

                var offset = point.position - from;
                offset.y = 0f;
                var d = offset.sqrMagnitude;

                // Squared distance is enough for comparing.
                if (d < bestDist)
                {
                    best = point;
                    bestDist = d;
                }
            }

            return best;
        }
    }
}
