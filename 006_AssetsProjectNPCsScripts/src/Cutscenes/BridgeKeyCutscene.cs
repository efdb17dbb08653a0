/*
 * Plays a night cutscene in which the blacksmith and the hero sneak to a padlocked bridge, take a
 * wax impression while the player holds a cover spot, hide from a goblin lookout, then cut to the
 * smithy where the key is forged and handed over. Play drives the whole sequence as one coroutine
 * built from base-class helpers such as Fade, Shot, Say, PlayerSection and Hero. Before anything
 * moves, CaptureNpc records the smith's pose, animator controller, component enabled flags, tool
 * visibility and clock pause state, and RestoreNpc puts them back from Settle or OnDisable.
 * Objects made for the scene and lamps switched off are kept in fields so DestroyActors and
 * RestoreLights can undo them. ApplyOutcome moves the clock to 4 o'clock and grants the key
 * through DeliverKey, whose checks stop a repeat from granting it twice.
 */
using System.Collections;
using System.Collections.Generic;
using Assets.Project.Core.Scripts;
using GameState = Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Cinematics;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.WorldTime;
using Assets.Project.Items.Scripts;
using UnityEngine;
using Sfx = Assets.Project.Core.Scripts.Audio.Sfx;

namespace Assets.Project.NPCs.Scripts.Cutscenes {

    /// <summary>
    /// The serialized fields can come from the inspector or from Configure; Play stops at once if
    /// the smith or padlock reference is missing.
    /// </summary>
    public sealed class BridgeKeyCutscene : CutsceneSequence {
        [SerializeField] private BlacksmithNpc bras;
        [SerializeField] private Transform padlock;
        [SerializeField] private Vector3 endPoint;
        [SerializeField] private float endYaw;
        /// <summary>
        /// Set to a named story beat at each phase of Play and to "Concluida" by Settle, so outside
        /// code can read which phase is running.
        /// </summary>
        public string PresentationBeat { get; private set; }

        /// <summary>
        /// Snapshot filled by CaptureNpc and read back by RestoreNpc; captured stops a second
        /// capture from overwriting the saved values and makes RestoreNpc skip the NPC part when
        /// nothing was captured.
        /// </summary>
        private Animator animator;
        private RuntimeAnimatorController controller;
        private Vector3 npcPosition;
        private Quaternion npcRotation;
        private bool captured;
        private bool smithEnabled;
        private bool routineEnabled;
        private bool lifeEnabled;
        private bool clockPaused;
        private NpcRoutine routine;
        private NpcLife life;
        private CutsceneActor guard;
        private GameObject torch;
        private GameObject wax;
        private GameObject keyVisual;
        private GameObject moonFill;
        /// <summary>
        /// Hammer and tongs objects under the smith's animator, with the activeSelf each had before
        /// CaptureNpc hid them; used to show them again at the forge and at restore.
        /// </summary>
        private readonly List<(GameObject tool, bool active)> tools = new();
        /// <summary>
        /// Point lights near the starting spot that Play switched off, with the enabled state each
        /// had before.
        /// </summary>
        private readonly List<(Light light, bool enabled)> lamps = new();

        protected override string CutsceneId => "core:nomes_das_jaulas.molde";
        protected override Vector3 EndPosition => endPoint;
        protected override float EndYaw => endYaw;

        /// <summary>
        /// Play reads bras and padlock when it starts, so this must run before the cutscene begins.
        /// </summary>
        public void Configure(BlacksmithNpc smith, Transform target, Vector3 end, float yaw) {
            bras = smith; padlock = target; endPoint = end; endYaw = yaw;
        }

