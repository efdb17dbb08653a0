/*
 * Keeps a static registry of heat-reactive targets that holds each one once and ignores null;
 * Active hands out the live list itself, not a copy.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Combat
{
	public static class HeatReactiveTargets
	{
		private static readonly List<IHeatReactive> targets = new List<IHeatReactive>();

		public static IReadOnlyList<IHeatReactive> Active => targets;

		public static void Register(IHeatReactive target)
		{
			if (target != null && !targets.Contains(target))
			{
				targets.Add(target);
			}
		}

		public static void Unregister(IHeatReactive target)
		{
			targets.Remove(target);
		}

		/// <summary>
		/// Clearing at subsystem registration drops stale targets when play mode starts without a
		/// domain reload.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void Reset()
		{
			targets.Clear();
		}
	}
}
