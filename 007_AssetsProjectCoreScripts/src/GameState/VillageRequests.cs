/*
 * Declares the village side quests as compile-time string keys plus one static table of
 * SideQuestDefinition objects. Each quest id is the shared prefix plus a slug. Most progress keys
 * add one more path segment to their quest id, so a key's leading path names its quest. The All
 * table links these keys to dialogue and rewards through fields such as Id, BriefingKey, step
 * targets, RewardTakenAt, UnlockKey, LegacyCompletionKey and OfferWhenWorldKey. Two entries are
 * built by Definition() calls on ArcaneResearch and ChangingGuard when the table is first
 * initialized. A nested FieldBosses class holds a separate list of boss world keys.
 */
namespace Assets.Project.Core.Scripts.GameState
{
    /// <summary>
    /// The village's story side requests and the keys they use, declared as data.
    /// </summary>
    public static class VillageRequests
    {
        /// <summary>
        /// Root of every request key below. Since all of these are const, the concatenations are
        /// folded at compile time: LostCargo becomes "core:request/lost_cargo" and CargoCrate
        /// becomes "core:request/lost_cargo/crate". Changing this value moves every key built from
        /// it, but not the keys in the table that spell "core:request/..." out as literals. Const
        /// values are also copied into the compiled callers in other assemblies, so those callers
        /// keep the old text until they are rebuilt.
        /// </summary>
        public const string Prefix = "core:request/";

        /// <summary>
        /// Quest ids, one per request. Eight of them are the Id of an inline entry in All, and each
        /// also serves as the parent path of that quest's progress keys. With RequirePlayer listing
        /// "core:estrondo_no_moinho.told", this quest is gated on a key that comes from outside
        /// this class.
        /// </summary>
        public const string LostCargo = Prefix + "lost_cargo";
        /// <summary>
        /// The Id of the cemetery quest. Its steps, in order, are: collect five "core:old_bone",
        /// then Ossuary, BonesDefended and ScytheTaken. It is gated on
        /// "core:covas_inquietas.accepted".
        /// </summary>
        public const string RestlessBones = Prefix + "restless_bones";
        /// <summary>
        /// The egg quest's own keys are written in the table as literals such as
        /// "core:request/crows_eggs/coop". They produce the same strings as CrowsEggs + "/coop",
        /// but they do not follow this constant if it is renamed. Only CrowsNest is built from it
        /// here, and the table uses CrowsNest as the LegacyCompletionKey.
        /// </summary>
        public const string CrowsEggs = Prefix + "crows_eggs";
        /// <summary>
        /// No inline entry in All uses this id. It appears only as the parent of five keys:
        /// WestLantern, EastLantern, WardenStaff, WardenDefeated and WardenKills.
        /// </summary>
        public const string CryptWatch = Prefix + "crypt_watch";
        /// <summary>
        /// The axe quest's two steps are BoarDefeated and then AxeHead. Its entry sets Chapter = 2
        /// and requires "core:covas_inquietas.completed", so it is gated behind the end of the
        /// cemetery quest line.
        /// </summary>
        public const string WoodcuttersAxe = Prefix + "woodcutters_axe";
        /// <summary>
        /// The forge quest's only step is GrumoHeart, a child of this id. Its alternate offer text
        /// instead depends on GrumoDefeated, which is a key outside this prefix.
        /// </summary>
        public const string OldForge = Prefix + "old_forge";
        /// <summary>
        /// Only the ring quest's literal briefing key, "core:request/fair_ring/briefed", sits under
        /// this id. Its four step targets are the DuelBlade through DuelChampion keys, which live
        /// outside Prefix.
        /// </summary>
        public const string FairRing = Prefix + "fair_ring";
        /// <summary>
        /// Parent of Toolbox, MemorialTools and the overseer keys. The quest lists its steps in the
        /// order OverseerDefeated, Toolbox, MemorialTools, which is not the order the constants are
        /// declared in, so the table sets the order.
        /// </summary>
        public const string ForemansGloves = Prefix + "foremans_gloves";
        /// <summary>
        /// Parent of the three snare location keys, the poacher keys and ClawsTaken. The Snares
        /// entry lists them as five steps and sets RevealStepsFrom = 3 instead of
        /// RevealStepsInOrder.
        /// </summary>
        public const string Snares = Prefix + "snares";

