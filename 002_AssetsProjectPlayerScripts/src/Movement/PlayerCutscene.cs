/*
 * Drives the hero while a cutscene plays: the cutscene code asks it to walk to a point, turn
 * toward a point, teleport, play states on animator layer 1, sit on a seat, board a seat or jump
 * off one. It registers itself as the cutscene hero on enable and hands over the camera rig it
 * builds from the CameraBoom. Walking is not done here: ScriptedMove turns the pending target into
 * a camera-relative stick vector for whoever polls it. Update handles turning, LateUpdate pins the
 * body to the seat, and two coroutines animate boarding and dismounting before handing the body to
 * the seat or back to the CharacterController. When the cutscene ends, all of this state is
 * cleared and the hero stands with weapons shown.
 */
using Assets.Project.Core.Scripts.Animation;
using Assets.Project.Core.Scripts.Cinematics;
using Assets.Project.Core.Settings.InputSystem;
using Assets.Project.Player.Scripts.Equipment;
using UnityEngine;

namespace Assets.Project.Player.Scripts.Movement
{
    /// <summary>
    /// Controle do herói durante <see cref="Cutscene"/>: anda até um ponto, vira, senta, salta. Coloca-se no
    /// herói — usa o <see cref="CharacterController"/>, o <see cref="CameraBoom"/> e a camada de animação
    /// <c>Action</c>.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PlayerCutscene : MonoBehaviour, ICutsceneHero
    {
        /// <summary>
        /// Degrees per second for the Face turn in Update; at 360, a 180° turn takes 0.5 s.
        /// </summary>
        private const float TurnSpeed = 360f;

        /// <summary>
        /// Horizontal point to walk to; null means no scripted walk. It is cleared on arrival in
        /// MoveTowards and by Stop, Face, Ride and both coroutines.
        /// </summary>
        private Vector3? _target;
        private bool _run;
        /// <summary>
        /// Horizontal distance that counts as arrived; MoveTowards never lets it drop below 0.05.
        /// </summary>
        private float _tolerance = 0.25f;
        /// <summary>
        /// Point Update turns toward; dropped once within 1° or when the point is under the hero.
        /// </summary>
        private Vector3? _face;
        /// <summary>
        /// While set, the CharacterController stays off, ScriptedMove returns zero and LateUpdate
        /// pins the body to this transform.
        /// </summary>
        private Transform _seat;
        private CharacterController _controller;
        private Animator _animator;
        private PlayerEquipment _equipment;
        private GameAssetsInputs _input;
        private CameraBoom _boom;
        private CutsceneCameraRig _rig;
        /// <summary>
        /// Running coroutine handles; non-null means the animation is in progress, and IsRiding
        /// counts them as riding.
        /// </summary>
        private Coroutine _dismount;
        /// <summary>
        /// Kept outside the coroutine so FinishDismount can snap to the end pose even when the
        /// routine is cut short.
        /// </summary>
        private Vector3 _dismountLanding;
        private float _dismountYaw;
        private Coroutine _board;
        /// <summary>
        /// Kept so FinishBoard can still seat the hero when the cutscene ends mid-board.
        /// </summary>
        private Transform _boardSeat;

        public Transform Transform => transform;

        /// <summary>
        /// Teto de velocidade (m/s) durante a cutscene; 0 = sem teto. Volta a 0 quando a cutscene termina.
        /// </summary>
        public float SpeedLimit { get; set; }

        public void Crouch(bool crouched)
        {
            // Does nothing when the hero has no ThirdPersonController.
            GetComponent<ThirdPersonController>()?.TrySetCrouch(crouched, true);
        }

        /// <summary>O herói está montado, subindo ou descendo da montaria.</summary>
        public bool IsRiding => _seat != null || _dismount != null || _board != null;

        /// <summary>Tocando a animação de descida da montaria até o solo.</summary>
        public bool IsDismounting => _dismount != null;

        /// <summary>Subindo na montaria.</summary>
        public bool IsBoarding => _board != null;

        private void Awake()
        {
            _controller = GetComponent<CharacterController>();
            _animator = GetComponent<Animator>();
            _equipment = GetComponent<PlayerEquipment>();
            _input = GetComponent<GameAssetsInputs>();
            _boom = GetComponent<CameraBoom>();
            // The rig gets its own GameObject, which OnDestroy removes.
            _rig = CutsceneCameraRig.Create(_boom);
        }

        private void OnDestroy()
        {
            if (_rig != null)
                Destroy(_rig.gameObject);
        }

        private void OnEnable()
        {
            // The last hero enabled takes the slot; the camera is only handed over when Awake
            // managed to build a rig.
            Cutscene.Hero = this;
            if (_rig != null)
                Cutscene.Camera = _rig;
            Cutscene.Changed += OnCutsceneChanged;
        }

        private void OnDisable()
        {
            Cutscene.Changed -= OnCutsceneChanged;
            // Clears the slot only if no other hero has taken it since.
            if (Cutscene.Hero == this)
                Cutscene.Hero = null;
        }

        private void OnCutsceneChanged(bool playing)
        {
            if (playing)
            {
                // Cancela a animação de ociosidade antes da primeira fala.
                GetComponent<ThirdPersonController>()?.CancelIdle();
                SetWeaponsVisible(false);
                return;
            }

            // Cutscene ended: the steps run in this order. A running dismount snaps to its
            // landing. A running board seats the hero. Ride(null) then stands the hero up, and
            // PlayAction(null) fades layer 1 back to Empty.
            _target = null;
            SpeedLimit = 0f;
            _face = null;
            if (_dismount != null)
                FinishDismount();
            if (_board != null)
                FinishBoard();
            if (_seat != null)
                Ride(null);
            PlayAction(null);
            Crouch(false);
            SetWeaponsVisible(true);
            if (_input != null)
            {
                // Clears the stick and sprint so no cutscene input stays set when the player gets
                // control back.
                _input.move = Vector2.zero;
                _input.sprint = false;
            }
        }

        /// <summary>
        /// Returns a unit stick vector toward the target, rotated into camera space. Example:
        /// camera yaw 90 with the target due east gives delta (1,0,0), which rotated by -90°
        /// becomes (0,1), so the stick points straight ahead. It returns zero while seated, with no
        /// target, or within tolerance.
        /// </summary>
        public Vector2 ScriptedMove(float cameraYaw, out bool run)
        {
            run = false;
            if (_target == null || _seat != null)
                return Vector2.zero;

            var delta = _target.Value - transform.position;
            delta.y = 0f;
            if (delta.magnitude <= _tolerance)
                return Vector2.zero;

            run = _run;
            var local = Quaternion.Euler(0f, -cameraYaw, 0f) * delta.normalized;
            return new Vector2(local.x, local.z);
        }

        /// <summary>
        /// Stores the walk and returns false until the hero is within tolerance. A caller repeating
        /// this each frame gets true on arrival, which also clears the target. A tolerance of 0
        /// becomes 0.05.
        /// </summary>
        public bool MoveTowards(Vector3 target, bool run, float tolerance = 0.25f)
        {
            _target = target;
            _run = run;
            _tolerance = Mathf.Max(0.05f, tolerance);
            _face = null;

            var delta = target - transform.position;
            delta.y = 0f;
            if (delta.magnitude > _tolerance)
                return false;

            _target = null;
            return true;
        }

        public void Stop()
        {
            _target = null;
        }

        public void Face(Vector3 point)
        {
            // Turning replaces any walk; Update performs it.
            _target = null;
            _face = point;
        }

        public void Teleport(Vector3 position, float yaw)
        {
            // The controller is turned off during the move so the transform can be set directly.
            // It is turned back on only if it was on before and the hero is not seated.
            var control = _controller != null && _controller.enabled;
            if (control)
                _controller.enabled = false;

            transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));

