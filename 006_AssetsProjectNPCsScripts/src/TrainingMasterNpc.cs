/*
 * Drives the training-yard instructor NPC. It lends training weapons and takes them back when the
 * player walks too far away. While a weapon is lent it follows the player's current attack, so
 * that each TrainingHitEvent from the EventBus is recorded in PrimeirasArmas as light (1), heavy
 * (2) or combo (4). Its conversations are chosen from PrimeirasArmas.Stage and
 * EstrondoNoMoinho.Stage: choosing a weapon hands over the kit, and the kit conversation sets off
 * the mill blast. When the last invader falls he walks the storehouse route, and after the final
 * report he walks it in reverse. OnEnable records his home once and subscribes to events,
 * OnDisable disposes the subscriptions, and Start and every GameLoadedEvent call PlaceForStage to
 * put him where the current stage expects.
 */
using System.Collections;
using Assets.Project.Core.Scripts.Cinematics;
using Assets.Project.Core.Scripts.Combat;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Haptics;
using Assets.Project.Core.Scripts.Interaction;
using Assets.Project.Core.Scripts.Localization;
using Assets.Project.Environment.Scripts;
using Assets.Project.Items.Scripts;
using Assets.Project.NPCs.Scripts.Cutscenes;
using Assets.Project.Player.Scripts.Combat;
using Assets.Project.Player.Scripts.Movement;
using UnityEngine;
using Choice = Assets.Project.Core.Scripts.Interaction.Conversation.Choice;

