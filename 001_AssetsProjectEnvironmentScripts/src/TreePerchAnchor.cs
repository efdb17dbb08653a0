using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>Safety/rest anchor above a plain tree. It is not an object the player activates as a prop.</summary>
    [DisallowMultipleComponent]
    public sealed class TreePerchAnchor : MonoBehaviour
    {
        /// <summary>
        /// This is an offset in this transform's space. RestPosition follows its move, rotation and
        /// scale.
        /// </summary>
        public Vector3 localPoint;
        public Vector3 RestPosition => transform.TransformPoint(localPoint);
    }
}
