/*
 * Runs a pet-shop keeper NPC that the player can talk to and that animates itself procedurally.
 * Interact goes through a window check, a sleep inspection, an optional visitor hand-off and a
 * quest dialogue, and only then opens the shop through the static OpenShop hook. Rig finds named
 * bones under the visual root and records their rest rotations, scales and positions, and Animate
 * applies every pose as an offset from those values. Each frame, LateUpdate measures horizontal
 * speed and feeds it to Animate. Animate blends a sampled walk cycle, breathing, head look-at,
 * blinks, ear flicks, the current gesture and the carried duck's idle antics.
 */
using UnityEngine;
using Assets.Project.Core.Scripts;
using GameState = Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Interaction;
using Assets.Project.Core.Scripts.Fx;
using Assets.Project.Items.Scripts;
using Assets.Project.Pets.Scripts;
using Assets.Project.Core.Scripts.Audio;

namespace Assets.Project.NPCs.Scripts
{
    public sealed class PetKeeperNpc : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// Abre a janela de venda.
        /// </summary>
        public static System.Func<PetKeeperNpc, bool> OpenShop;

        /// <summary>
        /// The Min attribute clamps only values typed in the Inspector. The radius is passed as the
        /// reach to the sleep inspection and to the quest dialogue.
        /// </summary>
        [UnityEngine.SerializeField, UnityEngine.Min(0.5f)]
        private float interactionRadius = 2.2f;

        public PetKeeperDefinition definition;

        [UnityEngine.Tooltip("Raiz do modelo (instância do FBX).")]
        [UnityEngine.SerializeField] private UnityEngine.Transform visual;

        private UnityEngine.Transform _player;
        /// <summary>
        /// Rig fills these handles by bone name; any can stay null when the model lacks that bone,
        /// so every use checks for null first.
        /// </summary>
        private UnityEngine.Transform _torso, _head, _earL, _earR, _eyeL, _eyeR, _armL, _armR, _legL, _legR;

        // Pato que o criador carrega.
        private UnityEngine.Transform _duck, _duckHead, _wingL, _wingR;
        public UnityEngine.Transform Transform => base.transform;
        public float InteractionRadius => this.interactionRadius;
        /// <summary>
        /// The definition is required because Interact reads its displayName with no null check.
        /// </summary>
        public bool CanInteract()
        {
            return this.isActiveAndEnabled && this.definition != null;
        }
        private const float Stride = 0.48f;


        /// <summary>
        /// Set from outside. It zeroes the walk speed given to Animate, slows breathing from 0.30
        /// Hz to 0.18 Hz, holds the eyes at 0.08 open and stops the head tracking the player.
        /// </summary>
        public bool Resting { get; set; }
        public string GetPromptText()
        {
            // Falls back to a generic speaker name when no definition is assigned, so the prompt
            // never needs a definition.
            string speaker = definition != null ? definition.displayName : "the animal keeper";
            return NpcConversationContext.Prompt(this, speaker);
        }

        /// <summary>
        /// Rest rotations are captured once by Rig, and identity is used for missing bones; all
        /// animated rotations are built as rest multiplied by an offset.
        /// </summary>
        private UnityEngine.Quaternion _torsoRest, _headRest, _earLRest, _earRRest, _armLRest, _armRRest, _legLRest, _legRRest, _duckHeadRest, _wingLRest, _wingRRest;
        private UnityEngine.Vector3 _torsoScale, _eyeScale, _duckPos, _visualRest, _legLPos, _legRPos;
        // movimento (para o andar).
        private UnityEngine.Vector3 _lastPosition;
        /// <summary>
        /// Smoothed horizontal speed in units per second, written only by LateUpdate.
        /// </summary>
        private float _moveSpeed;
        /// <summary>
        /// Walk blend from 0 to 1 that scales every walk-cycle offset, so an idle NPC ignores the
        /// cycle entirely.
        /// </summary>
        private float _walkWeight;
        /// <summary>
        /// Walk phase in radians, kept in [0, 2π) by Animate.
        /// </summary>
        private float _walkPhase;
        private NpcRoutine _routine;

        private float _time;
        /// <summary>
        /// The timer counts seconds down to the next blink, and _blinkT is the blink's progress
        /// from 0 to 1; starting at 1 means no blink is running.
        /// </summary>
        private float _blinkTimer = 3f, _blinkT = 1f;
        /// <summary>
        /// Same countdown and progress scheme as blinking, used for ear flicks.
        /// </summary>
        private float _earTimer = 2f, _earT = 1f;