        protected override IEnumerator Play() {
            // Returning here skips CaptureNpc, so a later RestoreNpc only does cleanup and leaves
            // the smith untouched.
            if (bras == null || padlock == null) yield break;
            CaptureNpc();
            // The fade goes up before the teleports below, so the scene is rearranged under it;
            // Fade(0f, 0.8f) further down reveals it.
            yield return Fade(1f, 0.6f);
            Night();

            Vector3 gate = padlock.position;
            Transform smith = bras.transform;
            // Extra point light placed relative to the padlock; it is moved to the hiding spot
            // later and destroyed in DestroyActors.
            moonFill = new GameObject("LuzDaLuaNaPonte");
            moonFill.transform.position = gate + new Vector3(-0.6f, 0.95f, 0.7f);
            Light moon = moonFill.AddComponent<Light>();
            moon.type = LightType.Point; moon.color = new Color(0.58f, 0.72f, 1f);
            moon.range = 7f; moon.intensity = 4f;

            // Starting spot 8.3 units west of the gate at ground height 0.04; the hero stands 0.65
            // further west and 0.35 aside, and both face +x (yaw 90) toward the gate.
            Vector3 west = new(gate.x - 8.3f, 0.04f, gate.z - 0.1f);
            Hero.Teleport(west + new Vector3(-0.65f, 0f, -0.35f), 90f);
            Hero.Crouch(true);
            smith.SetPositionAndRotation(west, Quaternion.Euler(0f, 90f, 0f));
            Act("Sneak");
            // The guard is parented to this object and may be null, which is why every later use
            // checks it.
            guard = CutsceneActor.SpawnEnemy("goblin",
                gate + new Vector3(3.2f, -0.59f, 2.5f), 210f, transform);
            if (guard != null) MakeTorch(guard.Transform);
            PresentationBeat = "Rio";
            Shot(gate + new Vector3(-5f, 3.4f, -6f), gate + Vector3.up * 0.3f, 53f);
            yield return Fade(0f, 0.8f);
            yield return Say("Brás", "The lookout stays near the fire. Step softly; I'll go first.");

            // Scans every light in the scene but switches off only point lights west of the gate
            // (x below gate.x) and within 4 units of the start spot, recording each so
            // RestoreLights can reset it.
            foreach (var light in FindObjectsByType<Light>(FindObjectsSortMode.None)) {
                if (light.type == LightType.Point && light.transform.position.x < gate.x &&
                    Vector3.Distance(light.transform.position, west) < 4f) {
                    lamps.Add((light, light.enabled));
                    light.enabled = false;
                }
            }

            PresentationBeat = "Aproximacao";
            Vector3 smithShore = new(gate.x - 0.3f, 0.04f, gate.z + 0.18f);
            Vector3 heroShore = new(gate.x - 1.3f, 0.04f, gate.z - 0.65f);
            yield return WalkTogether(smithShore, heroShore, 7f);
            Hero.Stop();
            Hero.Face(gate);
            Act("Idle");
            PresentationBeat = "Marca";
            Shot(gate + new Vector3(-0.55f, 0.04f, -0.18f), gate, 38f);
            yield return Say("Brás", "Two crosses... This came from the same workshop as my grandfather's. The monks gave them iron.");

            // The collider is removed so the wax disc has no physics, and it is parented to the
            // smith's left forearm so it follows the arm animation.
            wax = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            wax.name = "CeraDoMolde";
            Destroy(wax.GetComponent<Collider>());
            wax.transform.SetParent(animator.transform.Find("body/torso/left_arm/left_forearm"), false);
            wax.transform.localPosition = new Vector3(0f, -0.14f, 0.095f);
            wax.transform.localScale = new Vector3(0.08f, 0.025f, 0.06f);
            wax.GetComponent<Renderer>().material.color = new Color(0.82f, 0.54f, 0.28f);
            Act("Wax");
            // Advancing the Wax clip by 1.4 seconds right away moves the forearm, and the wax with
            // it, into pose so its world position can be measured; Act then restarts the clip from
            // the beginning.
            animator.Update(1.4f);
            Vector3 lockPoint = gate + new Vector3(-0.045f, 0f, 0f);
            // ProjectOnPlane drops the vertical part, so the smith slides only in x and z until
            // the wax lines up with a point 0.045 west of the padlock; for example, wax at gate +
            // (-0.3, 0.1, 0.1) shifts him by (0.255, 0, -0.1).
            smith.position += Vector3.ProjectOnPlane(lockPoint - wax.transform.position, Vector3.up);
            Act("Wax");
            Shot(gate + new Vector3(-0.6f, 0.3f, 0.65f), gate + new Vector3(-0.15f, -0.05f, 0f), 48f);
            PresentationBeat = "Molde";
            yield return new WaitForSeconds(1.4f);
            Sfx.Play("core:wax_press", gate);
            // Freezes the smith's pose while the player section runs; speed goes back to 1 once it
            // ends.
            animator.speed = 0f;
            PresentationBeat = "CoberturaJogavel";
            float quiet = 0f;
            Vector3 coverPoint = gate + new Vector3(-1.6f, 0.04f, -0.65f);
            Hero.Teleport(coverPoint, 90f);
            // The section ends after the hero stays within 1.8 units of coverPoint for 3 seconds
            // in a row: at 1.0 units for 3 s it completes, while drifting to 2 units resets the
            // timer to 0.
            yield return PlayerSection(() => quiet >= 3f,
                "Cover Brás: wait beside the bridge while he takes the wax impression.",
                coverPoint, 90f,
                () => {
                    float gap = Vector3.Distance(Hero.Transform.position, coverPoint);
                    quiet = gap < 1.8f ? quiet + Time.deltaTime : 0f;
                    // Straying beyond 5 units sends the hero back to coverPoint and also restarts
                    // the 3-second count.
                    if (gap > 5f) {
                        Hero.Teleport(coverPoint, 90f);
                        quiet = 0f;
                    }
                });
            PresentationBeat = "Molde";
            animator.speed = 1f;
            Sfx.Play("core:bridge_chain", gate);
            PresentationBeat = "Fuga";
            guard?.LookImmediatelyAt(gate);
            Hero.Crouch(false);
            Act("Walk");
            // Doubles the animation speed during the run; it is reset to 1 once both reach the
            // hiding spot.
            animator.speed = 2f;
            Shot(gate + new Vector3(-4.5f, 2.8f, -6.8f), gate + new Vector3(-4f, 0f, 0f), 60f);
            yield return WalkTogether(
                new(gate.x - 8.7f, 0.04f, gate.z),
                new(gate.x - 9.1f, 0.04f, gate.z), 2.5f, true);
            Vector3 smithHide = new(gate.x - 9.2f, 0.04f, gate.z - 1.3f);
            Vector3 heroHide = new(gate.x - 9.35f, 0.04f, gate.z - 2f);
            yield return WalkTogether(smithHide, heroHide, 0.8f, true);
            animator.speed = 1f;
            smith.rotation = Quaternion.Euler(0f, 90f, 0f);
            Hero.Crouch(true);
            Hero.Face(gate);
            Act("Hide");
            Hero.PlayAction("CutsceneHide");
            moonFill.transform.position = heroHide + new Vector3(-0.5f, 1.5f, -0.5f);
            Shot(heroHide + new Vector3(-2.4f, 2.2f, -3.4f), gate + new Vector3(-5f, 0.7f, -0.7f), 58f);
            PresentationBeat = "Esconderijo";
            // The guard walks toward the gate at speed 1.1 for at most 5 seconds and then looks a
            // little west toward the hiders; without a guard this is skipped, but the chatter
            // sound and line still play.
            if (guard != null) {
                yield return ActorTo(guard, gate + new Vector3(0.7f, -0.59f, 0.25f), 1.1f, 5f);
                guard.LookImmediatelyAt(gate + new Vector3(-1f, 0f, 0f));
            }
            Sfx.Play("core:goblin_chat", gate + new Vector3(0.7f, 0f, 0.25f));
            yield return Say("Lookout", "Hrrm... Another old chain.");
            // Sends the guard back to its spawn offset so the pair can sneak back to the start
            // spot.
            if (guard != null) yield return ActorTo(guard, gate + new Vector3(3.2f, -0.59f, 2.5f), 1.1f, 5f);
            Hero.PlayAction(null);
            Act("Sneak");
            yield return WalkTogether(west, west + new Vector3(-0.6f, 0f, -0.35f), 7f);

            yield return Fade(1f, 0.7f);
            // Clears the bridge props and relit lamps while the fade is up; RestoreNpc runs both
            // again, where the null checks and the cleared lamp list leave little to redo.
            DestroyActors();
            RestoreLights();
            PresentationBeat = "Forja";
            // Moves to 4 o'clock on the next day; the clock stays paused from Night.
            WorldClock.Current?.SetTime(4f, WorldClock.Current.Day + 1);
            Cutscene.Say(null, "At the smithy, before dawn");

            // The forge pose is taken relative to the smith's parent and turned 180 degrees around
            // y from the parent's rotation.
            Vector3 forgePosition = bras.transform.parent.TransformPoint(new Vector3(-0.92f, 0.024f, 0.24f));
            Quaternion forgeRotation = bras.transform.parent.rotation * Quaternion.Euler(0f, 180f, 0f);
            smith.SetPositionAndRotation(forgePosition, forgeRotation);
            // Shows the tools again in their earlier state for the forge scene; the list is kept
            // so RestoreNpc can apply it again.
            foreach (var (tool, active) in tools)
                if (tool != null) tool.SetActive(active);
            Hero.Teleport(endPoint, endYaw);
            Hero.Crouch(false);
            Hero.Face(smith.position);
            // The key on the bench is created only when the catalog entry and its model both
            // exist; otherwise the forge scene plays without it.
            ItemData gateKey = ItemCatalog.Find("core:raizfunda_gate_key");
            if (gateKey != null && gateKey.itemModel != null) {
                keyVisual = Instantiate(gateKey.itemModel);
                keyVisual.transform.SetPositionAndRotation(
                    bras.transform.parent.TransformPoint(new Vector3(-1.15f, 0.54f, -0.18f)),
                    bras.transform.parent.rotation * Quaternion.Euler(0f, 0f, 90f));
            }
            Act("Hammer");
            // May be null, so every Strike and Quench call uses the null-conditional operator.
            var effects = bras.transform.parent.GetComponentInChildren<ForgeEffects>();
            Shot(smith.position + new Vector3(1.2f, 1.4f, -1.4f), smith.position + Vector3.up * 0.45f, 50f);
            yield return Fade(0f, 0.8f);
            yield return new WaitForSeconds(0.8f);
            effects?.Strike();
            yield return new WaitForSeconds(1.2f);
            effects?.Strike();
            // Em vez de duplicar o objeto já criado na hammer, devolve-o à mão de Brás.
            Transform hand = animator.transform.Find("body/torso/left_arm/left_forearm");
            if (keyVisual != null) {
                keyVisual.transform.SetParent(hand, false);
                keyVisual.transform.localPosition = new Vector3(0f, -0.23f, 0.015f);
            }
            // Corredor em vez de atalho através da bancada; se faltar caminho, entrega a partir da forja.
            Transform aisle = bras.transform.parent.Find("ClearAisle");
            Transform water = bras.transform.parent.Find("QuenchStation");
            if (aisle != null && water != null) {
                Act("Walk");
                yield return SmithTo(aisle.position, 1.4f);
                yield return SmithTo(BlacksmithNpc.CorridorCorner(aisle, water.position), 1.5f);
                yield return SmithTo(water.position, 1.3f);
                smith.rotation = water.rotation;
                Shot(smith.position + new Vector3(1f, 1.1f, -1.1f), smith.position + Vector3.up * 0.35f, 52f);
            }
            Act("Quench");
            yield return new WaitForSeconds(1.3f);
            effects?.Quench();
            yield return new WaitForSeconds(1f);
            // The way back retraces the outbound waypoints in reverse and ends at forgePosition;
            // without the aisle or water points the quench plays at the forge instead.
            if (aisle != null && water != null) {
                Act("Walk");
                yield return SmithTo(BlacksmithNpc.CorridorCorner(aisle, water.position), 1.3f);
                yield return SmithTo(aisle.position, 1.2f);
                yield return SmithTo(forgePosition, 1.3f);
            }
            // Turns the smith toward the hero's end point on the horizontal plane only, ignoring
            // any height difference.
            smith.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(endPoint - smith.position, Vector3.up));
            Act("Give");
            if (gateKey != null && gateKey.itemModel != null) {
                // The tongs are hidden so only the key shows in the smith's hand during the
                // handover.
                foreach (var (tool, _) in tools)
                    if (tool != null && tool.name == "tongs") tool.SetActive(false);
                // O objeto forjado sai da mão antes da entrega; nunca podem aparecer duas peças.
                if (keyVisual == null) keyVisual = Instantiate(gateKey.itemModel, hand);
                // A chave representada nas mãos é só apresentação.
                foreach (var behaviour in keyVisual.GetComponentsInChildren<MonoBehaviour>())
                    behaviour.enabled = false;
                foreach (var collider in keyVisual.GetComponentsInChildren<Collider>())
                    collider.enabled = false;
                keyVisual.transform.localPosition = new Vector3(0f, -0.14f, 0.055f);
                keyVisual.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            }
            // The camera aims at the midpoint between the smith and the hero's end point, raised
            // 0.42 units.
            Shot(bras.transform.parent.TransformPoint(new Vector3(0.9f, 1.2f, -0.1f)),
                (smith.position + endPoint) * 0.5f + Vector3.up * 0.42f, 48f);
            PresentationBeat = "Entrega";
            yield return Say("Brás", "Keep it. On the other side, nobody's going to open the door to chat with you.");
            yield return Fade(1f, 0.35f);
            yield return Fade(0f, 0.5f);
        }

