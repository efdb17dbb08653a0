using System;
using System.Collections.Generic;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Interaction;
using Assets.Project.Core.Settings.InputSystem;
using Assets.Project.Player.Scripts.Combat;
using Assets.Project.Player.Scripts.Equipment;
using Assets.Project.Player.Scripts.Stats;
using Unity.Cinemachine;
using UnityEngine;

namespace Assets.Project.Player.Scripts.Movement
{
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(150)]
    public sealed class PlayerLadder : MonoBehaviour, ILadderClimber
    {
        [SerializeField, Min(0.1f)] private float climbSpeed = 1.05f;
        [Tooltip("Velocidade do deslize (correr segurado).")]
        [SerializeField, Min(0.1f)] private float slideSpeed = 4.2f;
        [Tooltip("Altura mínima (m) acima da base para poder soltar a escada no meio.")]
        [SerializeField, Min(0f)] private float letGoMinHeight = 0.4f;

        public enum Phase { None, Mount, Climb, Dismount }

        public bool IsSliding { get; private set; }
        public const float SlideHoldTime = 0.26f;
        private float _sprintHeld;
        private int _lastRung = -1;

        private ThirdPersonController _movement;
        private CharacterController _controller;
        private Animator _animator;
        private PlayerStats _stats;
        private CombatController _combat;
        private PlayerEquipment _equipment;
        private GameAssetsInputs _input;

        private Transform _lower, _upper, _lowerLanding, _upperLanding, _landing;
        private Vector3 _exitStart;
        private float _spacing;
        private float _forwardOffset;
        private float _time;
        private float _height;
        private float _distance;
        private bool _descending;
        private bool _controllerEnabled;
        private bool _animatorEnabled;
        private Vector3 _start;
        private Quaternion _startRotation;
        private Transform _hips, _upperBody, _head;
        private readonly List<Rest> _rest = new List<Rest>();
        private readonly List<Rest> _neutral = new List<Rest>();
        private Limb _armL, _armR, _legL, _legR;
        private readonly List<(GameObject model, bool active)> _hidden = new List<(GameObject, bool)>();
        private IDisposable _loaded;

        public Phase CurrentPhase { get; private set; }

        public bool IsClimbing => CurrentPhase != Phase.None;

        /// Posição de retorno seguro usada ao salvar o jogo no meio de uma escalada:
        /// a carga pode sobrescrever o transform do jogador com um checkpoint, mas o estado da escada
        /// foi capturado separadamente e a rotina original retoma em seguida — sem esta substituição
        /// o encerramento aterrissaria o jogador sobre o checkpoint em vez de em terra firme.
        public Vector3 SafeSavePosition => IsClimbing ? _start : transform.position;

        /// Yaw correspondente a <see cref="SafeSavePosition"/> — pareado e no mesmo frame do capturado
        /// pelo restante do save, para a restauração não ficar com a posição de um lugar e a câmera de outro.
        public float SafeSaveYaw => IsClimbing ? _startRotation.eulerAngles.y : transform.eulerAngles.y;

        public float Progress => _distance > 0f ? _height / _distance : 0f;

        // Alvos das mãos na escada, atualizados a cada quadro durante a escalada.
        public Vector3 LeftHandTarget { get; private set; }
        public Vector3 RightHandTarget { get; private set; }

        private void Awake()
        {
            _movement = GetComponent<ThirdPersonController>();
            _controller = GetComponent<CharacterController>();
            _animator = GetComponent<Animator>();
            _stats = GetComponent<PlayerStats>();
            _combat = GetComponent<CombatController>();
            _equipment = GetComponent<PlayerEquipment>();
            _input = GetComponent<GameAssetsInputs>();
            CaptureRig();
            // A pose neutra é capturada uma única vez aqui e serve de referência fixa em toda escalada.
            _neutral.AddRange(_rest);
        }

        /// <summary>
        /// Loading a save mid-climb ends the climb back at its start.
        /// </summary>
        private void OnEnable() =>
            _loaded = EventBus.Subscribe<GameLoadedEvent>(_ => Cancel());

        private void OnDisable()
        {
            Cancel(); // a escada é transitória: salvar no meio dela não pode restaurar numa escada ausente.
            // Disposing the handle stops Cancel from being called after the component is disabled.
            _loaded?.Dispose();
            _loaded = null;
        }

        public bool CanClimb => !IsClimbing && _movement != null && _controller != null && _controller.enabled
                                && !_movement.Downed && !_movement.IsIncapacitated && !_movement.IsRolling
                                && !_movement.IsInWater && !_movement.IsAirborne && !GameUi.IsWindowOpen
                                && (_stats == null || !_stats.IsDead)
                                && (_combat == null || (!_combat.IsAttacking && !_combat.IsInBattle));

        public bool BeginClimb(Transform lower, Transform upper, Transform lowerLanding, Transform upperLanding,
                               float rungSpacing, float rungForwardOffset, bool descending)
        {
            // Rejects before touching any state, so a false return leaves the player unchanged.
            // Requiring the upper anchor above the lower one keeps _distance positive.
            if (!CanClimb || lower == null || upper == null || lowerLanding == null || upperLanding == null || upper.position.y <= lower.position.y) return false;
            _movement.PrepareForClimb();
            _lower = lower;
            _upper = upper;
            _lowerLanding = lowerLanding;
            _upperLanding = upperLanding;
            // The 0.1 floor keeps the rung index and ContactHeight from dividing by zero or by a
            // tiny spacing.
            _spacing = Mathf.Max(0.1f, rungSpacing);
            _forwardOffset = rungForwardOffset;
            _descending = descending;
            _start = transform.position;
            _startRotation = transform.rotation;
            _distance = upper.position.y - lower.position.y;
            // A descent starts at the top, with Progress at 1.
            _height = descending ? _distance : 0f;
            _controllerEnabled = _controller.enabled;
            _controller.enabled = false;
            _animatorEnabled = _animator != null && _animator.enabled;
            if (_animator != null) _animator.enabled = false; // o clipe de locomoção não pode sobrescrever a pose
            // Re-captured on each mount, so RestoreRig returns the bones to the pose they had when
            // the climb began. _neutral keeps the Awake pose.
            CaptureRig();
            HideHands();
            CurrentPhase = Phase.Mount;
            _time = 0f;
            return true;
        }

        /// Esconde os itens que ficam prontos nas mãos. A miniatura do arco de costas não é um "item na mão",
        /// então não passa por isso.
        private void HideHands()
        {
            _hidden.Clear();
            if (_equipment == null) return;
            Hide(_equipment.PrimaryModel);
            Hide(_equipment.ShieldModel);
        }

        private void Hide(GameObject model)
        {
            if (model == null) return;
            // Re-hiding every frame must not record the already-hidden false state as the
            // original. Only the first entry per model is kept.
            foreach (var entry in _hidden) if (entry.model == model) return;
            _hidden.Add((model, model.activeSelf));
            model.SetActive(false);
        }

        private void CaptureRig()
        {
            _rest.Clear();
            _hips = Find("body_bottom");
            _upperBody = Find("body_top");
            _head = Find("head");
            // `_rest` guarda a pose atual apenas dos bones que a pose da escada mexe.
            foreach (var name in new[] { "body_bottom", "body_top", "torso", "head", "left_arm", "left_arm_bottom", "left_hand", "right_arm", "right_arm_bottom", "right_hand", "left_leg", "left_leg_bottom", "right_leg", "right_leg_bottom" })
            {
                var bone = Find(name);
                if (bone != null) _rest.Add(new Rest { Bone = bone, Position = bone.localPosition, Rotation = bone.localRotation, Scale = bone.localScale });
            }

            _armL = Arm("left");
            _armR = Arm("right");
            _legL = Leg("left");
            _legR = Leg("right");
        }

        private Transform Find(string name)
        {
            // Scans the whole hierarchy, inactive objects included, and returns the first name
            // match or null.
            foreach (var bone in GetComponentsInChildren<Transform>(true)) if (bone.name == name) return bone;
            return null;
        }

        private Limb Arm(string side)
        {
            var first = Find(side + "_arm");
            var second = Find(side + "_arm_bottom");
            var hand = Find(side + "_hand");
            // A missing hand bone falls back to the handle transform. Without either, the arm is
            // not posed.
            if (hand == null) hand = Find(side == "left" ? "LeftHandle" : "RightHandle");
            return first != null && second != null && hand != null ? new Limb { First = first, Second = second, End = hand } : null;
        }

        // Os pés deste personagem não têm bone próprio, então a ponta do membro é estimada pelo
        // ponto mais baixo das malhas sob `*_leg_bottom`, com um leve avanço para a frente.
        private Limb Leg(string side)
        {
            var first = Find(side + "_leg");
            var second = Find(side + "_leg_bottom");
            if (first == null || second == null) return null;
            // The tip sits at least 0.12 below the knee, or lower if a mesh reaches further.
            var bottom = -0.12f;
            foreach (var filter in second.GetComponentsInChildren<MeshFilter>(true))
                if (filter.sharedMesh != null) bottom = Mathf.Min(bottom, second.InverseTransformPoint(filter.transform.TransformPoint(filter.sharedMesh.bounds.min)).y);
            return new Limb { First = first, Second = second, Tip = new Vector3(0, bottom, 0.025f) };
        }

        private void Update() => Tick(Time.deltaTime);

        public void Tick(float dt)
        {
            // O eixo de subir/descer é o mesmo eixo vertical da caminhada (W/S e analógico).
            Tick(dt, _input != null ? _input.move.y : 0f);
        }

        /// API pura da máquina de estados. O eixo vem de fora para os testes provarem o subir e o descer
        /// sem depender da entrada real.
        public void Tick(float dt, float verticalInput)
        {
            if (!IsClimbing) return;
            // Lost anchors, death or being downed end the climb through Cancel, which puts the
            // player back at the mount start.
            if (_lower == null || _upper == null || _lowerLanding == null || _upperLanding == null || _stats != null && _stats.IsDead || _movement != null && _movement.Downed) { Cancel(); return; }
            // A zero step or an open window freezes the climb without advancing _time.
            if (dt <= 0f || GameUi.IsWindowOpen) return;

            _time += dt;
            var rot = _lower.rotation;
            switch (CurrentPhase)
            {
                case Phase.Mount:
                    DiscardActions();
                    // Position eases with SmoothStep, while rotation turns linearly over the same
                    // 0.45 s.
                    transform.SetPositionAndRotation(Vector3.Lerp(_start, _descending ? _upper.position : _lower.position, Mathf.SmoothStep(0f, 1f, _time / 0.45f)), Quaternion.Slerp(_startRotation, rot, Mathf.Clamp01(_time / 0.45f)));
                    if (_time >= 0.45f) { CurrentPhase = Phase.Climb; _time = 0f; }
                    break;
                case Phase.Climb:
                    if (LetGoPressed()) { LetGo(); return; }
                    var axis = MovementAxis(verticalInput);
                    // O deslize só começa depois de segurar o sprint por SlideHoldTime, sem estar subindo.
                    _sprintHeld = _input != null && _input.sprint ? _sprintHeld + dt : 0f;
                    // Pushing up by more than 0.2 stops a slide, and a slide cannot start at the
                    // bottom.
                    IsSliding = _sprintHeld >= SlideHoldTime && axis <= 0.2f && _height > 0f;
                    if (IsSliding) axis = -1f;
                    // Height stays within 0 and _distance, so Progress stays within 0 and 1.
                    _height = Mathf.Clamp(_height + (IsSliding ? -slideSpeed : axis * climbSpeed) * dt, 0f, _distance);
                    // For example, height 0.95 with spacing 0.3 gives rung 3.
                    var rung = Mathf.FloorToInt(_height / _spacing);
                    // Right after a reset _lastRung is -1, so the first rung crossed plays no
                    // sound. Slides play quieter and higher.
                    if (rung != _lastRung) { if (_lastRung >= 0) Sfx.Play("core:ladder_rung", transform.position + Vector3.up * 0.5f, IsSliding ? 0.6f : 1f, IsSliding ? 1.15f : 1f); _lastRung = rung; }
                    transform.SetPositionAndRotation(Vector3.Lerp(_lower.position, _upper.position, Progress), rot);
                    // The push direction chooses the exit. Pushing down at height 0 leaves at the
                    // bottom, even on the first Climb frame of an ascent, and a slide always
                    // leaves at the bottom.
                    if (axis > 0f && _height >= _distance || axis < 0f && _height <= 0f) { IsSliding = false; _landing = axis > 0f ? _upperLanding : _lowerLanding; _exitStart = axis > 0f ? _upper.position : _lower.position; CurrentPhase = Phase.Dismount; _time = 0f; }
                    break;
                case Phase.Dismount:
                    DiscardActions();
                    transform.position = Vector3.Lerp(_exitStart, _landing.position, Mathf.SmoothStep(0f, 1f, _time / 0.65f));
                    // Lands facing away from the ladder.
                    if (_time >= 0.65f) Finish(_landing.position, rot * Quaternion.Euler(0f, 180f, 0f));
                    break;
            }
        }

        /// <summary>
        /// Drops jump and roll during the mount and dismount blends, so a pressed button does not
        /// fire once control returns.
        /// </summary>
        private void DiscardActions()
        {
            if (_input == null) return;
            _input.jump = false;
            _input.roll = false;
        }

        /// Pular (ou rolar) para soltar a escada no meio; perto da base ou do topo o comando é só descartado.
        private bool LetGoPressed()
        {
            if (_input == null || !_input.jump && !_input.roll) return false;
            // Inside these bands the press is still consumed, so it does not turn into a jump
            // after the climb ends.
            if (_height < letGoMinHeight || _height > _distance - 0.2f)
            {
                _input.jump = false;
                _input.roll = false;
                return false;
            }
            _input.jump = false;
            _input.roll = false;
            return true;
        }

        /// Solta a escada no meio, recuando um pouco da face da escada e virando de costas para ela.
        private void LetGo()
        {
            var rot = _lower.rotation;
            // Steps 0.32 m back from the ladder face along its forward axis.
            var position = transform.position - _lower.forward * 0.32f;
            IsSliding = false;
            _lastRung = -1;
            Finish(position, rot * Quaternion.Euler(0f, 180f, 0f));
        }

        /// <summary>
        /// Applies a 0.15 dead zone and rescales the rest. For example, 0.1 gives 0, 0.575 gives
        /// 0.5, and -1 gives -1.
        /// </summary>
        public static float MovementAxis(float input) => Mathf.Sign(input) * Mathf.InverseLerp(0.15f, 1f, Mathf.Abs(input));

        private void LateUpdate()
        {
            if (!IsClimbing || _lower == null) return;
            // Primeiro volta todos os bones capturados à pose de referência fixa; a pose abaixo é por cima.
            foreach (var bone in _neutral)
            {
                if (bone.Bone == null) continue;
                bone.Bone.localPosition = bone.Position;
                bone.Bone.localRotation = bone.Rotation;
                bone.Bone.localScale = bone.Scale;
            }

            // Escondido de novo (não só no início): o equipamento pode ser reconstruído durante a escalada.
            if (_equipment != null) { Hide(_equipment.PrimaryModel); Hide(_equipment.ShieldModel); }

            // The limb weight ramps from 0 to 1 while mounting and from 1 to 0 while dismounting.
            // The rotations below multiply onto localRotation, so without the reset above they
            // would build up every frame while the animator is off.
            var pose = CurrentPhase == Phase.Mount ? Mathf.SmoothStep(0f, 1f, _time / 0.45f)
                     : CurrentPhase == Phase.Dismount ? 1f - Mathf.SmoothStep(0f, 1f, _time / 0.65f)
                     : 1f;
            // Leve inclinação do torso para a frente (~5°), com a pelve e a cabeça compensando.
            if (_upperBody != null) _upperBody.localRotation = Quaternion.Euler(5f * pose, 0f, 0f) * _upperBody.localRotation;
            if (_hips != null) _hips.localRotation = Quaternion.Euler(-4f * pose, 0f, 0f) * _hips.localRotation;
            if (_head != null) _head.localRotation = Quaternion.Euler(-8f * pose, 0f, 0f) * _head.localRotation;

            // This is the character's height above the lower anchor, which ContactHeight turns
            // into rung targets.
            var bodyBase = transform.position.y - _lower.position.y;
            var right = _lower.right;
            var forward = _lower.forward;
            var reach = _lower.position + forward * _forwardOffset;
            if (IsSliding)
            {
                LeftHandTarget = reach - right * 0.2f + Vector3.up * (bodyBase + 0.52f);
                RightHandTarget = reach + right * 0.2f + Vector3.up * (bodyBase + 0.52f);
                Solve(_armL, LeftHandTarget, -right + Vector3.down * 0.4f, pose);
                Solve(_armR, RightHandTarget, right + Vector3.down * 0.4f, pose);
                Solve(_legL, reach - right * 0.19f + Vector3.up * (bodyBase + 0.1f), forward - right * 0.5f, pose);
                Solve(_legR, reach + right * 0.19f + Vector3.up * (bodyBase + 0.1f), forward + right * 0.5f, pose);
                return;
            }
            var leftHand = ContactHeight(bodyBase + 0.48f, _spacing, 0);
            var rightHand = ContactHeight(bodyBase + 0.48f, _spacing, 1);
            var leftFoot = ContactHeight(bodyBase + 0.07f, _spacing, 1);
            var rightFoot = ContactHeight(bodyBase + 0.07f, _spacing, 0);

            LeftHandTarget = reach - right * 0.135f + Vector3.up * leftHand;
            RightHandTarget = reach + right * 0.135f + Vector3.up * rightHand;
            // Cotovelo para baixo-fora: o hint aponta para o lado, inclinado 40% para baixo.
            Solve(_armL, LeftHandTarget, -right + Vector3.down * 0.4f, pose);
            Solve(_armR, RightHandTarget, right + Vector3.down * 0.4f, pose);
            Solve(_legL, reach - right * 0.085f + Vector3.up * leftFoot, forward, pose);
            Solve(_legR, reach + right * 0.085f + Vector3.up * rightFoot, forward, pose);
        }

        /// Altura do degrau (passo de 2 em 2) em que aquele membro apoia, com transição suave entre degraus.
        public static float ContactHeight(float height, float spacing, float offset)
        {
            // Each limb uses every other rung. With height 1.0 and spacing 0.3 the pitch is 0.6,
            // offset 0 gives about 0.93 and offset 1 gives 0.9. The half-pitch offset makes left
            // and right alternate.
            var pitch = spacing * 2f;
            var step = height / pitch + offset * 0.5f;
            var rung = Mathf.Floor(step);
            var amount = Mathf.Repeat(step, 1f);
            // The limb only moves to the next rung during the 0.4 to 0.9 part of each pitch and
            // holds still otherwise.
            var press = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.4f, 0.9f, amount));
            return (rung + press - offset * 0.5f) * pitch;
        }

        private static void Solve(Limb limb, Vector3 target, Vector3 hint, float weight)
        {
            if (limb == null) return;
            var a = limb.First; var b = limb.Second;
            var startA = a.localRotation; var startB = b.localRotation;
            // Arms use the hand bone. Legs use the estimated tip in the lower bone's space.
            var end = limb.End != null ? limb.End.position : b.TransformPoint(limb.Tip);
            var root = a.position;
            var toTarget = target - root; var length = Vector3.Distance(root, b.position); var reachLength = Vector3.Distance(b.position, end);
            // Clamps the target distance to what two segments can reach. For lengths 0.3 and 0.25
            // that range is from 0.0501 to 0.5499.
            var d = Mathf.Clamp(toTarget.magnitude, Mathf.Abs(length - reachLength) + 1e-4f, length + reachLength - 1e-4f);
            // Degenerate segments or a target on the root leave the limb untouched.
            if (length < 0.001f || reachLength < 0.001f || toTarget.sqrMagnitude < 0.000001f) return;
            var direction = toTarget.normalized;
            var bend = Vector3.ProjectOnPlane(hint, direction).normalized;
            // Falls back to world up when the hint is almost parallel to the target direction.
            if (bend.sqrMagnitude < 0.01f) bend = Vector3.ProjectOnPlane(Vector3.up, direction).normalized;
            // Law of cosines. With lengths 0.3 and 0.25 and d 0.4, the joint sits 0.234 along the
            // direction and 0.187 out toward the bend.
            var along = (length * length + d * d - reachLength * reachLength) / (2f * d);
            var jointTarget = root + direction * along + bend * Mathf.Sqrt(Mathf.Max(0, length * length - along * along));
            a.rotation = Quaternion.FromToRotation(b.position - root, jointTarget - root) * a.rotation;
            end = limb.End != null ? limb.End.position : b.TransformPoint(limb.Tip); // alinha a ponta, não o quadril do extremo
            b.rotation = Quaternion.FromToRotation(end - b.position, target - b.position) * b.rotation;
            // Weight 0 keeps the incoming pose and weight 1 applies the full solve.
            a.localRotation = Quaternion.Slerp(startA, a.localRotation, weight);
            b.localRotation = Quaternion.Slerp(startB, b.localRotation, weight);
        }

        private void RestoreRig()
        {
            foreach (var bone in _rest)
            {
                if (bone.Bone == null) continue;
                bone.Bone.localPosition = bone.Position;
                bone.Bone.localRotation = bone.Rotation;
                bone.Bone.localScale = bone.Scale;
            }
        }

        /// API determinística para salvar/entrar/morrer durante a transição: devolve a pose e a locomoção.
        public void Cancel()
        {
            if (!IsClimbing) return;
            // Cancel returns to where the climb started, not to a landing.
            Finish(_start, _startRotation);
        }

        private sealed class Rest { public Transform Bone; public Vector3 Position, Scale; public Quaternion Rotation; }
        private sealed class Limb { public Transform First, Second, End; public Vector3 Tip; }

        private void Finish(Vector3 position, Quaternion rotation)
        {
            // The phase is cleared first, so a Cancel reached from inside Finish returns at once.
            CurrentPhase = Phase.None;
            IsSliding = false;
            _sprintHeld = 0f;
            _lastRung = -1;
            RestoreRig();
            // Positioned while the CharacterController is still disabled, and re-enabled
            // afterwards.
            transform.SetPositionAndRotation(position, rotation);
            // Restores each hidden model to the active state recorded when it was first hidden.
            foreach (var (model, active) in _hidden) if (model != null) model.SetActive(active);
            _hidden.Clear();
            if (_animator != null) _animator.enabled = _animatorEnabled;
            if (_controller != null) _controller.enabled = _controllerEnabled;
            if (_movement != null) _movement.PrepareForClimb();
            // O transform novo do CharacterController desabilitado precisa ser publicado antes dos
            // testes/lógica lerem sua posição no mesmo quadro em que a troca/restauração aconteceu.
            Physics.SyncTransforms();
        }
    }
}
