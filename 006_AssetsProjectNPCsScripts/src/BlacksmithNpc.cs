/*
 * Drives a smith character and prices and carries out his weapon services. An interaction first
 * tries a story conversation, then a quest dialogue, then the shop; the shop opens through the
 * static OpenShop hook, after which the smith is Engaged and turns to face the player. When he is
 * neither engaged nor Away, Update runs a timed loop: he inspects the forge, walks an L-shaped
 * route to the bellows or the water, works there, and walks back to his recorded station.
 * SmithQuote works out the level, stone tier and count, and copper fee for one weapon and one
 * service. BlacksmithService lists the weapons in reach, checks the purse, and rebuilds the quote
 * to confirm it before paying and applying it inside an inventory transaction.
 */
using System;
using Assets.Project.Core.Scripts;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Interaction;
using Assets.Project.Items.Scripts;
using Assets.Project.Items.Scripts.Equipment;
using UnityEngine;
namespace Assets.Project.NPCs.Scripts
{
    public sealed class BlacksmithNpc : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// A true result means the shop window opened, and OpenService then engages the smith,
        /// greets and rings the bell. While this is null, no shop ever opens.
        /// </summary>
        public static Func<BlacksmithNpc, bool> OpenShop;

        [SerializeField] private Animator animator;
        [SerializeField] private ForgeEffects forge;
        public MerchantDefinition definition;
        /// <summary>
        /// Start records the anvil pose. The walk home ends at stationPosition and snaps to both
        /// values, and releasing the smith at the anvil restores stationRotation.
        /// </summary>
        Quaternion stationRotation;
        Vector3 stationPosition;
        /// <summary>
        /// Looked up by tag once in Start. If it is null, an engaged smith simply does not turn.
        /// </summary>
        Transform player;
        /// <summary>
        /// A Time.time gate for the next downtime step. Each state change pushes it forward by that
        /// state's own wait.
        /// </summary>
        float nextInspect;
        [SerializeField, Min(0.5f)] private float interactionRadius = 2.4f;
        public bool Engaged { get; private set; }
        bool away;
        /// <summary>
        /// Fetched lazily and used only to call ReceiveVisitor while the smith is away.
        /// </summary>
        NpcRoutine homeRoutine;

        /// <summary>Set while the smith is off on his routine away from the forge. When he comes back,
        /// his forge loop starts over from the anvil.</summary>
        public bool Away
        {
            get => away;
            set
            {
                // An unchanged value returns early, so repeated sets do not restart the loop.
                if (away == value) return;
                away = value;
                if (!away)
                {
                    // Returning drops any half-walked route and any engagement, so Update restarts
                    // at the anvil after a 6 s pause. The animator is re-enabled because Update
                    // may have switched it off, and Update skips that check while the smith is
                    // away.
                    routine = 0;
                    route = null;
                    Engaged = false;
                    nextInspect = Time.time + 6f;
                    if (animator != null)
                    {
                        animator.enabled = true;
                        animator.SetFloat("Speed", 0f);
                    }
                }
            }
        }

        public Transform Transform => transform;
        public float InteractionRadius => interactionRadius;
        public bool CanInteract() => isActiveAndEnabled && definition != null;
        public string GetPromptText()
        {
            string name = definition?.displayName ?? "blacksmith";
            if (homeRoutine == null) homeRoutine = GetComponent<NpcRoutine>();
            return NpcConversationContext.Prompt(this, name);
        }

        public void Configure(Animator rig, ForgeEffects effects)
        {
            animator = rig;
            forge = effects;
        }

        [SerializeField] private Transform pumpStation, quenchStation, clearAisle;
        Quaternion tongsGripRotation;
        Transform greetingTongs;
        bool tongsStowed;

        Transform greetingTorso;
        Vector3 tongsGripPosition;

        /// <summary>The smith's shop floor: where the bellows are, the water to quench in and the open
        /// aisle back to the rest of the hall.</summary>
        public void ConfigureStations(Transform pump, Transform water, Transform aisle)
        {
            pumpStation = pump; quenchStation = water; clearAisle = aisle;
        }