        /// <summary>
        /// CaptureNpc runs before this and has already stored the clock's earlier pause state, so
        /// RestoreNpc can put it back after the clock is set to 23 and paused here.
        /// </summary>
        private void Night() {
            var clock = WorldClock.Current;
            if (clock == null) return;
            clock.SetTime(23f, clock.Day);
            clock.Paused = true;
        }

        /// <summary>
        /// The enabled flags are read before routine, life and the smith are switched off, so the
        /// values saved are the ones from before the cutscene. The animator's own controller is
        /// stored before the cutscene controller is loaded from Resources.
        /// </summary>
        private void CaptureNpc() {
            if (captured || bras == null) return;
            captured = true;
            npcPosition = bras.transform.position;
            npcRotation = bras.transform.rotation;
            animator = bras.GetComponentInChildren<Animator>();
            controller = animator.runtimeAnimatorController;
            routine = bras.GetComponent<NpcRoutine>();
            life = bras.GetComponent<NpcLife>();
            routineEnabled = routine != null && routine.enabled;
            lifeEnabled = life != null && life.enabled;
            smithEnabled = bras.enabled;
            clockPaused = WorldClock.Current != null && WorldClock.Current.Paused;
            if (routine != null) routine.enabled = false;
            if (life != null) life.enabled = false;
            bras.Engage(true);
            bras.enabled = false;
            // Walks every transform under the animator and hides any named exactly "hammer" or
            // "tongs", recording whether each was active.
            foreach (var item in animator.GetComponentsInChildren<Transform>()) {
                if (item.name == "hammer" || item.name == "tongs") {
                    tools.Add((item.gameObject, item.gameObject.activeSelf));
                    item.gameObject.SetActive(false);
                }
            }
            animator.enabled = true;
            animator.runtimeAnimatorController = Resources.Load<RuntimeAnimatorController>(
                "Cinematics/BrasBridge/BrasBridge");
        }

