/*
 * Adds frost to the object tagged Player while a point one unit above it is inside a box centered
 * on this object, checking four times a second instead of every frame. Update throttles itself
 * with a timestamp and skips when the rate is zero or a nonempty world key reads 1. It finds the
 * hero and its frost receiver on first need and caches them, then passes AddFrost one tick's share
 * of the per-second rate.
 */
using Assets.Project.Core.Scripts.Combat.Interfaces;
using Assets.Project.Core.Scripts.GameState;
using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// Uma zona fria (caverna/porão/sala): enquanto o herói está dentro da caixa e não está
    /// aquecido, o frio dele ganha <see cref="buildupPerSecond"/> por segundo. Uma chave de
    /// mundo igual a 1 desliga a zona.
    /// </summary>
    [DisallowMultipleComponent]
    public class ColdZone: MonoBehaviour
    {
        private const float Interval = 0.25f;

        [SerializeField] private Vector3 size = new Vector3(10f, 6f, 10f);
        [SerializeField, Min(0f)] private float buildupPerSecond = 3f;
        [SerializeField] private string disabledKey = "";

        private Transform _hero;
        private IFrostReceiver _receiver;
        private float _next;

        public Vector3 Size => size;
        public float BuildupPerSecond => buildupPerSecond;

        public void Configure(Vector3 boxSize, float buildup, string offKey)
        {
            size = boxSize;
            buildupPerSecond = buildup;
            disabledKey = offKey ?? "";
        }

        public bool Contains(Vector3 point)
        {
            Vector3 d = point - transform.position;
            // The box is measured along world axes, ignoring rotation and scale: a size of 10
            // accepts points up to 5 units from the center on that axis.
            return Mathf.Abs(d.x) <= size.x * 0.5f && Mathf.Abs(d.y) <= size.y * 0.5f && Mathf.Abs(d.z) <= size.z * 0.5f;
        }

        private void Update()
        {
            if (Time.time < _next)
            {
                return;
            }

            _next = Time.time + Interval;
            if (buildupPerSecond <= 0f)
            {
                return;
            }

            if (!string.IsNullOrEmpty(disabledKey) && Storage.World.Get(disabledKey, 0) == 1)
            {
                return;
            }

            if (_hero == null)
            {
                GameObject hero = GameObject.FindGameObjectWithTag("Player");
                if (hero == null)
                {
                    return;
                }

                _hero = hero.transform;
                _receiver = hero.GetComponent<IFrostReceiver>();
            }

            // A cached hero without a receiver is never looked up again, because the lookup runs
            // only while _hero is null.
            if (_receiver == null || _receiver.IsWarm || !Contains(_hero.position + Vector3.up))
            {
                return;
            }

            // Each tick adds rate times interval: 3 per second gives 0.75 per tick, and there are
            // four ticks a second.
            _receiver.AddFrost(buildupPerSecond * Interval);
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(0.6f, 0.85f, 1f, 0.35f);
            Gizmos.DrawWireCube(transform.position, size);
        }
    }
}