        // pato
        private float _duckYaw, _duckYawTarget;        // dobra o pescoço (-90..90) quando ele olha do lado
        private float _duckTimer = 1.5f;               // próximo "capricho"
        /// <summary>
        /// Both duck timers start at 1, idle, until DuckTick or Play resets them to 0.
        /// </summary>
        private float _duckHopT = 1f;                  // pulo isolado (sem o corpo pular junto)
        private float _flapT = 1f;                     // bate as asas

        // Gestos (sob demanda)
        private enum Gesture { None, Greet, Thank, Celebrate }
        private Gesture _gesture = Gesture.None;
        /// <summary>
        /// Normalized gesture progress; a value of 1 means finished, and Animate then clears
        /// _gesture.
        /// </summary>
        private float _gestureT = 1f;
        /// <summary>
        /// Smoothed head yaw in degrees that eases toward the player or toward an idle drift.
        /// </summary>
        private float _lookYaw;

        /// <summary>
        /// Set only after a visual root is found, so Rig keeps retrying until one exists.
        /// </summary>
        private bool _rigged;

        private void Awake() 
        { 
            // If the visual is missing at this point, Rig returns early and Animate calls it again
            // on every frame.
            Rig(); 
        }

        public bool Interact()
        {
            // Refuses while any game window is open, which also stops the shop opening twice.
            if (!CanInteract() || GameState.GameUi.IsWindowOpen)
            {
                return false;
            }
            // A true result means the sleeping case was handled by the inspection, so nothing else
            // happens.
            if (NpcConversationContext.InspectSleep(this, definition.displayName, InteractionRadius))
            {
                return false;
            }

            if (InventoryManager.Instance == null) return false;
            // The routine is fetched lazily because Start may not have run yet; an NPC that is
            // away receives the visitor before talking.
            if (_routine == null) _routine = GetComponent<NpcRoutine>();
            if (_routine != null && _routine.IsAway) _routine.ReceiveVisitor();

            // Primeiro a conversa e, no fim, abre a loja de pets.
            string line = NpcConversationContext.Greeting(this, definition.displayName) ?? definition.RandomGreeting();
            // When OpenBeforeShop returns true, the dialogue has taken over and the callback opens
            // the shop at its end. Otherwise the code below opens it at once. An empty greeting
            // falls back to "Hello, friend.".
            if (QuestDialogue.OpenBeforeShop(GetComponent<QuestGiver>(),
                string.IsNullOrEmpty(line) ? "Hello, friend." : line, transform,
                InteractionRadius, () =>
                {
                    // The greet gesture plays only if the shop really opened when the dialogue
                    // finished.
                    if (OpenShop != null && OpenShop(this)) Play(Gesture.Greet);
                }, "Let's trade."))
            {
                return false;
            }

            if (OpenShop == null)
            {
                Debug.LogWarning("[Pets] Janela da loja de pets (PetShopUI) não está no GameplayRig. Rode 'Bread And Blades > Pets > Gerar pets e Marola'.");
            }
            else if (OpenShop(this))
            {
                Play(Gesture.Greet);
                // The sound comes from the duck if it exists, otherwise from 1.2 units above the
                // keeper's feet.
                Sfx.Play("core:pet_happy", (Duck != null ? Duck.position : transform.position + Vector3.up * 1.2f), 0.6f, 1.5f);
            }
            // Every path returns false, whether the shop opened, the dialogue started or the
            // interaction was refused.
            return false;
        }

        /// <summary>Agradece com uma reverência e um aceno de cabeça.</summary>
        public void Thank() => Play(Gesture.Thank);

        /// <summary>Comemora: cabeça baixa, braços erguidos e serpentina em volta.</summary>
        public void Celebrate()
        {
            Play(Gesture.Celebrate);

            // Six streamers spawn within 0.35 units of a point 1.1 units up, each with a small
            // random velocity.
            Vector3 at = transform.position + Vector3.up * 1.1f;
            for (int i = 0; i < 6; i++)
            {
                PetFx.Spawn(PetFxKind.Streamer, at + UnityEngine.Random.insideUnitSphere * 0.35f, UnityEngine.Random.insideUnitSphere * 0.2f, 0.8f);
            }
        }

