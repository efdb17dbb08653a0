/*
 * Defines companion adoption requests: each side quest unlocks one pet by setting a player flag,
 * and the adoption checks read that flag back. Request builds every definition from shared
 * templates for notices, dialogue, prerequisites and rewards, and All holds the finished list.
 * Earned and CanAdopt test the same key that a finished request stores as its UnlockKey. Earning
 * and checking stay in step only because EarnedKey builds that key for both.
 */
namespace Assets.Project.Core.Scripts.GameState
{
    /// <summary>Requests that permanently move a wild or foundling companion to Marola's care.</summary>
    public static class CompanionRequests
    {
        /// <summary>
        /// This pet can always be adopted: CanAdopt accepts it without any earned flag, and because
        /// it is not in PetIds, Earned is always false for it.
        /// </summary>
        public const string InitialPet = "core:otter";
        /// <summary>
        /// All picks pets by index, so reordering this array changes which pet each request
        /// unlocks.
        /// </summary>
        public static readonly string[] PetIds =
        {
            "core:hedgehog", "core:salamander", "core:fairy_cat", "core:bone_guardian",
            "core:ghost_wolf", "core:wind_hawk", "core:mage_cat", "core:french_bulldog"
        };

        /// <summary>
        /// Drops everything up to and including the first colon, so "core:hedgehog" becomes
        /// "core:companions/hedgehog". An id with no colon is kept whole, because IndexOf returns
        /// -1 and adding one starts the substring at 0.
        /// </summary>
        public static string EarnedKey(string petId) => "core:companions/" + petId.Substring(petId.IndexOf(':') + 1);
        /// <summary>
        /// Both conditions must hold: an id outside PetIds is never earned, even if a matching flag
        /// exists, and the flag must be exactly 1.
        /// </summary>
        public static bool Earned(string petId) => System.Array.IndexOf(PetIds, petId) >= 0 && Storage.Player.Get(EarnedKey(petId)) == 1;
        public static bool CanAdopt(string petId) => petId == InitialPet || Earned(petId);

        /// <summary>
        /// Builds a request whose single step waits for requirement to reach value (2 by default).
        /// A ".state" requirement also names its parent request: "core:request/snares.state" minus
        /// its last six characters gives "core:request/snares". World-based steps are put in
        /// chapter 2, and all others in chapter 0.
        /// </summary>
        private static SideQuestDefinition Request(string key, string title, string giver, string giverId,
            string pet, string petId, string story, string offer, string requirement, string objective, int value = 2, bool world = false)
        {
            // Only changes the wording of the finish line: Marola speaks as the carer herself, and
            // other givers send the player to her.
            var marola = giverId == "core:marola";
            // The nomes_das_jaulas requirement needs the player to have compared the cage names
            // first. Every other requirement needs the mill quest's told flag.
            return new SideQuestDefinition {
                Id = "core:companion_request/" + key, Title = title, Giver = giver, GiverId = giverId,
                Region = "Valedouro", Category = "Companions", Notice = $"{giver} is looking for someone to care for {pet}.",
                Topic = $"About {pet}...",
                Summary = story,
                Offer = new[] { story, offer },
                Waiting = new[] { offer },
                Finish = new[] { marola ? $"You helped us. {pet} can go with you now. I'll help you care for your new companion." : $"You helped us. {pet} can go with you now; Marola will help you care for your new companion." },
                After = new[] { $"Take good care of {pet}." },
                RequirePlayer = new[] { requirement == "core:nomes_das_jaulas.completed" ? "core:nomes_das_jaulas.compared" : "core:estrondo_no_moinho.told" },
                ParentRequest = requirement.EndsWith(".state", System.StringComparison.Ordinal) ? requirement.Substring(0, requirement.Length - 6) : null,
                Chapter = world ? 2 : 0, Steps = new[] { SideStep.Require(requirement, value, objective, world) },
                UnlockKey = EarnedKey(petId), UnlockNotice = $"{pet} joined your companions. Visit Marola for care and training.",
                Experience = 100
            };
        }

        /// <summary>
        /// Nimbo and Sálvia use a target value of 1 instead of 2. Sálvia's step checks a world key,
        /// which puts it in chapter 2. The Lola visit definition is added last, after the seven
        /// companion requests.
        /// </summary>
        public static readonly SideQuestDefinition[] All =
        {
            Request("bolota", "Bolota's Safe Path", "Marola", "core:marola", "Bolota", PetIds[0],
                "Bolota keeps curling up whenever anyone approaches. Those snares on the trails have frightened every small creature in the woods.",
                "Help me make those trails safe. Then Bolota can go with someone who knows how to look after them.", "core:request/snares.state", "Complete Snares in the Woods for Marola."),
            Request("faisca", "A Spark at the Forge", "Brás", "core:bras", "Faísca", PetIds[1],
                "Faísca has made a nest beside the cold old maul. She likes the warmth, not the ringing of all these hammers.",
                "Help me bring the old maul back to life. When the work is done, give her a quieter place beside you.", "core:request/old_forge.state", "Complete Fire for the Old Maul for Brás."),
            Request("athy", "Athy's Quiet Lanterns", "Ambrósio", "core:ambrosio", "Athy", PetIds[2],
                "Athy follows the light in my window every evening. She has taken quite an interest in the new glass.",
                "Help me finish the light experiment. When the workshop is settled, come back and meet her properly.", "core:request/crypt_watch.state", "Complete A Light of Our Own for Ambrósio."),
            Request("talo", "Talo and the Miners", "Varka", "core:varka", "Talo", PetIds[3],
                "Talo waits by the miners' tools. Little guard, big patience. I would rather see him on a living road than beside an abandoned box.",
                "Bring the tools back to the miners' memorial. Then come for Talo; he needs someone who remembers why we keep watch.", "core:request/foremans_gloves.state", "Complete Torro's Gloves for Varka."),
            Request("nimbo", "Nimbo and the Remembered Names", "Nhoca", "core:nhoca", "Nimbo", PetIds[4],
                "Nimbo comes to the inn at dusk and waits quietly outside. A strange little companion, but a gentle one.",
                "Help us remember the miners from the cages. Then come back; perhaps Nimbo will have someone to walk home with.", "core:nomes_das_jaulas.completed", "Finish remembering the miners with Nhoca.", 1),
            Request("zefiro", "Zéfiro above the Tower", "Milo", "core:milo", "Zéfiro", PetIds[5],
                "Zéfiro keeps watching the bell tower! I think he wants to perch there, but the crows won't let anything near their nest.",
                "Help me with the eggs in the tower, then come back. Maybe Zéfiro will follow you instead of those crows.", "core:request/crows_eggs.state", "Complete Eggs in the Bell Tower for Milo."),
            Request("salvia", "Sálvia's Winter Notes", "Ambrósio", "core:ambrosio", "Sálvia", PetIds[6],
                "Sálvia has been sleeping on my notes about the old queen. I can hardly turn a page without waking her.",
                "Explore Queen Isolde's crypt and learn what her symbols mean. Come tell me when you've answered her riddle, and Sálvia can accompany your next study.", "core:catacomb5/queen_crypt", "Visit Queen Isolde's crypt and answer her riddle.", 1, true), LolaVisit.Definition()
        };
    }
}