        /// <summary>
        /// Restarts the named state on layer 0 from its start; does nothing when no animator was
        /// captured.
        /// </summary>
        private void Act(string state) {
            if (animator != null) animator.Play(state, 0, 0f);
        }

        /// <summary>
        /// The smith is interpolated in a straight line over the given seconds with one fixed
        /// heading, while the hero is steered toward its target each frame. The smith then snaps to
        /// the exact target and HeroTo gives the hero up to 3 more seconds to arrive. A target
        /// almost straight below or above the smith keeps his current rotation.
        /// </summary>
        private IEnumerator WalkTogether(Vector3 smithTarget, Vector3 heroTarget, float seconds,
            bool run = false) {
            Transform smith = bras.transform;
            Vector3 from = smith.position;
            Quaternion rotation = smith.rotation;
            Vector3 toSmith = smithTarget - from; toSmith.y = 0f;
            if (toSmith.sqrMagnitude > 0.001f) rotation = Quaternion.LookRotation(toSmith);
            for (float t = 0f; t < seconds; t += Time.deltaTime) {
                smith.SetPositionAndRotation(Vector3.Lerp(from, smithTarget,
                    Mathf.Clamp01(t / seconds)), rotation);
                Hero.MoveTowards(heroTarget, run);
                yield return null;
            }
            smith.position = smithTarget;
            yield return HeroTo(heroTarget, run, 3f);
        }

