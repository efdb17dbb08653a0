/*
 * Runs a quest as a stage machine derived entirely from Storage flags. Player-scope flags record
 * acceptance, the two support talks, the agreement and completion, while world-scope flags record
 * the open route, the release and the arrival. Stage is recomputed on every read from these flags
 * and from OsNomesDasJaulas.Stage. Each action method checks the current stage, sets one flag and
 * shows a notice. Info turns the same flags into the journal entry.
 */
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;
using UnityEngine;
namespace Assets.Project.Core.Scripts.GameState
{
    public static class UmaMesaParaDoisPovos
    {
        public const string Id = "core:mesa_dois_povos";
        public const string Title = "A Table for Two Peoples";
        public const string Accepted = "core:mesa_dois_povos.accepted";
        public const string Nhoca = "core:mesa_dois_povos.nhoca";
        public const string Elias = "core:mesa_dois_povos.elias";
        public const string Agreed = "core:mesa_dois_povos.agreed";
        public const string Completed = "core:mesa_dois_povos.completed";
        // Truce: the OUTPOST and the PASS, not the inner factions.
        public const string Truce = "core:raizfunda.trade_route";
        public const string Freed = "core:tiquinho.freed";
        // Where Tiquinho arrives after his release, and the waypoint of his escape.
        public const string Arrived = "core:tiquinho.at_trade_post";
        public const string Waypoint = "core:tiquinho.escape_waypoint";
        /// <summary>
        /// The values are ordered, so Info can compare stages with &gt;=.
        /// </summary>
        public const int Locked = 0, Available = 1, Support = 2, Negotiate = 3, Release = 4, Meet = 5, Finish = 6, Done = 7;

        /// <summary>
        /// Requires exactly 1. A missing key reads as Unset (-1), so it counts as false.
        /// </summary>
        public static bool Has(string key) => Storage.Player.Get(key) == 1;
        public static bool RouteOpen => Storage.World.Get(Truce) == 1;
        // Freed only counts once the route is open.
        public static bool IsFree => RouteOpen && Storage.World.Get(Freed) == 1;
        /// <summary>
        /// Requires IsFree, so an arrival flag is ignored while the route is closed or the release
        /// is unset.
        /// </summary>
        public static bool AtPost => IsFree && Storage.World.Get(Arrived) == 1;

        /// <summary>
        /// The first unmet condition decides the stage. For example, with Accepted and Nhoca set
        /// but Elias unset, the result is Support. Completed returns Done even when the earlier
        /// quest's stage is no longer 6.
        /// </summary>
        public static int Stage
        {
            get
            {
                if (Has(Completed)) return Done;
                if (OsNomesDasJaulas.Stage != 6) return Locked;
                if (!Has(Accepted)) return Available;         // talk to Tiquinho in the cage
                if (!Has(Nhoca) || !Has(Elias)) return Support; // hear Nhoca (route) and Elias (supply)
                if (!Has(Agreed)) return Negotiate;           // negotiate with Varka, at the entrance
                if (!IsFree) return Release;                  // free Tiquinho in the Raízfunda cage
                if (!AtPost) return Meet;                     // he stops at the marker table — he does not run
                return Finish;                                // confirm the truce with Varka
            }
        }

