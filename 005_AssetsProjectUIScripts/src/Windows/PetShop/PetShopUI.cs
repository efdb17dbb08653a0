/*
 * Runs a UI Toolkit window where the player adopts, revives, swaps and trains the pets a keeper
 * NPC offers. The NPC opens it through a static hook that Awake sets. Show checks the managers and
 * the player's distance, then subscribes to the player's inventory containers and the pet
 * manager's Changed event. Those events only raise a dirty flag, which Update consumes at most
 * once per frame. Refresh compares a text signature of roster, balance, selection and pouch so
 * that it rebuilds the row list only when something shown has changed, and ShowDetail rewires the
 * action buttons and the detailOrder list that keyboard and gamepad navigation follow.
 */
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using System;
using System.Collections.Generic;
using System.Text;
using Assets.Project.Items.Scripts;
using Assets.Project.Items.Scripts.Inventory;
using Assets.Project.NPCs.Scripts;
using Assets.Project.Pets.Scripts;
using Assets.Project.UI.Scripts.Windows.Common;
using Assets.Project.Core.Scripts;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Localization;
using Assets.Project.Core.Scripts.Settings;

namespace Assets.Project.UI.Scripts.Windows.PetShop
{
    // Vende e treina companheiros de combate na casa de animais.
    [RequireComponent(typeof(UIDocument))]
    public sealed class PetShopUI : MonoBehaviour
    {
        VisualElement root, window, petList, stats;
        ScrollView   petScroll;
        Button       primary, secondary, training;
        /// <summary>
        /// Modal sheet used for training; while it reports BlocksInput, Update hands the frame to
        /// it and skips the window's own gamepad shortcuts and hints.
        /// </summary>
        DetailsSheet details;
        /// <summary>
        /// Result of the last training attempt in this visit, kept so the sheet can show it again
        /// after it rebuilds; OpenTraining clears it.
        /// </summary>
        string       trainingMessage;
        bool         trainingSuccess;

        PetKeeperNpc       npc;
        PetKeeperDefinition keeper;
        PetManager          manager;
        Transform           player;

        PetDefinition selected;
        /// <summary>
        /// Raised by container and manager change events, and consumed by Update so that a burst of
        /// events costs one Refresh.
        /// </summary>
        bool          refreshPending;
        /// <summary>
        /// Replaced on every ShowDetail; the button click handlers and the gamepad West/North
        /// shortcuts invoke whatever closure is current at that moment.
        /// </summary>
        Action        primaryAction, secondaryAction;
        /// <summary>
        /// Same order as the children of petList; each row's userData holds its PetDefinition,
        /// which Select and RowFor match against.
        /// </summary>
        readonly List<Button> rows = new List<Button>();
        /// <summary>
        /// Detail buttons in vertical navigation order: primary if enabled, secondary if shown,
        /// then training if shown.
        /// </summary>
        readonly List<Button> detailOrder = new List<Button>();
        /// <summary>
        /// Kept so that Hide unsubscribes exactly the containers Show subscribed to.
        /// </summary>
        List<Assets.Project.Items.Scripts.Inventory.Inventory> containers = new List<Assets.Project.Items.Scripts.Inventory.Inventory>();

        /// <summary>
        /// Only the latest pending focus request may run; FocusSoon pauses the previous one.
        /// </summary>
        IVisualElementScheduledItem focusRequest;
        /// <summary>
        /// Last input mode and controller family drawn in the hint bar, compared by UpdateHints to
        /// skip redrawing.
        /// </summary>
        bool hintsGamepad; GamepadFamily hintsFamily;
        string hintsSignature;
        /// <summary>
        /// Gamepad input is ignored on the frame Show ran, so the same press that opened the window
        /// cannot also act on it, for example East closing it at once.
        /// </summary>
        int openedFrame;

        /// <summary>
        /// Name of the last focused detail button, so moving Right from the list returns to it;
        /// cleared whenever the selection changes.
        /// </summary>
        string rememberedDetail;
        /// <summary>
        /// Signature of the last full rebuild; null forces the next Refresh to rebuild.
        /// </summary>
        string shownSignature;

        public bool IsVisible { get; private set; }

