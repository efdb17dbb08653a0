using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Scenes
{
    /// <summary>
    /// A named arrival point inside a gameplay scene. Passages from another scene name the
    /// id here instead of hard-coding a position, so re-laying out a scene cannot strand
    /// the player mid-wall.
    /// </summary>
    [DisallowMultipleComponent]
    public class SpawnPoint : MonoBehaviour
    {
        /// <summary>
        /// Only enabled points are listed, so disabled points cannot be found.
        /// </summary>
        private static readonly List<SpawnPoint> Active = new List<SpawnPoint>();

        [Tooltip("Id do ponto dentro da cena (ex. start, crypt_door). Passagens de outras cenas apontam para ele.")]
        [SerializeField] private string spawnId = StartId;

        public const string StartId = "start";

        public string SpawnId => spawnId;

        private void OnEnable()
        {
            // The Contains check keeps a point from being listed twice.
            if (!Active.Contains(this)) { Active.Add(this); }
        }

        private void OnDisable() => Active.Remove(this);

        public static SpawnPoint Find(string id)
        {
            // A null or empty id never matches.
            if (string.IsNullOrEmpty(id)) { return null; }
            foreach (SpawnPoint point in Active)
            {
                // With duplicate ids the first enabled point wins. Destroyed entries are skipped.
                if (point != null && point.spawnId == id) { return point; }
            }
            return null;
        }

        /// <summary>Setup helper for editor scripts that build new scenes.</summary>
        public void Configure(string id) => spawnId = id;

        private void OnDrawGizmos()
        {
            Gizmos.color = new Color(0.4f, 1f, 0.5f, 0.8f);
            Gizmos.DrawWireSphere(transform.position + Vector3.up * 0.9f, 0.45f);
            Gizmos.DrawLine(transform.position + Vector3.up * 0.9f,
                            transform.position + Vector3.up * 0.9f + transform.forward * 0.9f);
        }
    }
}