        void Awake()
        {
            if (animator == null) return;
            // The tongs override needs both transforms. If either child path is missing,
            // LateUpdate does nothing.
            greetingTorso = animator.transform.Find("body/torso");
            greetingTongs = animator.transform.Find("body/torso/left_arm/left_forearm/tongs");
            if (greetingTongs == null) return;

            // The grip is saved in forearm-local space, so RestoreGreetingTongs can put the tongs
            // back wherever the arm is.
            tongsGripPosition = greetingTongs.localPosition;
            tongsGripRotation = greetingTongs.localRotation;
        }

        /// <summary>While the greeting plays, the tongs are carried behind the apron; the grip used by
        /// the rest of the forge loop is restored as soon as the gesture ends.</summary>
        void LateUpdate()
        {
            if (animator == null || greetingTongs == null || greetingTorso == null) return;

            // A blend into Greet counts as greeting, so the tongs move as soon as the transition
            // starts rather than when the state is fully entered.
            bool greeting = animator.GetCurrentAnimatorStateInfo(0).IsName("Greet") ||
                            (animator.IsInTransition(0) && animator.GetNextAnimatorStateInfo(0).IsName("Greet"));
            if (greeting)
            {
                // The offset and the 90° turn about X are applied in torso space, so the stowed
                // tongs follow the body's pose each frame.
                Vector3 behindApron = greetingTorso.TransformPoint(new Vector3(-0.19f, 0.07f, -0.08f));
                greetingTongs.SetPositionAndRotation(behindApron, greetingTorso.rotation * Quaternion.Euler(90f, 0f, 0f));
                tongsStowed = true;
                return;
            }

            RestoreGreetingTongs();
        }

        void RestoreGreetingTongs()
        {
            // This only acts after a stow, so outside the greeting the animator's own tongs pose
            // is never overwritten.
            if (!tongsStowed || greetingTongs == null) return;

            greetingTongs.localPosition = tongsGripPosition;
            greetingTongs.localRotation = tongsGripRotation;
            tongsStowed = false;
        }

        void OnDisable()
        {
            // Without this, disabling the smith mid-greeting would leave the tongs stuck behind
            // the apron.
            RestoreGreetingTongs();
        }

        void Start()
        {
            stationRotation = transform.rotation;
            stationPosition = transform.position;
            player = GameObject.FindGameObjectWithTag("Player")?.transform;
            nextInspect = Time.time + 9f;
        }

        /// <summary>Opens the first story conversation that is available, then a quest dialogue before
        /// the shop, and otherwise falls back to the ordinary blacksmith service.</summary>
        public bool Interact()
        {
            if (!CanInteract() || GameUi.IsWindowOpen) return false;
            if (NpcConversationContext.InspectSleep(this,
                definition != null ? definition.displayName : "Brás",
                InteractionRadius)) return false;
            if (InventoryManager.Instance == null) return false;

            // Priority order: stage 2 of CovasInquietas first, then a pending gate key, then the
            // lever arm check, which is told whether the player holds core:lever_arm.
            Conversation conversation = CovasInquietas.Stage == 2 ? StoryConversations.Bras(this) :
                OsNomesDasJaulas.NeedsGateKey ? StoryConversations.BrasBridgeGate(this) :
                CovasInquietas.NeedsLeverArm(PlayerItems.Has("core:lever_arm")) ? StoryConversations.BrasLeverArm(this) : null;
            // An opened conversation counts as handled. If the smith is away, his routine is told
            // a visitor arrived.
            if (conversation != null && Conversation.Open?.Invoke(conversation) == true)
            {
                if (homeRoutine == null) homeRoutine = GetComponent<NpcRoutine>();
                if (away && homeRoutine != null) homeRoutine.ReceiveVisitor();
                return false;
            }
            // The greeting falls back from the context greeting to the definition's greeting to a
            // fixed line. OpenService is passed in so the dialogue can lead on to the shop.
            if (QuestDialogue.OpenBeforeShop(GetComponent<QuestGiver>(),
                NpcConversationContext.Greeting(this,
                    definition != null ? definition.displayName : "Brás") ??
                (definition != null ? definition.greeting : "Welcome to the forge."),
                transform, InteractionRadius, () => OpenService(), "Let's talk about the forge."))
            {
                if (homeRoutine == null) homeRoutine = GetComponent<NpcRoutine>();
                if (away && homeRoutine != null) homeRoutine.ReceiveVisitor();
                return false;
            }
            return OpenService();
        }