        void Awake()  { PetKeeperNpc.OpenShop = Show; }
        /// <summary>
        /// Clears the hook only if it still points at this instance's Show, so a hook registered by
        /// another instance is left in place.
        /// </summary>
        void OnDestroy() { if (PetKeeperNpc.OpenShop == (Func<PetKeeperNpc, bool>)Show) PetKeeperNpc.OpenShop = null; }

        void Start()
        {
            root       = GetComponent<UIDocument>().rootVisualElement;
            window     = root.Q("PetShopWindow");
            petScroll  = root.Q<ScrollView>("PetList");
            // Rows go into the scroll view's content container, not into the scroll view itself.
            petList    = petScroll.contentContainer;
            ShopNavigation.ConfigureScroll(petScroll);
            stats      = root.Q("Stats");
            primary    = root.Q<Button>("Primary");
            secondary  = root.Q<Button>("Secondary");
            training   = root.Q<Button>("Training");
            training.clicked += OpenTraining;
            details    = new DetailsSheet(root);

            window.style.display = DisplayStyle.None;
            // The root itself takes no pointer events; elements inside the window still can.
            root.pickingMode = PickingMode.Ignore;
            root.Q<Button>("Close").clicked += Hide;
            // The handlers read the action fields at click time, so ShowDetail can swap actions
            // without resubscribing.
            primary.clicked   += () => primaryAction?.Invoke();
            secondary.clicked += () => secondaryAction?.Invoke();
            // Trickle-down lets OnNavigate see a move before the focused element does and replace
            // the default navigation.
            window.RegisterCallback<NavigationMoveEvent>(OnNavigate, TrickleDown.TrickleDown);
            window.RegisterCallback<FocusInEvent>(e =>
            {
                if (!(e.target is Button element)) return;
                // Only buttons in detailOrder are remembered; a focused list row leaves
                // rememberedDetail unchanged.
                if (detailOrder.Contains(element)) rememberedDetail = element.name;
                ShopNavigation.Reveal(element);
            });
        }

        /// <summary>
        /// Returns false when the window cannot open, leaving the caller's state untouched.
        /// </summary>
        public bool Show(PetKeeperNpc keeperNpc)
        {
            if (window == null || keeperNpc == null || keeperNpc.definition == null ||
                InventoryManager.Instance == null) return false;
            if (PetManager.Instance == null)
            {
                Debug.LogWarning("[Pets] Sem PetManager na cena: rode 'Bread And Blades > Pets > Gerar pets e Marola' (põe o sistema no GameplayRig).");
                return false;
            }

            UIManager.Instance?.CloseAllUI();

            npc = keeperNpc; keeper = keeperNpc.definition; manager = PetManager.Instance;
            var playerObject = GameObject.FindGameObjectWithTag("Player");
            player = playerObject != null ? playerObject.transform : null;
            // Opening allows 0.3 beyond the interaction radius while Update closes only beyond
            // 0.8, so slight drift does not close the window; with radius 2 it opens within 2.3
            // and stays open up to 2.8.
            if (player == null || Vector3.Distance(player.position, npc.transform.position) > npc.InteractionRadius + 0.3f)
                return false;

            containers = PetPayment.PlayerContainers(InventoryManager.Instance);
            foreach (var container in containers) container.OnContainerChanged += MarkDirty;
            manager.Changed += MarkDirty;

            root.Q<Label>("KeeperName").text = keeper.displayName;
            root.Q<Label>("Profession").text = keeper.profession.ToUpperInvariant();
            // Falls back to one of the keeper's random greetings when the conversation context
            // gives none.
            root.Q<Label>("Greeting").text   = NpcConversationContext.Greeting(npc, keeper.displayName)
                                               ?? keeper.RandomGreeting();
            if (keeper.portrait != null)
                root.Q("Portrait").style.backgroundImage = new StyleBackground(keeper.portrait);

            // Prefers the pet currently active in the roster if the keeper lists it, otherwise the
            // first listable pet; selected stays null if none can be listed.
            selected = null;
            foreach (var pet in keeper.pets)
                if (manager.CanList(pet) && manager.Roster.ActiveId == pet.Id) selected = pet;
            if (selected == null) selected = keeper.pets.Find(pet => manager.CanList(pet));

            IsVisible = true;
            openedFrame = Time.frameCount;
            refreshPending = false;
            rememberedDetail = null;
            petScroll.scrollOffset = Vector2.zero;
            // Clearing the signature makes the Refresh below do a full rebuild even if nothing
            // changed since the last visit.
            shownSignature = null;
            window.style.display = DisplayStyle.Flex;
            Feedback("Pay with your copper coin balance.");
            Refresh();
            UpdateHints(force: true);
            // Focus is deferred; see FocusSoon.
            FocusSoon(RowFor(selected));
            UIManager.Instance?.RefreshUIState();
            return true;
        }