        /// <summary>
        /// The quest is tracked in the journal only when the flag was actually set.
        /// </summary>
        public static bool Accept() { if (!Change(Accepted, Stage == Available, "Quest started: A Table for Two Peoples")) return false; QuestJournal.Track(Id); return true; }
        /// <summary>
        /// The !Has(Nhoca) check makes a repeat call return false without repeating the notice;
        /// HearElias does the same.
        /// </summary>
        public static bool HearNhoca() => Change(Nhoca, Stage == Support && !Has(Nhoca), "Nhoca supports a safe trade route.");
        public static bool HearElias() => Change(Elias, Stage == Support && !Has(Elias), "Elias authorized the supplies for the first trade.");
        // Agreeing with Varka opens the route; it frees no one by itself.
        public static bool Agree()
        {
            // Truce is set before Agreed. Once Agreed exists, Stage moves to Release, because
            // Freed is still unset.
            if (Stage != Negotiate) return false;
            Storage.World.Set(Truce, 1);
            return Change(Agreed, true, "Route negotiated. Varka authorized Tiquinho's release.");
        }
        public static bool Free()
        {
            // Only the world Freed flag is set here. Stage then stays at Meet until the Arrived
            // flag is 1.
            if (Stage != Release) return false;
            Storage.World.Set(Freed, 1);
            Notify("Tiquinho is free and heads to the table by the monks' marker.");
            return true;
        }
        /// <summary>
        /// The result of Change is passed with Id and 1200 to CampaignProgress.Completion, and its
        /// return value is what callers get.
        /// </summary>
        public static bool Complete() => CampaignProgress.Completion(Change(Completed, Stage == Finish, "Quest complete: A Table for Two Peoples. Trading with Varka is open."), Id, 1200);
        static bool Change(string key, bool allowed, string message)
        {
            if (!allowed) return false;
            Storage.Player.Set(key, 1);
            Notify(message);
            return true;
        }
        /// <summary>
        /// The notice appears 1.6 units above the object tagged Player, or at the world origin when
        /// none is found.
        /// </summary>
        static void Notify(string message) { var player = GameObject.FindGameObjectWithTag("Player"); EventBus.Publish(new NoticeEvent(message, player != null ? player.transform.position + Vector3.up * 1.6f : Vector3.zero)); }
        public static QuestInfo Info()
        {
            var stage = Stage;
            // Before acceptance the entry is a lead when Available; otherwise it is an Unknown
            // entry with an empty summary and null steps.
            if (!Has(Accepted))
                return stage == Available
                    ? QuestJournal.Lead(Id, Title, "Valedouro · Raízfunda", "Tiquinho",
                        "The miners' names were remembered in Valedouro. Find Tiquinho to learn the next step between the peoples.",
                        "Talk to Tiquinho, in the Raízfunda cage, about a safe trade route.")
                    : new QuestInfo(Id, Title, "Campaign", "Valedouro · Raízfunda", "Tiquinho", string.Empty, QuestStatus.Unknown, null);
            // The two support steps always appear once the quest is accepted. Later steps are
            // added as the stage reaches them, each marked done by its flag.
            var steps = new System.Collections.Generic.List<QuestStep>
            { new QuestStep("Talk to Nhoca about shelter and a safe route.", Has(Nhoca)), new QuestStep("Talk to Elias about the supplies for the first trade.", Has(Elias)) };
            if (stage >= Negotiate) steps.Add(new QuestStep("Negotiate with Varka, by the monks' marker at the entrance of Raízfunda.", Has(Agreed)));
            if (stage >= Release) steps.Add(new QuestStep("Return to Tiquinho's cage with Varka's authorization and free him.", IsFree));
            if (stage >= Meet) steps.Add(new QuestStep("Meet Tiquinho at the table by the monks' marker. He's on his way.", AtPost));
            if (stage >= Finish) steps.Add(new QuestStep("Confirm with Varka the start of trading between the two peoples.", Has(Completed)));
            // Three summaries: one for Done, one once the route is open, and one before that.
            var summary = stage == Done
                ? "Tiquinho was freed through an agreement between the pass guard and Valedouro. The table by the monks' marker receives iron, salt and medicine; Varka opened her trades. The truce covers the outpost and the entrance pass. The inner factions and the southern patrol remain hostile."
                : RouteOpen
                    ? "Varka accepted the terms and had the patrols withdrawn from the outpost and the pass. Her authorization lets you free Tiquinho. The truce has limits: the inner and southern groups did not join."
                    : "After remembering Daro and Neri, Tiquinho proposed reviving trade between the peoples. Hear out Nhoca and Elias and take the terms to the keeper of the pass guard. The memorial opens the conversation; it does not replace an agreement.";
            return new QuestInfo(Id, Title, "Campaign", "Valedouro · Raízfunda", "Tiquinho", summary, stage == Done ? QuestStatus.Completed : QuestStatus.Active, steps.ToArray());
        }
    }
}
