/*
 * Plays a scripted forging sequence at the anvil for one of two accepted side quests, then puts
 * the scene back as it was. BeginWork checks references and quest readiness, takes the hero's
 * current pose as the end pose, and starts Run. Play fades out and calls Capture, which records
 * and disables the smith's NPC behaviour, pauses the world clock and adds a SmithWorkActor. It
 * then drives that actor through an 18 or 20 second timeline of dialogue beats, camera shots and
 * effects. ApplyOutcome turns the quest in, and Settle and OnDisable both call Restore, which
 * undoes Capture once because of the captured flag.
 */
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Cinematics;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.WorldTime;
using Assets.Project.Environment.Scripts;
using UnityEngine;

namespace Assets.Project.NPCs.Scripts.Cutscenes;

/// <summary>
/// The blacksmith's work on his own anvil for a finished request. One script
/// owns the whole sequence; settlement returns the blacksmith to his normal
/// NPC life.
/// </summary>
public sealed class SmithQuestCutscene : CutsceneSequence
{
    [SerializeField] private BlacksmithNpc smith;
    [SerializeField] private Transform anvil;
    [SerializeField] private Vector3 forgeBed;
    [SerializeField] private GameObject head, haft, wedge, mallet, heart, maul, axe, tongs;
    [SerializeField] private Material unlit;
    [SerializeField] private RequestOutcome forgeOutcome;
    [SerializeField] private GameObject oldMaul, clearAnvil;

    private GameObject workAnvil;
    private bool anvilActive;
    private SideQuestDefinition quest;
    private SmithWorkActor actor;
    private Animator animator;
    private NpcRoutine routine;
    private NpcLife life;
    private Vector3 smithPosition, end;
    private Quaternion smithRotation;
    private float yaw;
    /// <summary>
    /// Each *Enabled, oldActive and paused value holds the state seen in Capture, so Restore puts
    /// back the prior state instead of forcing it on.
    /// </summary>
    private bool captured, smithEnabled, routineEnabled, lifeEnabled, animatorEnabled, oldActive, outcomeEnabled, paused;

    public string PresentationBeat { get; private set; }
    protected override string CutsceneId => "core:smith_work/" + quest?.Id;
    protected override Vector3 EndPosition => end;
    protected override float EndYaw => yaw;
    public SmithWorkActor Actor => actor;

    /// <summary>
    /// Runtime alternative to the serialized fields. BeginWork refuses to start while any required
    /// reference is null, but unlit, forgeOutcome and oldMaul are not checked, which is why Capture
    /// and Restore null-check the last two.
    /// </summary>
    public void Configure(BlacksmithNpc npc, Transform workAnvil, Vector3 bed,
        GameObject axeHead, GameObject oak, GameObject pin, GameObject hammer,
        GameObject crystal, GameObject maulModel, GameObject axeModel, Material dark,
        RequestOutcome outcome, GameObject waitingMaul, GameObject workTongs,
        GameObject freeAnvil)
    {
        smith = npc; anvil = workAnvil; forgeBed = bed; head = axeHead; haft = oak;
        wedge = pin; mallet = hammer; heart = crystal; maul = maulModel; axe = axeModel;
        unlit = dark; forgeOutcome = outcome; oldMaul = waitingMaul; tongs = workTongs;
        clearAnvil = freeAnvil;
    }

    /// <summary>
    /// Returns false with no side effects unless nothing else is playing, every required reference
    /// is set, the id is one of the two handled requests, and that quest is ready to turn in. The
    /// end pose is the hero's current pose, so the hero finishes where the sequence began.
    /// </summary>
    public bool BeginWork(string id)
    {
        if (IsRunning || Cutscene.CurrentId != null || Hero == null || smith == null ||
            anvil == null || head == null || haft == null || wedge == null || mallet == null ||
            heart == null || maul == null || axe == null || tongs == null || clearAnvil == null)
            return false;
        if (id != "core:request/woodcutters_axe" && id != "core:request/old_forge") return false;
        var next = SideQuests.Find(id);
        if (!SideQuests.ReadyToTurnIn(next)) return false;
        quest = next;
        end = Hero.Transform.position;
        yaw = Hero.Transform.eulerAngles.y;
        return Run();
    }