        public bool OpenService()
        {
            // These guards are repeated because OpenService also runs later as the quest
            // dialogue's callback, when the window or sleep state may have changed.
            if (!CanInteract() || GameUi.IsWindowOpen) return false;
            if (NpcConversationContext.InspectSleep(this,
                definition != null ? definition.displayName : "Brás",
                InteractionRadius)) return false;
            if (InventoryManager.Instance == null) return false;

            if (homeRoutine == null) homeRoutine = GetComponent<NpcRoutine>();
            if (away && homeRoutine != null) homeRoutine.ReceiveVisitor();
            if (OpenShop?.Invoke(this) == true)
            {
                Engage(true);
                // The greeting plays only at the forge; while away, the routine owns the
                // animation.
                if (!away) animator?.SetTrigger("Greet");
                Sfx.Play("core:shop_bell", transform.position);
            }
            return false;
        }

        public void Engage(bool engaged)
        {
            Engaged = engaged;
            // While away, only the flag changes; animator and position are left to the routine.
            if (away) return;
            if (animator != null)
            {
                // The anvil "Working" loop runs only when he is free and at routine 0.
                animator.SetBool("Working", !engaged && routine == 0);
                animator.SetFloat("Speed", 0f);
                animator.speed = 1f;
            }
            if (!engaged)
            {
                // Released mid-loop, he walks home through the aisle. Otherwise he faces his
                // station again and waits 8 s. With no aisle set, he takes the second branch even
                // mid-loop.
                if (routine != 0 && clearAisle != null) ReturnHome();
                else
                {
                    transform.rotation = stationRotation;
                    nextInspect = Time.time + 8f;
                }
            }
        }

        // The smith's downtime loop: look around the forge, then walk over to either the bellows or the
        // water trough, work it, and walk back to the anvil.
        const float WalkSpeed = 0.42f;
        /// <summary>
        /// The loop states are 0 at the anvil, 1 inspecting, 2 walking to a station, 3 working it,
        /// and 4 walking home.
        /// </summary>
        int routine;
        Transform taskStation;
        /// <summary>
        /// Flips after every station visit, so the bellows and the water alternate, starting with
        /// the bellows.
        /// </summary>
        bool nextIsQuench;
        Vector3[] route;
        int routeIndex;

        /// <summary>The animator only runs while the player is near the forge. While engaged the smith
        /// turns to face the player; otherwise he follows his downtime loop below.</summary>
        private void Update()
        {
            if (animator == null || away) return;
            // Without a ForgeEffects the smith counts as always nearby.
            bool nearby = forge == null || forge.Nearby;
            animator.enabled = nearby;
            if (!nearby) return;
            animator.SetBool("Working", !Engaged && routine == 0);
            if (Engaged)
            {
                if (player == null) return;
                // Flattened onto the ground plane and ignored within about 0.22 m. The unscaled
                // delta keeps him turning even when Time.timeScale is zero.
                Vector3 toward = Vector3.ProjectOnPlane(player.position - transform.position, Vector3.up);
                if (toward.sqrMagnitude > 0.05f)
                    transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(toward),
                        Time.unscaledDeltaTime * 6f);
                return;
            }
            // The walking states move every frame and do not wait on the timer.
            if (routine == 2 || routine == 4) { WalkRoute(); return; }
            if (Time.time < nextInspect) return;

