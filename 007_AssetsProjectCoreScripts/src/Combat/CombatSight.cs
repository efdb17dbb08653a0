/*
 * Answers line-of-sight questions between two points with physics casts. Both queries share one
 * static 64-slot hit buffer, so each call overwrites the hits of the previous one. A cast counts
 * as blocked by a collider on the Ground, Obstacle or Barrier layer, or by any collider whose
 * parent chain carries a CombatObstacle, whatever layer it sits on. TryGetBlock returns the
 * nearest such blocker. IsClear only answers yes or no.
 */
using UnityEngine;

namespace Assets.Project.Core.Scripts.Combat
{
	public static class CombatSight
	{
		private static readonly RaycastHit[] Hits = new RaycastHit[64];

		public static bool TryGetBlock(Vector3 source, Vector3 target, out RaycastHit block)
		{
			block = default;

			Vector3 delta = target - source;
			float distance = delta.magnitude;
			// Points closer than 1 mm count as unblocked; the check also keeps the direction from
			// dividing by zero.
			if (distance < 0.001f)
			{
				return false;
			}

			int raycastMask = LayerMask.GetMask("Ground", "Obstacle", "Barrier", "Default", "Ignore Raycast");
			int count = Physics.RaycastNonAlloc(
				source,
				delta / distance,
				Hits,
				distance,
				raycastMask,
				QueryTriggerInteraction.Ignore);
			int mask = LayerMask.GetMask("Ground", "Obstacle", "Barrier");
			// RaycastNonAlloc does not sort its hits, so the nearest blocker is found by scanning
			// all of them.
			float nearest = float.PositiveInfinity;
			for (int index = 0; index < count; index++)
			{
				RaycastHit hit = Hits[index];
				bool blocksLayer = (mask & (1 << hit.collider.gameObject.layer)) != 0;
				bool barrierComponent = hit.collider.GetComponentInParent<CombatObstacle>() != null;
				if ((blocksLayer || barrierComponent) && hit.distance < nearest)
				{
					block = hit;
					nearest = hit.distance;
				}
			}

			return nearest < float.PositiveInfinity;
		}

		public static bool IsClear(Vector3 source, Vector3 target)
		{
			int linecastMask = LayerMask.GetMask("Ground", "Obstacle", "Barrier");
			// A cheap linecast against the blocking layers goes first; only when it passes are
			// props on Default or Ignore Raycast checked.
			if (Physics.Linecast(source, target, linecastMask, QueryTriggerInteraction.Ignore))
			{
				return false;
			}

			Vector3 delta = target - source;
			float distance = delta.magnitude;
			if (distance < 0.001f)
			{
				return true;
			}

			int raycastMask = LayerMask.GetMask("Default", "Ignore Raycast");
			int count = Physics.RaycastNonAlloc(
				source,
				delta / distance,
				Hits,
				distance,
				raycastMask,
				QueryTriggerInteraction.Ignore);
			for (int index = 0; index < count; index++)
			{
				if (Hits[index].collider.GetComponentInParent<CombatObstacle>() != null)
				{
					return false;
				}
			}

			// A full buffer may have dropped hits, so 64 hits count as blocked.
			return count < Hits.Length;
		}
	}
}
