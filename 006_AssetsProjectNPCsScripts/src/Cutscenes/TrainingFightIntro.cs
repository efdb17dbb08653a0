/*
 * Adds an intro cutscene for training fights: a static hook set before the first scene loads
 * answers the arena's request by spawning a host object under the arena, attaching this sequence
 * and running it. Once the run has started, the host destroys itself as soon as the sequence stops
 * running. The play first eases the camera from behind the hero toward the arena center. It then
 * shows either a boss reveal or a sweeping shot across the horde in which each foe calls out in
 * turn. It ends with a closing pan, and settling invokes the intro's completion callback.
 */
using System.Collections;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Cinematics;
using Assets.Project.Enemies.Scripts;
using Assets.Project.Enemies.Scripts.Setup;
using Assets.Project.Player.Scripts.Training;
using UnityEngine;

namespace Assets.Project.NPCs.Scripts.Cutscenes
{
    public sealed class TrainingFightIntro : CutsceneSequence
    {
        /// <summary>
        /// Set by Present before Run, so EndPosition, EndYaw and Play can rely on it.
        /// </summary>
        TrainingIntro _intro;
        /// <summary>
        /// Set only after Run succeeds, so Update cannot destroy the host before a successful run
        /// has begun.
        /// </summary>
        bool _started;

        protected override string CutsceneId => "core:training_intro";
        protected override Vector3 EndPosition => _intro.HeroAt;
        protected override float EndYaw => _intro.HeroYaw;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            // Runs before any scene loads, so the arena's hook is already assigned when it first
            // asks for an intro.
            CombatTrainingArena.IntroPlayer = Present;
        }

        static bool Present(TrainingIntro intro)
        {
            // Returns false when there is no arena or no foes, and in that case no host is
            // created.
            if (intro?.Arena == null || intro.Foes == null || intro.Foes.Count == 0) return false;
            var host = new GameObject("TrainingFightIntro");
            host.transform.SetParent(intro.Arena.transform, false);
            var player = host.AddComponent<TrainingFightIntro>();
            player._intro = intro;
            if (player.Run())
            {
                player._started = true;
                return true;
            }
            // A failed Run leaves nothing behind; Object.Destroy is spelled out because this
            // method is static.
            Object.Destroy(host);
            return false;
        }

        void Update()
        {
            if (_started && !IsRunning) Destroy(gameObject);
        }

        protected override IEnumerator Play()
        {
            Vector3 center = _intro.Center, at = _intro.HeroAt;
            Vector3 ahead = center - at;
            ahead.y = 0f;
            // A squared length of 0.01 means about 0.1 units; a hero standing on the center falls
            // back to world forward so the later normalisation never divides by zero.
            ahead = ahead.sqrMagnitude > 0.01f ? ahead.normalized : Vector3.forward;
            // Cross(up, ahead) is the right-hand perpendicular; with ahead = (0,0,1) it gives side
            // = (1,0,0).
            Vector3 side = Vector3.Cross(Vector3.up, ahead);
            Hero?.Stop();
            Hero?.Face(center);

            // The camera goes from 3.4 units behind the hero, 1.1 to the side and 2.2 up to 2.4,
            // 0.8 and 1.7, looking toward the arena center.
            yield return Pan(at - ahead * 3.4f + side * 1.1f + Vector3.up * 2.2f, center + Vector3.up * 1.2f,
                at - ahead * 2.4f + side * 0.8f + Vector3.up * 1.7f, center + Vector3.up * 1f, 1.6f, 50f);

            if (_intro.Fight.Boss)
            {
                // The boss is taken to be Foes[0]; if it is already gone, Play ends here and the
                // closing pan is skipped.
                var boss = _intro.Foes[0] != null ? _intro.Foes[0].transform : null;
                if (boss == null) yield break;
                string bossId = _intro.Foes[0].EnemyId;
                // A bespoke choreography when the boss has one; the generic reveal for everything else.
                if (BossIntroduction.HasChoreography(bossId))
                    yield return BossIntroduction.Choreography(bossId, boss);
                else
                    yield return GenericBoss(boss);
            }
            else yield return Horde(center, ahead, side);

            yield return Pan(center - ahead * 2f + side * 4f + Vector3.up * 2.4f, at + Vector3.up * 1f,
                at - ahead * 3.2f + side * 0.6f + Vector3.up * 1.9f, center + Vector3.up * 1f, 1.1f, 50f);
        }

        static IEnumerator GenericBoss(Transform boss)
        {
            // The height is clamped to at least 1, so even a flat model gets a usable framing
            // distance.
            float height = Mathf.Max(1f, HeightOf(boss));
            Vector3 center = boss.position;
            Vector3 front = boss.forward, right = boss.right;
            // Example: a boss 2 units tall gives 2.2 + 2 * 1.6 = 5.4 units.
            float distance = 2.2f + height * 1.6f;
            yield return Pan(center + front * distance * 0.8f + right * distance * 0.7f + Vector3.up * 0.3f,
                center + Vector3.up * height * 0.2f,
                center + front * distance + right * distance * 0.25f + Vector3.up * height * 0.9f,
                center + Vector3.up * height * 0.7f, 2.4f, 44f);

            BossIntroduction.Reveal(boss.GetComponent<EnemyController>(), center, 0.12f);

            yield return Follow(boss, front * distance + right * distance * 0.35f + Vector3.up * height * 0.95f, 2.3f, 42f, height * 0.65f);
        }

        IEnumerator Horde(Vector3 center, Vector3 ahead, Vector3 side)
        {
            const float radius = 7.5f;
            int shouted = 0;
            var foes = _intro.Foes;

            // The loop never reaches u = 1 because t stays below 2.8, so the line after it shouts
            // for any foes that are left.
            for (float t = 0f; t < 2.8f; t += Time.deltaTime)
            {
                float u = Mathf.SmoothStep(0f, 1f, t / 2.8f);
                float angle = Mathf.Lerp(-70f, 70f, u) * Mathf.Deg2Rad;
                // The camera orbits 7.5 units from the center, from -70° to 70° around the hero's
                // side, and drops from 3.2 to 2.2 units high.
                Vector3 outward = -ahead * Mathf.Cos(angle) + side * Mathf.Sin(angle);
                Shot(center + outward * radius + Vector3.up * Mathf.Lerp(3.2f, 2.2f, u),
                    center + Vector3.up * 0.8f, 46f);

                // Foes call out in step with the sweep, rounded to the nearest count: with 4 foes
                // at u = 0.3, floor(1.2 + 0.5) = 1.
                int should = Mathf.Min(foes.Count, Mathf.FloorToInt(u * foes.Count + 0.5f));
                while (shouted < should) Shout(foes[shouted++]);
                yield return null;
            }
            while (shouted < foes.Count) Shout(foes[shouted++]);
        }

        static void Shout(EnemyIdentity foe)
        {
            // A destroyed foe still uses its turn in the count but plays no sound.
            if (foe == null) return;
            Sfx.Play(EnemyIdentity.SoundsOf(foe).alert, foe.transform.position + Vector3.up, 1f);
        }

        static float HeightOf(Transform root)
        {
            var renderers = root.GetComponentsInChildren<Renderer>();
            // With no renderers, the height falls back to 1.5.
            if (renderers.Length == 0) return 1.5f;
            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
            // Measured from the root's pivot up to the top of the combined renderer bounds, not
            // the full bounds height.
            return bounds.max.y - root.position.y;
        }

        /// <summary>
        /// This intro changes no game state.
        /// </summary>
        protected override void ApplyOutcome() { }

        protected override void Settle() => _intro.Done?.Invoke();
    }
}
