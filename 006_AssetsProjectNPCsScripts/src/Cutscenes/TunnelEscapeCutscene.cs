/*
 * Plays the tunnel escape scene, which starts when the player walks past a z threshold while
 * EstrondoNoMoinho is at stage 4; at any other stage the component sends the player away from the
 * tunnel. Play walks the hero through picking up the bomb, listening to two spawned goblins,
 * hiding, being spotted and fleeing. Pursuit and ThrowBomb run beside it: the goblins chase the
 * hero until ThrowBomb sets the shared release flag, and then they recoil and turn back. ThrowBomb
 * ends in an explosion that makes the tunnel collapse. Play then waits for the rubble to settle
 * and fades out. Settling stops the side coroutines, finishes the collapse, removes the actors and
 * travels to the World scene, and the outcome calls EstrondoNoMoinho.Escape.
 */
using System.Collections;
using System.Linq;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Cinematics;
using Assets.Project.Core.Scripts.Combat;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Scenes;
using Assets.Project.Environment.Scripts;
using UnityEngine;

namespace Assets.Project.NPCs.Scripts.Cutscenes
{
    [DisallowMultipleComponent]
    public sealed class TunnelEscapeCutscene : CutsceneSequence
    {
        /// <summary>
        /// Speaker names shown in the dialogue.
        /// </summary>
        const string Raider = "Raider";
        const string OtherRaider = "Another raider";

        /// <summary>
        /// Play starts once the player's z position goes above this value.
        /// </summary>
        [SerializeField] float triggerZ = 39.2f;
        [SerializeField] Vector3 listenPoint;
        [SerializeField] Vector3 hidePoint;
        [SerializeField] Vector3 explosivesPoint;
        [SerializeField] Vector3 doorPoint;
        [SerializeField] Vector3 collapsePoint;
        [SerializeField] Vector3 throwPoint;
        [SerializeField] Vector3 entrancePoint;
        /// <summary>
        /// Goblins are spawned only when at least two seats are given; otherwise the dialogue plays
        /// with no actors and the camera aims at doorPoint.
        /// </summary>
        [SerializeField] Vector3[] goblinSeats = new Vector3[0];
        [SerializeField] GameObject collapseRubble;
        [SerializeField] GameObject bombProp;
        Transform _hero;
        CutsceneActor _first, _second;
        bool _leaving;
        /// <summary>
        /// Kept so Settle can stop these coroutines if the scene is skipped or cut short.
        /// </summary>
        Coroutine _bombFlight, _pursuit;
        /// <summary>
        /// Written by ThrowBomb and read by Pursuit to switch the goblins from chasing to
        /// retreating.
        /// </summary>
        bool _bombReleased;
        float _releasedAt;
        TunnelCollapseCorridor _collapse;
        /// <summary>
        /// Captured in Start and restored at pickup, so each play starts the bomb from the same
        /// pose.
        /// </summary>
        Vector3 _bombRestPosition;
        Quaternion _bombRestRotation;

        /// <summary>
        /// The label of the current story beat, updated as Play and ThrowBomb move forward.
        /// </summary>
        public string PresentationBeat { get; private set; }

        protected override string CutsceneId => "core:estrondo_no_moinho.fuga";
        protected override Vector3 EndPosition => entrancePoint;
        protected override float EndYaw => 0f;

        /// <summary>
        /// Overwrites the serialized fields; the rubble and bomb must be set before Start runs to
        /// be hidden and recorded there. The hide point is the last parameter.
        /// </summary>
        public void Configure(Vector3 listen, Vector3 explosives, Vector3 door, Vector3[] seats,
            Vector3 collapse, Vector3 throwAt, Vector3 entrance, GameObject rubble, GameObject bomb, float trigger, Vector3 hide)
        {
            listenPoint = listen;
            hidePoint = hide;
            explosivesPoint = explosives;
            doorPoint = door;
            goblinSeats = seats;
            collapsePoint = collapse;
            throwPoint = throwAt;
            entrancePoint = entrance;
            collapseRubble = rubble;
            bombProp = bomb;
            triggerZ = trigger;
        }

