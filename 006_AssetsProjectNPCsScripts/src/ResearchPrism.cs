/*
 * Controls one rotatable mica sheet whose bearing, a step of 22.5° from 0 to 7, is kept in player
 * storage under its lens key. Interact starts a continuous lever gesture that sets holding on
 * commit. While the sheet is held, TurnHeld starts a 45° turn that Update animates over 0.65
 * seconds through SampleTurn, which saves the new bearing only on arrival. When no turn runs,
 * Update keeps snapping the sheet to the stored bearing, and the end of the gesture rolls back any
 * unfinished turn.
 */
using System;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Interaction;
using Assets.Project.Environment.Scripts;
using UnityEngine;

namespace Assets.Project.NPCs.Scripts
{
    /// <summary>
    /// One ritual mica sheet. Setup shows its bearing only; Interact holds the
    /// crystal, and Left/Right turn it while it is held.
    /// </summary>
    public sealed class ResearchPrism : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// bearingParity fixes whether the bearing is even or odd; every turn moves two steps, so
        /// the parity never changes.
        /// </summary>
        [SerializeField] private int index, startBearing, bearingParity;
        [SerializeField] private Transform sheet;
        [SerializeField] private ResearchBeam beam;

        public Transform Transform => transform;
        public float InteractionRadius => 1.8f;
        public int Bearing => NormalizeBearing(
            Storage.Player.Get(ArcaneResearch.LensKey(index), startBearing), bearingParity);
        /// <summary>
        /// Negatives clamp to 0, the value wraps into 0 to 7, and its low bit is replaced by the
        /// parity bit. Value 5 with parity 0 gives 4; value 4 with parity 1 gives 5.
        /// </summary>
        public static int NormalizeBearing(int value, int parity)
            => Mathf.Max(0, value) % 8 & ~1 | (parity & 1);
        public bool Holding => holding;
        /// <summary>
        /// Reads the rendered angle when a sheet exists, so a turn starts from where the sheet
        /// actually is.
        /// </summary>
        public float PhysicalYaw => sheet != null ? sheet.eulerAngles.y : YawOf(Bearing);
        public Transform Sheet => sheet;
        public bool Turning => turning;
        public int Index => index;
        public ResearchBeam Beam => beam;
        public bool Illuminated => beam != null && beam.On;
        public void Configure(int order, int initial, Transform mica, ResearchBeam line, int parity = 0)
        { index = order; startBearing = initial; bearingParity = parity; sheet = mica; beam = line; }

        /// <summary>
        /// While held, the prism stays interactable even mid-turn, so the release prompt remains
        /// available.
        /// </summary>
        public bool CanInteract() => (holding || !turning)
            && ArcaneResearch.Done("core:request/crypt_watch/research/gallery")
            && !ArcaneResearch.Done("core:request/crypt_watch/research/experiment");
        public string GetPromptText() => holding ? "Release the crystal · Left / Right to turn"
            : "Hold the faceted crystal";

        public bool Interact()
        {
            if (holding || !CanInteract() || GameUi.IsWindowOpen || sheet == null) return false;
            var player = GameObject.FindGameObjectWithTag("Player");
            if (player == null) return false;
            Snap();
            handLocal = new Vector3(0.25f, -0.217f, -0.04f);
            // The stand point is offset from the grip in the sheet's local space, then set to the
            // player's current height.
            var stand = sheet.TransformPoint(handLocal - new Vector3(0.13f, 0, 0.29f));
            stand.y = player.transform.position.y;
            var facing = sheet.rotation;
            return LeverGesture.Handler?.Invoke(new LeverGesture.Request
            {
                Target = transform, Grounded = true, Continuous = true,
                Stand = stand, Facing = facing, Turn = TurnHeld, IsTurning = () => turning,
                Valid = () => !ArcaneResearch.Done("core:request/crypt_watch/research/experiment"),
                StandAt = () => { var p = sheet.TransformPoint(handLocal - new Vector3(0.13f, 0, 0.29f)); p.y = stand.y; return p; },
                FacingAt = () => sheet.rotation,
                Grip = () => sheet.TransformPoint(handLocal),
                PullTime = 0.85f,
                Commit = () => {
                    if (!CanInteract()) return false;
                    holding = true;
                    return true;
                },
                Finished = () => {
                    holding = false;
                    // A turn cut off by release before arrival is sampled at 0, returning the
                    // sheet to its start angle; the stored bearing was never changed.
                    if (turning && !finished) SampleTurn(0);
                    turning = false; Snap();
                }
            }) ?? false;
        }

