using UnityEngine;

namespace Assets.Project.Core.Scripts.Interaction
{
    /// <summary>
    /// Something the hero uses with the Interact action: the nearest one that CanInteract within
    /// InteractionRadius shows GetPromptText, and Interact runs it.
    /// </summary>
    public interface IInteractable
    {
        Transform Transform { get; }
        float InteractionRadius { get; }
        bool CanInteract();
        string GetPromptText();
        bool Interact();
    }

    /// <summary>An interaction that finishes later (after a gesture); pending until then.</summary>
    public interface IDeferredInteraction
    {
        bool IsInteractionPending { get; }
    }

    /// <summary>A ladder's four anchors; see Ladders.</summary>
    public interface ILadder
    {
        Transform LowerMount { get; }
        Transform UpperMount { get; }
        Transform LowerLanding { get; }
        Transform UpperLanding { get; }
        bool IsConfigured { get; }
    }
}
