/*
 * Runs a scripted visit: this NPC walks a grid path from its work spot to a doorstep with a
 * spawned dog model, waits there to talk, then walks back once the adoption flag is set. Update
 * polls quest and adoption state each frame and calls BeginVisit or ReturnHome. Both build a path
 * with Route and hand it to NpcLife, whose completion callbacks set arrived or clear returning.
 * The visiting and returning flags feed the INpcPost properties, and a game-load event resets
 * everything to the work pose.
 */
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

using Assets.Project.Core.Scripts;
using GameState = Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.Interaction;
using Choice=Assets.Project.Core.Scripts.Interaction.Conversation.Choice;
using Assets.Project.Pets.Scripts;

/// Walks Marola's Lola to the doorstep, waits beside the door,
/// then returns to work. Visual visit companion only; no pet state.
namespace Assets.Project.NPCs.Scripts
{
    public sealed class LolaVisitHost : MonoBehaviour, INpcPost
    {
        [SerializeField] private Vector3 doorstep;
        [SerializeField] private Vector3 workPosition;
        [SerializeField] private Quaternion workRotation = Quaternion.identity;

        private NpcLife life;
        private NpcChore chore;
        private Animator animator;
        private LolaVisitDog dog;
        private System.IDisposable loaded;
        private readonly List<Renderer> tools = new();
        /// <summary>
        /// visiting and returning are never true together; arrived matters only while visiting and
        /// is set by the walk's completion callback.
        /// </summary>
        private bool visiting, returning, arrived;
        /// <summary>
        /// Earliest Time.time for the next BeginVisit attempt after Route fails, set 3 seconds
        /// ahead.
        /// </summary>
        private float retry;

        public bool HoldsPost => visiting || returning;
        public bool OnScriptedRoute => HoldsPost;
        /// <summary>
        /// While returning, visiting is already false, so the post is the work position for the
        /// whole walk back.
        /// </summary>
        public Vector3 PostPosition => visiting ? doorstep : workPosition;
        public Quaternion PostRotation => workRotation;
        public bool AtHouse => visiting && arrived;
        public LolaVisitDog Dog => dog;
        public Vector3 Doorstep => doorstep;

        /// <summary>
        /// Captures the current transform as the work pose, which ResetVisit and ReturnHome later
        /// restore, so call it while the NPC stands at work.
        /// </summary>
        public void Configure(Vector3 destination)
        {
            doorstep = destination;
            workPosition = transform.position;
            workRotation = transform.rotation;
        }