    /// <summary>
    /// Runs after Play's first fade, so the smith's repositioning and the anvil swap happen off
    /// screen. Routine and life are disabled so they cannot move the smith while the actor animates
    /// him.
    /// </summary>
    private void Capture()
    {
        captured = true;
        smithPosition = smith.transform.position;
        smithRotation = smith.transform.rotation;
        animator = smith.GetComponentInChildren<Animator>();
        animatorEnabled = animator != null && animator.enabled;
        routine = smith.GetComponent<NpcRoutine>();
        life = smith.GetComponent<NpcLife>();
        smithEnabled = smith.enabled;
        routineEnabled = routine != null && routine.enabled;
        lifeEnabled = life != null && life.enabled;
        if (routine != null) routine.enabled = false;
        if (life != null) life.enabled = false;
        smith.Engage(true);
        smith.enabled = false;
        paused = WorldClock.Current != null && WorldClock.Current.Paused;
        if (WorldClock.Current != null) WorldClock.Current.Paused = true;
        // Only the forge request hides the waiting maul and disables the outcome component.
        // Restore re-checks the same id before putting them back.
        if (quest.Id == "core:request/old_forge")
        {
            outcomeEnabled = forgeOutcome != null && forgeOutcome.enabled;
            if (forgeOutcome != null) forgeOutcome.enabled = false;
            oldActive = oldMaul != null && oldMaul.activeSelf;
            if (oldMaul != null) oldMaul.SetActive(false);
        }
        actor = smith.gameObject.AddComponent<SmithWorkActor>();
        actor.Configure(head, haft, wedge, mallet, heart, maul, axe, unlit, tongs);
        actor.AnvilTop = anvil.position.y + .473f;
        actor.ForgeBedHeight = forgeBed.y;
        // The axe request hides the real anvil and works on a copy of clearAnvil with the same
        // position, rotation and parent. Restore destroys the copy and restores the original's
        // activeSelf.
        if (quest.Id == "core:request/woodcutters_axe")
        {
            anvilActive = anvil.gameObject.activeSelf;
            anvil.gameObject.SetActive(false);
            workAnvil = Instantiate(clearAnvil, anvil.position, anvil.rotation, anvil.parent);
        }
    }