        // Left/Right turn a held sheet by one 45° step; input is ignored
        // while a turn is still running.
        public void TurnHeld(int direction)
        {
            if (!holding || turning || direction == 0) return;
            startYaw = PhysicalYaw;
            turnDirection = direction > 0 ? 1 : -1;
            // Adding 8 keeps the result non-negative: bearing 0 turned left gives (0 - 2 + 8) % 8
            // = 6.
            wanted = (Bearing + turnDirection * 2 + 8) % 8;
            turnTime = 0; turning = true; finished = false;
            Sfx.Play("core:mica_turn", sheet.position);
        }

        // Bearing commits at the arrival sample. Early cancel is reachable —
        // and the rendered angle roll-backs, so the seen ray is the saved one.
        public void SampleTurn(float normalized)
        {
            if (sheet == null) return;
            // Two bearing steps of 22.5° make the 45° swept here, eased with SmoothStep.
            shownYaw = startYaw + turnDirection * 45f * Mathf.SmoothStep(0, 1, normalized);
            sheet.rotation = Quaternion.Euler(0, shownYaw, 0);
            if (normalized >= 1 && !finished)
            {
                finished = true;
                // The bearing is written once, when the sample reaches 1.
                Storage.Player.Set(ArcaneResearch.LensKey(index), wanted);
                turning = false;
                ResearchFxHub.Burst(ResearchFxHub.Kind.Solve, sheet.position);
            }
        }

        public void Turn()
        {
            if (!CanInteract()) return;
            // Instant turn by two bearing steps with no animation; Snap then shows it.
            Storage.Player.Set(ArcaneResearch.LensKey(index), (Bearing + 2) % 8);
            Snap();
        }

        public static float YawOf(int bearing) => bearing * 22.5f;
        private void Snap()
        {
            if (sheet != null)
            {
                // Yaw is matched only modulo 180°: doubling both angles before DeltaAngle and
                // halving the result gives the shortest gap on that half-circle. Shown 170 with
                // target 0 gives DeltaAngle(340, 0) = 20, halved to 10, so the sheet sits at 180
                // instead of turning back to 0.
                shownYaw = float.IsNaN(shownYaw) ? YawOf(Bearing) : shownYaw
                    + Mathf.DeltaAngle(shownYaw * 2, YawOf(Bearing) * 2) * 0.5f;
                sheet.rotation = Quaternion.Euler(0, shownYaw, 0);
            }
        }
        private void Update()
        {
            if (turning)
            {
                turnTime += Time.deltaTime;
                SampleTurn(Mathf.Clamp01(turnTime / 0.65f));
            }
            else Snap();
        }

        /// <summary>
        /// Resetting shownYaw to NaN makes the next Snap take the stored bearing outright.
        /// </summary>
        private void OnDisable() { holding = false; turning = false; finished = false; shownYaw = float.NaN; }

        public void ShowBeam(bool active, Vector3 from, Vector3 to, int reflections = 0)
            => beam?.Set(active, from, to, reflections);
        private int turnDirection = 1;
        private bool finished;
        // NaN until the first snap, which then takes the bearing directly.
        private float shownYaw = float.NaN;
        private Vector3 handLocal;
        private float turnTime, startYaw;
        private int wanted;
        private bool holding, turning;
    }
}