        private Transform Duck => _duck;

        /// <summary>
        /// Restarts any running gesture from zero and also triggers a duck hop and a wing flap, so
        /// the duck reacts to every gesture.
        /// </summary>
        private void Play(Gesture gesture) { _gesture = gesture; _gestureT = 0f; _duckHopT = 0f; _flapT = 0f; }

        #region Rigging / animação

        private void Rig()
        {
            if (_rigged) return;
            NpcWalkRig.Ensure(gameObject);

            // With no visual assigned, the first child is taken as the model root.
            if (visual == null && transform.childCount > 0) visual = transform.GetChild(0);
            // Returns without setting _rigged, so later calls can retry once a child exists.
            if (visual == null) return;
            _rigged = true;
            _visualRest = visual.localPosition;

            // Each name is matched exactly, anywhere under the visual, and the first depth-first
            // match wins.
            _torso = Find("torso"); _head = Find("head");
            _earL = Find("ear_l");  _earR = Find("ear_r");
            _eyeL = Find("eye_l");  _eyeR = Find("eye_r");
            _armL = Find("arm_l"); _armR = Find("arm_r");
            _legL = Find("leg_l"); _legR = Find("leg_r");
            _duck = Find("duck"); _duckHead = Find("duck_head"); _wingL = Find("duck_wing_l"); _wingR = Find("duck_wing_r");

            _torsoRest = Rot(_torso); _headRest = Rot(_head);
            _earLRest = Rot(_earL);  _earRRest = Rot(_earR);
            _armLRest = Rot(_armL); _armRRest = Rot(_armR);
            _legLRest = Rot(_legL); _legRRest = Rot(_legR);
            _duckHeadRest = Rot(_duckHead); _wingLRest = Rot(_wingL); _wingRRest = Rot(_wingR);

            // Missing torso, eye or duck bones fall back to neutral values so later arithmetic
            // stays valid.
            _torsoScale = _torso != null ? _torso.localScale : Vector3.one;
            _eyeScale = _eyeL != null ? _eyeL.localScale : Vector3.one;
            _duckPos = _duck != null ? _duck.localPosition : Vector3.zero;

            // Seeds the last position so the first LateUpdate does not measure a jump from the
            // world origin.
            _lastPosition = transform.position;
            _legLPos = _legL != null ? _legL.localPosition : Vector3.zero;
            _legRPos = _legR != null ? _legR.localPosition : Vector3.zero;
        }

        private void Start()
        {
            // The player is looked up only once; if no Player-tagged object exists now, the head
            // never tracks the player.
            var player = GameObject.FindGameObjectWithTag("Player");
            if (player != null) _player = player.transform;
            _routine = GetComponent<NpcRoutine>();
        }

        private Transform Find(string bone) => FindDeep(visual, bone);

        private static Quaternion Rot(Transform t) => t != null ? t.localRotation : Quaternion.identity;