        /// <summary>
        /// Location and object keys, each one level under its quest id. Most of them are step
        /// targets in All. SnareRiver, SnareNorth and SnareLookout are the first three Snares
        /// steps, and ClawsTaken is both the last Snares step and its RewardTakenAt. CrowsNest is
        /// the egg quest's LegacyCompletionKey. None of the inline entries read WestLantern,
        /// EastLantern or WardenStaff.
        /// </summary>
        public const string CargoCrate = LostCargo + "/crate";
        public const string Ossuary = RestlessBones + "/ossuary";
        public const string CrowsNest = CrowsEggs + "/nest";
        public const string WestLantern = CryptWatch + "/west_lantern";
        public const string EastLantern = CryptWatch + "/east_lantern";
        public const string WardenStaff = CryptWatch + "/staff";
        /// <summary>
        /// Toolbox and MemorialTools are the second and third forge-gloves steps. Both are flags
        /// set after OverseerDefeated in the step list.
        /// </summary>
        public const string Toolbox = ForemansGloves + "/toolbox";
        public const string MemorialTools = ForemansGloves + "/memorial";
        public const string SnareRiver = Snares + "/river";
        public const string SnareNorth = Snares + "/north";
        public const string SnareLookout = Snares + "/lookout";
        public const string ClawsTaken = Snares + "/claws";
        /// <summary>
        /// This key is built from OldForge, so it reads "core:request/old_forge/heart". It is the
        /// single step of the forge quest.
        /// </summary>
        public const string GrumoHeart = OldForge + "/heart";

        /// <summary>
        /// Outcome and state keys, all nested under their quest id. Only some of them feed the
        /// inline entries. ThiefDefeated and CargoRecovered are LostCargo steps, and CargoIntroSeen
        /// and CargoOpened are the KnownAfterKey values of those same two steps. CargoBriefed and
        /// BonesBriefed are briefing keys. The boar, overseer and poacher defeat keys are steps of
        /// their quests.
        /// </summary>
        public const string ThiefDefeated = LostCargo + "/thief";
        /// <summary>
        /// Each key ending in Kills sits beside its Defeated key under the same quest path, for
        /// example "core:request/lost_cargo/thief_kills" next to "core:request/lost_cargo/thief".
        /// None of these Kills keys is referenced by the inline entries in All.
        /// </summary>
        public const string ThiefKills = LostCargo + "/thief_kills";
        public const string CargoAmbushQuiet = LostCargo + "/ambush_quiet";
        /// <summary>
        /// Used as the LostCargo BriefingKey, which is paired with a BriefingObjective line.
        /// </summary>
        public const string CargoBriefed = LostCargo + "/briefed";
        public const string CargoRecovered = LostCargo + "/recovered";
        public const string CargoIntroSeen = LostCargo + "/ambush_seen";
        public const string CargoFightActive = LostCargo + "/fight_active";
        public const string CargoDayChecked = LostCargo + "/day_checked";
        public const string CargoOpened = LostCargo + "/opened";
        public const string CargoDropped = LostCargo + "/dropped";
        public const string CargoDropPosition = LostCargo + "/drop_position";
        public const string BonesBriefed = RestlessBones + "/briefed";
        public const string BonesQuiet = RestlessBones + "/quiet";
        /// <summary>
        /// BonesDefended is the third cemetery step, after the bones are gathered and laid in the
        /// Ossuary.
        /// </summary>
        public const string BonesDefended = RestlessBones + "/defended";
        public const string BonesKills = RestlessBones + "/defended_kills";
        /// <summary>
        /// ScytheTaken is both the final cemetery step and that quest's RewardTakenAt, so the
        /// reward item is tied to the same flag that ends the step list.
        /// </summary>
        public const string ScytheTaken = RestlessBones + "/scythe";
        public const string WardenDefeated = CryptWatch + "/warden";
        public const string WardenKills = CryptWatch + "/warden_kills";
        public const string BoarDefeated = WoodcuttersAxe + "/boar";
        public const string BoarKills = WoodcuttersAxe + "/boar_kills";
        public const string AxeHead = WoodcuttersAxe + "/axe_head";
        /// <summary>
        /// The first step of the gloves quest. The defeat flag comes before the box pickup in the
        /// table.
        /// </summary>
        public const string OverseerDefeated = ForemansGloves + "/overseer";
        public const string OverseerKills = ForemansGloves + "/overseer_kills";
        public const string PoacherDefeated = Snares + "/poacher";
        public const string PoacherKills = Snares + "/poacher_kills";

