/*
 * Breakable amber knot that can be damaged only once the gallery stage is done. The first positive
 * hit writes the resin_knot flag at once, disables its colliders and starts a 0.8-second break
 * that Update plays through SampleBreak. ApplyStable then shows whichever end state the flags
 * imply, also after a game load. Configure records each piece's rest pose, which SampleBreak
 * animates from.
 */
using System;
using Assets.Project.Core.Scripts;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Combat.Interfaces;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Environment.Scripts;
using UnityEngine;

namespace Assets.Project.NPCs.Scripts
{
    /// <summary>
    /// Single-use rigid brittle-amber target. It implements the damage
    /// interface directly, so any hit breaks it once.
    /// </summary>
    public sealed class ResearchResinKnot : MonoBehaviour, IDamageable, ICombatTarget
    {
        [SerializeField] private Transform[] pieces = Array.Empty<Transform>();
        [SerializeField] private Vector3[] rests = Array.Empty<Vector3>();
        [SerializeField] private Quaternion[] rotations = Array.Empty<Quaternion>();
        [SerializeField] private Vector3[] scales = Array.Empty<Vector3>();
        private IDisposable loaded;
        private float time; private bool breaking;

        Transform ICombatTarget.transform => transform;
        /// <summary>
        /// Broken also follows the experiment and completion flags, so the knot shows as gone once
        /// research has moved past it.
        /// </summary>
        public bool Broken => ArcaneResearch.Done("core:request/crypt_watch/research/resin_knot")
            || ArcaneResearch.Done("core:request/crypt_watch/research/experiment") || ArcaneResearch.Complete;
        public bool IsAlive => !Broken && ArcaneResearch.Done("core:request/crypt_watch/research/gallery");
        public bool Breaking => breaking;
        public void Configure(Transform[] parts)
        {
            // The three rest arrays are sized to match parts and filled from the pieces' current
            // local transforms, so Configure must run while the pieces are at rest.
            pieces = parts; rests = new Vector3[parts.Length]; rotations = new Quaternion[parts.Length];
            scales = new Vector3[parts.Length];
            for (var i = 0; i < parts.Length; i++)
            { rests[i] = parts[i].localPosition; rotations[i] = parts[i].localRotation; scales[i] = parts[i].localScale; }
            ApplyStable();
        }

        private void OnEnable()
        {
            loaded = EventBus.Subscribe<GameLoadedEvent>(_ => ApplyStable());
        }
        private void OnDisable()
        {
            loaded?.Dispose(); loaded = null; breaking = false;
        }
        private void Start() { ApplyStable(); }

        public void TakeDamage(float amount, Vector3 sourcePosition, float knockbackForce = 0)
        {
            // Ignored before the gallery stage, once broken, for non-positive amounts and while
            // the break plays.
            if (!IsAlive || amount <= 0 || breaking) return;
            // The flag is saved at the hit, before the animation ends, so a load in mid-break
            // shows the knot broken.
            Storage.Player.Set("core:request/crypt_watch/research/resin_knot", 1);
            breaking = true; time = 0;
            foreach (var collider in GetComponentsInChildren<Collider>()) collider.enabled = false;
            Sfx.Play("core:research_resin_crack", transform.position);
            ResearchFxHub.Burst(ResearchFxHub.Kind.Find, transform.position);
        }

        private void Update()
        {
            if (!breaking) return;
            time += Time.deltaTime;
            SampleBreak(time / 0.8f);
            if (time >= 0.8f) { breaking = false; ApplyStable(); }
        }

        public void SampleBreak(float normalized)
        {
            var eased = Mathf.Clamp01(normalized);
            for (var i = 0; i < pieces.Length; i++)
            {
                var piece = pieces[i];
                if (piece == null) continue;
                // Pieces are hidden at 1, so a broken knot leaves nothing visible.
                piece.gameObject.SetActive(eased < 1);
                // Each piece flies out along its own direction, 2.4 radians apart per index; piece
                // 0 goes along (0, 0.5, 1). At eased 1 it has moved lift × 0.26 plus 0.35 down and
                // shrunk to 5% scale.
                var lift = new Vector3(Mathf.Sin(i * 2.4f), 0.5f, Mathf.Cos(i * 2.4f));
                piece.localPosition = rests[i] + lift * (0.26f * eased) + Vector3.down * (eased * eased * 0.35f);
                var fallen = i < rotations.Length ? rotations[i] : Quaternion.identity;
                piece.localRotation = fallen * Quaternion.Euler(eased * (25 + i * 13), eased * i * 25, 0);
                piece.localScale = (i < scales.Length ? scales[i] : Vector3.one) * Mathf.Lerp(1f, 0.05f, eased);
            }
        }

        private void ApplyStable()
        {
            breaking = false; time = 0;
            // Sampling at 0 restores each piece's rest position, rotation and scale and shows it
            // again.
            SampleBreak(Broken ? 1 : 0);
            // Includes inactive colliders, so those on hidden pieces are switched as well.
            foreach (var collider in GetComponentsInChildren<Collider>(true)) collider.enabled = !Broken;
        }
    }
}
