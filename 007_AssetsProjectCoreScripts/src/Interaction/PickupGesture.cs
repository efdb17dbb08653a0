/*
 * Follows the same pattern for pickups: a host sets Handler and objects submit a Request. Radius
 * defaults to 2, and Facing is optional.
 */
using System;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Interaction
{
    public static class PickupGesture
    {
        public sealed class Request
        {
            public Transform Target;
            public Func<Vector3> Contact;
            public Func<bool> Valid;
            public Func<bool> Commit;
            public Action Finished;
            public float Radius = 2f;
            public Quaternion? Facing;
        }

        public static Func<Request, bool> Handler;

        /// <summary>
        /// Cleared at play start so a stale handler is not kept.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset() => Handler = null;
    }
}
