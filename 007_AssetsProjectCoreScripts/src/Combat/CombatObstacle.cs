using Assets.Project.Core.Scripts.Audio;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Combat
{
	/// <summary>
	/// Gives a prop the material voice (what it sounds like to strike). No tag: the script goes on
	/// the prop.
	/// </summary>
	[DisallowMultipleComponent]
	public sealed class CombatObstacle : MonoBehaviour
	{
		public enum MaterialKind
		{
			Stone,
			Wood,
			Metal,
			Dirt,
			// Mineral walls are stone, iron doors metal.
			Mineral = Stone,
			Iron = Metal
		}

		public MaterialKind material = MaterialKind.Stone;

		/// <summary>The obstacle component on the hit collider, or its terrain material.</summary>
		public static MaterialKind MaterialOf(Collider collider)
		{
			// With no hit point the collider's bounds center is used as the terrain sample point.
			// A null collider always ends up as Stone.
			return MaterialOf(collider, collider != null ? collider.bounds.center : Vector3.zero);
		}

		public static MaterialKind MaterialOf(Collider collider, Vector3 point)
		{
			if (collider == null)
			{
				return MaterialKind.Stone;
			}

			// A CombatObstacle on the collider or any parent wins over terrain, so a prop placed
			// on terrain keeps its own material.
			CombatObstacle prop = collider.GetComponentInParent<CombatObstacle>();
			if (prop != null)
			{
				return prop.material;
			}

			IFootstepSurface terrain = collider.GetComponentInParent<IFootstepSurface>();
			// A missing surface, or any surface id not listed below, falls through to Stone.
			string kind = terrain == null ? null : terrain.SurfaceAt(point);
			if (kind == "core:wood")
			{
				return MaterialKind.Wood;
			}

			if (kind == "core:dirt" ||
			    kind == "core:sand" ||
			    kind == "core:grass" ||
			    kind == "core:dry_grass")
			{
				return MaterialKind.Dirt;
			}

			return MaterialKind.Stone;
		}

		/// <summary>The contact voice for struck material; metal weapons clang on stone.</summary>
		public static string ContactSound(MaterialKind material, bool metalWeapon = false)
		{
			switch (material)
			{
				case MaterialKind.Metal:
					return "core:weapon_metal_contact";
				case MaterialKind.Wood:
					return "core:weapon_wood_contact";
				case MaterialKind.Dirt:
					return "core:weapon_dirt_contact";
				case MaterialKind.Stone:
				default:
					// Only stone tells metal weapons apart. The other materials ignore
					// metalWeapon.
					return metalWeapon ? "core:weapon_stone_clang" : "core:weapon_stone_contact";
			}
		}
	}
}
