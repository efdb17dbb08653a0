/*
 * Memberless marker attribute, allowed only on fields, derived from PropertyAttribute.
 */
using System;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Interaction
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class InteractionVisualAttribute : PropertyAttribute
    {
    }
}
