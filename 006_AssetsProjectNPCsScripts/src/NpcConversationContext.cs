/*
 * Decides how a talk with a villager opens, based on the NpcRoutine on the same object. Prompt and
 * InspectSleep check IsAsleep: a sleeping villager gets a "Check on" label and an inspection panel
 * sent through Conversation.Open. Greeting answers only while the routine reports IsAway. It uses
 * AtHome to tell a villager still on the way from one already inside, then picks a line by name.
 * Without an NpcRoutine, every method returns its neutral value: "Talk to", false or null.
 */
using UnityEngine;

namespace Assets.Project.NPCs.Scripts
{
    /// <summary>
    /// Regras de contexto da conversa com um morador: o texto do convite, o aviso de quem dorme e a
    /// saudação de quem está em casa.
    /// </summary>
    public static class NpcConversationContext
    {
        public static string Prompt(Component npc, string who)
        {
            bool asleep = npc.GetComponent<NpcRoutine>()?.IsAsleep ?? false;
            return asleep ? "Check on " + who : "Talk to " + who;
        }

        public static bool InspectSleep(Component npc, string who, float radius)
        {
            // Comparing with true treats a missing routine, which gives null, as awake. True means
            // the inspection was handed to Open, and the null-conditional call skips it when
            // nothing is subscribed.
            if (npc.GetComponent<NpcRoutine>()?.IsAsleep != true) return false;
            Core.Scripts.Interaction.Conversation.Open?.Invoke(
                Core.Scripts.Interaction.Conversation.Inspection(
                    who, npc.transform, radius,
                    new[] { who + " is sleeping. Better not disturb them." }, null, null, false));
            return true;
        }

        public static bool AtHome(Component npc)
        {
            var routine = npc.GetComponent<NpcRoutine>();
            var home = routine?.Home;
            // The villager must be away, and the home must have a Hub to start the box. Otherwise
            // they never count as at home.
            if (routine == null || !routine.IsAway || home == null || home.Hub == null) return false;
            // A caixa da casa: centro, porta de dentro e todos os assentos e caminhos, com folga.
            var bounds = new Bounds(home.transform.InverseTransformPoint(home.Hub.position), Vector3.zero);
            if (home.DoorInside != null)
                bounds.Encapsulate(home.transform.InverseTransformPoint(home.DoorInside.position));
            foreach (var spot in home.Spots)
            {
                if (spot?.point != null) bounds.Encapsulate(home.transform.InverseTransformPoint(spot.point.position));
                if (spot?.approach != null) bounds.Encapsulate(home.transform.InverseTransformPoint(spot.approach.position));
                if (spot?.via != null) foreach (var point in spot.via) if (point != null) bounds.Encapsulate(home.transform.InverseTransformPoint(point.position));
            }

            // Expand grows the total size, so the margin is 0.6 m on each side horizontally and
            // 0.8 m vertically.
            bounds.Expand(new Vector3(1.2f, 1.6f, 1.2f));
            if (!bounds.Contains(home.transform.InverseTransformPoint(npc.transform.position))) return false;
            if (home.DoorInside == null || home.DoorOutside == null) return true;

            // Com as duas portas, só conta como em casa quem já passou da porta de dentro.
            Vector3 axis = Vector3.ProjectOnPlane(home.DoorInside.position - home.DoorOutside.position, Vector3.up);
            // The axis runs from the outside door to the inside door and is not normalized. With
            // doors 2 m apart, a villager 0.5 m short of the inside door gives 2 × -0.5 = -1,
            // which is below -0.05, so false.
            return Vector3.Dot(npc.transform.position - home.DoorInside.position, axis) >= -0.05f;
        }

        public static string Greeting(Component npc, string who)
        {
            var routine = npc.GetComponent<NpcRoutine>();
            if (routine == null || !routine.IsAway) return null;

            // Longe de casa (ainda a caminho): fala andando.
            if (!AtHome(npc)) return "Walk with me a moment. What did you need?";

            // Names must match exactly, including case and accents. Any other name gets the
            // default line.
            return who switch
            {
                "Milo" => "Quiet at last. Make yourself comfortable.",
                "Tulipa" => "I can finally sit down with my mending. Come in.",
                "Bento" => "Come in. I've put the axe away for today.",
                "Brás" => "I'm taking a break from the forge. What do you need?",
                "Marola" => "Come in quietly. Pingo is settling down too.",
                "Elias" => "You've caught me away from the stall. What do you need?",
                "Ambrósio" => "A little quiet helps me think. What brings you here?",
                "Quirino" => "Off duty for a moment. How are you getting on?",
                "Lia" => "Come in. It's good to have a moment to ourselves.",
                "Pipo" => "Make yourself comfortable. We can talk here.",
                "Nhoca" => "I'm taking a moment to sit down. What is it?",
                "Soneca" => "Make yourself comfortable. I'm in no hurry.",
                _ => "Come in. What brings you here?"
            };
        }
    }
}
