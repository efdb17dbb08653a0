/*
 * Offers the bed as an interaction that is only available while the home is owned. Interacting
 * opens a conversation with three rest choices and a dismiss option. Each rest choice goes through
 * Rest, which hands a PlayerBedRest component on the hero a wake hour and a completion callback.
 * The callback, CompleteRest, revives the hero, marks the home as visited and may skip the world
 * clock. The death and combat checks are repeated at each of these steps because the hero's state
 * can change between them.
 */
using Assets.Project.Core.Scripts.Animation;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Interaction;
using Assets.Project.Core.Scripts.WorldTime;
using Assets.Project.Player.Scripts.Interaction;
using Assets.Project.Player.Scripts.Movement;
using UnityEngine;

namespace Assets.Project.Player.Scripts.Stats
{
    /// <summary>Rests the player at home and can advance the world to nightfall or morning.</summary>
    public sealed class HomeRest : MonoBehaviour, IInteractable
    {
        public const float NightfallHour = 20f;
        public const float MorningHour = 7f;

        public Transform Transform => transform;
        public float InteractionRadius => 2f;

        /// <summary>
        /// Both the prompt and CompleteRest depend on this, so losing the home after the dialog
        /// opens cancels the rest at the end.
        /// </summary>
        public bool CanInteract() => PlayerHome.Owned;

        public string GetPromptText() => "Rest at home";

        /// <summary>
        /// Returns false on every path, including after the dialog opens; resting only happens
        /// later, through the chosen callback.
        /// </summary>
        public bool Interact()
        {
            PlayerStats hero = PlayerStats.Active;
            if (!CanInteract() || hero == null || hero.IsDead || GameUi.IsWindowOpen)
            {
                return false;
            }
            if (hero.GetComponent<ThirdPersonController>()?.InCombat == true)
            {
                EventBus.Publish(new NoticeEvent(
                    "You cannot rest while enemies are pursuing you.",
                    transform.position + Vector3.up));
                return false;
            }
            // The plain Rest choice passes -1, which CompleteRest treats as no clock skip; Later
            // carries no action.
            Conversation.Open?.Invoke(Conversation.Inspection("Your bed", transform, InteractionRadius, new[]
            {
                "A quiet moment at home restores your health, mana and stamina."
            }, new[]
            {
                new Conversation.Choice("Rest.", () => Rest(hero, -1f)),
                new Conversation.Choice("Rest until nightfall.", () => Rest(hero, NightfallHour)),
                new Conversation.Choice("Rest until morning.", () => Rest(hero, MorningHour)),
                new Conversation.Choice("Later.", null)
            }));
            return false;
        }

        /// <summary>
        /// Checks again because the hero may have died or entered combat after choosing. Reuses the
        /// hero's PlayerBedRest or adds one, then passes it this bed, the wake hour and the
        /// completion callback.
        /// </summary>
        void Rest(PlayerStats hero, float wakeHour)
        {
            if (hero == null || hero.IsDead || hero.GetComponent<ThirdPersonController>()?.InCombat == true)
            {
                return;
            }
            var restAnimation = hero.GetComponent<PlayerBedRest>();
            if (restAnimation == null)
            {
                restAnimation = hero.gameObject.AddComponent<PlayerBedRest>();
            }
            restAnimation.Begin(transform, () => CompleteRest(hero, wakeHour), wakeHour);
        }

        bool CompleteRest(PlayerStats hero, float wakeHour)
        {
            if (!CanInteract() || hero == null || hero.IsDead || hero.GetComponent<ThirdPersonController>()?.InCombat == true)
            {
                return false;
            }
            hero.Revive();
            Storage.Player.Set("core:player_home.visited", 1);
            WorldClock clock = WorldClock.Current;
            // A skip needs both a non-negative hour and a clock; with no clock a timed rest still
            // revives but ends with the plain message. Any hour other than 20 gets the morning
            // line, so 7 reads as morning.
            if (wakeHour >= 0f && clock != null)
            {
                clock.SkipTo(wakeHour);
                EventBus.Publish(new NoticeEvent(
                    wakeHour == NightfallHour ? "You wake as night falls." : "You wake with the morning.",
                    transform.position + Vector3.up));
                return true;
            }
            EventBus.Publish(new NoticeEvent("You feel rested.", transform.position + Vector3.up));
            return true;
        }
    }
}
