using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Fx
{
    /// <summary>
    /// Transforms que estao empurrando a vegetacao neste momento. Atores se
    /// registram ao surgir e se desregistram ao sumir.
    /// </summary>
    public static class VegetationPushers
    {
        /// <summary>
        /// Null and duplicate transforms are refused. Entries for destroyed objects stay until
        /// Unregister is called.
        /// </summary>
        private static readonly System.Collections.Generic.List<UnityEngine.Transform> Actors = new System.Collections.Generic.List<UnityEngine.Transform>();

        /// <summary>
        /// This is the live list, not a copy. Register or Unregister during iteration changes it.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<UnityEngine.Transform> Active {
            get { return Actors; }
        }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            Actors.Clear();
        }

        public static void Register(Transform actor)
        {
            if (actor != null && !Actors.Contains(actor)) Actors.Add(actor);
        }

        public static void Unregister(Transform actor)
        {
            // Removing null or an actor that is not registered does nothing.
            Actors.Remove(actor);
        }
    }
}
