/*
 * Shows an end-of-demo conversation whenever DemoExpedition raises EndingRequested, listening only
 * while this component is enabled. Each request restarts the Show coroutine, which saves, waits
 * one frame, then opens the dialogue on the "Player"-tagged object only if that object exists,
 * demo scope is enabled and the expedition is finished.
 */
using System.Collections;
using Assets.Project.Core.Scripts;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Interaction;
using UnityEngine;

namespace Assets.Project.UI.Scripts.Windows.Dialogue
{
    public sealed class DemoEndingPresenter : MonoBehaviour
    {
        private void OnEnable() => DemoExpedition.EndingRequested += Queue;

        private void OnDisable() => DemoExpedition.EndingRequested -= Queue;

        private void Queue()
        {
            // Cancels a pending Show, so repeated requests within one frame yield a single
            // dialogue.
            StopAllCoroutines();
            StartCoroutine(Show());
        }

        private IEnumerator Show()
        {
            // Saving happens before the checks below, so it runs even when the dialogue is then
            // skipped.
            SaveLoadSystem.Instance?.Save();
            yield return null;
            var player = GameObject.FindGameObjectWithTag("Player");
            if (player == null || !DemoScope.Enabled || !DemoExpedition.Finished) yield break;
            // With no subscriber on Open, nothing is shown; only the second choice has an action.
            Conversation.Open?.Invoke(new Conversation(
                "Expedition complete",
                player.transform,
                1f,
                new[]
                {
                    "Thank you for playing the Bread & Blades demo.",
                    "The Executioner has fallen. The prisoners' account reached Valedouro. Something still stirs deeper beneath Vesperal...",
                    "Your adventure can continue here: visit the village, spend time with your companion, and explore the paths you've opened."
                },
                new[]
                {
                    new Conversation.Choice("Keep exploring."),
                    new Conversation.Choice("Return to the title screen.", () => SaveLoadSystem.Instance?.SaveAndReturnToMainMenu())
                },
                null,
                null,
                true,
                "DEMO",
                ConversationKind.Info,
                null,
                true,
                null,
                true,
                true));
        }
    }
}
