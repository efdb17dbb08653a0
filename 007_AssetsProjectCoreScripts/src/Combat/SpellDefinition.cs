/*
 * Holds the authored data for one spell asset, which SpellCatalog loads from Resources/Spells and
 * indexes by Id.
 */
using Assets.Project.Core.Scripts.Content;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Combat
{
	/// <summary>
	/// Data for one spell: its cost, damage multiplier, projectile, blast radius, homing and sounds.
	/// </summary>
	[CreateAssetMenu(menuName = "Bread And Blades/Feitiço")]
	public class SpellDefinition : ScriptableObject
	{
		public string spellId;
		/// <summary>
		/// Id is recomputed on each read. It is spellId normalized with "core" as the default
		/// namespace, or an empty string if it can't be normalized, which makes the catalog skip
		/// the asset.
		/// </summary>
		public string Id => ContentId.TryNormalize(spellId, out string normalized, out _, "core") ? normalized : "";

		public string displayName;

		[TextArea] public string description;

		[Tooltip("Ícone na tela de feitiços e no HUD. Vazio: um ícone de runa é pintado na cor do feitiço.")]
		public Sprite icon;

		[Min(0f)] public float manaCost = 12f;

		[Min(0f)] public float damageMultiplier = 1f;

		[Min(1f)] public float speed = 20f;
		[Min(1f)] public float range = 35f;
		public Color color = Color.cyan;
		public GameObject projectilePrefab;

		[Min(0f)] public float blastRadius;

		[Tooltip("Quanto o projétil curva (graus/s) atrás do alvo travado ou escolhido pela assistência (Fogo-fátuo). 0 = reto.")]
		[Min(0f)] public float homing;

		public string castSound;
		public string impactSound;
	}
}