        IEnumerator Start()
        {
            if (collapseRubble != null) collapseRubble.SetActive(false);
            if (bombProp != null)
            {
                _bombRestPosition = bombProp.transform.position;
                _bombRestRotation = bombProp.transform.rotation;
                bombProp.SetActive(EstrondoNoMoinho.Stage == 4);
            }
            // The stage is read again two frames later, so a stage change made during those frames
            // is seen before the player is sent away.
            yield return null;
            yield return null;
            if (EstrondoNoMoinho.Stage != 4) LeaveTunnel();
        }

        void Update()
        {
            // This prevents a second run, a trigger after leaving, and a trigger outside stage 4.
            if (IsRunning || _leaving || EstrondoNoMoinho.Stage != 4) return;
            if (_hero == null)
            {
                // The Player-tagged object is found once and then cached; until it exists, nothing
                // triggers.
                var player = GameObject.FindGameObjectWithTag("Player");
                if (player == null) return;
                _hero = player.transform;
            }
            if (_hero.position.z > triggerZ) Run();
        }

        protected override IEnumerator Play()
        {
            var hero = Hero; if (hero == null) yield break;
            // Resolved at the start of each play; if it is null, the wait for the collapse to
            // settle near the end runs out after 9 seconds.
            _collapse = collapseRubble != null ? collapseRubble.GetComponent<TunnelCollapseCorridor>() : null;

            PresentationBeat = "Escuta";
            Shot(explosivesPoint + new Vector3(2.2f, 1.7f, -2.4f), explosivesPoint + Vector3.up * 0.4f, 40f);
            yield return HeroTo(explosivesPoint + new Vector3(1.1f, 0f, -0.4f));
            PresentationBeat = "Coleta";
            hero.Face(explosivesPoint);
            hero.SetWeaponsVisible(false);
            hero.PlayAction("IdlePickUp");
            if (bombProp != null)
            {
                bombProp.transform.SetPositionAndRotation(_bombRestPosition, _bombRestRotation);
                bombProp.SetActive(true);
            }
            yield return new WaitForSeconds(0.45f);
            Sfx.Play2D("core:ui_item_pick", 0.6f);
            var hand = hero.Transform.GetComponentsInChildren<Transform>()
                .FirstOrDefault(t => t.name == "RightHandle");
            // The smoothing runs over 0.12 s, and Mathf.SmoothStep clamps, so the bomb reaches the
            // hand and then follows it for the rest of the 0.35 s before being hidden.
            for (float t = 0f; t < 0.35f; t += Time.deltaTime)
            {
                if (bombProp != null && hand != null)
                    bombProp.transform.position = Vector3.Lerp(_bombRestPosition, hand.position,
                        Mathf.SmoothStep(0f, 1f, t / 0.12f));
                yield return null;
            }
            if (bombProp != null) bombProp.SetActive(false);
            hero.PlayAction(null);
            hero.SetWeaponsVisible(true);

            PresentationBeat = "Escuta";
            yield return HeroTo(listenPoint);
            hero.Face(doorPoint);
            hero.PlayAction("CutsceneListen");

            var parent = transform;
            if (goblinSeats.Length >= 2)
            {
                Vector3 facing = goblinSeats[1] - goblinSeats[0];
                // Atan2(x, z) gives a yaw where 0 faces +z; the first goblin faces the second, and
                // the second gets +180 so they face each other.
                float yaw = Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg;
                _first = CutsceneActor.SpawnEnemy("goblin", goblinSeats[0], yaw, parent);
                _second = CutsceneActor.SpawnEnemy("goblin_brute", goblinSeats[1], yaw + 180f, parent);
            }
            Vector3 talkCenter = goblinSeats.Length >= 2 ? (goblinSeats[0] + goblinSeats[1]) * 0.5f : doorPoint;
            Shot(doorPoint + new Vector3(1.6f, 1.5f, -2.5f), talkCenter + Vector3.up * 0.5f, 50f);
            yield return GoblinSays(_first, _second, Raider, "The wheat's out there, ripe. You go get it, with those dead walking around in it.", 1.06f);
            yield return GoblinSays(_second, _first, OtherRaider, "And we keep robbing the mill? Sooner or later they'll find the hole.", 0.78f);
            yield return GoblinSays(_first, _second, Raider, "Those three should be back by now. Let's see what happened.", 1.06f);
            hero.PlayAction(null);
            yield return HeroTo(new Vector3(2.9f, hidePoint.y, 43f), false, 3f);
            yield return HeroTo(new Vector3(2.9f, hidePoint.y, 41f), false, 3f);
            yield return HeroTo(hidePoint, false, 3f);
            hero.Stop();
            hero.Face(doorPoint);
            hero.PlayAction("CutsceneHide");
            PresentationBeat = "Escondido";
            Shot(new Vector3(2.5f, 1.3f, 40f), new Vector3(3.8f, 0.55f, 42f), 56f);
            // The goblins have 7 seconds to walk their routes and spot the hero.
            float until = Time.time + 7f;
            bool spotted = false;
            int firstStep = 0, secondStep = 0;
            var firstRoute = new[] { new Vector3(6.6f, doorPoint.y, 43f), new Vector3(4.9f, doorPoint.y, 43f), new Vector3(2.8f, doorPoint.y, 41.4f) };
            var secondRoute = new[] { new Vector3(6.9f, doorPoint.y, 43f), new Vector3(4.9f, doorPoint.y, 43f), new Vector3(3.2f, doorPoint.y, 42.8f) };
            while (Time.time < until && !spotted)
            {
                // MoveTowards returning true within 0.2 units moves each goblin on to its next
                // waypoint.
                if (_first != null && firstStep < firstRoute.Length && _first.MoveTowards(firstRoute[firstStep], 1.9f, 0.2f)) firstStep++;
                if (_second != null && secondStep < secondRoute.Length && _second.MoveTowards(secondRoute[secondStep], 2.2f, 0.2f)) secondStep++;
                // Spotting needs the first goblin within 1.5 units of the hiding spot and a line
                // from its eye to the spot that hits nothing on the Obstacle or Ground layers,
                // with triggers ignored.
                if (_first != null && Vector3.Distance(_first.Transform.position, hidePoint) < 1.5f)
                {
                    Vector3 lookerEye = _first.Transform.position + Vector3.up * 0.6f;
                    Vector3 target = hidePoint + Vector3.up * 0.4f;
                    spotted = !Physics.Linecast(lookerEye, target, LayerMask.GetMask("Obstacle", "Ground"),
                        QueryTriggerInteraction.Ignore);
                }
                yield return null;
            }
            // If the time runs out, the scene still goes on to the startle beat as if the hero had
            // been seen.
            if (!spotted) Debug.LogWarning("[Cutscene] Goblin não encontrou linha de visão para o esconderijo.");
            PresentationBeat = "Susto";
            hero.Face(doorPoint);
            _first?.LookImmediatelyAt(hidePoint);
            _second?.LookImmediatelyAt(hidePoint);
            _first?.Stand();
            _second?.Stand();
            _first?.Play("Startle", 0.035f);
            _second?.Play("Startle", 0.035f);
            Sfx.Play("core:goblin_alert", doorPoint + Vector3.up, 1f);
            Cutscene.Say(OtherRaider, "Hey! Who are you?!");
            yield return new WaitForSeconds(0.22f);
            hero.PlayAction(null);
            PresentationBeat = "Fuga";
            // Pursuit loops forever and runs alongside the rest of Play until Settle stops it.
            _pursuit = StartCoroutine(Pursuit());

            yield return HeroTo(new Vector3(0.4f, explosivesPoint.y, 39.8f), running: true);
            Cutscene.Say();
            Vector3 runTo = throwPoint;
            var heroT = hero.Transform;
            bool thrown = false;
            // The chase is capped at 14 seconds; the chase camera stays 3.6 units behind the hero
            // with x held at 0.
            float chaseUntil = Time.time + 14f;
            while (Time.time < chaseUntil)
            {
                bool go = hero.MoveTowards(runTo, true, 0.4f);
                Vector3 chase = heroT.position + new Vector3(0f, 1.7f, -3.6f);
                chase.x = 0f;
                Shot(chase, heroT.position + new Vector3(0f, 0.7f, 2f), 48f);
                // The throw happens once, when the hero is 3.2 units past the collapse point
                // toward lower z; with collapsePoint.z = 30 it fires below 26.8.
                if (!thrown && heroT.position.z < collapsePoint.z - 3.2f)
                {
                    thrown = true;
                    hero.PlayAction("CutsceneThrowBack");
                    _bombFlight = StartCoroutine(ThrowBomb(heroT.position + Vector3.up * 1.1f));
                }
                if (go && thrown) break;
                yield return null;
            }
            // If the hero never crossed that line in time, the bomb is thrown anyway, so the
            // collapse always happens.
            if (!thrown) _bombFlight = StartCoroutine(ThrowBomb(heroT.position + Vector3.up * 1.1f));
            float escapeUntil = Time.time + 8f;
            // The hero gets up to 8 seconds to reach the entrance.
            while (!hero.MoveTowards(entrancePoint, true, 0.3f) && Time.time < escapeUntil)
            {
                Shot(new Vector3(0.5f, 1.45f, heroT.position.z - 2f),
                    heroT.position + new Vector3(0f, 0.8f, 4f), 50f);
                yield return null;
            }
            hero.Stop();
            Shot(new Vector3(0.5f, 1.45f, 3.8f), new Vector3(0.5f, 1.3f, 10f), 50f);
            // Waits up to 9 seconds for the rubble to settle, then holds for 1.3 seconds before
            // fading.
            yield return Until(() => _collapse != null && _collapse.IsSettled, 9f);
            yield return new WaitForSeconds(1.3f);
            yield return Fade(1f, 0.8f);
        }