        /// <summary>
        /// Depth-first, pre-order search that tests the root itself first and returns the first
        /// match, or null.
        /// </summary>
        private static Transform FindDeep(Transform root, string name)
        {
            if (root == null) return null;
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                var f = FindDeep(root.GetChild(i), name);
                if (f != null) return f;
            }
            return null;
        }

        private void LateUpdate()
        {
            float dtTotal = Time.deltaTime;
            // Skips paused frames and so avoids dividing by zero in the speed measurement.
            if (dtTotal <= 0f) return;
            Vector3 delta = (transform.position - _lastPosition);
            // Vertical motion is dropped, so stairs or falls do not drive the walk cycle.
            _lastPosition = transform.position; delta.y = 0f;
            float measured = delta.magnitude / dtTotal;
            // Speeds above 4 units/s are treated as teleports: snapping 1 unit in a 0.016 s frame
            // measures 62.5 and is read as 0.
            if (measured > 4f) measured = 0f;
            // Exponential smoothing that is independent of frame rate; at 60 fps each frame closes
            // about 18% of the gap (1 - e^-0.2).
            _moveSpeed = Mathf.Lerp(_moveSpeed, measured, 1f - Mathf.Exp(-dtTotal * 12f));

            // Seated, lying or resting NPCs pass a speed of zero, so the walk blend fades out even
            // while the routine moves them.
            bool atRest = Resting || (_routine != null && _routine.IsSeatedOrLying);
            Animate(dtTotal, atRest ? 0f : _moveSpeed);
        }

        /// <summary>
        /// Public so other code can drive the pose with its own speed; it calls Rig itself in case
        /// Awake found no visual.
        /// </summary>
        public void Animate(float dt, float moveSpeed)
        {
            Rig();
            if (visual == null) return;

            _time += dt;
            // Progress advances by dt divided by the gesture length, so a Greet lasting 1.6 s
            // reaches 1 after 1.6 s.
            _gestureT = Mathf.Min(1f, _gestureT + dt / GestureLength());

            // ciclo de marcha
            _walkWeight = Mathf.MoveTowards(_walkWeight, moveSpeed > 0.08f ? Mathf.Clamp01(moveSpeed / 0.5f) : 0f, dt * 4f);
            // The weight above aims at 0 below 0.08 units/s and otherwise at speed/0.5, changing
            // at most 4 per second. The phase does one full cycle every 0.72 s at 0.5 units/s or
            // faster, and every 1.44 s at 0.25.
            _walkPhase += Mathf.Clamp01(moveSpeed / 0.5f) / 0.72f * 2f * Mathf.PI * dt;
            _walkPhase %= (2f * Mathf.PI);

            // The sampler takes the phase normalized to 0..1.
            var pose = NpcWalkCycle.Sample(_walkPhase / (2f * Mathf.PI));
            float sin = Mathf.Sin(_walkPhase) * _walkWeight;
            // lift is 1 at phase 0 and π and 0 at the quarter points, scaled by the walk weight;
            // it later bobs the duck.
            float lift = (1f - Mathf.Abs(Mathf.Sin(_walkPhase))) * _walkWeight;

            if (_legL != null) _legL.localRotation = _legLRest * Quaternion.Euler(pose.LeftLeg * _walkWeight, 0, 0);
            if (_legR != null) _legR.localRotation = _legRRest * Quaternion.Euler(pose.RightLeg * _walkWeight, 0, 0);

            // Each hip's height offset uses one half of the cycle: the left leg while cos is
            // positive and the right leg while it is negative.
            if (_legL != null)
                _legL.localPosition = _legLPos + Vector3.up * (NpcWalkCycle.ArticulatedHip(pose.LeftLeg, pose.LeftKnee, Mathf.Max(0f, Mathf.Cos(_walkPhase)), pose.Body.y, 0.28f, -0.28f, 0.125f, 0.0625f) * _walkWeight);
            if (_legR != null)
                _legR.localPosition = _legRPos + Vector3.up * (NpcWalkCycle.ArticulatedHip(pose.RightLeg, pose.RightKnee, Mathf.Max(0f, -Mathf.Cos(_walkPhase)), pose.Body.y, 0.28f, -0.28f, 0.125f, 0.0625f) * _walkWeight);

            // knee bones (children of hip)
            var kneeL = _legL != null ? _legL.Find("leg_l_knee") : null;
            // Knee bones are looked up every frame as direct children of the hips, and their
            // rotation is set absolutely rather than relative to a rest pose.
            var kneeR = _legR != null ? _legR.Find("leg_r_knee") : null;
            if (kneeL != null) kneeL.localRotation = Quaternion.Euler(pose.LeftKnee * _walkWeight, 0, 0);
            if (kneeR != null) kneeR.localRotation = Quaternion.Euler(pose.RightKnee * _walkWeight, 0, 0);

            // A breathing sine at 0.30 Hz, or 0.18 Hz while resting, shared by the torso scale and
            // the arm sway.
            float breathe = Mathf.Sin(2f * Mathf.PI * _time * (Resting ? 0.18f : 0.30f));

            // torso — respiração, gesto de agradecimento, oscilação ociosa
            if (_torso != null)
            {
                // Breathing stretches the torso up to 2% in height and 1.2% in width and depth.
                _torso.localScale = Vector3.Scale(_torsoScale, new Vector3(1f + 0.012f * breathe, 1f + 0.020f * breathe, 1f + 0.012f * breathe));
                float bow = 0f;
                // The thank bow makes two oscillations over the gesture, fading linearly to zero,
                // and tilts the torso at 40% strength.
                if (_gesture == Gesture.Thank) bow = 8f * Mathf.Sin(2f * Mathf.PI * _gestureT * 2f) * (1f - _gestureT);
                // The idle roll sways ±1.5 degrees at 0.15 Hz under the walk-cycle torso offsets.
                _torso.localRotation = _torsoRest * Quaternion.Euler(bow * 0.4f + pose.Torso.x * _walkWeight, pose.Torso.y * _walkWeight, 1.5f * Mathf.Sin(2f * Mathf.PI * _time * 0.15f) + pose.Torso.z * _walkWeight);
            }

            // cabeça — olha pro jogador (lentamente), e reage
            float wantYaw = 6f * Mathf.Sin(2f * Mathf.PI * _time * 0.07f);
            // Tracks the player only within 5 units (squared distance 25). Otherwise the head
            // drifts ±6 degrees at 0.07 Hz.
            if (!Resting && _player != null)
            {
                Vector3 toPlayer = _player.position - transform.position;
                if (toPlayer.sqrMagnitude < 25f)
                {
                    // The direction is made local so yaw is measured from the NPC's facing; a
                    // player straight to the side gives 90 degrees, clamped to 32.
                    Vector3 local = transform.InverseTransformDirection(toPlayer);
                    wantYaw = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -32f, 32f);
                }
            }
            // Eases toward the target with rate 3, so about 95% of a change is covered in one
            // second.
            _lookYaw = Mathf.Lerp(_lookYaw, wantYaw, 1f - Mathf.Exp(-dt * 3f));

            if (_head != null)
            {
                float nod = 0f;
                // The thank nod uses only the positive lobes of its two oscillations, up to 16
                // degrees, shrinking to half by the end.
                if (_gesture == Gesture.Thank) nod = 16f * Mathf.Max(0f, Mathf.Sin(2f * Mathf.PI * _gestureT * 2f)) * (1f - _gestureT * 0.5f);
                if (_gesture == Gesture.Celebrate) nod = -12f * Mathf.Sin(Mathf.PI * _gestureT);
                // The head pitches 3 degrees down at full walk, and its roll counter-sways 3.5
                // degrees against the step.
                _head.localRotation = _headRest * Quaternion.Euler(nod - 3f * _walkWeight, _lookYaw, 3f * Mathf.Sin(2f * Mathf.PI * _time * 0.11f) - 3.5f * sin);
            }

            // piscar
            _blinkTimer -= dt;
            // Blinks come every 2.5 to 6 seconds, and each blink lasts 0.30 s.
            if (_blinkTimer <= 0f) { _blinkT = 0f; _blinkTimer = UnityEngine.Random.Range(2.5f, 6f); }
            _blinkT = Mathf.Min(1f, _blinkT + dt / 0.30f);
            // The eye opening is 0.62 normally and dips to 0.062 mid-blink (0.62 × 0.1).
            float open = Resting ? 0.08f : 0.62f * (1f - 0.9f * Mathf.Sin(Mathf.PI * _blinkT));
            // Greet and Celebrate widen the eyes toward 0.9 at the middle of the gesture and
            // return them by its end.
            if (_gesture == Gesture.Celebrate || _gesture == Gesture.Greet) open = Mathf.Lerp(open, 0.9f, Mathf.Sin(Mathf.PI * _gestureT));
            if (_eyeL != null) _eyeL.localScale = new Vector3(_eyeScale.x, _eyeScale.y * open, _eyeScale.z);
            if (_eyeR != null) _eyeR.localScale = new Vector3(_eyeScale.x, _eyeScale.y * open, _eyeScale.z);

            // orelha
            _earTimer -= dt;
            // Ear flicks come every 2 to 5 s and last 0.25 s. The left ear rolls up to 24 degrees,
            // the right half as far in the opposite direction.
            if (_earTimer <= 0f) { _earT = 0f; _earTimer = UnityEngine.Random.Range(2f, 5f); }
            _earT = Mathf.Min(1f, _earT + dt / 0.25f);
            float ear = 24f * Mathf.Sin(Mathf.PI * _earT);
            if (_earL != null) _earL.localRotation = _earLRest * Quaternion.Euler(0, 0, ear);
            if (_earR != null) _earR.localRotation = _earRRest * Quaternion.Euler(0, 0, -ear * 0.5f);

            // braços / gestos
            float armRZ = 0f, armLZ = 0f, armSwing = 2.0f * breathe * (1f - _walkWeight);
            // The arm sway above follows breathing at up to 2 degrees and fades out as the walk
            // weight rises.
            if (_gesture == Gesture.Greet)
            {
                // acena com a mão D
                float up = Mathf.Sin(Mathf.PI * _gestureT);
                // The right arm rises to -115 degrees and wiggles ±18 degrees four times, all
                // scaled by a sine envelope that starts and ends at zero.
                armRZ = (-115f + 18f * Mathf.Sin(2f * Mathf.PI * _gestureT * 4f)) * up;
            }
            else if (_gesture == Gesture.Celebrate)
            {
                float up = Mathf.Sin(Mathf.PI * _gestureT);
                // Both arms lift symmetrically to 140 degrees at the middle of the celebration.
                armRZ = -140f * up; armLZ = 140f * up;
            }
            // The constant ±4 degrees splays the arms slightly away from the body.
            if (_armR != null) _armR.localRotation = _armRRest * Quaternion.Euler(armSwing + pose.RightArm.x * _walkWeight, 0, armRZ - 4f);
            if (_armL != null) _armL.localRotation = _armLRest * Quaternion.Euler(armSwing + pose.LeftArm.x * _walkWeight, 0, armLZ + 4f);

            // corpo sobe e desce um pouco na hora da comemoração
            visual.localPosition = _visualRest
                + pose.Body * _walkWeight
                + Vector3.up * (_gesture == Gesture.Celebrate ? 0.10f * PetMotion.Hop(_gestureT) : 0f);

            // pato que o criador carrega
            DuckTick(dt);
            // Added after DuckTick has reset the duck's position, so the step bob of up to 0.012
            // units stacks on the hop.
            if (_duck != null) _duck.localPosition += Vector3.up * (0.012f * lift);

            // Clearing the gesture here makes GestureLength return its default on later frames.
            if (_gestureT >= 1f) _gesture = Gesture.None;
        }

        /// <summary>
        /// Every 1.2 to 3.5 s the duck rolls for a whim: 30% hop, 15% flap, 55% neither. A new neck
        /// target within ±70 degrees is picked every time.
        /// </summary>
        private void DuckTick(float dt)
        {
            if (_duck == null) return;

            _duckTimer -= dt;
            if (_duckTimer <= 0f)
            {
                _duckTimer = UnityEngine.Random.Range(1.2f, 3.5f);
                float roll = UnityEngine.Random.value;
                if (roll < 0.30f) _duckHopT = 0f;        // pulo isolado (balança de patinho)
                else if (roll < 0.45f) _flapT = 0f;      // bate as asas
                _duckYawTarget = UnityEngine.Random.Range(-70f, 70f); // vira o pescoço pro lado
            }
            // A hop lasts 0.35 s and a flap 0.6 s.
            _duckHopT = Mathf.Min(1f, _duckHopT + dt / 0.35f);
            _flapT = Mathf.Min(1f, _flapT + dt / 0.60f);

            // só o pulo do pato — o corpo NÃO pula junto, senão ele balança todo
            _duck.localPosition = _duckPos + Vector3.up * (0.05f * PetMotion.Hop(_duckHopT));
            // The neck turns toward its target at 260 degrees per second along the shorter way
            // round.
            _duckYaw = Mathf.MoveTowardsAngle(_duckYaw, _duckYawTarget, dt * 260f);
            if (_duckHead != null)
                _duckHead.localRotation = _duckHeadRest * Quaternion.Euler(6f * Mathf.Sin(2f * Mathf.PI * _time * 0.9f), _duckYaw, 0f);

            // Four beats during the flap, up to 40 degrees; the absolute value makes the wings
            // only open outward from rest.
            float flap = _flapT < 1f ? 40f * Mathf.Abs(Mathf.Sin(2f * Mathf.PI * _flapT * 4f)) : 0f;
            if (_wingL != null) _wingL.localRotation = _wingLRest * Quaternion.Euler(0, 0, flap);
            if (_wingR != null) _wingR.localRotation = _wingRRest * Quaternion.Euler(0, 0, -flap);
        }

        private float GestureLength()
        {
            // None still returns 1 so the timer keeps advancing instead of dividing by zero.
            switch (_gesture) { case Gesture.Greet: return 1.6f; case Gesture.Thank: return 1.1f; case Gesture.Celebrate: return 1.4f; default: return 1f; }
        }

        #endregion
    }
}
