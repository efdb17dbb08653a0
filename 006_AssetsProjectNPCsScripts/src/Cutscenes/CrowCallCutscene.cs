using System.Collections;
using Assets.Project.Core.Scripts.Animation;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Cinematics;
using Assets.Project.Core.Scripts.Combat;
using Assets.Project.Core.Scripts.Fx;
using Assets.Project.Enemies.Scripts;
using Assets.Project.Enemies.Scripts.Setup;
using Assets.Project.Environment.Scripts;
using UnityEngine;

namespace Assets.Project.NPCs.Scripts.Cutscenes
{
    /// <summary>
    /// A Chamada da Crow: os sinos tocam a frase de <c>CrowHollow.Phrase</c>; no fim da melodia
    /// a Crow desce do alto num arco largo e pousa de frente para o herói, e o chefe é
    /// apresentado (<see cref="BossIntroduction"/>).
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CrowCallCutscene : CutsceneSequence
    {
        /// <summary>
        /// Key for this scene in the base sequence; keep it stable, since renaming it makes the
        /// scene count as a different one.
        /// </summary>
        public const string Id = "core:crow_call";
        protected override string CutsceneId => Id;

        private const float DescentSeconds = 3.2f;
        private const float SkyHeight = 13f;

        [SerializeField] private CrowHollow hollow;
        [SerializeField] private ScriptedEncounter encounter;
        [SerializeField] private Transform[] bells = new Transform[0];
        [SerializeField] private Vector3 landing;

        private Vector3 _heroEnd;
        private float _heroYaw;

        private Transform _boss;
        private EnemyController _bossMotor;
        private Animator _bossAnimator;
        private GameObject _bow;
        private Light _crowLight;
        private ParticleSystem _crowTrail;

        /// <summary>Marco corrente da cena. Nulo no fim.</summary>
        public string Beat { get; private set; }
        protected override Vector3 EndPosition => _heroEnd;
        protected override float EndYaw => _heroYaw;

        /// <summary>Liga a cutscene à toca, ao encontro, aos sinos e ao ponto de pouso.</summary>
        public void Configure(CrowHollow owner, ScriptedEncounter fight, Transform[] callBells, Vector3 landingPoint)
        {
            hollow = owner;
            encounter = fight;
            bells = callBells ?? new Transform[0];
            landing = landingPoint;
        }

        private void OnEnable()
        {
            if (hollow != null)
            {
                // Registered only if hollow is already set when the component is enabled; calling
                // Configure later does not register it.
                hollow.CallCutscene = Claim;
            }
        }

        protected override void OnDisable()
        {
            // Clears the callback only while it is still this instance's Claim, so another
            // cutscene that took it over is left alone.
            if (hollow != null && hollow.CallCutscene == (System.Func<bool>)Claim)
            {
                hollow.CallCutscene = null;
            }

            // If disabled mid-scene, release every hold and restore the bow, so the glow and the
            // encounter are not left stuck.
            if (hollow != null)
            {
                hollow.HoldGlow = false;
            }

            if (encounter != null)
            {
                encounter.HoldWake = false;
            }

            ShowBow();
            Cleanup();

            base.OnDisable();
        }

        /// <summary>
        /// Chamado pela toca: acerta o pouso no chão, guarda a pose final do herói e inicia a cena.
        /// Devolve sempre true.
        /// </summary>
        private bool Claim()
        {
            // Always reports the call as handled, even when nothing starts; a second call while
            // running does not restart the scene.
            if (IsRunning)
            {
                return true;
            }
            ICutsceneHero hero = Cutscene.Hero;
            if (hero == null)
            {
                return true;
            }

            // O terreno manda na altura do pouso.
            if (Physics.Raycast(landing + Vector3.up * 2f, Vector3.down, out RaycastHit ground,
                    5f, LayerMask.GetMask("Ground"), QueryTriggerInteraction.Ignore))
            {
                landing = ground.point;
            }

            // The hero's end pose is where it stands now, turned toward the landing. Atan2(x, z)
            // is Unity's yaw from +Z; e.g. ahead (1,0,0) gives 90°.
            _heroEnd = hero.Transform.position;
            Vector3 ahead = landing - _heroEnd; ahead.y = 0f;
            _heroYaw = ahead.sqrMagnitude > 0.01f
                ? Mathf.Atan2(ahead.x, ahead.z) * Mathf.Rad2Deg
                : hero.Transform.eulerAngles.y;

            Run();
            return true;
        }

        protected override IEnumerator Play()
        {
            ICutsceneHero hero = Hero;
            if (hero == null || hollow == null)
            {
                yield break;
            }

            // Released again in Land, Settle and OnDisable.
            hollow.HoldGlow = true;
            hero.Stop();

            Vector3 bellsAt = BellsCenter(hero.Transform.position);
            hero.Face(bellsAt);

            // Primeiro plano: os sinos, vistos do lado da toca.
            Vector3 center = hollow.transform.position;
            // If the landing and the bell centre share x and z, this and side are zero and both
            // shots sit right above the hollow.
            Vector3 overHollow = Flat(landing - bellsAt).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, overHollow);
            Vector3 camA = center + side * 1.4f - overHollow * 0.3f + Vector3.up * 1.25f;
            Vector3 lookA = bellsAt + Vector3.up * 0.9f;

            // Segundo plano: a câmera olha o céu sobre o pouso.
            Vector3 camB = center + side * 2.2f + overHollow * 0.4f + Vector3.up * 0.7f;
            Vector3 lookB = landing + Vector3.up * 6f;

            Beat = "Bells";
            Shot(camA, lookA, 50f);
            yield return new WaitForSeconds(0.6f);

            // Cada nota da frase toca no seu sino, a cada 0,72 s.
            hollow.Glow?.Surge(CrowHollow.Phrase.Length * 0.72f + 1.5f);
            float melody = CrowHollow.Phrase.Length * 0.72f;
            int played = 0;
            // Note i is due at i·0.72 s. The inner loop catches up, so a long frame rings several
            // notes at once instead of dropping them.
            for (float t = 0f; t < melody + 0.5f; t += Time.deltaTime)
            {
                while (played < CrowHollow.Phrase.Length && t >= played * 0.72f)
                {
                    // Phrase entries are bell indices; an out-of-range index rings at the hollow
                    // centre.
                    int bell = CrowHollow.Phrase[played++];
                    Ring(bell);
                }

                // A câmera sobe aos poucos dos sinos para o céu.
                float up = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 1.2f) / (melody - 0.6f)));
                Shot(Vector3.Lerp(camA, camB, up), Vector3.Lerp(lookA, lookB, up), Mathf.Lerp(50f, 56f, up));
                yield return null;
            }

            Beat = "Sky";

            // O encontro fica segurado até o fim da cena.
            if (encounter != null)
            {
                // Set before the boss appears; Settle clears it and wakes the fight.
                encounter.HoldWake = true;
            }

            // Progress is saved as the melody ends, before the descent.
            Summon();

            // A Crow surge no céu, em movimento roteirizado até o pouso (Land).
            if (TakeBoss())
            {
                Vector3 skyFrom = SkyPoint(0f);
                _bossMotor.BeginScriptedMotion();
                _boss.SetPositionAndRotation(skyFrom, Quaternion.LookRotation(Flat(landing - skyFrom).sqrMagnitude > 0.01f ? Flat(landing - skyFrom) : Vector3.forward));
                Airborne(true);
                _bossAnimator?.CrossFadeInFixedTime("InAir", 0.05f, 0);
                _bossMotor.PlayAction("Empty", 0f);

                // Hidden for the flight; Land shows it again with feathers gathering.
                if (_bow != null)
                {
                    _bow.SetActive(false);
                }

                // Trail and light ride on the boss; Cleanup detaches the trail and destroys the
                // light.
                _crowTrail = FeatherFx.Shedding(_boss, Vector3.up * 0.5f, FeatherFx.Violet, 38f);
                var lucerne = new GameObject("CrowCall_Light");
                lucerne.transform.SetParent(_boss, false);
                lucerne.transform.localPosition = Vector3.up * 0.7f;
                _crowLight = lucerne.AddComponent<Light>();
                _crowLight.type = LightType.Point;
                _crowLight.color = FeatherFx.Violet;
                _crowLight.range = 6f;
                _crowLight.intensity = 3.2f;
                _crowLight.shadows = LightShadows.None;

                FeatherFx.Burst(skyFrom + Vector3.up * 0.5f, 30, 3f, FeatherFx.Violet, 0.6f);
                FeatherFx.Flash(skyFrom + Vector3.up, FeatherFx.Violet, 6f, 14f, 0.8f);
                Sfx.Play("core:crow_caw", skyFrom, 1.4f, 0.6f);
            }

            // A câmera desce e segue a Crow.
            Vector3 camLow = center + side * 2.6f + overHollow * 0.2f + Vector3.up * 0.5f;
            for (float t = 0f; t < 1.1f; t += Time.deltaTime)
            {
                Shot(Vector3.Lerp(camB, camLow, Mathf.SmoothStep(0f, 1f, t / 1.1f)),
                    _boss != null ? _boss.position + Vector3.up * 0.5f : lookB,
                    Mathf.Lerp(56f, 38f, t / 1.1f));
                Airborne(true);
                yield return null;
            }

            Beat = "Descent";

            // Direction from the landing toward the hero; forward if the hero stands on the
            // landing spot.
            Vector3 out_ = Flat(_heroEnd - landing).normalized;
            if (out_.sqrMagnitude < 0.01f) out_ = Vector3.forward;
            Vector3 across = Vector3.Cross(Vector3.up, out_);

            // Plano frontal do pouso, do lado do herói.
            Vector3 camFront = landing + out_ * 3f + across * 1.1f + Vector3.up * 0.75f;

            // Ends early if the boss object is destroyed.
            for (float t = 0f; t < DescentSeconds && _boss != null; t += Time.deltaTime)
            {
                float u = t / DescentSeconds;
                Vector3 from = SkyPoint(u);
                Vector3 ahead = SkyPoint(Mathf.Min(1f, u + 0.02f));
                // Heading follows the arc via a point 0.02 ahead; past u = 0.78 she turns to face
                // the hero before touching down.
                Vector3 to = u > 0.78f ? Flat(_heroEnd - from) : Flat(ahead - from);
                _boss.SetPositionAndRotation(from, to.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(to) : _boss.rotation);
                Airborne(true);

                // The front shot blends in over u 0.55 to 1. The look target uses inFront², so it
                // stays on the crow longer.
                float inFront = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((u - 0.55f) / 0.45f));
                Shot(Vector3.Lerp(camLow, camFront, inFront),
                    Vector3.Lerp(from + Vector3.up * 0.5f, landing + Vector3.up * 0.55f, inFront * inFront),
                    Mathf.Lerp(38f, 42f, inFront));
                yield return null;
            }

            Beat = "Landing";
            Land();

            BossIntroduction.Reveal(_bossMotor, landing, 0.12f);

            Shot(camFront, landing + Vector3.up * 0.55f, 42f);
            yield return new WaitForSeconds(1.9f);
        }

        /// <summary>Uma nota da frase: o tom do sino, no sino dela (ou no centro da toca), com penas e um lampejo.</summary>
        private void Ring(int bell)
        {
            Vector3 at = bell >= 0 && bell < bells.Length && bells[bell] != null
                ? bells[bell].position : hollow.transform.position;
            CrowSignalPuzzle.Tone(bell, at + Vector3.up * 1.3f);
            FeatherFx.Wisps(at + Vector3.up * 1.05f, 4, FeatherFx.DeepViolet, 1.1f, 0.22f, 0.12f);
            FeatherFx.Flash(at + Vector3.up * 1.3f, FeatherFx.Violet, 2.4f, 4f, 0.55f);
        }

        private Vector3 BellsCenter(Vector3 fallback)
        {
            Vector3 sum = Vector3.zero;
            int count = 0;
            foreach (Transform bell in bells)
            {
                if (bell != null)
                {
                    sum += bell.position;
                    count++;
                }
            }

            return count > 0 ? sum / count : fallback;
        }

        /// <summary>Ponto do arco (u=0 céu, u=1 pouso): gira em volta do pouso,
        /// fechando o raio e baixando a altura.</summary>
        private Vector3 SkyPoint(float u)
        {
            // Sweeps 2.1π, slightly more than a full turn, while radius goes 3.4 → 0 and height 13
            // → 0. E.g. u = 0.5: radius ≈ 1.43, height ≈ 4.0; she is low before the circle closes.
            float angle = 1.0995574f + u * Mathf.PI * 2.1f;
            float radius = 3.4f * Mathf.Pow(1f - u, 1.25f);
            float height = SkyHeight * Mathf.Pow(1f - u, 1.7f);
            return landing + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius
                + Vector3.up * height;
        }

        /// <summary>Marca no progresso do jogador que a Crow foi chamada.</summary>
        private void Summon()
        {
            // Absent reads as -1; writes only when not already 1, so repeat calls change nothing.
            if (Assets.Project.Core.Scripts.GameState.Storage.Player.Get("core:request/crows_eggs/hollow_called", -1) != 1)
            {
                Assets.Project.Core.Scripts.GameState.Storage.Player.Set("core:request/crows_eggs/hollow_called", 1);
            }
        }

        /// <summary>O chefe do encontro, com o seu arco. Cacheado.</summary>
        private bool TakeBoss()
        {
            if (_boss == null && encounter != null)
            {
                // The first EnemyIdentity under the encounter is taken as the boss.
                EnemyIdentity identity = encounter.GetComponentInChildren<EnemyIdentity>();
                if (identity != null)
                {
                    _boss = identity.transform;
                    _bossMotor = identity.GetComponent<EnemyController>();
                    _bossAnimator = identity.GetComponentInChildren<Animator>();
                    // Includes inactive children, so the bow is found even while hidden.
                    foreach (Transform t in identity.GetComponentsInChildren<Transform>(true))
                    {
                        if (t.name == "HollowBow")
                        {
                            _bow = t.gameObject;
                            break;
                        }
                    }
                }
            }

            // A boss without an EnemyController counts as absent.
            return _boss != null && _bossMotor != null;
        }

        /// <summary>Em queda livre no ar; o chão de volta no pouso.</summary>
        private void Airborne(bool flying)
        {
            if (_bossAnimator == null)
            {
                return;
            }

            _bossAnimator.SetBool(CharacterAnimator.Grounded, !flying);
            _bossAnimator.SetBool(CharacterAnimator.FreeFall, flying);
            _bossAnimator.SetBool(CharacterAnimator.Jump, false);
        }

        /// <summary>A Crow toca o chão: de frente para o herói, o motor de volta, o arco à mostra.</summary>
        private void Land()
        {
            // Released even when no boss is found.
            hollow.HoldGlow = false;

            if (!TakeBoss())
            {
                return;
            }

            // Read before EndScriptedMotion; the landing burst plays only for a boss still in
            // scripted motion.
            bool wasHeld = _bossMotor.InScriptedMotion;
            Vector3 face = Flat(_heroEnd - landing);
            _boss.SetPositionAndRotation(landing, face.sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(face) : _boss.rotation);
            _bossMotor.EndScriptedMotion();
            Airborne(false);
            Cleanup();

            // O arco reaparece; se estava escondido, as penas se juntam nele.
            bool showsBow = _bow == null || _bow.activeSelf;
            ShowBow();
            if (!showsBow)
            {
                FeatherFx.Gather(_bow.transform.position, 18, 0.6f, FeatherFx.Violet, 0.3f);
            }

            if (!wasHeld)
            {
                return;
            }

            FeatherFx.Burst(landing + Vector3.up * 0.4f, 60, 4.6f, FeatherFx.Violet, 0.5f);
            FeatherFx.Wisps(landing + Vector3.up * 0.05f, 10, FeatherFx.DeepViolet, 2.4f, 0.45f, 0.8f);
            FeatherFx.Flash(landing + Vector3.up * 0.8f, FeatherFx.Violet, 7f, 10f, 0.7f);
            Sfx.Play("core:hollow_wing_beat", landing + Vector3.up * 0.5f, 1.2f, 0.8f);
            CameraShake.Add(0.35f);
        }

        private void ShowBow()
        {
            if (_bow != null)
            {
                _bow.SetActive(true);
            }
        }

        private void Cleanup()
        {
            if (_crowTrail != null)
            {
                ParticleSystem.MainModule main = _crowTrail.main;
                // Detached and only stopping emission: the feathers already out finish in place,
                // then the system destroys itself.
                main.stopAction = ParticleSystemStopAction.Destroy;
                _crowTrail.transform.SetParent(null, true);
                _crowTrail.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                _crowTrail = null;
            }

            if (_crowLight != null)
            {
                Destroy(_crowLight.gameObject);
                _crowLight = null;
            }
        }

        /// <summary>Só o objetivo do ritual: a Crow chamada.</summary>
        protected override void ApplyOutcome()
        {
            Summon();
        }

        /// <summary>O desfecho: a Crow pousada, o encontro acordado e o estado da cena limpo.</summary>
        protected override void Settle()
        {
            // Also runs after Play's own Land; the bow is then already shown, so no second gather.
            Land();

            if (hollow != null)
            {
                hollow.HoldGlow = false;
            }

            if (encounter != null)
            {
                encounter.HoldWake = false;
                encounter.WakeNow();
            }

            Beat = null;
            // Clears the cache so a later run looks the boss up again.
            _boss = null;
            _bossMotor = null;
            _bossAnimator = null;
            _bow = null;
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v;
        }
    }
}