        private void Awake()
        {
            life = GetComponent<NpcLife>();
            chore = GetComponent<NpcChore>();
            animator = GetComponentInChildren<Animator>();
            // Passing true includes inactive children, so tools that are already hidden are still
            // collected.
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "tool_r" || t.name == "tool_l")
                    tools.AddRange(t.GetComponentsInChildren<Renderer>(true));
            }
        }

        private void OnEnable()
        {
            // The subscription handle is kept so OnDisable can dispose it.
            loaded = EventBus.Subscribe<GameLoadedEvent>(_ => ResetVisit());
        }

        private void OnDisable()
        {
            loaded?.Dispose();
            loaded = null;
            if (dog != null) Destroy(dog.gameObject);
        }

        /// <summary>
        /// Restores the non-visit state after a load: removes the dog, clears all flags, moves the
        /// NPC to its work pose and shows its tools. The chore is re-enabled only if there is no
        /// NpcRoutine or the routine is not away.
        /// </summary>
        private void ResetVisit()
        {
            if (dog != null) Destroy(dog.gameObject);
            dog = null;
            visiting = returning = arrived = false;
            if (life != null)
            {
                life.Relocate(workPosition, workRotation.eulerAngles.y);
                life.enabled = false;
            }
            NpcRoutine routine = GetComponent<NpcRoutine>();
            if (chore != null && (routine == null || !routine.IsAway)) chore.enabled = true;
            foreach (Renderer r in tools) if (r != null) r.enabled = true;
        }

        void Update()
        {
            bool requested = GameState.SideQuests.IsTaken(
                GameState.SideQuests.Find("core:companion_request/lola"));
            bool adopted = GameState.LolaVisit.Adopted;
            // Returning early while a window is open also pauses the dog's position updates.
            if (GameState.GameUi.IsWindowOpen) return;
            if (requested && !adopted && !visiting && !returning &&
                Time.time >= retry)
                BeginVisit();
            // If adoption is recorded during the visit, the NPC heads back.
            if (visiting && adopted) ReturnHome();

            // The working flag is forced off every frame while on route, so the work animation
            // does not play while walking or waiting.
            if (HoldsPost && animator != null)
                animator.SetBool(NpcChore.WorkingParam, false);
            // The dog follows 0.6 units to the NPC's right and 0.2 units behind it; an NPC at the
            // origin facing +z gives (0.6, 0, -0.2).
            if (dog != null)
                dog.SetVisit(arrived, transform.position + transform.right * 0.6f -
                                      transform.forward * 0.2f);
        }

        private void BeginVisit()
        {
            Vector3[] path = Route(doorstep);
            // With no path, no state changes and Update tries again after the delay.
            if (path == null) { retry = Time.time + 3f; return; }
            visiting = true;
            arrived = false;
            GetComponent<NpcRoutine>()?.ReceiveVisitor();
            chore.enabled = false;
            life.enabled = true;
            foreach (Renderer r in tools) if (r != null) r.enabled = false;

            PetDefinition lola = PetCatalog.Find("core:french_bulldog");
            if (lola != null && lola.prefab != null)
            {
                GameObject visual = Instantiate(lola.prefab,
                    transform.position + transform.right * 0.5f, transform.rotation,
                    transform.parent);
                visual.name = "Lola_Visit";
                // InitDisplay sets the model up once. The component is then disabled and
                // destroyed, leaving the added LolaVisitDog as its driver.
                PetCompanion display = visual.GetComponent<PetCompanion>();
                if (display != null)
                {
                    display.InitDisplay(lola, "Lola");
                    display.enabled = false;
                    Destroy(display);
                }
                dog = visual.AddComponent<LolaVisitDog>();
                dog.Configure(this);
            }

            GameState.Storage.Player.Set("core:lola_visit/invited", 1);
            // On arrival the NPC snaps to the doorstep facing 180 degrees yaw and engages.
            life.WalkRoute(path, () => {
                arrived = true;
                life.Relocate(doorstep, 180f);
                life.Engage();
            });
        }

        private void ReturnHome()
        {
            visiting = false; returning = true; arrived = false;
            if (dog != null) { Destroy(dog.gameObject); dog = null; }
            Vector3[] path = Route(workPosition);
            // On failure the flags go back to visiting and a retry time is set, but the dog
            // destroyed above stays gone.
            if (path == null) { returning = false; retry = Time.time + 3f; visiting = true; return; }
            life.WalkRoute(path, () => {
                life.Relocate(workPosition, workRotation.eulerAngles.y);
                life.enabled = false;
                foreach (Renderer r in tools) if (r != null) r.enabled = true;
                chore.enabled = true;
                returning = false;
            });
        }

        /// <summary>
        /// Returns null if there is no grid or no path. Otherwise it returns each path cell's world
        /// position at the NPC's current height, followed by the exact end point; a three-cell path
        /// gives four points.
        /// </summary>
        private Vector3[] Route(Vector3 end)
        {
            GridSystem grid = FindAnyObjectByType<GridSystem>();
            if (grid == null) return null;
            var cells = grid.Pathfinder.FindPath(
                grid.WorldToGrid(transform.position + Vector3.up * 0.1f),
                grid.WorldToGrid(end + Vector3.up * 0.1f));
            if (cells == null) return null;
            return cells.Select(p => { Vector3 w = grid.GridToWorld(p); w.y = transform.position.y; return w; })
                         .Concat(new[] { end }).ToArray();
        }

        /// <summary>
        /// Dialogue only runs while the NPC waits at the house. Consent already given repeats the
        /// closing line, an unmet dog gives the intro, and otherwise the adoption question is
        /// asked. A missing key reads as -1.
        /// </summary>
        public void Talk()
        {
            if (!AtHouse) return;
            if (GameState.Storage.Player.Get("core:lola_visit/consent", -1) == 1)
            {
                Speak(new[] { "Then tell Marola. She'll arrange the adoption." },
                    new[] { new Choice("I'll talk to her.") });
                return;
            }
            if (GameState.Storage.Player.Get("core:lola_visit/met", -1) != 1)
            {
                Speak(new[] { "She followed me all the way here. Let her come to you." },
                    new[] { new Choice("Let's meet, Lola.") });
                return;
            }
            Speak(new[] { "She seems comfortable here. Would you like to keep her?" },
                  new[] { new Choice("I'd like to adopt her.", () => {
                      GameState.Storage.Player.Set("core:lola_visit/consent", 1);
                      Speak(new[] { "Then tell Marola. She'll arrange the adoption." },
                            new[] { new Choice("I'll talk to her.") });
                  }), new Choice("I need a little more time.") });
        }
        private void Speak(string[] lines, Choice[] choices)
        {
            // Nothing opens if Conversation.Open has no handler.
            Conversation.Open?.Invoke(QuestDialogue.Mark(
                new Conversation(name: "Tulipa", speaker: transform, radius: 4f, lines: lines,
                                 choices: choices, speakerTitle: "Resident of Valedouro")));
        }
    }
}
