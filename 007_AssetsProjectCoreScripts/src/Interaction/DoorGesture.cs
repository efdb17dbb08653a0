/*
 * Hands a door gesture Request to whatever Handler other code installs. The request supplies live
 * push-point, normal and validity callbacks, an optional key model for unlocking, and Commit and
 * Finished callbacks. Reset clears Handler at play start.
 */
using System;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Interaction
{
    public static class DoorGesture
    {
        public sealed class Request
        {
            public Transform Target;
            public Func<Vector3> PushPoint;
            public Func<Vector3> Normal;
            public float Radius = 2.6f;
            public Vector3 LockPoint;
            public GameObject KeyModel;
            public bool Unlock;
            public Func<bool> Valid;
            public Func<bool> Commit;
            public Action Finished;
        }

        public static Func<Request, bool> Handler;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            Handler = null;
        }
    }
}