        /// <summary>
        /// Ring and duel keys sit outside Prefix: they start with "core:ring_" and "core:duel/". A
        /// test for strings beginning "core:request/" therefore does not match them. The inline
        /// entries do not reference the three Ring keys.
        /// </summary>
        public const string RingQuick = "core:ring_quick";
        public const string RingHeavy = "core:ring_heavy";
        public const string RingFootwork = "core:ring_footwork";
        /// <summary>
        /// The four Duel keys are the FairRing steps in order: blade, heavy, ranged, champion. Each
        /// is passed to SideStep.Flag with true as its last argument, whereas the other Flag steps
        /// in the table pass false.
        /// </summary>
        public const string DuelBlade = "core:duel/blade";
        public const string DuelHeavy = "core:duel/heavy";
        public const string DuelRanged = "core:duel/ranged";
        public const string DuelChampion = "core:duel/champion";
        /// <summary>
        /// Shop keys, also outside Prefix. EliasRoadStock is the UnlockKey of LostCargo and goes
        /// together with its UnlockNotice. The inline entries do not read AmbrosioScrolls.
        /// </summary>
        public const string EliasRoadStock = "core:shop/elias_road_stock";
        public const string AmbrosioScrolls = "core:shop/ambrosio_scrolls";

        /// <summary>
        /// Keys from other content areas, each with its own path instead of "core:request/".
        /// QueenCryptSolved is not read by the inline entries.
        /// </summary>
        public const string QueenCryptSolved = "core:catacomb5/queen_crypt";
        /// <summary>
        /// This is OldForge's OfferWhenWorldKey and is paired with the OfferWhen lines. Only the
        /// last of those lines differs from Offer, and it speaks of Grumo's chamber as already
        /// quiet.
        /// </summary>
        public const string GrumoDefeated = "core:goblin_mines/old_digger_defeated";

