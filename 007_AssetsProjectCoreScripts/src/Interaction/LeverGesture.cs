/*
 * Links world switches to whatever presents pulling them. A host assigns Handler, and an object
 * hands it a Request made of target, positions and callbacks, getting back the handler's bool.
 */
using System;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Interaction
{
    /// <summary>Optional staged presentation for a world switch: the host
    /// registers <see cref="Handler"/>, objects submit a <see cref="Request"/>.</summary>
    public static class LeverGesture
    {
        public sealed class Request
        {
            public Transform Target;
            public bool Grounded;
            public bool Continuous;
            public float CommitTime = 0.85f;
            public Action<int> Turn;
            public Func<bool> IsTurning;
            public Func<bool> Valid;
            public Vector3? Stand;
            public Quaternion? Facing;
            public Action<float, bool> Sample;
            public Func<Vector3> StandAt;
            public Func<Quaternion> FacingAt;
            public Func<Vector3> Grip;
            public Func<bool> Commit;
            public Action Finished;
            public float PullTime;
            public Func<Vector3> Axis;
            public Func<Quaternion> FitRotation;
            public Action<bool> CoverStub;

            /// <summary>
            /// Repair is derived: it is true exactly when RepairModel is set.
            /// </summary>
            public bool Repair => RepairModel != null;
            public GameObject RepairModel;
        }

        /// <summary>
        /// Handler stays null until a host assigns it, so callers must allow for no handler.
        /// </summary>
        public static Func<Request, bool> Handler;

        /// <summary>
        /// Cleared at subsystem registration so a handler from an earlier play session does not
        /// carry over.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset() => Handler = null;
    }
}