        /// <summary>
        /// Loops until the actor reports arrival within 0.08 units or the timeout runs out, then
        /// makes it stand; with a timeout of 5 it gives up after 5 seconds.
        /// </summary>
        private static IEnumerator ActorTo(CutsceneActor actor, Vector3 at, float speed, float timeout) {
            float until = Time.time + timeout;
            while (Time.time < until && !actor.MoveTowards(at, speed, 0.08f))
                yield return null;
            actor.Stand();
        }

        /// <summary>
        /// Turns the smith once toward the target on the horizontal plane, then interpolates his
        /// position. The final assignment lands him exactly on the target, since the last frame
        /// usually ends with t just short of seconds; with seconds at 0 or below he jumps there at
        /// once.
        /// </summary>
        private IEnumerator SmithTo(Vector3 target, float seconds) {
            Transform smith = bras.transform;
            Vector3 from = smith.position;
            Vector3 toTarget = target - from; toTarget.y = 0f;
            if (toTarget.sqrMagnitude > 0.001f) smith.rotation = Quaternion.LookRotation(toTarget);
            for (float t = 0f; t < seconds; t += Time.deltaTime) {
                smith.position = Vector3.Lerp(from, target, t / seconds);
                yield return null;
            }
            smith.position = target;
        }

        /// <summary>
        /// Builds the lookout's torch from a handle cylinder, an orange point light and a flame
        /// cylinder, all with colliders removed and parented to the actor so the torch follows it.
        /// </summary>
        private void MakeTorch(Transform actor) {
            torch = new GameObject("TochaDaVigia");
            torch.transform.SetParent(actor, false);
            torch.transform.localPosition = new Vector3(0.23f, 0.65f, 0.12f);
            var body = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Destroy(body.GetComponent<Collider>());
            body.transform.SetParent(torch.transform, false);
            body.transform.localScale = new Vector3(0.035f, 0.28f, 0.035f);
            body.GetComponent<Renderer>().material.color = new Color(0.3f, 0.17f, 0.07f);
            var light = torch.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.5f, 0.13f);
            light.range = 5f; light.intensity = 2f;
            var flame = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Destroy(flame.GetComponent<Collider>());
            flame.transform.SetParent(torch.transform, false);
            flame.transform.localPosition = Vector3.up * 0.18f;
            flame.transform.localScale = new Vector3(0.07f, 0.11f, 0.07f);
            flame.GetComponent<Renderer>().material.color = new Color(1f, 0.58f, 0.08f);
        }

        /// <summary>
        /// Returns false unless the quest is at stage 4, the key flag is unset and the bridge is
        /// closed. The item is added only when the player does not already hold one, and the flag
        /// is set only after that succeeds. A missing item, a missing inventory or a full inventory
        /// logs a message and leaves the flag unset so the delivery can be tried again.
        /// </summary>
        public bool DeliverKey() {
            if (OsNomesDasJaulas.Stage != 4 || OsNomesDasJaulas.Has("core:nomes_das_jaulas.gate_key") ||
                OsNomesDasJaulas.BridgeOpen) return false;
            ItemData gateKey = ItemCatalog.Find("core:raizfunda_gate_key");
            InventoryManager inventory = InventoryManager.Instance;
            if (gateKey == null || inventory == null) {
                Debug.LogError("[Molde] Chave ou inventário ausente; Brás poderá tentar novamente."); return false;
            }
            // Em uma repetição, reaproveitar a mesma chave não consome uma segunda vaga.
            if (!PlayerItems.Has("core:raizfunda_gate_key") &&
                !inventory.GiveToPlayer(new Item(gateKey, 1))) {
                Debug.LogWarning("[Molde] Libere espaço e peça a chave a Brás novamente."); return false;
            }
            GameState.Storage.Player.Set("core:nomes_das_jaulas.gate_key", 1);
            return true;
        }

        /// <summary>
        /// The day advances only when the hour is past 4: at 23 the clock goes to 4 on the next
        /// day, while after Play it already reads 4, so the day stays the same. DeliverKey's result
        /// is not used here.
        /// </summary>
        protected override void ApplyOutcome() {
            if (WorldClock.Current != null) WorldClock.Current.SetTime(4f,
                WorldClock.Current.Day + (WorldClock.Current.Hour > 4f ? 1 : 0));
            DeliverKey();
        }

        protected override void Settle() {
            RestoreNpc();
            PresentationBeat = "Concluida";
        }

        private void DestroyActors() {
            guard?.Destroy(); guard = null;
            if (torch != null) Destroy(torch);
            if (wax != null) Destroy(wax);
            if (keyVisual != null) Destroy(keyVisual);
            if (moonFill != null) Destroy(moonFill);
        }

        private void RestoreLights() {
            foreach (var (light, enabled) in lamps) if (light != null) light.enabled = enabled;
            lamps.Clear();
        }

        /// <summary>
        /// Cleanup runs on every call, but the NPC is restored only after a capture. Rebind
        /// followed by Update(0) resets the animator under its own controller. Life is moved to the
        /// saved pose before it is enabled again. Setting captured to false means a second call,
        /// such as Settle followed by OnDisable, repeats only the cleanup.
        /// </summary>
        private void RestoreNpc() {
            DestroyActors();
            RestoreLights();
            Hero?.Crouch(false);
            if (!captured || bras == null) return;
            bras.transform.SetPositionAndRotation(npcPosition, npcRotation);
            animator.speed = 1f;
            animator.runtimeAnimatorController = controller;
            animator.Rebind();
            animator.Update(0f);
            foreach (var (tool, active) in tools) if (tool != null) tool.SetActive(active);
            tools.Clear();
            if (life != null) {
                life.Relocate(npcPosition, npcRotation.eulerAngles.y);
                life.enabled = lifeEnabled;
            }
            if (routine != null) routine.enabled = routineEnabled;
            bras.enabled = smithEnabled;
            bras.Engage(false);
            if (WorldClock.Current != null) WorldClock.Current.Paused = clockPaused;
            captured = false;
        }

        /// <summary>
        /// Disabling this object in the middle of the cutscene still hands the smith, lights and
        /// clock back.
        /// </summary>
        protected override void OnDisable() { RestoreNpc(); base.OnDisable(); }
    }
}