        /// <summary>
        /// Built once, in this textual order, when the class's static fields are first initialized.
        /// Reading a const alone does not trigger that initialization. It holds ten entries:
        /// LostCargo, RestlessBones, CrowsEggs, ArcaneResearch, WoodcuttersAxe, OldForge, FairRing,
        /// ForemansGloves, ChangingGuard and Snares. Readonly only fixes the array reference:
        /// elements and their fields can still be assigned, and every reader shares the same
        /// instances. Only WoodcuttersAxe (2), OldForge (2) and Snares (1) set Chapter.
        /// </summary>
        public static readonly SideQuestDefinition[] All =
        {
            new SideQuestDefinition
            {
                // This first entry shows the patterns the others follow. Id and step targets come
                // from the constants above. RequirePlayer names keys from elsewhere. A step is
                // built either with SideStep.Flag(target, text, flag) or with an object
                // initializer when it also needs KnownAfterKey and KnownText. Waiting is taken
                // from LostCargoTrail.BeforeCrate rather than written inline. The reward fields
                // (RewardItem, Experience, UnlockKey, UnlockNotice) sit after Steps.
                Id = LostCargo,
                Title = "The Lost Cargo",
                Region = "Lunária Clearing",
                Giver = "Elias",
                GiverId = "core:elias",
                RequirePlayer = new[] { "core:estrondo_no_moinho.told" },
                Topic = "About the crate you lost...",
                BriefingKey = CargoBriefed,
                BriefingObjective = "Talk to Elias about his missing crate.",
                RevealStepsInOrder = true,
                Notice = "A crate with my fox mark was taken during the mill raid. Speak to Elias at the market stall.",
                Summary = "Elias is looking for a marked crate stolen during the mill raid. Speak to him at his stall.",
                Offer = new[]
                {
                    "Those raiders didn't only take grain. They took my cargo: parcels for the stall and a long blade in a crate with a fox's head burned into the lid.",
                    "I bought that blade from a swordsmith beyond the southern ridge. Find what you can of the cargo and bring it back to me.",
                    "Their hideout is at the far edge of the wheat field, south of the clearing. I've seen them cross the wheat at dusk and gather by the fire after dark. Start with the crate."
                },
                Waiting = LostCargoTrail.BeforeCrate,
                Finish = new[]
                {
                    "Set the box here. I thought I'd never see these parcels again.",
                    "And you brought back the blade he took. Keep it. You've done more for me than you know.",
                    "I'll open my reserve stock to you. Antidotes and ember tonic, at the usual price."
                },
                After = new[] { "The cargo's back on my stall, and the blade's in good hands. Thank you." },
                ReturnObjective = "Carry the recovered box back to Elias.",
                Steps = new[]
                {
                    SideStep.Flag(CargoCrate, "Find Elias's crate at the raiders' hideout by the wheat field.", false),
                    new SideStep
                    {
                        Kind = SideStepKind.Flag,
                        Target = ThiefDefeated,
                        Text = "Return to Elias's crate after dark and try it again.",
                        KnownAfterKey = CargoIntroSeen,
                        KnownText = "Defeat Rasga-Sombra and recover Elias's cargo."
                    },
                    new SideStep
                    {
                        Kind = SideStepKind.Flag,
                        Target = CargoRecovered,
                        Text = "Open Elias's crate and carry the cargo back to him.",
                        KnownAfterKey = CargoOpened,
                        KnownText = "Pick up Elias's cargo and carry it back to him."
                    }
                },
                RewardItem = "core:katana",
                Experience = 400,
                UnlockKey = EliasRoadStock,
                UnlockNotice = "Elias now sells antidotes and ember tonic.",
            },
            new SideQuestDefinition
            {
                Id = RestlessBones,
                Title = "The Last Vigil",
                Region = "Vesperal Cemetery",
                Giver = "Bento",
                GiverId = "core:bento",
                RequirePlayer = new[] { "core:covas_inquietas.accepted" },
                Topic = "About the cemetery...",
                BriefingKey = BonesBriefed,
                BriefingObjective = "Talk to Bento about the cemetery notice before handling the bones.",
                Notice = "Bento: the old gravekeeper walks the cemetery gate at night, scythe and all. Come and see me by the woodpile before you go near him.",
                Summary = "Every night the old gravekeeper, raised by the corruption, drags his scythe along the cemetery gate and slips away from anyone who comes close. While he keeps that watch, Bento can't take the burial cart in.",
                Offer = new[]
                {
                    "The dead drop their bones all over the paths in there, and nobody has buried a thing since the gravekeeper died. That fell to me. Now he's the one standing at the gate.",
                    "Walk up to him and he's gone between the stones. Turn back and the scraping starts again. I tried twice. I've got Tulipa and Milo to think of; I won't try a third time.",
                    "When he finished a burial, he struck the rim of the common pit with the last bone. I carried the coffins; I heard it a hundred times. Fill the empty row by the crypt with five bones from the restless dead and strike the rim. I think he'll come to it.",
                    "If he does, he won't slip away from you there. That's the part I can't do."
                },
                Waiting = new[]
                {
                    "Five bones from the restless dead, the empty row by the crypt, then strike the rim with the last one."
                },
                WaitingSteps = new[]
                {
                    new[] { "Five bones from the restless dead. They leave them on the paths when they fall." },
                    new[] { "The empty row by the crypt. Lay them there and strike the rim with the last one." },
                    new[] { "You heard him come? Then he's at the pit now, not the gate. That's where you face him." },
                    new[] { "His scythe? If it's still at the pit, take it. I've no use for it." }
                },
                Finish = new[]
                {
                    "It's quiet at the gate. The cart goes in, and the bones go into the ground where they belong.",
                    "You took his scythe. Good. He sharpened it on the rim of that pit every evening, and I never once saw him swing it at anyone. I've got a spade; that's all the graves need from me."
                },
                After = new[] { "Three rows filled since the gate went quiet. Tulipa says I come home smelling of earth instead of sap." },
                RevealStepsInOrder = true,
                Steps = new[]
                {
                    SideStep.Collect("core:old_bone", 5, "Gather old bones from the restless dead", true),
                    SideStep.Flag(Ossuary, "Lay the bones in the empty row of the common pit by the crypt and strike its rim.", false),
                    SideStep.Flag(BonesDefended, "Face the gravekeeper at the common pit.", false),
                    SideStep.Flag(ScytheTaken, "Take the scythe from the rim of the common pit.", false)
                },
                RewardItem = "core:brush_scythe",
                RewardTakenAt = ScytheTaken,
                Experience = 300,
            },
            new SideQuestDefinition
            {
                Id = CrowsEggs,
                Title = "Eggs in the Bell Tower",
                Region = "Valedouro",
                Giver = "Milo",
                GiverId = "core:milo",
                RequirePlayer = new[] { "core:estrondo_no_moinho.told" },
                BriefingKey = "core:request/crows_eggs/briefed",
                BriefingObjective = "Talk to Milo by the chicken yard about the missing eggs.",
                RevealStepsInOrder = true,
                LegacyCompletionKey = CrowsNest,
                LegacyObjective = "Climb the bell tower and chase the crows off its deck.",
                LegacyFinish = new[]
                {
                    "Only shells, then. Still, at least they're gone.",
                    "Ambrósio says that bow belonged to the old lookout. You should keep it."
                },
                Topic = "Who's stealing the eggs?",
                Notice = "Eggs missing from the coop. Ask for Milo by the chickens.",
                Summary = "Milo's eggs have been disappearing from the chicken yard.",
                Offer = new[]
                {
                    "If I knew, I'd have made them lay every last egg back by now.",
                    "More go missing every day. First the eggs, then things belonging to people in town. They even took my bucket. My bucket!",
                    "Could you take a look at the coop for me? My girls have been nervous. And when they're nervous, so am I."
                },
                Accept = "I'll have a look.",
                Waiting = new[]
                {
                    "I've counted the eggs twice. Found anything?"
                },
                Finish = new[]
                {
                    "Ah! That explains it. I was starting to wonder why a crow would need three spoons and a shoe.",
                    "Well, at least my girls can sleep peacefully now.",
                    "Thank you. Really. If you want some eggs, just ask. But talk to me first, all right? We've had enough thieves around here."
                },
                After = new[] { "My girls are back to their usual selves." },
                Steps = new[]
                {
                    SideStep.Flag("core:request/crows_eggs/coop", "Investigate Milo's chicken coop.", false),
                    SideStep.Flag("core:request/crows_eggs/black_feathers_reported", "Tell Milo about the black feathers.", false),
                    SideStep.Flag("core:request/crows_eggs/feather_link", "Investigate the top of the bell tower.", false),
                    SideStep.Flag("core:request/crows_eggs/night_plan", "Show Milo the feathers from the tower.", false),
                    SideStep.Flag("core:request/crows_eggs/illusion_found", "Investigate the town entrance at night.", false),
                    SideStep.Flag("core:request/crows_eggs/three_calls", "Discover the secret of the bells.", false),
                    SideStep.Flag("core:request/crows_eggs/hollow_called", "Listen to the bells.", false),
                    SideStep.Flag("core:request/crows_eggs/hollow_defeated", "Defeat the Ancestral Crow.", false),
                    SideStep.Flag("core:request/crows_eggs/bow_taken", "Take the bow the crow dropped.", false)
                },
                RewardItem = "core:crow_bow",
                RewardTakenAt = "core:request/crows_eggs/bow_taken",
                Experience = 450
            },
            ArcaneResearch.Definition(),
            new SideQuestDefinition
            {
                Id = WoodcuttersAxe,
                Title = "The Woodcutters' Axe",
                Region = "Vesperal Cemetery",
                Giver = "Brás",
                GiverId = "core:bras",
                BriefingKey = "core:request/woodcutters_axe/briefed",
                BriefingObjective = "Talk to Brás at the smithy about the boar by the cemetery.",
                RequirePlayer = new[] { "core:covas_inquietas.completed" },
                Chapter = 2,
                Topic = "About grandfather's axe...",
                Notice = "Brás, smith: a boar the size of a cart is rooting by the cemetery gate. Ask at the smithy before you go near it.",
                Summary = "Bento and Brás's grandfather felled oaks for the Abbey with a double-bitted axe. A boar took it from him: the head stayed buried in the beast's shoulder, and the wound killed it before spring. Decades later, Bento has seen that boar by the cemetery gate, risen like the other dead, the rusted head still in its hide.",
                Offer = new[]
                {
                    "Our grandfather felled oaks for the Abbey with a double-bitted axe. The winter before the Abbey fell, a boar charged him in the grove. He lived. The boar didn't: it died of the wound before spring, with the axe head still in its shoulder.",
                    "We always took it for one of his stories. Then Bento saw it by the cemetery gate last week: a boar the size of a cart, grey as the graves, with a rusted axe head in its hide. It rose like the other dead.",
                    "Bring the head back. I've had a length of oak seasoning since Bento told me. The rest is my work."
                },
                Waiting = new[] { "Bento says it roots outside the cemetery gate, where the road widens. Bring the head back; the haft is ready." },
                WaitingSteps = new[]
                {
                    new[] { "Bento says it roots outside the cemetery gate, where the road widens. Any hour of the day." },
                    new[] { "It came loose? Then it's lying out there where the beast went down. Bring it to me." }
                },
                Finish = new[]
                {
                    "Let me see it. Two strokes, crossed, under the rust. That's his. He stamped it on everything he owned, spoons included.",
                    "The steel's sound under there. Oak from the same hill. A wedge, then the pin... There. The Oak Splitter, he called it, when he was bragging.",
                    "Seventy years in a boar. It wasn't made to hang on a wall, and Bento has his own axe. Take it."
                },
                After = new[] { "If the haft ever works loose, bring it back. Same hill, same oak." },
                RevealStepsInOrder = true,
                Steps = new[]
                {
                    SideStep.Flag(BoarDefeated, "Bring down Presa-Velha, the boar Bento saw outside the cemetery gate.", false),
                    SideStep.Flag(AxeHead, "Pick up the axe head where Presa-Velha went down.", false)
                },
                RewardItem = "core:oak_splitter",
                Experience = 700
            },
            new SideQuestDefinition
            {
                Id = OldForge,
                Title = "Fire for the Old Maul",
                Region = "Lunária Mines",
                Giver = "Brás",
                GiverId = "core:bras",
                BriefingKey = "core:request/old_forge/briefed",
                BriefingObjective = "Talk to Brás at the smithy about the old forge.",
                RequirePlayer = new[] { "core:mesa_dois_povos.completed" },
                Chapter = 2,
                Topic = "About the old maul...",
                Notice = "Brás, smith: with the trade table open, the old forge needs lunária again.",
                Summary = "An old maul leans at the back of Brás's smithy, its lunária core dark since the forge went cold. The old smiths lit cores from a heart, a crystal that drank lunária light for years, set in the forge bed. Varka says the last one above the deep veins sits on the slab in Grumo's chamber, where no one goes while he stands.",
                Offer = new[]
                {
                    "See that maul at the back? Forged here when the Abbey still bought our iron. Its core went dark when this forge did.",
                    "The old smiths lit cores from a heart: a crystal that's drunk lunária light for years, set in the forge bed. Varka says there's one left above the deep veins, on the slab in Grumo's chamber.",
                    "The clan won't touch it while he stands; it's the light he digs by. I'm not sending anyone down to take a lamp from a living digger for a hammer. If that chamber ever falls quiet, the heart is no one's, and Varka would rather it burned in a forge than in the dark."
                },
                OfferWhenWorldKey = GrumoDefeated,
                OfferWhen = new[]
                {
                    "See that maul at the back? Forged here when the Abbey still bought our iron. Its core went dark when this forge did.",
                    "The old smiths lit cores from a heart: a crystal that's drunk lunária light for years, set in the forge bed. Varka says there's one left above the deep veins, on the slab in Grumo's chamber.",
                    "And that chamber's been quiet since you came back from it. The heart's no one's now; Varka would rather it burned in a forge than in the dark. That was the old pact, more or less: their crystal, our fire."
                },
                Waiting = new[] { "The heart sits on the slab in Grumo's chamber, at the bottom of the mines. Nobody reaches it while he stands." },
                WaitingSteps = new[] { new[] { "The heart sits on the slab in Grumo's chamber, at the bottom of the mines. Nobody reaches it while he stands." } },
                Finish = new[]
                {
                    "I'll seat the heart in the forge bed. Seventy years this forge has burned plain.",
                    "The maul's core, now. Watch it take the light, the way a wick takes a flame.",
                    "The heart stays in the forge; it's the forge's now. The maul is yours. Mind your feet when it comes down."
                },
                After = new[] { "Any maul I sell from now on gets its core lit from that heart. There's still only the one heart." },
                Steps = new[]
                {
                    SideStep.Flag(GrumoHeart, "Take the lunária heart from the slab in Grumo's chamber.", false)
                },
                RewardItem = "core:lunaria_maul",
                Experience = 600
            },
            new SideQuestDefinition
            {
                Id = FairRing,
                Title = "The Market-Day Ring",
                Region = "Valedouro",
                Giver = "Tiquinho",
                GiverId = "core:tiquinho",
                RequirePlayer = new[] { "core:mesa_dois_povos.completed" },
                Topic = "About the market-day ring...",
                Notice = "Market-day bouts behind the inn. Ask Tiquinho about entering. (Tiquinho)",
                Summary = "Tiquinho is reopening the market-day ring behind the inn, where miners and villagers used to gather for friendly bouts.",
                BriefingKey = "core:request/fair_ring/briefed",
                BriefingObjective = "Talk to Tiquinho about the market-day bouts.",
                ReturnObjective = "Collect your prize from Cascalho at the ring.",
                Accept = "I'll enter the bouts.",
                Offer = new[]
                {
                    "At the old fairs, our miners brought crystal and the villagers brought salt. Then everyone crowded round the bouts. My grandmother still talks about them.",
                    "The circle behind the inn is ready. Three visitors are taking challenges: a quick boxer, a heavy boxer and one who's hard to catch.",
                    "Beat all three and you can challenge Cascalho. Beat him, and he'll give you a pair of gloves made just like his."
                },
                Waiting = new[] { "Ask at the circle behind the inn when you're ready for your next bout." },
                Finish = new[]
                {
                    "You found your opening. Fair win.",
                    "That pair is yours. Same make as mine, lunária and all."
                },
                After = new[] { "Now I've got a bout to tell my grandmother about." },
                Steps = new[]
                {
                    SideStep.Flag(DuelBlade, "Win the friendly duel against the quick boxer.", true),
                    SideStep.Flag(DuelHeavy, "Win the friendly duel against the heavy boxer.", true),
                    SideStep.Flag(DuelRanged, "Win the friendly duel against the footwork boxer.", true),
                    SideStep.Flag(DuelChampion, "Beat Cascalho, the champion of the ring.", true)
                },
                RewardItem = "core:champion_gloves",
                RewardGiver = "Cascalho",
                Experience = 500
            },
            new SideQuestDefinition
            {
                Id = ForemansGloves,
                Title = "Torro's Gloves",
                Region = "Lunária Mines",
                Giver = "Varka",
                GiverId = "core:varka",
                RequirePlayer = new[] { "core:mesa_dois_povos.completed" },
                Topic = "About the miners' tools...",
                Summary = "The miners broke rock with iron gloves forged from the pact's iron. When they were taken, their tools stayed in the crew's workshop in the Lunária Mines, Torro the foreman's pair among them. Rachão, one of Grumo's lot, has made his bed on the toolbox.",
                Offer = new[]
                {
                    "The pact sent iron. We made gloves of it to break rock: pistons at the wrist, crystal on the back.",
                    "When the miners were taken, their tools stayed below, in the crew's workshop. Rachão, one of Grumo's lot, sleeps curled round that toolbox. He lets no one near it.",
                    "Bring the box up, then take the tools to the memorial in your village, where the twenty names are. Every digger's tools hung under his own name. They should lie under it again."
                },
                Waiting = new[] { "The crew's workshop is in the mines, past the trapdoor in the Chief's Den. Rachão won't get off that box while he stands." },
                WaitingSteps = new[]
                {
                    new[] { "The crew's workshop is in the mines, past the trapdoor in the Chief's Den. Rachão won't get off that box while he stands." },
                    new[] { "He's down? Then the box is there for the taking. Bring it up." },
                    new[] { "The memorial, by your inn. Under their names." }
                },
                Finish = new[]
                {
                    "At the memorial... Good. The families will go and see them there.",
                    "And Torro's pair. His mark's still on the cuff. The families who sent those diggers talked it over: the gloves go with whoever brought the names home.",
                    "They were made to keep diggers alive. Wear them; don't hang them on a wall."
                },
                After = new[] { "Someone leaves salt by the memorial every morning now. I don't ask who." },
                Steps = new[]
                {
                    SideStep.Flag(OverseerDefeated, "Defeat Rachão, the workshop guard, in the crew's workshop.", false),
                    SideStep.Flag(Toolbox, "Recover the crew's toolbox from the miners' workshop in the Lunária Mines.", false),
                    SideStep.Flag(MemorialTools, "Lay the crew's tools at the miners' memorial in Valedouro.", false)
                },
                RewardItem = "core:crusher_gloves",
                Experience = 550
            },
            ChangingGuard.Definition(),
            new SideQuestDefinition
            {
                Id = Snares,
                Title = "Snares in the Woods",
                Region = "Lunária Clearing",
                Giver = "Marola",
                GiverId = "core:marola",
                BriefingKey = "core:request/snares/briefed",
                BriefingObjective = "Talk to Marola about the snares on the animal trails.",
                Chapter = 1,
                Topic = "About the hurt animals...",
                Notice = "Marola: snares on the animal trails around the clearing. Help remove them.",
                Summary = "Animals keep coming into Marola's yard hurt at first light, caught overnight by snares on the trails around the clearing. The snares are old, but someone keeps setting them again.",
                Offer = new[]
                {
                    "Three of them came limping in this week, all at first light. Hurt overnight, every one. Snares: old ones, rusty, but someone's setting them again.",
                    "Pingo found one by the river bend south of the bridge, one on the west side of the village trail in the north woods, and one near the old lookout. He can smell them, but he can't open them.",
                    "Spring them before anything else steps in one. And if you see who's been setting them, I want to know."
                },
                Waiting = new[] { "Spring them before anything else steps in one. They're on the trails around the clearing." },
                WaitingSteps = new[]
                {
                    new[] { "One's by the river bend, south of the bridge. Pingo kept pulling me that way." },
                    new[] { "The north-woods snare is on the west side of the village trail. Follow that trail south from the village gate." },
                    new[] { "The last one near the old lookout. Mind where you step." },
                    new[] { "All three? Keep an eye on those trails after dark. I want to know who's been setting them." },
                    new[] { "If he left anything behind, I'd rather it wasn't left lying in the woods." }
                },
                Finish = new[]
                {
                    "No more snares on those trails, then. The ones already here will take their time.",
                    "Those are his gloves? The old trappers carved claws like that to dig snares out of the ground. He used them for skinning. Use them for the first thing."
                },
                After = new[] { "The fox that lost a toe visits every morning now. She seems to like you." },
                Steps = new[]
                {
                    SideStep.Flag(SnareRiver, "Spring the snare by the river bend south of the bridge.", false),
                    SideStep.Flag(SnareNorth, "Spring the snare west of the village trail in the north woods.", false),
                    SideStep.Flag(SnareLookout, "Spring the snare near the old lookout.", false),
                    SideStep.Flag(PoacherDefeated, "After dark, find whoever keeps setting them.", false),
                    SideStep.Flag(ClawsTaken, "Take what the poacher left by his fire.", false)
                },
                RevealStepsFrom = 3,
                RewardItem = "core:bear_claws",
                RewardTakenAt = ClawsTaken,
                Experience = 550
            }
        };

        /// <summary>
        /// World keys of the field bosses.
        /// </summary>
        public static class FieldBosses
        {
            /// <summary>
            /// Boss world keys use the bare "core:" namespace rather than Prefix. They are
            /// therefore separate strings from the request keys that record defeats, such as
            /// ThiefDefeated or BoarDefeated, and setting one does not change the other.
            /// </summary>
            public const string TwilightThief = "core:twilight_thief";
            public const string GroveBoar = "core:grove_boar";
            public const string RingChampion = "core:ring_champion";
            public const string GrumoOverseer = "core:grumo_overseer";
            public const string RoseKnight = "core:rose_knight";
            public const string Poacher = "core:poacher";
            public const string LastGravekeeper = "core:last_gravekeeper";

            /// <summary>
            /// Lists all seven constants above, but in a different order, with LastGravekeeper
            /// first. Nothing derives this list from the constants, so a new boss key must be added
            /// here by hand. The nested class has its own static initialization, so this array is
            /// built the first time FieldBosses' static fields are read, independently of the outer
            /// All table.
            /// </summary>
            public static readonly string[] All =
            {
                LastGravekeeper, TwilightThief, GroveBoar, RingChampion,
                GrumoOverseer, RoseKnight, Poacher,
            };
        }
    }
}