        IEnumerator Pursuit()
        {
            _first?.Play(null, 0.12f);
            _second?.Play(null, 0.12f);
            bool recoil = false;
            bool runningAway = false;
            while (true)
            {
                // Before release, the goblins trail 2.6 and 3.3 units on the +z side of the hero.
                // After release they startle once, and after 0.2 seconds they run back to fixed
                // points near z 40.5 and 41.2.
                if (_bombReleased)
                {
                    if (!recoil)
                    {
                        recoil = true;
                        _first?.LookImmediatelyAt(collapsePoint);
                        _second?.LookImmediatelyAt(collapsePoint);
                        _first?.Play("Startle", 0.035f);
                        _second?.Play("Startle", 0.035f);
                        Sfx.Play("core:goblin_alert", collapsePoint + Vector3.up, 0.8f);
                    }
                    if (Time.time - _releasedAt > 0.2f)
                    {
                        if (!runningAway)
                        {
                            runningAway = true;
                            _first?.Play(null, 0.12f);
                            _second?.Play(null, 0.12f);
                        }
                        _first?.MoveTowards(new Vector3(0.2f, 0f, 40.5f), 5.5f, 0.2f);
                        _second?.MoveTowards(new Vector3(-0.35f, 0f, 41.2f), 5.2f, 0.2f);
                    }
                }
                else
                {
                    _first?.MoveTowards(Hero.Transform.position + Vector3.forward * 2.6f, 4.8f, 0.8f);
                    _second?.MoveTowards(Hero.Transform.position + new Vector3(-0.5f, 0f, 3.3f), 4.5f, 0.8f);
                }
                yield return null;
            }
        }

