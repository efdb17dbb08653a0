/*
 * Looks up spell definitions by id. Once ModManager is initialized, both All and Find read only
 * from Registry. Before that, they use a cache built from the SpellDefinition assets under
 * Resources/Spells, keyed by each asset's normalized Id.
 */
using System.Collections.Generic;
using Assets.Project.Core.Scripts.Content;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Combat
{
	public static class SpellCatalog
	{
		public const string ResourcesFolder = "Spells";

		public static ContentRegistry<SpellDefinition> Registry { get; } = new ContentRegistry<SpellDefinition>("spell");
		private static Dictionary<string, SpellDefinition> _builtIn;

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void Reset()
		{
			Registry.Clear();
			_builtIn = null;
		}

		public static List<SpellDefinition> All()
		{
			List<SpellDefinition> list = new List<SpellDefinition>();
			if (Modding.ModManager.IsInitialized)
			{
				foreach (string id in Registry.Ids)
				{
					SpellDefinition spell = Registry.Get(id);
					if (spell != null)
					{
						list.Add(spell);
					}
				}
				return list;
			}
			list.AddRange(BuiltIn().Values);
			return list;
		}

		public static SpellDefinition Find(string id)
		{
			// The id is normalized with "core" as the default namespace before either lookup, and
			// an id that fails to normalize yields null.
			if (!ContentId.TryNormalize(id, out string normalized, out _, "core")) return null;
			if (Modding.ModManager.IsInitialized) return Registry.Get(normalized);
			return BuiltIn().TryGetValue(normalized, out SpellDefinition spell) ? spell : null;
		}

		private static Dictionary<string, SpellDefinition> BuiltIn()
		{
			// Outside play mode the cache is rebuilt on every call, so asset edits show up; while
			// playing it is built once.
			if (_builtIn == null || !Application.isPlaying)
			{
				_builtIn = new Dictionary<string, SpellDefinition>();
				foreach (SpellDefinition asset in Resources.LoadAll<SpellDefinition>(ResourcesFolder))
				{
					// Assets with an empty Id are skipped, and a later asset with the same Id
					// replaces an earlier one.
					if (asset != null && asset.Id.Length > 0) _builtIn[asset.Id] = asset;
				}
			}
			return _builtIn;
		}
	}
}