            if (routine == 0)
            {
                animator.SetTrigger("Inspect");
                routine = 1;
                nextInspect = Time.time + 4.1f;
            }
            else if (routine == 1 && pumpStation != null && quenchStation != null && clearAisle != null)
            {
                taskStation = nextIsQuench ? quenchStation : pumpStation;
                // The route runs to the aisle, then to the corner level with the station, then to
                // the station, so he walks along the corridor instead of cutting through walls.
                route = new[] { clearAisle.position, CorridorCorner(clearAisle, taskStation.position), taskStation.position };
                routeIndex = 0;
                routine = 2;
            }
            else if (routine == 3) ReturnHome();
            else
            {
                routine = 0;
                nextInspect = Time.time + 8f;
            }
        }

        void ReturnHome()
        {
            // The outbound path reversed: to the corner level with where he stands, out to the
            // aisle, then back to the anvil pose.
            route = new[] { CorridorCorner(clearAisle, transform.position), clearAisle.position, stationPosition };
            routeIndex = 0;
            routine = 4;
            animator.SetFloat("Speed", WalkSpeed);
        }

        /// <summary>The corner between the forge room and the open aisle.</summary>
        public static Vector3 CorridorCorner(Transform aisle, Vector3 worldPosition)
        {
            // The corner takes the aisle's x and the target's y and z in the aisle parent's space.
            // For example, aisle x 3 and target (0, 0, 5) give the corner (3, 0, 5).
            Transform parent = aisle.parent;
            Vector3 local = parent != null ? parent.InverseTransformPoint(worldPosition) : worldPosition;
            Vector3 aisleLocal = parent != null ? aisle.localPosition : aisle.position;
            Vector3 corner = new Vector3(aisleLocal.x, local.y, local.z);
            return parent != null ? parent.TransformPoint(corner) : corner;
        }

        void WalkRoute()
        {
            Vector3 toward = route[routeIndex] - transform.position;
            // A waypoint counts as reached within 0.05 m (a squared distance of 0.0025).
            if (toward.sqrMagnitude > 0.0025f)
            {
                animator.SetFloat("Speed", WalkSpeed);
                animator.speed = NpcWalkCycle.PlaybackRate(WalkSpeed);
                // Turning stops inside 0.1 m, so LookRotation never gets a near-zero vector.
                // Otherwise he turns at 220° per second while moving at WalkSpeed.
                if (toward.sqrMagnitude > 0.01f)
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(toward),
                        Time.deltaTime * 220f);
                transform.position = Vector3.MoveTowards(transform.position, route[routeIndex], WalkSpeed * Time.deltaTime);
                return;
            }
            // Still more waypoints: the next frame heads for the following one.
            if (++routeIndex < route.Length) return;
            animator.SetFloat("Speed", 0f);
            animator.speed = 1f;
            if (routine == 4)
            {
                // Arriving home snaps to the exact recorded pose, then waits 9 s before the next
                // inspect.
                transform.SetPositionAndRotation(stationPosition, stationRotation);
                routine = 0;
                nextInspect = Time.time + 9f;
                return;
            }
            // At a station he takes its facing, plays its motion, queues the other station for
            // next time, and holds routine 3 for 2.8 s before ReturnHome.
            transform.rotation = taskStation.rotation;
            animator.SetTrigger(nextIsQuench ? "Quench" : "Bellows");
            nextIsQuench = !nextIsQuench;
            routine = 3;
            nextInspect = Time.time + 2.8f;
        }

        // Animation events of the work cycle: the forge does its work when the swing lands.
        public void Hammer() { if (!Engaged && routine == 0) forge?.Strike(); }
        /// <summary>
        /// Unlike Hammer, Bellows and Quench ignore routine, because they fire at routine 3, away
        /// from the anvil.
        /// </summary>
        public void Bellows() { if (!Engaged) forge?.Pump(); }
        public void Quench() { if (!Engaged) forge?.Quench(); }

        /// <summary>
        /// Plays a thank-you, with the reforge sound for Reforge and the coin sound for any other
        /// service.
        /// </summary>
        public void Completed(SmithService service)
        {
            animator?.SetTrigger("Thank");
            if (service == SmithService.Reforge) Sfx.Play2D("core:forge_reinforce");
            else Sfx.Play2D("core:coins");
        }
    }

    /// <summary>Price of one blacksmith service for one weapon: the stones it consumes (of the weapon's
    /// current tier), the coin fee in copper, and the resulting reinforcement and damage read-out.</summary>
    public readonly struct SmithQuote
    {
        public readonly string InstanceId, StoneId;
        public readonly int Level, Durability, NextLevel;
        public readonly int Coins, Stones, Tier, BeforeDamage, AfterDamage;
        public readonly SmithService Service;
        public readonly bool Available;

        /// <summary>
        /// A null item gives durability 100 and no instance id, so the quote is unavailable.
        /// Non-reforge services have tier 0, no stone id and no stones.
        /// </summary>
        public SmithQuote(Item item, SmithService service)
        {
            InstanceId = item?.instanceId;
            Level = WeaponForging.Level(item);
            Durability = item != null ? item.durability : 100;
            Service = service;
            NextLevel = service == SmithService.Reforge ? Level + 1 : Level;
            // Each tier covers three levels. Next level 1 to 3 is tier 1, 4 to 6 is tier 2, up to
            // 22 to 24 at tier 8. Level 25 alone uses tier 9.
            Tier = service == SmithService.Reforge
                ? (NextLevel == 25 ? 9 : (NextLevel - 1) / 3 + 1) : 0;
            StoneId = Tier > 0 ? WeaponForging.StoneId(Tier) : null;
            // Within a tier the stone count rises 2, 4, 6. For example, next level 4 costs 2
            // stones, 24 costs 6, and 25 costs a single tier-9 stone.
            Stones = Tier == 9 ? 1 : (Tier > 0 ? ((NextLevel - 1) % 3 + 1) * 2 : 0);
            // Reforge to level 1 costs 18 copper and to level 25 costs 210. A repair at durability
            // 63 and level 3 costs 41/5 + 6 = 14, and a weapon already at 100 still costs at least
            // 1.
            Coins = service == SmithService.Reforge ? 10 + NextLevel * 8 : Math.Max(1, (100 - Durability + 4) / 5 + Level * 2);
            BeforeDamage = WeaponForging.Damage(item);
            AfterDamage = service == SmithService.Reforge ? WeaponForging.DamageAt(item, NextLevel) : WeaponForging.DamageAt(item, Level);
            // Reforge needs level below 25. Repair needs durability below 100, and any other
            // service is never available.
            Available = WeaponForging.IsWeapon(item) && (service == SmithService.Reforge ? Level < 25
                : service == SmithService.Repair && Durability < 100);
        }
    }

    /// <summary>The merchant-side logic of the blacksmith: weapons currently carried or worn, the
    /// per-service price, atomic payment and weapon stat changes. Fees are paid in
    /// <c>core:copper_coin</c> only.</summary>
    public static class BlacksmithService
    {
        public const string CurrencyId = "core:copper_coin";

        /// <summary>Every weapon in reach: the equipped one, an equipped off-hand weapon and the ones
        /// carried in the given containers.</summary>
        public static System.Collections.Generic.List<Item> Weapons(System.Collections.Generic.IReadOnlyList<Assets.Project.Items.Scripts.Inventory.Inventory> containers, EquipmentContainer equipment)
        {
            // Equipped main hand first, then the off-hand. The Contains check keeps a weapon that
            // is both worn and stored from being listed twice.
            var result = new System.Collections.Generic.List<Item>();
            Item main = equipment?.GetEquippedItem(EquipmentSlot.Weapon);
            if (WeaponForging.IsWeapon(main)) result.Add(main);
            Item off = equipment?.OffHandWeapon;
            if (WeaponForging.IsWeapon(off)) result.Add(off);
            if (containers != null) foreach (var container in containers) foreach (Item item in container.Items)
                if (WeaponForging.IsWeapon(item) && !result.Contains(item)) result.Add(item);
            return result;
        }

        /// <summary>
        /// The stone count is skipped when the quote needs none, so repairs check only copper.
        /// </summary>
        public static bool CanPay(SmithQuote quote, System.Collections.Generic.IReadOnlyList<Assets.Project.Items.Scripts.Inventory.Inventory> containers) =>
            quote.Available && MerchantTrade.Count(containers, CurrencyId, true) >= quote.Coins &&
            (quote.Stones == 0 || MerchantTrade.Count(containers, quote.StoneId, true) >= quote.Stones);

        /// <summary>Pays for <paramref name="quote"/> and applies it to the weapon atomically, refusing
        /// (with a message) when the weapon moved, the price changed, or the purse ran dry.</summary>
        public static bool TryService(System.Collections.Generic.IReadOnlyList<Assets.Project.Items.Scripts.Inventory.Inventory> containers, EquipmentContainer equipment, Item weapon, SmithQuote quote, out string message)
        {
            message = "Choose a weapon available for this service.";
            // The quote must describe this exact weapon in its current state. A changed level or
            // durability rejects it with the default message.
            if (containers == null || !quote.Available || !WeaponForging.IsWeapon(weapon) ||
                quote.InstanceId != weapon.instanceId || quote.Level != WeaponForging.Level(weapon) || quote.Durability != weapon.durability) return false;
            // Rebuilding the quote from the live weapon rejects a stale price whose costs or stone
            // type no longer match.
            SmithQuote current = new SmithQuote(weapon, quote.Service);
            if (!current.Available || current.Coins != quote.Coins || current.Stones != quote.Stones || current.StoneId != quote.StoneId) return false;
            // Taken before the transaction, so the check inside can notice the weapon being
            // unequipped in the meantime.
            bool equipped = IsHeld(equipment, weapon);
            string failure = "You no longer have the weapon.";
            // failure is reassigned before each step, so a rejected transaction reports the step
            // that failed. A carried weapon is changed through its entry in the transaction's
            // slots, while a worn one is not in them and goes to the second callback instead.
            bool changed = Assets.Project.Items.Scripts.Inventory.Inventory.TryTransaction(containers, slots =>
            {
                Item carried = null;
                // The weapon is matched by reference in the live containers, and the entry at the
                // same index in slots is taken.
                for (int m = 0; m < containers.Count; m++) for (int n = 0; n < containers[m].Capacity; n++)
                    if (containers[m].GetItemAt(n) == weapon) carried = slots[m][n];
                if (!equipped && carried == null) return false;
                if (equipped && !IsHeld(equipment, weapon)) return false;
                failure = "Not enough copper coins.";
                if (!Consume(slots, CurrencyId, quote.Coins)) return false;
                failure = $"{WeaponForging.StoneName(quote.Tier)} missing: you need {quote.Stones}.";
                if (quote.Stones > 0 && !Consume(slots, quote.StoneId, quote.Stones)) return false;
                if (carried != null) Apply(carried, quote);
                return true;
            }, () => { if (equipped) Apply(weapon, quote); });
            // Only a worn weapon triggers the equipment change notice.
            if (changed && equipped) equipment.NotifyItemChanged();
            message = changed ? (quote.Service == SmithService.Reforge
                ? $"{WeaponForging.Name(weapon)} reforged! Damage {quote.BeforeDamage} → {quote.AfterDamage}."
                : $"{WeaponForging.Name(weapon)} repaired. Durability restored to 100%.") : failure;
            return changed;
        }
        static bool IsHeld(EquipmentContainer equipment, Item weapon) =>
            equipment != null && weapon != null && (equipment.GetEquippedItem(EquipmentSlot.Weapon) == weapon || equipment.OffHandWeapon == weapon);

        /// <summary>
        /// Repair keeps the level (its NextLevel equals Level), and both services restore
        /// durability to 100 with no wear.
        /// </summary>
        static void Apply(Item item, SmithQuote quote) { item.reinforcementLevel = quote.NextLevel; item.durability = 100; item.wear = 0; }

        /// <summary>
        /// Takes from stacks in container order and clears any stack it empties. For example, 30
        /// coins from stacks of 20 and 25 clears the first and leaves 15. It returns false if the
        /// stacks together fall short.
        /// </summary>
        static bool Consume(System.Collections.Generic.List<Item[]> containers, string id, int quantity)
        {
            foreach (Item[] container in containers) for (int i = 0; i < container.Length && quantity > 0; i++)
            {
                Item item = container[i];
                // Equipped items are never spent as payment.
                if (item?.data == null || item.data.Id != id || item.isEquipped) continue;
                int take = Math.Min(quantity, item.quantity);
                quantity -= take; item.quantity -= take;
                if (item.quantity == 0) container[i] = null;
            }
            return quantity == 0;
        }
    }
}