        public void Hide()
        {
            details?.Close();
            focusRequest?.Pause();
            // Unsubscribes before clearing so no handler is left pointing at this window.
            foreach (var container in containers) container.OnContainerChanged -= MarkDirty;
            containers.Clear();
            if (manager != null) manager.Changed -= MarkDirty;
            manager = null; IsVisible = false; npc = null;
            if (window != null) window.style.display = DisplayStyle.None;
            UIManager.Instance?.RefreshUIState();
        }

        void OnDisable()
        {
            // Closing on disable also drops the event subscriptions Show made.
            if (IsVisible) Hide();
        }

        void MarkDirty() => refreshPending = true;

        void Update()
        {
            // Every check below runs only while the window is open.
            if (!IsVisible) return;

            // Gerência corrompida ou distância perdida fecham sem aplicar nada.
            if (npc == null || player == null || manager == null || !npc.CanInteract() ||
                Vector3.Distance(player.position, npc.transform.position) > npc.InteractionRadius + 0.8f)
            {
                Hide(); return;
            }

            // Reconstrói uma vez, nunca quadro a quadro: só quando algo realmente mudou.
            if (refreshPending)
            {
                refreshPending = false;
                Refresh();
            }

            // The sheet consumes input while open; hints are not updated on these frames.
            if (details.BlocksInput) { details.Update(); return; }

            var pad = Gamepad.current;
            if (pad != null && Time.frameCount > openedFrame)
            {
                // Any pressed button marks the gamepad as the device in use, so UpdateHints
                // switches to controller chips; the loop stops at the first press.
                foreach (var control in pad.allControls)
                    if (control is ButtonControl b && b.wasPressedThisFrame)
                    { InputDeviceTracker.Report(true, pad); break; }

                if (pad.buttonEast.wasPressedThisFrame) { Hide(); return; }
                // Left shoulder sends focus back to the selected pet's row.
                if (pad.leftShoulder.wasPressedThisFrame)  FocusSoon(RowFor(selected));
                if (pad.rightShoulder.wasPressedThisFrame && selected != null) { OpenTraining(); return; }
                // West and North run the current actions only when their buttons are usable,
                // matching what a click could do.
                if (pad.buttonWest.wasPressedThisFrame  && primary.enabledSelf)   primaryAction?.Invoke();
                if (pad.buttonNorth.wasPressedThisFrame && secondary.enabledSelf
                    && secondary.style.display != DisplayStyle.None) secondaryAction?.Invoke();
            }

            // Cheap on most frames because UpdateHints returns early when nothing it shows has
            // changed.
            UpdateHints(false);
        }