        static IEnumerator GoblinSays(CutsceneActor speaker, CutsceneActor listener, string name, string line, float pitch)
        {
            Cutscene.Say(name, line);
            // A readable cadence for dialogue, not a timer tied to the visual actor.
            float duration = Mathf.Clamp(1.4f + line.Length * 0.045f, 1.8f, 6f);
            float nextVoice = 0f;
            for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
            {
                if (speaker != null && listener != null)
                {
                    speaker.Face(listener.Transform.position);
                    listener.Face(speaker.Transform.position);
                }
                // Chatter plays every 1.65 seconds but not in the last 0.7 seconds; for 4.1
                // seconds it plays at 0, 1.65 and 3.3.
                if (elapsed >= nextVoice && duration - elapsed > 0.7f)
                {
                    Sfx.Play("core:goblin_chat", speaker != null ? speaker.Transform.position + Vector3.up * 0.55f : Vector3.zero, 0.8f, pitch);
                    nextVoice = elapsed + 1.65f;
                }
                yield return null;
            }
            Cutscene.Say();
        }

        IEnumerator ThrowBomb(Vector3 from)
        {
            var bomb = bombProp;
            if (bomb != null) bomb.SetActive(true);
            Transform handle = null;
            foreach (var transform in Hero.Transform.GetComponentsInChildren<Transform>())
                if (transform.name == "RightHandle") { handle = transform; break; }
            // During the 0.42 s windup, `from` follows the hand, so the arc starts from the hand's
            // last position.
            for (float windup = 0f; windup < 0.42f; windup += Time.deltaTime)
            {
                from = handle != null ? handle.position : Hero.Transform.position + Vector3.up * 0.7f;
                if (bomb != null) bomb.transform.position = from;
                yield return null;
            }
            CameraShake.Add(0.38f);
            // Release also starts Pursuit's 0.2 s delay before the goblins retreat.
            _bombReleased = true;
            _releasedAt = Time.time;
            Vector3 to = collapsePoint + Vector3.up * 0.15f;
            for (float windup = 0f; windup < 0.8f; windup += Time.deltaTime)
            {
                float u = windup / 0.8f;
                if (bomb != null)
                {
                    // The arc peaks 1.1 units above the straight line halfway along, where
                    // sin(u·π) = 1, and the bomb spins as it flies.
                    bomb.transform.position = Vector3.Lerp(from, to, u) + Vector3.up * Mathf.Sin(u * Mathf.PI) * 1.1f;
                    bomb.transform.rotation = Quaternion.Euler(u * 540f, 0f, u * 200f);
                }
                yield return null;
            }
            Sfx.Play("core:bomb_fuse", to, 0.8f, 1f);
            yield return new WaitForSeconds(0.5f);
            if (bomb != null) bomb.SetActive(false);
            PresentationBeat = "Desabamento";
            StoryFx.Explosion(to, 1.2f, "core:story_blast");
            yield return new WaitForSeconds(0.25f);
            // The collapse is set off 0.75 seconds after landing: after the fuse wait, the
            // explosion and a short delay.
            if (_collapse != null) _collapse.Fall();
        }

        protected override void ApplyOutcome() => EstrondoNoMoinho.Escape();

        /// <summary>
        /// Stops the side coroutines so they no longer move actors or props, and resolves the
        /// collapse here in case Play never reached it.
        /// </summary>
        protected override void Settle()
        {
            if (_bombFlight != null)
            {
                StopCoroutine(_bombFlight);
                _bombFlight = null;
            }
            if (_pursuit != null)
            {
                StopCoroutine(_pursuit);
                _pursuit = null;
            }
            if (_collapse == null && collapseRubble != null)
                _collapse = collapseRubble.GetComponent<TunnelCollapseCorridor>();
            // Settling the collapse directly lets a cut-short scene finish with the rubble in its
            // final state.
            _collapse?.Settle();
            if (bombProp != null) bombProp.SetActive(false);
            _first?.Destroy();
            _second?.Destroy();
            _first = _second = null;
            LeaveTunnel();
        }

        void LeaveTunnel()
        {
            // Guarded so the scene travel starts at most once, whether from Start or from Settle.
            if (_leaving) return;
            _leaving = true;
            SceneTravel.Go("World", "storehouse_escape", "Back to the mill storehouse");
        }
    }
}
