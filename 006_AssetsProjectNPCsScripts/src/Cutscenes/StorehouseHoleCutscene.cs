/*
 * Stages a scene after a quest conversation: an NPC walks to a set of crates, pushes them while a
 * world value is set, and the hole beneath is shown before the hero walks to an end point. Update
 * polls every frame while no UI window is open, and BeginAfterConversation starts only when not
 * already running, the quest stage is 3 and the NPC is assigned. Play takes the NPC out of NpcLife
 * control and scripts the hero, camera and dialogue. ApplyOutcome records the hole as found.
 * Settle snaps the crate gate to its saved state, and RestoreNpc, guarded by _staging, returns the
 * NPC once.
 */
using System.Collections;
using Assets.Project.Core.Scripts.Cinematics;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Environment.Scripts;
using UnityEngine;

namespace Assets.Project.NPCs.Scripts.Cutscenes;

/// <summary>Quirino's speech, crate push, and hole reveal.</summary>
[DisallowMultipleComponent]
public sealed class StorehouseHoleCutscene : CutsceneSequence
{
    [SerializeField] private TrainingMasterNpc quirino;
    [SerializeField] private Vector3 holePoint, heroPoint, endPoint;
    [SerializeField] private float endYaw;

    private NpcLife _life;
    private bool _lifeWasEnabled, _staging;
    private Vector3 _npcStart;
    private Quaternion _npcRotation;
    private Transform _crates;
    /// <summary>
    /// Half the crates' depth. The NPC stands .18 beyond it, and ClearOfCrates uses it to size the
    /// blocked zone.
    /// </summary>
    private const float CratesHalfWidth = .75f;

    public bool IsMovingCrates { get; private set; }
    public string PresentationBeat { get; private set; }
    protected override string CutsceneId => "core:estrondo_no_moinho.buraco";
    protected override Vector3 EndPosition => endPoint;
    protected override float EndYaw => endYaw;
    protected override bool StartsBlack => true;

    public void Configure(TrainingMasterNpc npc, Vector3 hole, Vector3 hero, Vector3 end, float yaw)
    {
        quirino = npc; holePoint = hole; heroPoint = hero; endPoint = end; endYaw = yaw;
    }

    /// <summary>
    /// An open window, such as the conversation itself, delays the start. Once running, IsRunning
    /// prevents a restart.
    /// </summary>
    private void Update()
    {
        if (!GameUi.IsWindowOpen) BeginAfterConversation();
    }

    public bool BeginAfterConversation()
    {
        return !IsRunning && EstrondoNoMoinho.Stage == 3 &&
               quirino != null && Run();
    }

    protected override IEnumerator Play()
    {
        var hero = Hero;
        var npc = quirino != null ? quirino.transform : null;
        // Exits before _staging is set, so RestoreNpc has nothing to undo.
        if (hero == null || npc == null) yield break;

        // Called before the start pose is recorded, so _npcStart is the staged spot and RestoreNpc
        // returns him there.
        quirino.StageAtStorehouse();

        _life = quirino.GetComponent<NpcLife>();
        _lifeWasEnabled = _life != null && _life.enabled;
        _npcStart = npc.position;
        _npcRotation = npc.rotation;
        _staging = true;
        if (_life != null) _life.enabled = false;
        var animator = quirino.GetComponentInChildren<Animator>();
        if (animator != null)
        {
            // Clear pending greet/fidget triggers and use ordinary locomotion
            // for the walk to the crates.
            animator.ResetTrigger(NpcLife.GreetParam);
            animator.ResetTrigger(NpcLife.FidgetParam);
            animator.SetFloat("Speed", 0);
            animator.CrossFadeInFixedTime("Locomotion", .08f, 0);
        }

        // Place the hero at its mark, facing Quirino.
        Vector3 from = npc.position - heroPoint;
        from.y = 0;
        // Atan2(x, z) gives a yaw with +z as zero. An NPC straight along +x from the mark gives 90
        // degrees.
        hero.Teleport(heroPoint, Mathf.Atan2(from.x, from.z) * Mathf.Rad2Deg);
        FaceHero(npc);
        hero.Face(npc.position);

        Vector3 conversation = (heroPoint + npc.position) * .5f;
        Vector3 overview = conversation + new Vector3(-1.1f, 1.9f, .975f);
        Vector3 holeView = holePoint + new Vector3(-.4f, 1.65f, .95f);
        Shot(overview, conversation + Vector3.up * .5f, 75);
        yield return Fade(0f, .3f);

        PresentationBeat = "Conversation";
        yield return Say("Quirino",
            "Look at the floor: drag marks under these crates. Stand back. I'll move them.", 0f);

        // Looks up the crates by exact name first, then falls back to the first StorageGate whose
        // name starts with that text.
        _crates = GameObject.Find("Opening_StoreCrates")?.transform;
        if (_crates == null)
        {
            foreach (var gate in FindObjectsByType<StorageGate>(FindObjectsSortMode.None))
                if (gate.name.StartsWith("Opening_StoreCrates")) { _crates = gate.transform; break; }
        }
        if (_crates != null)
        {
            // The hero may start on either side of the crates; walk clear of
            // them rather than teleporting.
            Vector3 stage = ClearOfCrates(hero.Transform.position);
            if (stage != hero.Transform.position)
                yield return HeroTo(stage, false, 2.5f);
            hero.Face(_crates.position);

            // The push spot is on the crates' forward side, and the NPC then faces -forward,
            // toward them.
            Vector3 crateFace = _crates.forward * (CratesHalfWidth + .18f);
            Vector3 at = _crates.position + crateFace;
            at.y = npc.position.y;
            yield return Walk(npc, animator, at);
            npc.rotation = Quaternion.LookRotation(-_crates.forward);
            CratesShot(npc);
            animator.CrossFadeInFixedTime("PushCrates", .08f, 0, 0);
            IsMovingCrates = true;
            yield return new WaitForSeconds(.45f);
            // Set .45 s into the push animation. The loop below follows _crates wherever it moves.
            Storage.World.Set("core:valedouro.storehouse_hole", 1);
            // Keep him against the crates while they slide.
            for (float elapsed = 0; elapsed < 2.2f; elapsed += Time.deltaTime)
            {
                at = _crates.position + _crates.forward * (CratesHalfWidth + .18f);
                at.y = npc.position.y;
                npc.SetPositionAndRotation(at, Quaternion.LookRotation(-_crates.forward));
                CratesShot(npc);
                yield return null;
            }
            yield return new WaitForSeconds(.2f);
            IsMovingCrates = false;
            yield return Walk(npc, animator, _npcStart);
            FaceHero(npc);
            hero.Face(npc.position);
        }
        else Storage.World.Set("core:valedouro.storehouse_hole", 1);

        Shot(holeView, holePoint, 52);
        yield return Say("Quirino", "A hole under the storehouse... So that's how they got in.", 0f);
        Shot(overview, conversation + Vector3.up * .5f, 75);
        PresentationBeat = "Farewell";
        yield return Say("Quirino", "See where this leads. I'll keep watch up here.", 0f);
        yield return HeroTo(endPoint, false, 3f);
    }

