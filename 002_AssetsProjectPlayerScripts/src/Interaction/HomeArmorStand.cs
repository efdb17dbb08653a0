using UnityEngine;

namespace Assets.Project.Player.Scripts.Interaction
{
    /// <summary>
    /// The armour stand at home: a mannequin point, two racks for hand items and a front
    /// marker, found by child name.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HomeArmorStand : MonoBehaviour
    {
        /// <summary>
        /// Each access searches the direct children by name again and returns null when the child
        /// is missing.
        /// </summary>
        public Transform MannequinPoint => transform.Find("Mannequin");
        public Transform RackMain => transform.Find("Rack_Main");
        public Transform RackOff => transform.Find("Rack_Off");
        public Transform Front => transform.Find("Front");

        private Transform skeleton;

        /// <summary>The stand among the bed's siblings (or their children), or null.</summary>
        public static HomeArmorStand Near(Transform bed)
        {
            // This searches the bed's parent and everything under it, the bed included. The first
            // active stand found wins.
            return bed != null && bed.parent != null
                ? bed.parent.GetComponentInChildren<HomeArmorStand>()
                : null;
        }

        /// <summary>The mannequin: a copy of the hero's skeleton, built lazily with the
        /// same bone names, posed by `standing`'s first frame and scaled to the hero's
        /// lossy scale.</summary>
        public Transform Skeleton(Transform heroRig, AnimationClip standing)
        {
            // The mannequin is built once. Later calls return it whatever rig or clip they pass.
            if (skeleton != null)
            {
                return skeleton;
            }
            var point = MannequinPoint;
            skeleton = new GameObject("MannequinBones").transform;
            skeleton.SetParent(point != null ? point : transform, false);
            // The rig root itself is not copied. MannequinBones stands in for it, so the bone
            // names below it match the hero's.
            foreach (Transform child in heroRig)
            {
                if (IsBone(child))
                {
                    Copy(child, skeleton);
                }
            }
            var animator = skeleton.gameObject.AddComponent<Animator>();
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            if (standing != null)
            {
                standing.SampleAnimation(skeleton.gameObject, 0f);
            }
            // These are reset after sampling, so a clip that keys the root cannot move the
            // mannequin off its point.
            skeleton.localPosition = Vector3.zero;
            skeleton.localRotation = Quaternion.identity;
            var size = heroRig.lossyScale;
            var denom = skeleton.parent.lossyScale;
            // For example, a hero lossy scale of 1.2 under a parent of 2 gives 0.6, so the world
            // size matches the hero.
            skeleton.localScale = new Vector3(size.x / denom.x, size.y / denom.y, size.z / denom.z);
            return skeleton;
        }

        /// <summary>Renderers, visuals, spawned clones and handles are not bones.</summary>
        private static bool IsBone(Transform t)
        {
            // A rejected node is skipped together with its whole subtree, since Copy only recurses
            // into bones.
            return t.GetComponent<Renderer>() == null
                && !t.name.EndsWith("_visual")
                && !t.name.EndsWith("(Clone)")
                && !t.name.EndsWith("Handle");
        }

        private static void Copy(Transform source, Transform parent)
        {
            var copy = new GameObject(source.name).transform;
            copy.SetParent(parent, false);
            // Bones the clip does not key keep the hero's pose from the moment of the copy.
            copy.localPosition = source.localPosition;
            copy.localRotation = source.localRotation;
            copy.localScale = source.localScale;
            foreach (Transform child in source)
            {
                if (IsBone(child))
                {
                    Copy(child, copy);
                }
            }
        }

        public Transform Bone(string name)
        {
            // This returns null until Skeleton has run.
            return skeleton != null ? Find(skeleton, name) : null;
        }

        /// <summary>
        /// The search is depth first and includes the root. With duplicate names the first match
        /// wins.
        /// </summary>
        private static Transform Find(Transform root, string name)
        {
            if (root.name == name)
            {
                return root;
            }
            foreach (Transform child in root)
            {
                var found = Find(child, name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }
}
