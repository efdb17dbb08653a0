/*
 * Hook points for carrying a crystal. Other code installs PickUp, IsHolding, Fit and Cancel, and
 * callers use them with a Request or a crystal id. Reset clears all four at play start so none
 * outlive a play session.
 */
using System;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Interaction
{
    public static class CrystalCarry
    {
        public sealed class Request
        {
            public string Id;
            public Transform Stone;
            public bool Resume;
            public Func<bool> Valid;
            public Action PickedUp;
            public Action<Vector3> Dropped;
        }

        public static Func<Request, bool> PickUp;
        public static Func<string, bool> IsHolding;
        public static Func<string, Transform, Vector3, Action, bool> Fit;
        public static Action Cancel;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            PickUp = null;
            IsHolding = null;
            Fit = null;
            Cancel = null;
        }
    }
}