            if (control && _seat == null)
                _controller.enabled = true;
            // Makes physics see the new pose in this same frame.
            Physics.SyncTransforms();

            if (_boom != null)
                _boom.SnapBehindHero();
        }

        public void PlayAction(string state, float fade = 0.15f)
        {
            if (_animator == null)
                return;

            // Null or empty means the Empty state. Everything targets layer 1 (Action), and a
            // missing state only logs a warning.
            var name = string.IsNullOrEmpty(state) ? "Empty" : state;
            var hash = Animator.StringToHash(name);
            if (!_animator.HasState(1, hash))
            {
                Debug.LogWarning($"[Cutscene] O herói não tem o estado '{name}' na camada Action (rode 'Personagens > Gerar animações da abertura').");
                return;
            }

            _animator.CrossFadeInFixedTime(hash, fade, 1);
        }

        public void Ride(Transform seat)
        {
            // Same seat, including null twice, does nothing.
            if (seat == _seat)
                return;

            _seat = seat;
            _target = null;

            // Montado, o CharacterController fica desligado: o corpo segue o assento por script.
            if (_controller != null)
                _controller.enabled = seat == null;

            if (_animator != null)
            {
                // Zera a locomoção para não herdar a velocidade da marcha no assento.
                _animator.SetFloat(CharacterAnimator.Speed, 0f);
                _animator.SetFloat(CharacterAnimator.MoveX, 0f);
                _animator.SetFloat(CharacterAnimator.MoveZ, 0f);
                // Senta ao montar e levanta ao descer.
                PlayAction(seat != null ? "IdleSit" : "IdleStandUp", 0.2f);
            }

            if (seat != null)
            {
                // Pins the body right away, without waiting for LateUpdate.
                Stick();
                return;
            }

            // Descer: reacopla o herói à física no mesmo quadro.
            Physics.SyncTransforms();
        }

        public void Dismount(Vector3 landing, float yaw)
        {
            // Not seated and not dismounting: there is nothing to animate, so the hero just
            // teleports.
            if (_seat == null && _dismount == null)
            {
                Teleport(landing, yaw);
                return;
            }

            if (_dismount != null)
                StopCoroutine(_dismount);
            _dismountLanding = landing;
            _dismountYaw = yaw;
            // A repeat call restarts the routine. Because _seat was already cleared, the routine
            // gets null and starts from the current position.
            _dismount = StartCoroutine(DismountRoutine(_seat));
        }

        private System.Collections.IEnumerator DismountRoutine(Transform seat)
        {
            _seat = null;
            _target = null;
            _face = null;
            if (_controller != null)
                _controller.enabled = false;
            // Timeline: 0 to 0.48 s stays on the seat, following it, and eases toward the landing
            // yaw. 0.48 to 0.8 s arcs to the landing point with a height of 1.4·a·(1−a), which
            // peaks at 0.35 m when a is 0.5.
            PlayAction("CutsceneDismount", 0.12f);

            const float hop = 0.48f;
            const float land = 0.8f;
            var from = transform.rotation;
            var to = Quaternion.Euler(0f, _dismountYaw, 0f);
            var start = transform.position;
            var t = 0f;
            float length = land;

            while (t < length)
            {
                if (t < hop)
                {
                    if (seat != null)
                        start = seat.position; // o assento ainda está em cena
                    var a = Mathf.SmoothStep(0f, 1f, t / hop);
                    transform.SetPositionAndRotation(start, Quaternion.Slerp(from, to, a));
                }
                else
                {
                    var a = Mathf.Clamp01((t - hop) / (land - hop));
                    var pos = Vector3.Lerp(start, _dismountLanding, a);
                    pos.y += 1.4f * a * (1f - a);
                    transform.SetPositionAndRotation(pos, to);
                }

                yield return null;
                // Time advances after the yield, so the last frame may stop short of a = 1;
                // FinishDismount snaps to the exact landing.
                t += Time.deltaTime;
            }

            FinishDismount();
        }

        private void FinishDismount()
        {
            if (_dismount != null)
                StopCoroutine(_dismount);
            _dismount = null;
            // Snaps to the stored landing pose and gives the body back to the CharacterController.
            transform.SetPositionAndRotation(_dismountLanding, Quaternion.Euler(0f, _dismountYaw, 0f));
            if (_controller != null)
                _controller.enabled = true;
            Physics.SyncTransforms();
        }

        public void Board(Transform seat)
        {
            if (seat == null)
                return;

            if (_board != null)
                StopCoroutine(_board);
            // A pending dismount is completed first so boarding starts from the landing pose.
            if (_dismount != null)
                FinishDismount();
            _boardSeat = seat;
            _board = StartCoroutine(BoardRoutine(seat));
        }

        private System.Collections.IEnumerator BoardRoutine(Transform seat)
        {
            _seat = null;
            _target = null;
            _face = null;
            if (_controller != null)
                _controller.enabled = false;
            if (_animator != null)
            {
                _animator.SetFloat(CharacterAnimator.Speed, 0f);
                _animator.SetFloat(CharacterAnimator.MoveX, 0f);
                _animator.SetFloat(CharacterAnimator.MoveZ, 0f);
            }
            // Timeline: 0 to 0.5 s turns in place toward the seat; the turn ends by 0.25 s because
            // SmoothStep clamps. 0.5 to 0.82 s arcs onto the seat with a peak of 0.3 m. 0.82 to
            // 1.3 s sits on the seat and eases to its yaw.
            PlayAction("CutsceneBoard", 0.12f);

            const float hop = 0.5f;
            const float land = 0.82f;
            const float turned = 1.3f;
            var start = transform.position;
            var from = transform.rotation;
            var a0 = seat.position - start;
            a0.y = 0f;
            // When the seat is within about 1 cm horizontally, the hero keeps its current
            // rotation, because the look direction would be zero.
            var facing = a0.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(a0) : from;

            for (var t = 0f; t < turned; t += Time.deltaTime)
            {
                // Read each frame so a seat that turns or moves is followed.
                var pose = Quaternion.Euler(0f, seat.eulerAngles.y, 0f);
                if (t < hop)
                {
                    transform.SetPositionAndRotation(start, Quaternion.Slerp(from, facing, Mathf.SmoothStep(0f, 1f, t / (hop * 0.5f))));
                }
                else if (t < land)
                {
                    var a = Mathf.SmoothStep(0f, 1f, (t - hop) / (land - hop));
                    var pos = Vector3.Lerp(start, seat.position, a);
                    pos.y += 1.2f * a * (1f - a);
                    transform.SetPositionAndRotation(pos, facing);
                }
                else
                {
                    var a = Mathf.SmoothStep(0f, 1f, (t - land) / (turned - land));
                    transform.SetPositionAndRotation(seat.position, Quaternion.Slerp(facing, pose, a));
                }

                yield return null;
            }

            FinishBoard();
        }

        private void FinishBoard()
        {
            if (_board != null)
                StopCoroutine(_board);
            _board = null;
            var seat = _boardSeat;
            _boardSeat = null;
            // No seat means the board was already finished, so there is nothing more to do.
            if (seat == null)
                return;

            _seat = seat;
            _target = null;
            if (_controller != null)
                _controller.enabled = false;
            if (_animator != null)
                PlayAction("IdleSit", 0.25f);
            Stick();
        }

        public void SetWeaponsVisible(bool visible)
        {
            // Mostra ou esconde os modelos de arma nas mãos.
            if (_equipment != null)
                _equipment.SetHandModelsVisible(visible);
        }

        private void Update()
        {
            // Turns only during a cutscene, and never while riding, boarding or dismounting.
            if (!Cutscene.IsPlaying || !_face.HasValue || IsRiding)
                return;

            var to = _face.Value - transform.position;
            to.y = 0f;
            if (to.sqrMagnitude < 1e-4f)
            {
                _face = null;
                return;
            }

            var target = Quaternion.LookRotation(to);
            transform.rotation = Quaternion.RotateTowards(transform.rotation, target, TurnSpeed * Time.deltaTime);
            if (Quaternion.Angle(transform.rotation, target) < 1f)
                _face = null;
        }

        private void LateUpdate()
        {
            // Runs after the other updates and animation, so the seat's final pose this frame
            // wins.
            if (_seat != null)
                Stick();
        }

        private void Stick()
        {
            // Only the seat's yaw is used, so the hero stays upright on a tilted seat; callers
            // make sure _seat is set.
            transform.SetPositionAndRotation(_seat.position, Quaternion.Euler(0f, _seat.eulerAngles.y, 0f));
        }
    }
}