    protected override void ApplyOutcome() => EstrondoNoMoinho.FindHole();

    // If the hero stands in the crates' path, returns a point beside that path;
    // otherwise returns the hero's position unchanged.
    private Vector3 ClearOfCrates(Vector3 hero)
    {
        var gate = _crates.GetComponent<StorageGate>();
        Vector3 openVector = gate != null ? gate.OpenOffsetWorld : -_crates.right * 2.1f;
        openVector.y = 0;
        float gap = openVector.magnitude;
        // A near-zero opening vector has no direction to divide by, so the position is returned
        // unchanged.
        if (gap < .01f) return hero;
        Vector3 direction = openVector / gap;
        Vector3 side = Vector3.Cross(Vector3.up, direction);
        Vector3 origin = _crates.position;
        Vector3 from = hero - origin;
        from.y = 0;
        float along = Vector3.Dot(from, direction);
        float across = Vector3.Dot(from, side);
        Vector3 toward = heroPoint - origin;
        toward.y = 0;
        float probeSide = Vector3.Dot(toward, side) >= 0 ? 1 : -1;
        bool inside = along > -1.2f && along < gap + CratesHalfWidth + .5f &&
                      across * probeSide < 1.75f && across * probeSide > -1.25f;
        if (!inside) return hero;
        // along is clamped to .3..gap so the stage point stays beside the crates' travel, and the
        // hero's height is kept.
        Vector3 stage = origin + direction * Mathf.Clamp(along, .3f, gap) +
                       side * probeSide * 1.9f;
        stage.y = hero.y;
        return stage;
    }

    private static void CratesShot(Transform npc)
    {
        // The camera offset uses world axes, and the look target sits just ahead of the NPC at
        // chest height.
        Shot(npc.position + new Vector3(1, 1.25f, .9f),
            npc.position + npc.forward * .4f + Vector3.up * .48f, 65);
    }

    /// <summary>
    /// Moves at 1.8 units per second, matching the Speed value, turns at up to 540 degrees per
    /// second, and stops within .03 of the target.
    /// </summary>
    private static IEnumerator Walk(Transform npc, Animator animator, Vector3 target)
    {
        animator.CrossFadeInFixedTime("Locomotion", .08f, 0);
        animator.SetFloat("Speed", 1.8f);
        while (Vector3.Distance(npc.position, target) > .03f)
        {
            Vector3 face = target - npc.position; face.y = 0;
            if (face.sqrMagnitude > .001f)
                npc.rotation = Quaternion.RotateTowards(npc.rotation, Quaternion.LookRotation(face), 540 * Time.deltaTime);
            npc.position = Vector3.MoveTowards(npc.position, target, 1.8f * Time.deltaTime);
            yield return null;
        }
        animator.SetFloat("Speed", 0);
    }

    private static void FaceHero(Transform npc)
    {
        Vector3 face = Hero.Transform.position - npc.position; face.y = 0;
        // The near-zero check avoids LookRotation on a zero vector when both stand at the same
        // spot.
        if (face.sqrMagnitude > .001f) npc.rotation = Quaternion.LookRotation(face);
    }

    private void RestoreNpc()
    {
        if (!_staging || quirino == null) return;
        _staging = false;
        IsMovingCrates = false;
        PresentationBeat = null;
        quirino.transform.SetPositionAndRotation(_npcStart, _npcRotation);
        var animator = quirino.GetComponentInChildren<Animator>();
        if (animator != null)
        {
            animator.SetFloat("Speed", 0);
            animator.CrossFadeInFixedTime("Locomotion", .08f, 0);
        }
        if (_life != null)
        {
            // NpcLife is relocated to the staged pose before being re-enabled, so its own state
            // matches where the NPC was put.
            _life.Relocate(_npcStart, _npcRotation.eulerAngles.y);
            _life.enabled = _lifeWasEnabled;
        }
    }

    protected override void Settle()
    {
        // The crate gate's saved state is applied before the NPC is restored.
        _crates?.GetComponent<StorageGate>()?.SnapToSavedState();
        RestoreNpc();
    }
    /// <summary>
    /// Restores the NPC if the component is disabled mid-sequence.
    /// </summary>
    protected override void OnDisable() { RestoreNpc(); base.OnDisable(); }
}
