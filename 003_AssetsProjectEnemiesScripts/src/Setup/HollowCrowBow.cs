/*
 * Each LateUpdate aims the bow at a point near the right forearm, pulls the middle point of the
 * string to that hand and places the arrow there. When the hand is more than 0.45 away from the
 * bow, the bow faces forward with the string at rest and no arrow.
 */
using System.Linq;
using UnityEngine;

namespace Assets.Project.Enemies.Scripts.Setup
{
    /// <summary>Poses the hollow crow's bow, string and nocked arrow toward its right hand.</summary>
    public sealed class HollowCrowBow : MonoBehaviour
    {
        private Transform bow;
        private Transform right;
        private LineRenderer cord;
        private Transform arrow;
        private Vector3 restString;
        private int hits;
        private float reloadAt;

        private void LateUpdate()
        {
            var attack = GetComponentInParent<EnemyAttack>();
            if (attack != null && attack.HitsDone != hits)
            {
                // A change in HitsDone marks a shot. The arrow is then hidden for 0.18 seconds.
                hits = attack.HitsDone;
                reloadAt = Time.time + 0.18f;
            }
            Sample(Time.time >= reloadAt);
        }

        public void Sample(bool nocked = true)
        {
            // The parts are looked up by name only while bow is null, so a missing bow is searched
            // for again every frame.
            if (bow == null)
            {
                bow = GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "HollowBow");
                right = GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "right_arm_bottom");
                if (bow != null)
                {
                    cord = bow.GetComponentInChildren<LineRenderer>(true);
                    arrow = bow.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "NockedArrow");
                    if (cord != null && cord.positionCount >= 3)
                        restString = (cord.GetPosition(0) + cord.GetPosition(2)) * .5f;
                }
            }
            if (bow == null || right == null) return;
            Vector3 hand = right.TransformPoint(new Vector3(.01f, -.125f, .035f)
                * 1.1848341f);
            Vector3 toHand = bow.position - hand;
            // 0.2025 is 0.45 squared, so the hand must be within 0.45 units of the bow.
            if (toHand.sqrMagnitude > .2025f)
            {
                bow.rotation = Quaternion.LookRotation(transform.forward, transform.up);
                if (cord != null && cord.positionCount >= 3)
                    cord.SetPosition(1, restString);
                if (arrow != null) arrow.gameObject.SetActive(false);
                return;
            }
            // This skips LookRotation on a near-zero vector when the hand is almost at the bow.
            if (toHand.sqrMagnitude > .001f)
                bow.rotation = Quaternion.LookRotation(toHand, transform.up);
            if (cord != null && cord.positionCount >= 3)
                cord.SetPosition(1, bow.InverseTransformPoint(hand));
            if (arrow != null)
            {
                arrow.gameObject.SetActive(nocked);
                arrow.position = hand + toHand.normalized * .18f;
                arrow.rotation = bow.rotation;
            }
        }
    }
}