    protected override System.Collections.IEnumerator Play()
    {
        yield return Fade(1f, .25f);
        Capture();
        bool isAxe = quest.Id == "core:request/woodcutters_axe";
        // The smith's facing comes from his parent, turned 180 degrees for the axe. The axe stance
        // is .34 behind the anvil and the maul stance is offset back from the forge bed. The
        // height is then replaced by the captured height, so he stays at his original floor level.
        var rotation = smith.transform.parent.rotation * Quaternion.Euler(0, isAxe ? 180 : 0, 0);
        Vector3 origin = isAxe
            ? anvil.position - rotation * new Vector3(0, 0, .34f)
            : forgeBed - rotation * new Vector3(0, .6f, .4f);
        origin.y = smithPosition.y;
        smith.transform.SetPositionAndRotation(origin, rotation);
        Hero.Stop();
        Hero.SetWeaponsVisible(false);
        Hero.Face(origin);
        var work = isAxe ? SmithWorkActor.Work.Axe : SmithWorkActor.Work.Maul;
        actor.Sample(work, 0);
        // Camera positions are expressed in the smith's rotated frame. For the axe, the close and
        // wide frames sit on opposite sides of him, and the maul frames mirror each other on x.
        Vector3 Frame(bool close) => origin + rotation * (isAxe
            ? new Vector3(close ? -.75f : .92f, close ? .87f : .95f, close ? .75f : .9f)
            : new Vector3(close ? .9f : -.9f, 1.3f, -.65f));
        Vector3 Look() => origin + rotation * new Vector3(.02f, .54f, isAxe ? .22f : .35f);
        Shot(Frame(false), Look(), 44);
        yield return Fade(0, .4f);
        float duration = isAxe ? 18f : 20f;
        // beat is the dialogue index last shown, starting at -1 so the first frame speaks. strike
        // counts effects already fired.
        int beat = -1, strike = 0;
        for (float elapsed = 0; elapsed < duration; elapsed += Time.deltaTime)
        {
            // phase lags elapsed by 3 s for the axe and 1 s for the maul, so the actor holds its
            // first pose at the start.
            float phase = Mathf.Max(0, elapsed - (isAxe ? 3f : 1f));
            actor.Sample(work, phase);
            // Beat 0 runs until 5 s (axe) or 6 s (maul), beat 1 until 12 s or 13 s, and beat 2
            // after that. For example, elapsed 7 on the axe gives beat 1.
            int next = elapsed < (isAxe ? 5f : 6f) ? 0 : elapsed < (isAxe ? 12f : 13f) ? 1 : 2;
            if (next != beat)
            {
                beat = next;
                // The index is clamped so a quest with fewer than three finish lines repeats its
                // last line. Each line is spoken once, when the beat changes.
                Cutscene.Say("Brás", quest.Finish[Mathf.Min(next, quest.Finish.Length - 1)]);
                NpcSpeech.Play("Brás");
                if (next == 1) Shot(Frame(true), Look(), 40);
                if (next == 2) Shot(Frame(!isAxe), Look(), 48);
            }
            // Public progress label. The axe label follows phase thresholds, while the maul label
            // follows the actor's HeartSeated and CoreLit flags.
            PresentationBeat = isAxe
                ? phase < 4 ? "Fitting" : phase < 8.5f ? "Pinning" : "Offering"
                : !actor.HeartSeated ? "SeatingHeart" : !actor.CoreLit ? "LightingCore" : "Offering";
            if (isAxe && phase >= 5.5f && phase < 8f)
            {
                // ring is floor(phase - 4.5) capped at 3. Phases 5.5, 6.5 and 7.5 give 1, 2 and 3,
                // so the window up to 8 fires exactly three strikes, each once.
                int ring = Mathf.Min(3, Mathf.FloorToInt(phase - 4.5f));
                if (ring > strike)
                {
                    strike = ring;
                    smith.transform.parent.GetComponentInChildren<ForgeEffects>()?.Strike();
                }
            }
            // For the maul, strike acts as a played flag, so the bellows sound plays once when
            // phase reaches 3.8.
            if (!isAxe && phase >= 3.8f && strike == 0)
            {
                strike = 1;
                Sfx.Play("core:forge_bellows", actor.HeartPosition, 1, 1);
            }
            yield return null;
        }
        // Clears the last dialogue line.
        Cutscene.Say(null, null);
    }

    protected override void ApplyOutcome()
    {
        if (quest != null) SideQuests.TurnIn(quest);
    }

    protected override void Settle()
    {
        Restore();
        PresentationBeat = "Complete";
    }

    /// <summary>
    /// Runs from both Settle and OnDisable. The captured flag makes the second call a no-op and
    /// lets a sequence that never reached Capture skip cleanup.
    /// </summary>
    private void Restore()
    {
        if (!captured) return;
        captured = false;
        Hero?.SetWeaponsVisible(true);
        if (actor != null)
        {
            actor.Restore();
            Destroy(actor);
            actor = null;
        }
        if (workAnvil != null)
        {
            Destroy(workAnvil);
            workAnvil = null;
            anvil.gameObject.SetActive(anvilActive);
        }
        if (smith != null)
        {
            smith.transform.SetPositionAndRotation(smithPosition, smithRotation);
            if (animator != null)
            {
                // Rebind and Update(0) reset the animator out of the pose the actor left it in
                // before its enabled state is restored.
                animator.Rebind();
                animator.Update(0);
                animator.enabled = animatorEnabled;
            }
            smith.enabled = smithEnabled;
            // Reverses the Engage(true) call made in Capture.
            smith.Engage(false);
            if (routine != null) routine.enabled = routineEnabled;
            if (life != null) life.enabled = lifeEnabled;
        }
        if (quest?.Id == "core:request/old_forge")
        {
            if (oldMaul != null) oldMaul.SetActive(oldActive);
            if (forgeOutcome != null)
            {
                forgeOutcome.enabled = outcomeEnabled;
                forgeOutcome.Refresh();
            }
        }
        // A clock that was already paused before Capture stays paused.
        if (WorldClock.Current != null) WorldClock.Current.Paused = paused;
    }

    protected override void OnDisable()
    {
        Restore();
        base.OnDisable();
    }
}
