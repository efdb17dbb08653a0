using UnityEngine;

namespace Assets.Project.NPCs.Scripts
{
    /// <summary>
    /// A citizen who works at a fixed station.
    /// </summary>
    public interface INpcPost
    {
        /// <summary>True while this NPC is at his post and should be left standing there.</summary>
        bool HoldsPost { get; }

        /// <summary>True while he is walking a scripted route.</summary>
        bool OnScriptedRoute { get; }

        /// <summary>Where he is (or should be) standing.</summary>
        Vector3 PostPosition { get; }

        /// <summary>Where he is (or should be) facing.</summary>
        Quaternion PostRotation { get; }
    }
}
