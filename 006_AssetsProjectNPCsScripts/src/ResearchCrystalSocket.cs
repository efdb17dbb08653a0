using Assets.Project.Core.Scripts.Interaction;
using UnityEngine;

namespace Assets.Project.NPCs.Scripts
{
	/// <summary>
	/// A broken focus base. While the player carries its crystal, it can be
	/// fitted here.
	/// </summary>
	public sealed class ResearchCrystalSocket : MonoBehaviour, IInteractable
	{
		[SerializeField] private ResearchFocusCrystal crystal;

		public void Configure(ResearchFocusCrystal focus) => crystal = focus;

		public Transform Transform => transform;
		public float InteractionRadius => 1.8f;
		public string GetPromptText() => "Fit the crystal into the broken base";

		/// <summary>
		/// Only for this socket's own crystal, carried, and not yet Ready. A null IsHolding handler
		/// means false.
		/// </summary>
		public bool CanInteract() =>
			crystal != null && !crystal.Ready && CrystalCarry.IsHolding?.Invoke(crystal.StateKey) == true;

		/// <summary>
		/// Rechecks CanInteract; a missing Fit handler counts as failure.
		/// </summary>
		public bool Interact() =>
			CanInteract() && CrystalCarry.Fit?.Invoke(crystal.StateKey, transform, crystal.Aligned, crystal.Fit) == true;
	}
}
