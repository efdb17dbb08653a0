using System.Collections;
using Assets.Project.Core.Scripts.Cinematics;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Environment.Scripts;
using UnityEngine;

namespace Assets.Project.NPCs.Scripts.Cutscenes
{
    /// <summary>
    /// Plays when the hero climbs out of the tunnel into the storehouse after the cave-in:
    /// the camera shows the collapse, then the training master reacts to it.
    /// Plays once.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class TunnelExitCutscene : CutsceneSequence
    {
        /// <summary>The arrival id the storehouse exit is registered under.</summary>
        public const string ArrivalId = "storehouse_escape";

        /// <summary>Saved flag set once the scene has played.</summary>
        public const string SeenKey = "core:estrondo_no_moinho.exit_seen";

        [SerializeField] private TrainingMasterNpc quirino;
        [SerializeField] private Vector3 holePoint;

        private NpcLife life;
        private bool lifeWasEnabled;
        private bool ownsActor;
        [SerializeField] private Vector3 endPoint;
        [SerializeField] private float endYaw;
        protected override string CutsceneId => "core:estrondo_no_moinho.fuga.saida";

        protected override Vector3 EndPosition => endPoint;
        protected override float EndYaw => endYaw;

        public void Configure(TrainingMasterNpc npc, Vector3 hole, Vector3 end, float yaw)
        {
            quirino = npc;
            holePoint = hole;
            endPoint = end;
            endYaw = yaw;
        }

        private IEnumerator Start()
        {
            // After a reload: if the escape stage is still open and the scene has not been
            // seen, wait for the hero and play it when he is standing at the exit.
            yield return null;
            yield return null;
            // The saved flag reads -1 when absent, so only an explicit 1 counts as seen. Any stage
            // other than 5 skips the scene.
            if (EstrondoNoMoinho.Stage != 5 || Storage.Player.Get(SeenKey, -1) == 1) yield break;
            // Gives the hero up to five seconds to appear. If he still hasn't, the scene does not
            // play on this load.
            const float grace = 5f;
            var until = Time.time + grace;
            while (Hero == null && Time.time < until) yield return null;
            var hero = Hero;
            if (hero == null) yield break;
            // Height is dropped so only ground distance counts. An offset of (3, 2, 0) gives 3,
            // which is under 4, so the scene plays.
            var gap = hero.Transform.position - endPoint;
            gap.y = 0f;
            if (gap.magnitude < 4f) Run();
        }

        protected override IEnumerator Play()
        {
            var hero = Hero;
            if (hero == null) yield break;

            StoryFx.Dust(holePoint, 1.2f);
            Shot(holePoint + new Vector3(-0.4f, 1.65f, 0.95f), holePoint + Vector3.up * 0.15f, 52f);
            yield return Fade(0f, 0.6f);
            yield return new WaitForSeconds(1.2f);

            // Without him the scene shows only the collapse.
            if (quirino != null)
            {
                // Take him out of his own loop while he is on camera; RestoreActor puts him back.
                life = quirino.GetComponent<NpcLife>();
                // Remember his previous state so RestoreActor puts back exactly that, rather than
                // switching on a loop that was already off.
                lifeWasEnabled = life != null && life.enabled;
                // Set before he is touched, so an interruption from here on still restores him.
                ownsActor = true;
                if (life != null) life.enabled = false;
                var animator = quirino.GetComponentInChildren<Animator>();
                if (animator != null)
                {
                    // Clear his queued idle gestures before the reaction.
                    animator.ResetTrigger(NpcLife.FidgetParam);
                    animator.ResetTrigger(NpcLife.GreetParam);
                    animator.SetTrigger("Concern");
                }
                hero.Face(quirino.transform.position);
                Shot(endPoint + new Vector3(0.25f, 1.5f, -0.6f),
                    quirino.transform.position + Vector3.up * 0.5f, 50f);
                yield return Say("Quirino",
                    "Are you in one piece?! The whole ground shook up here. The hole caved in for good!");
            }
        }

        protected override void ApplyOutcome()
        {
            Storage.Player.Set(SeenKey, 1);
        }

        private void RestoreActor()
        {
            // Runs from both Settle and OnDisable; the flag makes it happen only once.
            if (!ownsActor) return;
            ownsActor = false;
            var animator = quirino != null ? quirino.GetComponentInChildren<Animator>() : null;
            // An inactive animator is left alone, but his loop is still restored below.
            if (animator != null && animator.isActiveAndEnabled)
            {
                animator.ResetTrigger("Concern");
                animator.CrossFadeInFixedTime("Locomotion", 0.12f, 0);
            }
            if (life != null) life.enabled = lifeWasEnabled;
        }

        protected override void Settle() => RestoreActor();

        protected override void OnDisable()
        {
            // Restores him even if this object is disabled mid-scene, before the base handling
            // runs.
            RestoreActor();
            base.OnDisable();
        }
    }
}
