using System;
using UnityEngine;

namespace Assets.Project.Items.Scripts
{
    /// <summary>Declares which animation bones an equipped armour piece covers.</summary>
    public sealed class ArmorCoverage : MonoBehaviour
    {
        /// <summary>
        /// Empty by default, so an unset component covers no bones.
        /// </summary>
        public string[] bones = Array.Empty<string>();
    }
}