namespace Assets.Project.NPCs.Scripts
{
    /// <summary>
    /// Quirino, the village instructor. At the training yard he lends weapons to try on the
    /// dummies, takes them back when the player walks off, and hands out the starting kit.
    /// During the mill investigation he walks to the storehouse and back.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class TrainingMasterNpc : MonoBehaviour, IInteractable, INpcPost
    {
        /// <summary>
        /// Speaker name for every conversation built here, and the name passed to
        /// NpcConversationContext for the prompt, the overnight greeting and the sleep check.
        /// </summary>
        public const string DisplayName = "Quirino";
        public const string SpeakerTitle = "Instructor of Valedouro";

        /// <summary>Walking speed on his hurried walk to the storehouse.</summary>
        public const float StorehouseHurrySpeed = 2.4f;

        /// <summary>Line of the kit conversation at which the blast goes off.</summary>
        public const int BlastLine = 3;

        /// <summary>
        /// Seconds to wait before the instructor and the hero start turning toward the blast;
        /// passed both to NpcLife.LookToward and to TurnTo.
        /// </summary>
        private const float TurnToBlastDelay = 0.35f;
        /// <summary>
        /// Pitch handed to CameraBoom.Glance when the hero's camera glances at the blast source.
        /// </summary>
        private const float BlastCameraPitch = -2f;
        /// <summary>
        /// Seconds after the last frame an attack was seen in which a training hit still counts. A
        /// hit 3.5 s after lastAttackTime is ignored; one at 2 s is recorded.
        /// </summary>
        private const float HitWindow = 3f;

        /// <summary>
        /// Hashed once and set as a trigger on the animator when the blast goes off.
        /// </summary>
        public static readonly int StartleParam = Animator.StringToHash("Startle");

        /// <summary>
        /// Also handed to every Conversation and to the sleep inspection, so talks and prompts
        /// share one range.
        /// </summary>
        [SerializeField, Min(0.5f)] private float interactionRadius = 2.4f;
        [Tooltip("Longe assim do Quirino, a arma emprestada volta para o suporte.")]
        [SerializeField, Min(4f)] private float reclaimDistance = 18f;
        [SerializeField] private Animator animator;

        /// <summary>
        /// True only once he is standing at the inspection point. It is cleared as soon as a walk
        /// starts, so it stays false while he is on the way in either direction.
        /// </summary>
        public bool AtStorehouse { get; private set; }

        [Header("Armazém do moinho (instalado pelo gerador)")]
        [Tooltip("O caminho do treino até o ponto da investigação no armazém.")]
        [SerializeField] private Vector3[] storehouseRoute = System.Array.Empty<Vector3>();
        [Tooltip("De onde sobe o estrondo (o armazém atrás do moinho).")]
        [SerializeField] private Vector3 blastPoint;
        /// <summary>
        /// Yaw in degrees he faces at the inspection point, used both when snapped there and on
        /// arrival after walking.
        /// </summary>
        [SerializeField] private float inspectYaw;

        private Transform hero;
        private CombatController combat;
        private NpcLife life;
        private AttackData lastAttack;      // last attack seen while a weapon is lent
        /// <summary>
        /// True when the remembered attack was the finisher of the current combo; decides whether a
        /// hit counts as kind 4.
        /// </summary>
        private bool lastWasCombo;
        /// <summary>
        /// Starts far in the past so the HitWindow check fails until a first attack is tracked: at
        /// Time.time 0, 0 - (-99) = 99, which is more than 3.
        /// </summary>
        private float lastAttackTime = -99f;
        /// <summary>
        /// Each subscription is stored so OnDisable can dispose it; all three are created in
        /// OnEnable.
        /// </summary>
        private System.IDisposable hitSubscription;
        private System.IDisposable encounterSubscription;
        private System.IDisposable loadedSubscription;

        // Home at the training yard, remembered the first time he is enabled.
        private Vector3 trainingHome;
        /// <summary>
        /// Yaw in degrees at the yard, restored whenever he is sent or walked home.
        /// </summary>
        private float trainingYaw;
        /// <summary>
        /// Guards the one-time capture in OnEnable, and tells the Post properties whether the yard
        /// values are valid yet.
        /// </summary>
        private bool homeKnown;

        public Transform Transform => transform;
        public float InteractionRadius => interactionRadius;

        /// <summary>
        /// Blocks talking while NpcLife has him on a route; without an NpcLife only the
        /// active-and-enabled check applies.
        /// </summary>
        public bool CanInteract()
            => isActiveAndEnabled && (life == null || !life.OnRoute);

        public string GetPromptText() => NpcConversationContext.Prompt(this, DisplayName);

        /// <summary>He holds his post while on a scripted walk, while a training weapon is on
        /// loan, and during the mill investigation.</summary>
        public bool HoldsPost
            => OnScriptedRoute
               || PrimeirasArmas.LentIndex >= 0
               || (EstrondoNoMoinho.Stage is >= 1 and < 6);

        /// <summary>He is on a walk the game asked for.</summary>
        public bool OnScriptedRoute => life != null && life.OnRoute;
        /// <summary>
        /// Until the first OnEnable records his home, his post is wherever he currently stands.
        /// </summary>
        public Vector3 PostPosition => homeKnown ? trainingHome : transform.position;
        public Quaternion PostRotation => homeKnown ? Quaternion.Euler(0f, trainingYaw, 0f)
            : transform.rotation;

        /// <summary>Sets the animator used for his gestures.</summary>
        public void Configure(Animator npcAnimator) => animator = npcAnimator;

        /// <summary>Sets the blast point, the route to the storehouse and his facing there.</summary>
        public void ConfigureStorehouse(Vector3 blast, Vector3[] route, float yaw)
        {
            blastPoint = blast;
            // A null route is normalised to an empty array, so the Length checks elsewhere never
            // meet null.
            storehouseRoute = route ?? System.Array.Empty<Vector3>();
            inspectYaw = yaw;
        }

        /// <summary>
        /// The final route point; with no route he inspects from where he stands.
        /// </summary>
        private Vector3 InspectPoint => storehouseRoute.Length == 0
            ? transform.position
            : storehouseRoute[storehouseRoute.Length - 1];

        /// <summary>
        /// NpcLife is optional. Every later use checks it and falls back to moving the transform
        /// directly.
        /// </summary>
        private void Awake() => life = GetComponent<NpcLife>();

        private void OnEnable()
        {
            // Only the first enable records home. Re-enabling later, possibly while at the
            // storehouse, does not replace the yard with another spot.
            if (!homeKnown)
            {
                homeKnown = true;
                trainingHome = transform.position;
                trainingYaw = transform.eulerAngles.y;
            }
            hitSubscription = EventBus.Subscribe<TrainingHitEvent>(OnTrainingHit);
            // Ignores every encounter but the invaders. Each kill reports the remaining count, and
            // when it reaches zero the walk starts; WalkToStorehouse checks the stage itself.
            encounterSubscription = EventBus.Subscribe<ScriptedEncounterKillEvent>(e =>
            {
                if (e.EncounterId != "core:estrondo_no_moinho.invasores") { return; }
                EstrondoNoMoinho.InvaderDown(e.Remaining);
                if (e.Remaining == 0) { WalkToStorehouse(); }
            });
            // A loaded save may be at another stage: place him again for it.
            loadedSubscription = EventBus.Subscribe<GameLoadedEvent>(_ => PlaceForStage());
            // Registers him with the house doors; the matching RemoveAgent is in OnDisable. The
            // walks add him again before moving.
            HouseDoor.AddAgent(transform);
        }

        private void OnDisable()
        {
            // Each subscription is nulled after Dispose, so a second OnDisable does nothing and
            // the next OnEnable starts fresh.
            hitSubscription?.Dispose(); hitSubscription = null;
            encounterSubscription?.Dispose(); encounterSubscription = null;
            loadedSubscription?.Dispose(); loadedSubscription = null;
            HouseDoor.RemoveAgent(transform);
        }

        /// <summary>
        /// Runs after Awake and OnEnable, so life and the yard home are already set when he is
        /// placed.
        /// </summary>
        private void Start() => PlaceForStage();

        /// <summary>Puts him at the storehouse during the investigation stages, and back at the
        /// training yard otherwise.</summary>
        private void PlaceForStage()
        {
            // Unity's overloaded equality makes a destroyed component compare equal to null, so a
            // late load event returns here instead of touching a dead transform.
            if (this == null) { return; }
            int game = EstrondoNoMoinho.Stage;
            // Stages 2 to 5 put him at the storehouse, but only when a route exists. For example,
            // stage 4 snaps him to the inspection point facing inspectYaw.
            if (game >= 2 && game < 6 && storehouseRoute.Length != 0)
            {
                if (life != null) { life.Relocate(InspectPoint, inspectYaw); }
                else { transform.SetPositionAndRotation(InspectPoint, Quaternion.Euler(0f, inspectYaw, 0f)); }
                AtStorehouse = true;
            }
            else if (AtStorehouse || (life != null && life.OnRoute))
            {
                if (life != null) { life.Relocate(trainingHome, trainingYaw); }
                else { transform.SetPositionAndRotation(trainingHome, Quaternion.Euler(0f, trainingYaw, 0f)); }
                AtStorehouse = false;
            }
        }

        public bool Interact()
        {
            // An open game window blocks the talk, and so does any CanInteract failure; the return
            // value tells the caller whether a conversation opened.
            if (!CanInteract() || GameUi.IsWindowOpen) { return false; }
            // When the sleep inspection takes over, no conversation of his own is opened and the
            // call reports false.
            if (NpcConversationContext.InspectSleep(this, DisplayName, InteractionRadius))
            {
                return false;
            }

            string overnight = NpcConversationContext.Greeting(this, DisplayName);
            // Before the first meeting an overnight greeting replaces the intro. In that case no
            // visit is counted and Meeting is not called, so the intro still comes on a later
            // talk.
            if (overnight != null && PrimeirasArmas.Stage == 0)
            {
                return Open(Talk(new[]
                {
                    overnight,
                    "Come by the training ground when you're ready. We'll try the weapons there.",
                }, new Choice("I'll come by.", null)));
            }

            // A visit counts for his routine.
            GetComponent<NpcRoutine>()?.ReceiveVisitor();

            if (PrimeirasArmas.Stage == 0)
            {
                // Meeting is called only here, on the first ordinary visit while
                // PrimeirasArmas.Stage is 0, before the intro is built.
                PrimeirasArmas.Meeting();
                return Open(Intro());
            }

            return Open(ForStage());
        }

        /// <summary>A little movement while the player reads (see <see cref="NpcLife"/>).</summary>
        public void Gesture()
        {
            // Does nothing when no animator was configured or found.
            if (animator != null) { animator.SetTrigger(NpcLife.FidgetParam); }
        }

        // --- Weapon escort ------------------------------------------------------------------
        private void Update()
        {
            // Searches for the tagged player every frame until one is found; combat may stay null
            // if the player has no CombatController.
            if (hero == null)
            {
                var player = GameObject.FindGameObjectWithTag("Player");
                if (player == null) { return; }
                hero = player.transform;
                combat = player.GetComponentInChildren<CombatController>();
            }

            // Neither attack tracking nor reclaiming happens unless a weapon is on loan (a
            // non-negative LentIndex).
            if (PrimeirasArmas.LentIndex < 0) { return; }

            TrackAttack();

            // Horizontal offset only. For example, hero 12 m east and 15 m north gives about 19.2
            // m, beyond the default 18, so the weapon is reclaimed.
            Vector3 offset = hero.position - transform.position;
            offset.y = 0f;

            // The short-circuit skips Reclaim entirely while there is no InventoryManager; the
            // notice appears only when Reclaim reports at least one item taken back.
            if (offset.magnitude > reclaimDistance
                && InventoryManager.Instance != null
                && TrainingLoan.Reclaim() > 0)
            {
                Notice("Quirino took back the training weapon.");
            }
        }

        /// <summary>Remembers the current attack while a weapon is on loan, since it clears when
        /// the attack ends; a <see cref="TrainingHitEvent"/> is matched against it. A finisher of
        /// the last combo counts as a combo.</summary>
        private void TrackAttack()
        {
            if (combat == null) { return; }
            var attack = combat.CurrentAttack;
            if (attack == null) { return; }

            var comboNow = combat.LastCombo;
            // The swing counts as a finisher only when the current combo exists and its finisher
            // is this exact attack.
            bool finisher = comboNow != null && comboNow.finisher == attack;

            if (attack != lastAttack)
            {
                // New swing: a combo only if it is the finisher.
                lastWasCombo = finisher;
            }
            else if (finisher)
            {
                // Same swing, now flagged as the finisher.
                lastWasCombo = true;
            }

            // Refreshed every frame the attack is active, so the HitWindow is measured from the
            // last frame the swing was seen.
            lastAttack = attack;
            lastAttackTime = Time.time;
        }

        private void OnTrainingHit(TrainingHitEvent hit)
        {
            int lent = PrimeirasArmas.LentIndex;
            // A hit is ignored with no loan, with no remembered attack, or when it comes more than
            // HitWindow seconds after that attack.
            if (lent < 0 || lastAttack == null || Time.time - lastAttackTime > HitWindow) { return; }
            PrimeirasArmas.RecordTrainingHit(lent, KindOf(lastAttack, lastWasCombo));
        }

        /// <summary>The training kind of an attack: combo for a finisher, heavy when its name or
        /// animator state says so, light otherwise.</summary>
        public static int KindOf(AttackData attack, bool comboFinisher)
        {
            // A combo finisher is kind 4 whatever its name says.
            if (comboFinisher) { return 4; }
            // Name and animator state are joined and lowercased. For example, "Heavy_Slam" and
            // "attack_2" give "heavy_slam attack_2", which contains "heavy", so the kind is 2;
            // anything else is 1.
            string signature = (attack.name + " " + attack.animatorState).ToLowerInvariant();
            return signature.Contains("heavy") ? 2 : 1;
        }

        // --- Conversations -------------------------------------------------------------------
        private static bool Open(Conversation talk)
            => Conversation.Open != null && Conversation.Open(talk);

        /// <summary>
        /// A conversation with no close callback.
        /// </summary>
        private Conversation Talk(string[] lines, params Choice[] choices)
            => TalkThen(null, lines, choices);

        /// <summary>
        /// Every conversation here shares his name, title, transform, radius and the Engage
        /// callback; closed is the action TalkThen's callers expect to run once the talk closes.
        /// </summary>
        private Conversation TalkThen(System.Action closed, string[] lines, params Choice[] choices)
            => new Conversation(DisplayName, transform, interactionRadius, lines, choices,
                Engage, closed, false, SpeakerTitle, default(ConversationKind), null, true, null, true, true);

        /// <summary>
        /// Lets NpcLife engage him and plays the greet trigger when an animator is set.
        /// </summary>
        private void Engage()
        {
            life?.Engage();
            if (animator != null) { animator.SetTrigger(NpcLife.GreetParam); }
        }

        /// <summary>The first meeting: pick a weapon to try on the dummies.</summary>
        internal Conversation Intro()
            => Talk(new[] { "New to Valedouro? Pick a weapon and try it on the dummies." },
                    WeaponChoices(includeChoose: false));

        /// <summary>Meetings after the intro, by stage.</summary>
        internal Conversation ForStage()
        {
            // Stage 1 is the trying phase: every visit offers weapons until one is chosen.
            if (PrimeirasArmas.Stage == 1)
            {
                return TryTalk();
            }

            string overnight = NpcConversationContext.Greeting(this, DisplayName);
            // This overnight greeting applies only after the investigation ends (stage 6) and once
            // CovasInquietas has started.
            if (overnight != null && EstrondoNoMoinho.Stage == 6 && CovasInquietas.Stage != 0)
            {
                return Talk(new[] { overnight }, new Choice("See you, Quirino.", null));
            }

            switch (EstrondoNoMoinho.Stage)
            {
                // The kit was chosen but the blast has not happened, so the kit talk is replayed.
                // The stored choice is one-based: 2 gives index 1, and a missing key (-1) gives
                // -2, clamped to 0.
                case 0 when PrimeirasArmas.Stage == 2:
                    return KitTalk(PrimeirasArmas.Options[Mathf.Clamp(
                        Storage.Player.Get("core:primeiras_armas.chosen", -1) - 1, 0,
                        PrimeirasArmas.Options.Length - 1)]);
                case 0:
                    return Talk(new[] { "The dummies stay here. Come back whenever you want to train." },
                        new Choice("See you, Quirino.", null));
                case 1:
                    return Talk(new[]
                        {
                            "It came from the mill, the storehouse out back. Go see what happened!",
                        }, new Choice("On my way.", null));
                // Only this choice calls ReportAttack, which advances the investigation and leads
                // to the storehouse cutscene.
                case 2:
                    return Talk(new[] { "Well? What was that noise?" },
                        new Choice("Three goblins were robbing the storehouse.", ReportAttack),
                        new Choice("I'll tell you later.", null));
                case 3:
                    return Talk(new[] { "Let's take a closer look." },
                        new Choice("Let's go.", null));
                case 4:
                    return Talk(new[] { "I'll keep watch up here. See where that hole leads." },
                        new Choice("Coming.", null));
                // Only this choice calls TellEverything, which sends him back to the yard when the
                // talk closes.
                case 5:
                    return Talk(new[] { "Go on. What was down there?" },
                        new Choice("Tell everything: the goblins, the dead in the field and the tunnel.", TellEverything),
                        new Choice("In a moment.", null));
                // Covers stage 6 and any higher stage; the line depends on whether CovasInquietas
                // has started.
                default:
                    return Talk(new[]
                        {
                            CovasInquietas.Stage == 0
                                ? "Nhoca is at the inn. Tell her what you heard."
                                : "If you find another weapon, come train with it on the dummies. "
                                  + "For the basic ones, see Brás or the mage.",
                        }, new Choice("See you, Quirino.", null));
            }
        }

        /// <summary>While trying weapons: try another one, or choose.</summary>
        private Conversation TryTalk()
        {
            // The greeting depends on whether a weapon is on loan now, then on whether any was
            // tried before.
            string greeting = PrimeirasArmas.LentIndex >= 0
                ? "Done with that one? Grab another or pick yours."
                : (PrimeirasArmas.AnyTried
                    ? "Want to try another, or have you picked yours?"
                    : "Which one? Try it on the dummies.");
            // The option to choose appears only after at least one weapon has been tried.
            return Talk(new[] { greeting }, WeaponChoices(includeChoose: PrimeirasArmas.AnyTried));
        }

        private Choice[] WeaponChoices(bool includeChoose)
        {
            var choices = new System.Collections.Generic.List<Choice>();
            for (int i = 0; i < PrimeirasArmas.Options.Length; i++)
            {
                // The loop variable is copied so each lambda lends its own index, not the value
                // the loop ends with.
                int option = i;
                var weapon = PrimeirasArmas.Options[i];
                // The weapon already in hand is left out of the list.
                if (PrimeirasArmas.LentIndex == option) { continue; }

                string label = PrimeirasArmas.WasTried(i)
                    ? $"Try: {weapon.Name} (already trained)"
                    : $"Try: {weapon.Name}";
                choices.Add(new Choice(label, () => Lend(option)));
            }

            if (includeChoose)
            {
                choices.Add(new Choice("I want to pick mine.", () => Open(ChooseTalk())));
            }

            // A null action simply closes the conversation.
            choices.Add(new Choice("Be right back.", null));
            return choices.ToArray();
        }

        private void Lend(int option)
        {
            // If the loan fails, the problem text is shown and no weapon talk follows.
            if (!TrainingLoan.Lend(option, out var problem))
            {
                Open(Talk(new[] { problem }, new Choice("Got it.", null)));
                return;
            }

            var weapon = PrimeirasArmas.Options[option];

            // Name and pitch are localised together into one line; "Any tips?" opens a follow-up
            // talk built from TipLines.
            Open(Talk(new[] { $"{Loc.T(weapon.Name)}. {Loc.T(weapon.Pitch)}" },
                new Choice("I'll train.", null),
                new Choice("Any tips?", () => Open(Talk(TipLines(weapon), new Choice("I'll train.", null))))));
        }

        private string[] TipLines(PrimeirasArmas.WeaponOption weapon)
        {
            // The weapon's tip always comes first; the combos line is added only when CombosLine
            // returns text.
            var lines = new System.Collections.Generic.List<string> { weapon.Tip };

            // Up to three of the equipped combos available from the start, with their sequences.
            string combos = CombosLine();
            if (combos != null) { lines.Add(combos); }

            return lines.ToArray();
        }

        private string CombosLine()
        {
            // With no combat controller, or no equipped combos, no combos line is given.
            var combos = combat != null ? combat.EquippedCombos : null;
            if (combos == null || combos.Length == 0) { return null; }

            var list = new System.Text.StringBuilder();
            int counted = 0;
            foreach (var combo in combos)
            {
                // Skips null combos, combos with an empty sequence and combos not available from
                // the start.
                if (combo == null || combo.sequence == null || combo.sequence.Length == 0
                    || !combo.availableInitially) { continue; }
                if (counted > 0) { list.Append("; "); }
                // Each entry reads like "Name (Light, heavy)", entries are separated by "; ", and
                // the loop stops after three.
                list.Append(Loc.T(combo.displayName)).Append(" (").Append(SequenceText(combo.sequence, true)).Append(')');
                if (++counted == 3) { break; }
            }

            // Returns null when no combo qualified, so the tip stands alone.
            return counted == 0
                ? null
                : Loc.F("Combos: {0}. Weapon Mastery in the inventory shows the rest.", list.ToString());
        }

        public static string SequenceText(AttackInput[] sequence, bool translate = false)
        {
            var steps = new string[sequence.Length];
            for (int i = 0; i < sequence.Length; i++)
            {
                // Heavy and HeavyCharged read as "heavy"; every other input reads as "light".
                steps[i] = sequence[i] == AttackInput.Heavy || sequence[i] == AttackInput.HeavyCharged
                    ? "heavy" : "light";
                // Translation happens before capitalising, so the capital letter lands on the
                // localised word.
                if (translate) { steps[i] = Loc.T(steps[i]); }
            }

            if (steps.Length > 0)
            {
                // For example, [Light, HeavyCharged, Light] becomes "Light, heavy, light". An
                // empty sequence skips this step and yields an empty string.
                steps[0] = char.ToUpperInvariant(steps[0][0]) + steps[0].Substring(1);
            }

            return string.Join(", ", steps);
        }

        internal Conversation ChooseTalk()
        {
            var choices = new System.Collections.Generic.List<Choice>();
            // Lists every option, including the one on loan; each leads to a confirmation rather
            // than choosing at once.
            for (int i = 0; i < PrimeirasArmas.Options.Length; i++)
            {
                int option = i;
                choices.Add(new Choice("Take: " + PrimeirasArmas.Options[i].Name,
                    () => Open(ConfirmWeaponTalk(option))));
            }

            choices.Add(new Choice("I still want to think it over.", null));

            return Talk(new[] { "Which one will it be?" }, choices.ToArray());
        }

        internal Conversation ConfirmWeaponTalk(int option)
        {
            // Declining goes back to the full list of weapons.
            return Talk(new[] { Loc.F("Keep {0} as your starting weapon?", PrimeirasArmas.Options[option].Name) },
                new Choice("Yes, this is the one.", () => Choose(option)),
                new Choice("Let me choose again.", () => Open(ChooseTalk())));
        }

        private void Choose(int option)
        {
            // The kit is given first; the choice is recorded and the kit talk opened only if that
            // succeeds.
            if (!TrainingLoan.GiveKit(option, out var problem))
            {
                Open(Talk(new[] { problem }, new Choice("Got it.", null)));
                return;
            }

            PrimeirasArmas.Choose(option);
            var weapon = PrimeirasArmas.Options[option];

            Open(KitTalk(weapon));
        }

        /// <summary>The starting kit is handed over; the blast at the mill interrupts the
        /// conversation at <see cref="BlastLine"/>.</summary>
        internal Conversation KitTalk(PrimeirasArmas.WeaponOption weapon)
        {
            // The line callback compares each index with BlastLine (3), the fourth line, the
            // "...". So the blast goes off on that pause, just before the reaction line.
            return new Conversation(DisplayName, transform, interactionRadius, new[]
            {
                $"You can keep {Article(weapon.Key)}. Take the traveler's armor too, two potions "
                + "and this backpack — a traveler without a backpack doesn't get far.",
                "I outfitted the road guards with these. Help keep our routes safe, and they will serve you too.",
                "If you want another one later, see Brás or the village mage.",
                "...",
                "That came from the mill! The storehouse out back. Go see what happened, quick!",
            }, new[] { new Choice("On my way.", null) }, Engage, null, false, SpeakerTitle,
                default(ConversationKind), (index) => { if (index == BlastLine) { Blast(); } },
                false, null, true, true);
        }

        /// <summary>
        /// Any key not listed falls through to the staff wording.
        /// </summary>
        private static string Article(string key) => key switch
        {
            "sword" => "the sword and shield",
            "hammer" => "the hammer",
            "bow" => "the bow",
            "gloves" => "the training gloves",
            _ => "the staff",
        };

        /// <summary>
        /// The blast at the storehouse: explosion, dust and smoke, camera shake, and both Quirino
        /// and the hero startled and turning toward the source.
        /// </summary>
        private void Blast()
        {
            // Everything below runs only when EstrondoNoMoinho.Blast() returns true.
            if (!EstrondoNoMoinho.Blast()) { return; }

            // Without a storehouse route the blast is placed 20 units in front of him.
            var source = storehouseRoute.Length != 0
                ? blastPoint
                : transform.position + transform.forward * 20f;
            // Explosion at the source, then dust at 1.5 m and a plume at 2 m above it, a strong
            // shake and a delayed aftershock.
            StoryFx.Explosion(source, 1.4f, "core:story_blast");
            StoryFx.Dust(source + Vector3.up * 1.5f, 3f);
            StoryFx.Plume(source + Vector3.up * 2f, 9f);
            CameraShake.Add(0.7f);
            StartCoroutine(Aftershock());

            // He startles and turns toward the noise.
            if (animator != null) { animator.SetTrigger(StartleParam); }
            // NpcLife turns him when present; otherwise the same coroutine used for the hero does
            // it.
            if (life != null) { life.LookToward(source, TurnToBlastDelay); }
            else { StartCoroutine(TurnTo(transform, source, TurnToBlastDelay)); }

            // The hero startles too, turns toward the source and the camera glances there.
            var body = Cutscene.Hero;
            // With no cutscene hero, only he reacts.
            if (body != null)
            {
                body.PlayAction("Startle", 0.05f);
                StartCoroutine(TurnTo(body.Transform, source, TurnToBlastDelay));
                // The camera glance happens only when the hero's transform carries a CameraBoom.
                if (body.Transform.TryGetComponent<CameraBoom>(out var camera))
                {
                    camera.Glance(source, BlastCameraPitch, 0.22f);
                }
            }
        }

        /// <summary>Turns a body toward a point after a delay, for about a second at most.
        /// Null-safe.</summary>
        private static IEnumerator TurnTo(Transform body, Vector3 point, float delay)
        {
            // After the delay he turns at up to 420 degrees per second for about one second. For
            // example, at 60 fps a 180-degree turn takes 7 degrees a frame and ends in roughly 26
            // frames.
            yield return new WaitForSeconds(delay);
            float elapsed = 0f;
            while (elapsed < 1f && body != null)
            {
                Vector3 toward = point - body.position;
                toward.y = 0f;
                // Stops when the point is within 0.1 m horizontally, where a look direction would
                // be unreliable.
                if (toward.sqrMagnitude < 0.01f) { yield break; }
                var wanted = Quaternion.LookRotation(toward);
                body.rotation = Quaternion.RotateTowards(body.rotation, wanted, 420f * Time.deltaTime);
                // Stops once within one degree; the loop also ends if the body is destroyed.
                if (Quaternion.Angle(body.rotation, wanted) < 1f) { yield break; }
                yield return null;
                elapsed += Time.deltaTime;
            }
        }

        /// <summary>A second, smaller shake and a rumble shortly after the blast.</summary>
        private static IEnumerator Aftershock()
        {
            // Fires 0.45 s after the blast: a weaker shake of 0.4 against the blast's 0.7, plus a
            // controller rumble.
            yield return new WaitForSeconds(0.45f);
            CameraShake.Add(0.4f);
            Rumble.Play(Rumble.Slam);
        }

        // --- Mill investigation ---------------------------------------------------------------
        /// <summary>The player reports the goblins; when the conversation closes, the storehouse
        /// cutscene begins.</summary>
        private void ReportAttack()
        {
            // Read before ReportAttack so the lines match where he stood when the report was
            // given.
            bool here = AtStorehouse;
            if (!EstrondoNoMoinho.ReportAttack()) { return; }
            System.Action closed = () =>
                UnityEngine.Object.FindAnyObjectByType<StorehouseHoleCutscene>()?.BeginAfterConversation();
            Open(TalkThen(closed, new[]
            {
                "Goblins? Inside the storehouse, in the middle of the village? Nobody saw them come through the gate...",
                here
                    ? "They came from somewhere in here. Help me look around these crates."
                    : "Come with me. I want to take a closer look.",
            }, new Choice(here ? "Let's look." : "Let's go.", null)));
        }

        /// <summary>Once the invaders are down, he hurries along the route to the storehouse and
        /// faces the inspection point there.</summary>
        private void WalkToStorehouse()
        {
            // Only stages 2 and 3 start the walk.
            if (EstrondoNoMoinho.Stage is not (3 or 2)) { return; }
            // A walk already under way is not restarted.
            if (OnScriptedRoute) { return; }
            // With no route he is counted as at the storehouse without moving.
            if (storehouseRoute.Length == 0) { AtStorehouse = true; return; }
            AtStorehouse = false; // not there until he arrives
            // Without NpcLife he is moved straight to the inspection point.
            if (life == null) { transform.position = InspectPoint; AtStorehouse = true; return; }
            HouseDoor.AddAgent(transform);
            // AtStorehouse turns true only in the arrival callback, which also faces him along
            // inspectYaw.
            life.WalkRoute(storehouseRoute, () =>
            {
                transform.rotation = Quaternion.Euler(0f, inspectYaw, 0f);
                AtStorehouse = true;
            }, StorehouseHurrySpeed, false, 0f, false);
        }

        /// <summary>Places him at the storehouse inspection point at once.</summary>
        public void StageAtStorehouse()
        {
            // Performs no stage check; it places him wherever he is called from.
            if (life != null) { life.Relocate(InspectPoint, inspectYaw); }
            else { transform.SetPositionAndRotation(InspectPoint, Quaternion.Euler(0f, inspectYaw, 0f)); }
            AtStorehouse = true;
        }

        /// <summary>The player tells everything found underground; when the conversation closes,
        /// Quirino walks back to the training ground.</summary>
        private void TellEverything()
        {
            // Nothing is said unless EstrondoNoMoinho.TellEverything() returns true.
            if (!EstrondoNoMoinho.TellEverything()) { return; }
            Open(TalkThen(WalkBackToTraining, new[]
            {
                "Dead in the wheat field? Bento talked about the dead near the crypt, but in the field...",
                "That's why they're stealing: they can't reach their own food. And the tunnel collapsed? At least the mill will be left in peace.",
                "Nhoca is looking for someone to see what's going on in Vesperal. Go to the inn and tell her this.",
            }, new Choice("I'll talk to Nhoca.", null)));
        }

        /// <summary>The storehouse route reversed, ending at his home on the training ground.</summary>
        private void WalkBackToTraining()
        {
            AtStorehouse = false; // he is walking back — not his place until he arrives
            // Without NpcLife or a route he is placed at home at once, facing the yard yaw.
            if (life == null || storehouseRoute.Length == 0) { transform.SetPositionAndRotation(trainingHome, Quaternion.Euler(0f, trainingYaw, 0f)); return; }
            var route = new Vector3[storehouseRoute.Length];
            // Reverses all but the last point. For example, route [A, B, C], where C is the
            // inspection point he stands on, becomes [B, A, home]; a one-point route becomes just
            // [home].
            for (int i = 0; i < route.Length - 1; i++) { route[i] = storehouseRoute[route.Length - 2 - i]; }
            route[route.Length - 1] = trainingHome;
            HouseDoor.AddAgent(transform);
            // On arrival he turns back to the yaw recorded at the yard.
            life.WalkRoute(route, () => transform.rotation = Quaternion.Euler(0f, trainingYaw, 0f),
                0f, false, 0f, false);
        }

        /// <summary>
        /// The notice appears 1.6 m above the hero, or above him when the hero has not been found
        /// yet.
        /// </summary>
        private void Notice(string text)
            => EventBus.Publish(new NoticeEvent(text,
                hero != null ? hero.position + Vector3.up * 1.6f : transform.position + Vector3.up * 1.6f, false));
    }
}