        // Tudo que pode mudar a tela.
        string Signature()
        {
            // Health is not part of the signature; its changes reach the screen through
            // UpdateStatusOnly instead. With active id wolf, balance 120, selected wolf, an empty
            // pouch and one owned, awake record, the result is "wolf|120|wolf|0|wolfTrueFalse".
            var roster = manager.Roster;
            var builder = new StringBuilder();
            builder.Append(roster.ActiveId).Append('|').Append(manager.Balance()).Append('|')
                   .Append(selected != null ? selected.Id : "");
            builder.Append('|').Append(PetLoot.Count(manager.Pouch));
            foreach (var upgrade in roster.Records)
            {
                // Each record contributes its id, owned and fainted flags, then its upgrade ids
                // separated by commas.
                builder.Append('|').Append(upgrade.id).Append(upgrade.owned).Append(upgrade.fainted);
                if (upgrade.upgrades != null)
                    foreach (var id in upgrade.upgrades) builder.Append(',').Append(id);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Rebuilds the rows and the detail panel when the signature changed, then restores focus,
        /// since clearing the list destroys the focused button.
        /// </summary>
        void Refresh()
        {
            if (keeper == null || manager == null) return;
            var roster = manager.Roster;
            var signature = Signature();

            // Unchanged signature means only the status line can have changed, such as live
            // health.
            if (signature == shownSignature) { UpdateStatusOnly(roster); return; }
            shownSignature = signature;

            // Focus is captured by name and by detailOrder index before the buttons it refers to
            // are replaced.
            var focused = root.panel?.focusController.focusedElement as Button;
            var focusedName = focused != null ? focused.name : null;
            var focusedDetail = focused != null ? detailOrder.IndexOf(focused) : -1;

            root.Q<Label>("Balance").text = string.Format("{0} copper coins", manager.Balance());

            rows.Clear();
            petList.Clear();
            foreach (var pet in keeper.pets)
            {
                if (!manager.CanList(pet)) continue;

                // The Pet_ prefix plus id gives the row a stable name, so focus can be found again
                // by name after the next rebuild.
                var row = new Button { name = "Pet_" + pet.Id, userData = pet };
                row.AddToClassList("petshop-row");

                var icon = new VisualElement { pickingMode = PickingMode.Ignore };
                icon.AddToClassList("petshop-row-icon");
                if (pet.portrait != null) icon.style.backgroundImage = new StyleBackground(pet.portrait);
                row.Add(icon);

                var text = new VisualElement { pickingMode = PickingMode.Ignore };
                text.AddToClassList("petshop-row-text");
                var name = new Label(pet.displayName) { pickingMode = PickingMode.Ignore };
                name.AddToClassList("petshop-row-name");
                var species = new Label(pet.species) { pickingMode = PickingMode.Ignore };
                species.AddToClassList("petshop-row-species");
                text.Add(name); text.Add(species);
                row.Add(text);

                var tag = new Label(TagText(pet, out var tagClass)) { pickingMode = PickingMode.Ignore };
                tag.AddToClassList("petshop-row-tag");
                tag.AddToClassList(tagClass);
                row.Add(tag);

                row.EnableInClassList("is-selected", pet == selected);

                // O clicked cobre pointer e o que o bridge faz com aceitar. A seleção fica por
                // FocusInEvent para abrir também quando foco chega por setas/gamepad.
                row.clicked += () => { Select(pet); FocusSoon(DetailTarget()); };
                // Selecting on focus-in makes keyboard and gamepad movement through the list
                // update the details as well.
                row.RegisterCallback<FocusInEvent>(_ => Select(pet));

                rows.Add(row); petList.Add(row);
            }

            ShowDetail(roster);

            // With the training sheet open, its content is rebuilt instead and focus stays inside
            // it.
            if (details.IsOpen) { details.Refresh(); return; }
            if (string.IsNullOrEmpty(focusedName)) return;
            var restored = root.Q<Button>(focusedName);
            // Restore order: the same button by name if still usable, else the detail button at
            // the same index clamped to the new list, else the selected row. For example, focus on
            // training at index 2 with only two detail buttons left lands on index 1.
            FocusSoon(ShopNavigation.Available(restored) ? restored
                : (focusedDetail >= 0 && detailOrder.Count > 0
                    ? detailOrder[Mathf.Min(focusedDetail, detailOrder.Count - 1)] : RowFor(selected)));
        }

        /// <summary>
        /// Rewrites only the status text for an owned, non-fainted selection, leaving buttons and
        /// style classes as ShowDetail set them.
        /// </summary>
        void UpdateStatusOnly(PetRoster roster)
        {
            var pet = selected;
            if (pet == null || !roster.Owns(pet.Id) || roster.IsFainted(pet.Id)) return;
            var max = roster.MaxHealth(pet.Id, pet.maxHealth);
            var current = HealthNow(pet, roster);
            root.Q<Label>("PetStatus").text = roster.ActiveId == pet.Id
                ? string.Format("With you — health {0}/{1}. {2}",
                    Mathf.CeilToInt(current), Mathf.CeilToInt(max), PouchLine(pet, roster))
                : string.Format("Resting at the Critter House — health {0}/{1}.",
                    Mathf.CeilToInt(current), Mathf.CeilToInt(max));
        }

        /// <summary>
        /// Checks run in order: not owned shows the adoption price, then fainted, then active, then
        /// resting; tagClass picks the matching style.
        /// </summary>
        string TagText(PetDefinition pet, out string tagClass)
        {
            var roster = manager.Roster;
            if (!roster.Owns(pet.Id))
            {
                tagClass = "petshop-tag--price";
                var price = manager.AdoptionPrice(pet);
                // A price of zero is shown as free adoption rather than 0 cc.
                return price == 0 ? "Free adoption" : price + " cc";
            }
            if (roster.IsFainted(pet.Id)) { tagClass = "petshop-tag--fainted"; return "Fainted"; }
            if (roster.ActiveId == pet.Id) { tagClass = "petshop-tag--with";   return "With you"; }
            tagClass = "petshop-tag--resting"; return "Resting";
        }

        void Select(PetDefinition pet)
        {
            // Ignoring a repeat of the current pet keeps a row's focus-in from wiping
            // rememberedDetail.
            if (pet == null || selected == pet) return;
            selected = pet;
            rememberedDetail = null;
            // The selection is part of the signature, so storing it now keeps the next Refresh
            // from rebuilding the rows, and with them the focused row, only because the selection
            // moved.
            shownSignature = Signature();
            // Highlights the new row by class toggles instead of rebuilding the list.
            foreach (var row in rows) row.EnableInClassList("is-selected", row.userData == pet);
            ShowDetail(manager.Roster);
        }

        void ShowDetail(PetRoster roster)
        {
            // Rebuilt from scratch below, since each pet state shows a different set of buttons.
            detailOrder.Clear();
            var pet = selected; 
            bool has = pet != null;

            root.Q("PetPortrait").style.backgroundImage = has && pet.portrait != null
                ? new StyleBackground(pet.portrait) : StyleKeyword.None;
            root.Q<Label>("PetName").text          = has ? pet.displayName : "";
            root.Q<Label>("PetSpecies").text       = has ? pet.species.ToUpperInvariant() : "";
            root.Q<Label>("PetPersonality").text   = has && !string.IsNullOrEmpty(pet.personality)
                                                     ? "“" + pet.personality + "”" : "";
            root.Q<Label>("PetDescription").text   = has ? pet.description : "";
            var status = root.Q<Label>("PetStatus");
            status.RemoveFromClassList("is-good"); status.RemoveFromClassList("is-bad");

            BuildStats(pet);

            // Actions and secondary visibility are reset first so no closure from the previous pet
            // can survive into the new state.
            primaryAction = null; secondaryAction = null;
            secondary.style.display = DisplayStyle.None;
            training.style.display  = has && keeper.upgrades.Count > 0 ? DisplayStyle.Flex : DisplayStyle.None;

            if (!has) { primary.SetEnabled(false); return; }

            bool owned   = roster.Owns(pet.Id), fainted = roster.IsFainted(pet.Id), active = roster.ActiveId == pet.Id;
            var max = roster.MaxHealth(pet.Id, pet.maxHealth);
            var now = HealthNow(pet, roster);

            // Exactly one of four states applies: for sale, fainted, with the player, or resting.
            if (!owned)
            {
                status.text = "For sale — lives in a room of the Critter House.";
                var price = manager.AdoptionPrice(pet);
                primary.text = price == 0 ? "Adopt — free" : $"Adopt — {price} cc";
                // Disabled when the balance is below the price, which also drops the button from
                // detailOrder.
                primary.SetEnabled(manager.Balance() >= price);
                // Adoption and revival pass celebrate as true, so a success plays the NPC's
                // celebration instead of a thank-you.
                primaryAction = () => Act(manager.TryAdopt(pet, out var message), message, true);
            }
            else if (fainted)
            {
                status.text = "Fainted. Marola looks after it until you pay for the herbal tea.";
                status.AddToClassList("is-bad");
                primary.text = $"Revive — {pet.reviveCost} cc";
                primary.SetEnabled(manager.Balance() >= pet.reviveCost);
                primaryAction = () => Act(manager.TryRevive(pet, out var message), message, true);
            }
            else if (active)
            {
                status.text = string.Format("With you — health {0}/{1}. {2}",
                    Mathf.CeilToInt(now), Mathf.CeilToInt(max), PouchLine(pet, roster));
                status.AddToClassList("is-good");
                primary.text = "It's with you";
                // The primary button is disabled here, so the secondary button becomes the first
                // detail target.
                primary.SetEnabled(false);
                secondary.text = "Leave it resting";
                secondary.style.display = DisplayStyle.Flex;
                secondary.SetEnabled(true);
                // Passing null as the id makes no pet active, sending this one to rest.
                secondaryAction = () => Act(manager.TrySetActive(null, out var message), message, false);
            }
            else
            {
                status.text = string.Format("Resting at the Critter House — health {0}/{1}.",
                    Mathf.CeilToInt(now), Mathf.CeilToInt(max));
                primary.text = "Take it with me";
                primary.SetEnabled(true);
                primaryAction = () => Act(manager.TrySetActive(pet.Id, out var message), message, false);
            }

            if (primary.enabledSelf) detailOrder.Add(primary);
            if (secondary.style.display != DisplayStyle.None) detailOrder.Add(secondary);
            if (training.style.display != DisplayStyle.None)
            {
                // Counts only offers with an upgrade id, so three offers with one null entry give
                // a total of 2.
                var learned = 0; var total = 0;
                foreach (var offer in keeper.upgrades)
                {
                    if (offer == null || string.IsNullOrEmpty(offer.upgradeId)) continue;
                    total++;
                    if (roster.HasUpgrade(pet.Id, offer.upgradeId)) learned++;
                }
                // The learned count is shown only for owned pets; unowned pets see the plain
                // label.
                training.text = owned ? $"Training  {learned}/{total}" : "Training";
                detailOrder.Add(training);
            }
            // Button states have changed, so the hint chips may need new labels.
            UpdateHints(false);
        }

        /// <summary>
        /// Uses the live companion's health when the spawned companion is this pet, otherwise the
        /// stored roster value.
        /// </summary>
        float HealthNow(PetDefinition pet, PetRoster roster)
        {
            var companion = manager.Companion;
            return companion != null && companion.Definition == pet ? companion.Health : roster.Health(pet.Id, pet.maxHealth);
        }

        string PouchLine(PetDefinition pet, PetRoster roster)
        {
            // The pouch line applies only to pets that have the courier upgrade; others get an
            // empty string.
            if (!roster.HasUpgrade(pet.Id, "core:courier")) return "";
            var count = PetLoot.Count(manager.Pouch);
            return count > 0 ? $"Pouch: {count} find(s)." : "Pouch empty.";
        }

        // Barras de quatro valores derivados do PetDefinition.
        void BuildStats(PetDefinition pet)
        {
            stats.Clear();
            if (pet == null) return;
            AddStat("HEALTH", pet.maxHealth / pet.damageTaken, 25f);
            AddStat("SPEED", pet.runSpeed - 3f,                0.6f);
            AddStat("ATTACK", pet.attackDamage / pet.attackInterval, 2f);
            AddStat("SWIMMING", pet.swimSpeed - 1.5f,          0.6f);
        }

        void AddStat(string label, float value, float perPip)
        {
            var stat = new VisualElement { pickingMode = PickingMode.Ignore };
            stat.AddToClassList("petshop-stat");
            var text = new Label(label) { pickingMode = PickingMode.Ignore };
            text.AddToClassList("petshop-stat-label");
            stat.Add(text);
            var pips = new VisualElement { pickingMode = PickingMode.Ignore };
            pips.AddToClassList("petshop-stat-pips");
            // Pips are value divided by the per-pip step, rounded and clamped to 1–5; maxHealth
            // 100 with damageTaken 1 lights 4, runSpeed 4.2 lights 2, and any negative value still
            // lights 1.
            var lit = Mathf.Clamp(Mathf.RoundToInt(value / Mathf.Max(0.01f, perPip)), 1, 5);
            for (var i = 0; i < 5; i++)
            {
                var pip = new VisualElement { pickingMode = PickingMode.Ignore };
                pip.AddToClassList("petshop-pip");
                pip.EnableInClassList("is-on", i < lit);
                pips.Add(pip);
            }
            stat.Add(pips);
            stats.Add(stat);
        }

        // ----- treinamento ----------------------------------------------------
        void OpenTraining()
        {
            // Does nothing if the sheet is already open, so the right-shoulder shortcut cannot
            // stack sheets.
            if (!IsVisible || selected == null || manager == null || keeper.upgrades.Count == 0
                || details.IsOpen) return;
            var pet = selected;
            trainingMessage = null;
            // The keeper name goes through Loc.T before being upper-cased for the title;
            // BuildTraining is passed as the content builder with the pet captured.
            details.Open("TRAINING WITH " + Loc.T(keeper.displayName).ToUpperInvariant(), pet.displayName,
                         null, pet.portrait != null ? new StyleBackground(pet.portrait) : (StyleBackground?)null, true,
                         sheet => BuildTraining(sheet, pet, manager.Roster));
        }

        void BuildTraining(DetailsSheet sheet, PetDefinition pet, PetRoster roster)
        {
            bool owned = roster.Owns(pet.Id);
            sheet.Paragraph(owned
                ? $"Copper coins on you: {manager.Balance()}. Each training applies only to {pet.displayName}."
                : $"Adopt {pet.displayName} to train them.", "ds-muted");
            // Mensagem persistente do último treino nesta mesma visita.
            if (!string.IsNullOrEmpty(trainingMessage)) sheet.Paragraph(trainingMessage, trainingSuccess ? "ds-good" : "ds-bad");
            // Each offer's label is chosen in priority order: learned, unowned (price only),
            // missing prerequisite (names it), else train with its cost.
            string reason = null;
            foreach (var offer in keeper.upgrades)
            {
                if (offer == null || string.IsNullOrEmpty(offer.upgradeId)) continue;
                bool learned = roster.HasUpgrade(pet.Id, offer.upgradeId);
                var required = PetUpgrades.Requirement(offer.upgradeId);
                bool valid = roster.CanTrain(pet.Id, offer.upgradeId, out reason);
                string button;
                if (learned) button = "Learned";
                else if (!owned) button = offer.cost + " cc";
                else if (required.Length > 0 && !roster.HasUpgrade(pet.Id, required))
                    button = "Before: " + (keeper.Upgrade(required)?.displayName ?? required);
                else button = $"Train — {offer.cost} cc";
                // Copies the loop variable so each row's callback trains its own offer.
                var captured = offer;
                sheet.ActionRow("Train_" + offer.upgradeId, offer.displayName, offer.description,
                    button, valid && manager.Balance() >= offer.cost, learned,
                    () => Act(manager.TryTrain(pet, captured.upgradeId, captured.cost,
                                               captured.displayName, out var message), message, false));
            }
        }

        /// <summary>
        /// Shared result handler for adopt, revive, swap and train: it reports the message, has the
        /// NPC react, and redraws immediately.
        /// </summary>
        void Act(bool success, string message, bool celebrate)
        {
            // The message is stored only while the sheet is open, so the rebuilt sheet can show
            // it.
            if (details.IsOpen) { trainingMessage = message; trainingSuccess = success; }
            Feedback(message, success ? 1 : -1);
            if (success) { if (celebrate) npc?.Celebrate(); else npc?.Thank(); }
            else Sfx.Play2D("core:ui_error");
            // Clearing the signature forces a full rebuild now, and clearing the flag stops the
            // Changed event the action raised from causing a second Refresh next frame.
            refreshPending = false; shownSignature = null; Refresh();
        }

        Button RowFor(PetDefinition pet)
        {
            // Falls back to the first row, or null when no pet is listed.
            foreach (var row in rows) if (row.userData == pet) return row;
            return rows.Count > 0 ? rows[0] : null;
        }

        Button DetailTarget()
        {
            var available = string.IsNullOrEmpty(rememberedDetail) ? null : root.Q<Button>(rememberedDetail);
            // Prefers the remembered detail button if still usable, then a step into detailOrder
            // from no current element, then the selected row.
            return ShopNavigation.Available(available) ? available : ShopNavigation.Step(detailOrder, null, 1) ?? RowFor(selected);
        }

        /// <summary>
        /// Up and Down move within the current column, Right goes from the list to the details and
        /// Left back; focus outside both columns goes to the selected row.
        /// </summary>
        void OnNavigate(NavigationMoveEvent e)
        {
            if (!IsVisible) return;
            var focusedElement = root.panel?.focusController.focusedElement as Button;
            var rowIndex = focusedElement == null ? -1 : rows.IndexOf(focusedElement);
            var detailIndex = focusedElement == null ? -1 : detailOrder.IndexOf(focusedElement);
            bool previous = e.direction == NavigationMoveEvent.Direction.Up;
            bool next = e.direction == NavigationMoveEvent.Direction.Down;
            Button target = null;
            if (rowIndex >= 0)
            {
                if (previous || next) target = ShopNavigation.Step(rows, focusedElement, previous ? -1 : 1);
                else if (e.direction == NavigationMoveEvent.Direction.Right) target = DetailTarget();
            }
            else if (detailIndex >= 0)
            {
                if (previous || next) target = ShopNavigation.Step(detailOrder, focusedElement, previous ? -1 : 1);
                else if (e.direction == NavigationMoveEvent.Direction.Left) target = RowFor(selected);
            }
            else target = RowFor(selected);
            if (ShopNavigation.Available(target)) target.Focus();
            // Default navigation is blocked for any real direction even when no target was usable,
            // so focus cannot leave the two columns.
            if (e.direction != NavigationMoveEvent.Direction.None) { e.StopPropagation(); e.PreventDefault(); }
        }

        /// <summary>
        /// Negative kind styles the line as an error, positive as success, zero as neutral.
        /// </summary>
        void Feedback(string message, int kind = 0)
        {
            var label = root.Q<Label>("Feedback");
            label.text = message;
            label.EnableInClassList("is-error", kind < 0); label.EnableInClassList("is-success", kind > 0);
        }

        // Só depois do frame que conclui a abertura: o click/navigation de quem pediu a compra
        // não reencontra esta janela com foco e fecha na mesma resposta.
        void FocusSoon(Button button)
        {
            focusRequest?.Pause();
            // Visibility and availability are checked when the delayed call runs, not when it is
            // requested.
            focusRequest = root.schedule.Execute(() =>
            {
                if (IsVisible && ShopNavigation.Available(button)) { button.Focus(); ShopNavigation.Reveal(button); }
            });
            focusRequest.ExecuteLater(30);
        }

        // Uma troca de Switch para Xbox refaz os chips sem reabrir a janela. A assinatura cobre
        // tipo de controle, botões disponíveis e estado visível da página atual.
        void UpdateHints(bool force)
        {
            bool gamepad = InputDeviceTracker.UsingGamepad && InputDeviceTracker.LastGamepad != null;
            var family = gamepad ? GamepadFamilies.Of(InputDeviceTracker.LastGamepad) : default;
            // Covers every button state the chips depend on, so an enabled or label change redraws
            // them.
            var signature = $"{primary.enabledSelf}|{primary.text}|{secondary.enabledSelf}|{secondary.style.display}|{training.style.display}";
            if (!force && gamepad == hintsGamepad && family == hintsFamily && signature == hintsSignature) return;
            hintsSignature = signature;
            hintsGamepad = gamepad; hintsFamily = family;

            var bar = root.Q("Hints");
            bar.Clear();
            // Keyboard mode shows one fixed line of hints instead of chips.
            if (!gamepad)
            {
                bar.Add(new Label("Arrows / Tab: navigate   •   Enter: select / confirm   •   Esc: exit")
                        { name = "KeyboardHints" });
                return;
            }
            AddHint(bar, GamepadButtonHint.LeftShoulder, "List", family);
            if (training.style.display != DisplayStyle.None) AddHint(bar, GamepadButtonHint.RightShoulder, "Training", family);
            AddHint(bar, GamepadButtonHint.South, "Confirm", family);
            // Labels the chip with the text before the dash, so "Adopt — 50 cc" becomes "Adopt".
            if (primary.enabledSelf) AddHint(bar, GamepadButtonHint.West, primary.text.Split('—')[0].Trim(), family);
            if (secondary.enabledSelf && secondary.style.display != DisplayStyle.None)
                AddHint(bar, GamepadButtonHint.North, "Rest", family);
            AddHint(bar, GamepadButtonHint.East, "Exit", family);
        }

        /// <summary>
        /// Builds one chip: the controller glyph for the button in the given family, followed by
        /// its label.
        /// </summary>
        static void AddHint(VisualElement parent, GamepadButtonHint button, string text, GamepadFamily family)
        {
            var chip = new VisualElement(); chip.AddToClassList("gamepad-hint");
            chip.Add(new GamepadGlyph(button, family));
            var label = new Label(text); label.AddToClassList("gamepad-hint__label");
            chip.Add(label);
            parent.Add(chip);
        }
    }
}
