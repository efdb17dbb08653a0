/*
 * Opens a one-message inspection conversation about a target and remembers it, so no other can
 * start while it is open. If the conversation hook is missing or declines, the message is posted
 * as a notice instead.
 */
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Interaction
{
    /// <summary>Shows an inspection message as a conversation; when no
    /// conversation opens it, the message is published as a notice instead.</summary>
    public static class InteractionInspection
    {
        private static Conversation active;

        public static void Show(string title, Transform target, float radius, string message)
        {
            // A blank message, an open inspection or an open game window drops the request with no
            // notice at all.
            if (string.IsNullOrWhiteSpace(message) || (active?.IsOpen ?? false) || GameUi.IsWindowOpen)
            {
                return;
            }

            var talk = Conversation.Inspection(title, target, radius, new[] { message });
            if (Conversation.Open?.Invoke(talk) ?? false)
            {
                active = talk;
            }
            else
            {
                // The notice sits one unit above the target, or at the world origin when there is
                // no target.
                EventBus.Publish(new NoticeEvent(message,
                    target != null ? target.position + Vector3.up : Vector3.zero));
            }
        }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            active = null;
        }
    }
}
