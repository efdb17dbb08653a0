using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Cinemachine;
using Assets.Project.Core.Settings.InputSystem;
using Assets.Project.Core.Scripts.Combat;
using Assets.Project.Environment.Scripts;
using Assets.Project.Player.Scripts.Combat;

namespace Assets.Project.Player.Scripts.Movement
{
    /// <summary>
    /// Câmera em órbita na terceira pessoa: a direção é um ângulo (yaw/pitch) independente do herói,
    /// que só gira (vindo do mouse ou do analógico direito) e anda de costas. O braço (SpringArm)
    /// encolhe quando uma parede/chão fica na frente, no estilo Fortnite/PUBG/Genshin. No andar a
    /// câmera se reacomoda devagar atrás do herói para voltar a acompanhar pelas costas.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-50)]
    public class CameraBoom : MonoBehaviour
    {
        [Header("Referências")]
        [Tooltip("Ponto de giro que a câmera segue (PlayerCameraRoot). Pode ser filho do herói.")]
        [SerializeField] private Transform pivot;
        [SerializeField] private CinemachineCamera boomCamera;
        [SerializeField] private LockOnSystem lockOn;
        [SerializeField] private bool invertY;

        [Header("Braço")]
        [Tooltip("Altura do ponto de giro acima dos pés. Ele fica no centro da tela: um pouco acima da cabeça deixa o herói no terço de baixo.")]
        [SerializeField] private float pivotHeight = 0.72f;
        [Tooltip("Comprimento do braço com a câmera na altura do horizonte.")]
        [SerializeField] private float armLength = 3.2f;
        [Tooltip("Comprimento olhando de baixo para cima (câmera perto do chão).")]
        [SerializeField] private float armLengthLow = 2.1f;
        [Tooltip("Comprimento olhando de cima (câmera alta).")]
        [SerializeField] private float armLengthHigh = 4.3f;
        [Tooltip("Atraso da posição da câmera em segundos (x lado, y altura, z profundidade): a sensação de braço.")]
        [SerializeField] private Vector3 positionLag = new Vector3(0.15f, 0.35f, 0.25f);

        [Header("Órbita")]
        [SerializeField] private float minPitch = -20f;
        [SerializeField] private float maxPitch = 60f;
        [Tooltip("Ângulo de partida e para onde a recentralização leva (graus olhando para baixo).")]
        [SerializeField] private float defaultPitch = 14f;
        [Tooltip("Dentro de um interior pequeno (área marcada como interior: moinho, armazém) a câmera fica no mínimo neste ângulo, por cima das paredes (o telhado pontilha), em vez de ser espremida contra o teto.")]
        [SerializeField] private float interiorPitch = 52f;
        [Tooltip("Comprimento do braço dentro de interiores.")]
        [SerializeField] private float interiorArm = 4.6f;
        [Tooltip("Corredor ou quarto estreito (andar de cima da hospedaria): se uma parede tapa o herói no ângulo de interior, a câmera sobe até este ângulo para olhar por cima dela.")]
        [SerializeField] private float interiorMaxPitch = 76f;
        [Tooltip("Interior com teto baixo colidível logo acima do herói (térreo da hospedaria, embaixo da laje do andar de cima): a vista de cima é impossível, então a câmera fica dentro do cômodo, abaixo do teto, batendo nas paredes. Teto procurado até esta altura acima dos pés.")]
        [SerializeField] private float lowCeilingProbe = 2.6f;
        [Tooltip("Comprimento do braço embaixo de teto baixo.")]
        [SerializeField] private float lowCeilingArm = 2.5f;
        [Tooltip("Campo de visão embaixo de teto baixo (mais aberto: mostra o cômodo com a câmera perto).")]
        [SerializeField] private float lowCeilingFov = 62f;
        [Tooltip("Ângulo mais baixo da câmera embaixo de teto baixo (graus olhando para baixo).")]
        [SerializeField] private float lowCeilingMinPitch = -4f;
        [Tooltip("Embaixo de teto baixo, com o braço espremido por parede/escada e sem mexer na câmera, ela escorrega de lado (até este ângulo) para onde há mais espaço.")]
        [SerializeField, Range(0f, 150f)] private float lowCeilingSwing = 120f;
        [Tooltip("Velocidade desse deslize (graus/s).")]
        [SerializeField, Min(0f)] private float lowCeilingSwingSpeed = 75f;
        [SerializeField, Min(0.05f)] private float mouseSensitivity = 1f;
        [SerializeField, Min(0.05f)] private float gamepadSensitivity = 1f;
        [Tooltip("Atraso com que a câmera acompanha o mouse/analógico (s). Pequeno = responsivo.")]
        [SerializeField, Range(0f, 0.3f)] private float rotationLag = 0.07f;

        [Header("Recentralizar atrás do herói")]
        [SerializeField] private bool autoRecenter = true;
        [Tooltip("Segundos andando sem mexer na câmera até ela voltar para trás do herói.")]
        [SerializeField, Min(0f)] private float recenterDelay = 1.8f;
        [Tooltip("Velocidade máxima da volta automática (graus/s).")]
        [SerializeField, Min(0f)] private float recenterSpeed = 70f;
        [Tooltip("Tempo da volta rápida (lock apertado sem inimigo).")]
        [SerializeField, Min(0.01f)] private float recenterTime = 0.18f;

        [Header("Lente e corrida")]
        [SerializeField] private float baseFov = 52f;
        [SerializeField] private float sprintFovBoost = 6f;
        [SerializeField] private float sprintArmBoost = 0.35f;

        [Header("Lock-on")]
        [Tooltip("Braço com o inimigo colado / longe.")]
        [SerializeField] private float lockArmNear = 4f;
        [SerializeField] private float lockArmFar = 6f;
        [SerializeField] private float lockNearDistance = 1.5f;
        [SerializeField] private float lockFarDistance = 7f;
        [Tooltip("Inclinação (graus para baixo) com o inimigo perto / longe. Bem de cima com ele perto: o inimigo fica acima do herói na tela.")]
        [SerializeField] private float lockPitchNear = 34f;
        [SerializeField] private float lockPitchFar = 20f;
        [Tooltip("Altura do peito do herói. Alvo mais alto que isso (inimigo grande, em cima de um morro) faz a câmera olhar mais para cima.")]
        [SerializeField] private float lockHeightReference = 0.4f;
        [Tooltip("Quanto o ponto de giro anda do herói em direção ao alvo (0 = fica no herói).")]
        [SerializeField, Range(0f, 0.6f)] private float lockFocus = 0.4f;
        [SerializeField] private float lockMaxFocus = 1.8f;
        [Tooltip("Desloca a câmera para a direita: o herói sai do meio e não esconde o inimigo.")]
        [SerializeField] private float lockShoulder = 0.45f;
        [SerializeField] private float lockFov = 50f;
        [Tooltip("Herói tapando o alvo mesmo assim: quanto a câmera sobe (graus) e vai para o lado (m).")]
        [SerializeField] private float lockBlockedPitch = 10f;
        [SerializeField] private float lockBlockedShoulder = 0.35f;
        [SerializeField, Range(0.01f, 1f)] private float lockYawLag = 0.18f;
        [SerializeField, Range(0.01f, 1f)] private float lockPitchLag = 0.3f;
        [Tooltip("Segundos para entrar/sair do enquadramento de luta.")]
        [SerializeField, Min(0.01f)] private float lockTransition = 0.35f;

        [Header("Colisão (o braço encolhe)")]
        [SerializeField] private LayerMask collisionLayers;
        [SerializeField, Min(0.01f)] private float cameraRadius = 0.18f;
        [Tooltip("Rapidez para encolher quando algo entra na frente (s).")]
        [SerializeField, Min(0f)] private float pullInDamping = 0.04f;
        [Tooltip("Rapidez para voltar ao comprimento normal (s).")]
        [SerializeField, Min(0f)] private float releaseDamping = 0.55f;
        [Tooltip("Colisores com esta tag a câmera atravessa (troncos de árvore).")]
        [SerializeField] private string passThroughTag = "CameraIgnore";

        [Header("O que tapa o herói")]
        [Tooltip("Copas (Foliage) e troncos (Obstacle com a tag acima) entre a câmera e o herói abrem um buraco pontilhado em volta dele.")]
        [SerializeField] private LayerMask hideLayers;
        [SerializeField, Min(0.01f)] private float hideRadius = 0.3f;
        [Tooltip("Segundos sem tapar até a árvore começar a voltar (evita piscar).")]
        [SerializeField, Min(0f)] private float unhideDelay = 0.35f;
        [Tooltip("Shader 'Bread And Blades/Occluder Dither'. Sem ele (ou sem suporte), a árvore some como antes.")]
        [SerializeField] private Shader occluderShader;
        [Tooltip("Raio do buraco em volta do herói (metros).")]
        [SerializeField, Min(0.1f)] private float occluderRadius = 0.85f;
        [Tooltip("Borda suave do buraco (fração do raio).")]
        [SerializeField, Range(0f, 1f)] private float occluderSoftness = 0.55f;
        [Tooltip("Quanto da árvore aparece no meio do buraco.")]
        [SerializeField, Range(0f, 1f)] private float occluderCenterOpacity = 0f;
        [Tooltip("Quanto da árvore aparece fora do buraco (1 = inteira).")]
        [SerializeField, Range(0f, 1f)] private float occluderOuterOpacity = 1f;
        [Tooltip("Até esta distância da câmera a árvore some de vez (a câmera atravessa troncos e copas).")]
        [SerializeField, Min(0.01f)] private float occluderNearFade = 0.9f;
        [Tooltip("Altura do centro do buraco acima dos pés do herói.")]
        [SerializeField] private float occluderHeroHeight = 0.4f;
        [SerializeField, Min(0.01f)] private float occluderFadeIn = 0.18f;
        [SerializeField, Min(0.01f)] private float occluderFadeOut = 0.4f;

        [Header("Tremor")]
        [SerializeField] private float maxShakeAngle = 2.2f;
        [SerializeField] private float shakeFrequency = 22f;
        [Tooltip("Quanto trauma some por segundo.")]
        [SerializeField] private float shakeDecay = 1.8f;

        private CinemachineThirdPersonFollow _follow;
        private GameAssetsInputs _input;
        private PlayerInput _playerInput;
        private Transform _owner;
        private RangedAimController _rangedAim;
        private float _aimBlend;
        private float _yaw;
        private float _pitch;
        private float _targetYaw;
        private float _targetPitch;
        private float _yawVelocity;
        private float _pitchVelocity;
        private float _lastLookTime;
        private float _recenterUntil;
        private float _recenterLag;
        /// <summary>
        /// Infinity means no low ceiling has been measured yet.
        /// </summary>
        private float _ceilingClearance = float.PositiveInfinity;
        private float _lockBlend;
        private float _sprintBlend;
        private float _lockArm;
        private float _heroBlocking;
        private Vector3 _focus;
        private Vector3 _focusVelocity;
        private Vector3 _lastOwnerPosition;
        private float _ownerSpeed;
        private float _trauma;
        private float _interiorBlend;
        private float _lowCeilingBlend;
        private WorldArea _room;
        /// <summary>
        /// Zero means the interior floor has not been measured yet. See UpdateInteriorPitchFloor.
        /// </summary>
        private float _interiorPitchFloor;
        private float _interiorPitchVelocity;
        private float _ceilingVelocity;
        private float _seed;
        private Camera _camera;
        private CameraOccluderFader _fader;
        private int _foliageLayer = -1;
        /// <summary>
        /// Non-alloc casts return at most 16 hits. Any beyond that are not seen.
        /// </summary>
        private readonly RaycastHit[] _hideHits = new RaycastHit[16];
        /// <summary>
        /// This buffer is shared by the sight, ceiling and arm casts, which run one after another
        /// and each read it before the next cast.
        /// </summary>
        private readonly RaycastHit[] _ceilingHits = new RaycastHit[8];
        private static readonly Vector3[] CeilingOffsets = { Vector3.right, Vector3.left, Vector3.forward, Vector3.back };
        /// <summary>
        /// The order sets the swing preference: right (+1) is tried before left.
        /// </summary>
        private static readonly float[] Sides = { 1f, -1f };
        private readonly System.Collections.Generic.Dictionary<Transform, Renderer[]> _rendererCache
            = new System.Collections.Generic.Dictionary<Transform, Renderer[]>();
        private readonly System.Collections.Generic.Dictionary<Transform, float> _hidden
            = new System.Collections.Generic.Dictionary<Transform, float>();
        private readonly System.Collections.Generic.List<Transform> _toShow = new System.Collections.Generic.List<Transform>();

        /// <summary>Direção do braço em graus — o herói anda a partir dela.</summary>
        public float Yaw => _yaw;

        /// <summary>Verdadeiro enquanto a câmera enquadra um alvo travado (inimigo ou campista).</summary>
        public bool IsFraming => _lockBlend > 0.01f;

        private void Awake()
        {
            _owner = transform;
            _rangedAim = GetComponent<RangedAimController>();
            _input = GetComponent<GameAssetsInputs>();
            _playerInput = GetComponent<PlayerInput>();
            if (lockOn == null) lockOn = GetComponent<LockOnSystem>();

            // An unset mask falls back to the named layers. A name missing from the project simply
            // adds nothing.
            if (collisionLayers.value == 0)
                collisionLayers = LayerMask.GetMask("Ground", "Obstacle");
            if (hideLayers.value == 0)
                hideLayers = LayerMask.GetMask("Foliage", "Obstacle");
            _foliageLayer = LayerMask.NameToLayer("Foliage");
            // A per-instance seed keeps separate cameras from shaking in step.
            _seed = Random.value * 100f;
            if (occluderShader == null) occluderShader = Shader.Find("Bread And Blades/Occluder Dither");
            _fader = new CameraOccluderFader(occluderShader);
        }

        private void OnDestroy()
        {
            _fader?.Dispose();
        }

        private void OnEnable()
        {
            CameraShake.Requested += AddTrauma;
            // Sem lock e tocando no botão, a câmera volta para trás do herói.
            if (lockOn != null) lockOn.LockPressedWithoutTarget += RecenterBehindHero;
        }

        private void OnDisable()
        {
            CameraShake.Requested -= AddTrauma;
            // Handlers are added in OnEnable and removed here, so a re-enabled component never
            // subscribes twice.
            if (lockOn != null) lockOn.LockPressedWithoutTarget -= RecenterBehindHero;
            // The fallback hiding and the dithering are both undone on disable, so no tree stays
            // hidden.
            ShowAllHidden();
            // Com o script desligado as árvores não podem ficar transparentes.
            _fader?.RestoreAll();
        }

        private void Start()
        {
            if (boomCamera != null)
            {
                _follow = boomCamera.GetComponent<CinemachineThirdPersonFollow>();
                // A órbita usa os próprios ângulos (ver UpdateFree / UpdateLocked); o Cinemachine
                // fica só corrigindo o comprimento do braço pelo CameraDistance lá embaixo.
                boomCamera.Follow = pivot;
                // LookAt stays null because rotation comes from the pivot's rotation set in
                // ApplyPivot.
                boomCamera.LookAt = null;
            }
            ConfigureFollow();
            SnapBehindHero();
        }

        private void OnValidate()
        {
            // This keeps at least 1° between the pitch limits and the default inside them.
            maxPitch = Mathf.Max(minPitch + 1f, maxPitch);
            defaultPitch = Mathf.Clamp(defaultPitch, minPitch, maxPitch);
            if (Application.isPlaying && _follow != null) ConfigureFollow();
        }

        private void LateUpdate()
        {
            if (pivot == null) return;
            float dt = Time.deltaTime;
            // A zero or negative frame time (paused game) would divide by zero in the speed and
            // blend rates below.
            if (dt <= 0f) return;

            // Teleporte ou salto grande de posição: a câmera vai junto na hora, sem
            // um "puxão" de um frame meio acompanhado.
            Vector3 ownerPos = _owner.position;
            Vector3 stepDelta = ownerPos - _lastOwnerPosition;
            _lastOwnerPosition = ownerPos;
            // A jump of more than 5 m in one frame (25 is 5 squared) counts as a teleport. The
            // camera snaps behind the hero and skips the rest of this frame's work.
            if (stepDelta.sqrMagnitude > 25f)
            {
                SnapBehindHero();
                return;
            }
            // Velocidade no chão para a recentralização conferir se o herói se move
            // (Y é queda/pulo — ruído).
            stepDelta.y = 0f;
            // Ground speed in m/s, measured from the hero's movement rather than from input.
            // Recentring and sprint both read it.
            _ownerSpeed = stepDelta.magnitude / dt;

            bool aiming = _rangedAim != null && _rangedAim.IsAiming;
            _aimBlend = Mathf.MoveTowards(_aimBlend, aiming ? 1f : 0f, dt / 0.2f);

            // Aiming suppresses the lock-on framing even while a target is held.
            Transform target = !aiming && lockOn != null ? lockOn.CurrentTarget : null;
            _lockBlend = Mathf.MoveTowards(_lockBlend, target != null ? 1f : 0f, dt / lockTransition);
            float weight = Mathf.SmoothStep(0f, 1f, _lockBlend);
            WorldArea room = WorldAreaTracker.Current;
            // The area must be an interior and actually contain the hero. Being registered as
            // current is not enough.
            bool interior = room != null && room.Interior && room.Contains(_owner.position);
            // Guarda a sala em que o herói está agora: é a borda desta sala que segura o braço.
            if (interior) _room = room;
            _interiorBlend = Mathf.MoveTowards(_interiorBlend, interior ? 1f : 0f, dt / 0.6f);
            // Order matters here. The ceiling and interior blends and the interior pitch floor
            // must be current before UpdateLocked and UpdateFree, because ClampRoomPitch reads
            // them.
            UpdateCeiling(interior, dt);
            UpdateInteriorPitchFloor(dt);
            UpdateHeroBlocking(target, dt);

            if (target != null) UpdateLocked(target, dt);
            else UpdateFree(dt);

            // Sprint framing needs the button held and at least 2.5 m/s of ground speed. The blend
            // takes 0.4 s each way.
            bool sprinting = target == null && _input != null && _input.sprint && _ownerSpeed > 2.5f;
            _sprintBlend = Mathf.MoveTowards(_sprintBlend, sprinting ? 1f : 0f, dt * 2.5f);

            // ApplyArm runs before ApplyPivot, so its room limit uses _focus from the previous
            // frame.
            ApplyArm(weight);
            ApplyPivot(target, dt);
            UpdateOccluders();
        }

        private void UpdateFree(float dt)
        {
            Vector2 look = _input != null ? _input.look : Vector2.zero;
            if (look.sqrMagnitude > 0.0001f)
            {
                // Mouse é delta por frame (sem Time.deltaTime); analógico é velocidade.
                // Na mira fecha um pouco a órbita: aponta com mais precisão.
                float sensitivity = (IsMouse ? mouseSensitivity : gamepadSensitivity * dt)
                    * Mathf.Lerp(1f, 0.65f, _aimBlend);
                _targetYaw += look.x * sensitivity;
                _targetPitch += look.y * sensitivity * (invertY ? -1f : 1f);
                _lastLookTime = Time.time;
                _recenterUntil = 0f;
            }

            // Sem mexer na câmera há um tempo e andando, ela volta devagar para trás do herói.
            if (_aimBlend < 0.01f && autoRecenter && Time.time - _lastLookTime > recenterDelay && _ownerSpeed > 0.8f)
            {
                float behind = _owner.eulerAngles.y;
                // Só puxa quando o herói anda para longe da câmera (ou de lado): andando de frente
                // para ela, deixa a câmera quieta.
                float behindWeight = Mathf.Cos(Mathf.DeltaAngle(_targetYaw, behind) * Mathf.Deg2Rad);
                if (behindWeight > 0f)
                {
                    // Mais forte quanto mais rápido o herói anda.
                    float approach = recenterSpeed * dt * behindWeight
                        * Mathf.InverseLerp(0.8f, 4f, _ownerSpeed);
                    _targetYaw = Mathf.MoveTowardsAngle(
                        _targetYaw, behind,
                        approach);
                    // Pitch returns to defaultPitch at 35% of the yaw rate, so a recentre is
                    // mostly a turn.
                    _targetPitch = Mathf.MoveTowards(_targetPitch, defaultPitch, approach * 0.35f);
                }
            }

            // The orbit limits apply first, then the room limits. The room limits may raise the
            // result above maxPitch.
            _targetPitch = ClampRoomPitch(Mathf.Clamp(_targetPitch, minPitch, maxPitch));

            // Embaixo de teto baixo: quando a câmera está espremida contra a escada/parede e
            // as mãos largam o analógico, ela escorrega de lado para onde há espaço.
            SwingAwayFromWalls(dt);

            // For a short window after a recentre or glance, the shorter lag gives a quick turn.
            // After that the normal rotationLag applies.
            float lag = Time.time < _recenterUntil ? _recenterLag : rotationLag;
            _yaw = Mathf.SmoothDampAngle(_yaw, _targetYaw, ref _yawVelocity, lag, Mathf.Infinity, dt);
            _pitch = Mathf.SmoothDamp(_pitch, _targetPitch, ref _pitchVelocity, lag, Mathf.Infinity, dt);
        }

        /// <summary>Volta rápida para trás do herói (usado quando o lock não acha alvo).</summary>
        public void RecenterBehindHero()
        {
            // The target is kept unwrapped, continuing from the current yaw. Example: yaw 350 with
            // the hero at 10 gives a target of 370, a 20° turn rather than -340°.
            _targetYaw = _yaw + Mathf.DeltaAngle(_yaw, _owner.eulerAngles.y);
            _targetPitch = defaultPitch;
            _recenterLag = recenterTime;
            // The fast lag holds for three times recenterTime, 0.54 s with the default 0.18 s.
            _recenterUntil = Time.time + recenterTime * 3f;
            _lastLookTime = Time.time;
        }

        /// <summary>
        /// Vira a câmera para um ponto (tiro, granada, dano vindo de um lado) com uma volta rápida;
        /// depois a órbita normal assume de novo.
        /// </summary>
        /// <param name="point">Para onde olhar.</param>
        /// <param name="pitch">Inclinação em graus olhando para baixo (uma explosão pede a câmera alta).</param>
        /// <param name="time">Tempo de atraso da virada.</param>
        public void Glance(Vector3 point, float pitch, float time = 0.22f)
        {
            if (_owner == null) return;
            Vector3 toPoint = point - _owner.position;
            toPoint.y = 0f;
            if (toPoint.sqrMagnitude < 0.01f) return;
            // Atan2(x, z) gives Unity's yaw, with 0 along +Z and positive toward +X.
            float yaw = Mathf.Atan2(toPoint.x, toPoint.z) * Mathf.Rad2Deg;
            _targetYaw = _yaw + Mathf.DeltaAngle(_yaw, yaw);
            _targetPitch = Mathf.Clamp(pitch, minPitch, maxPitch);
            _recenterLag = Mathf.Max(0.01f, time);
            // A glance keeps its fast lag for four times its turn time.
            _recenterUntil = Time.time + _recenterLag * 4f;
            _lastLookTime = Time.time;
        }

        private void UpdateLocked(Transform target, float dt)
        {
            // Ângulo mirando no alvo: aponta direto para ele e sobe quando o herói se mete na
            // frente (UpdateHeroBlocking).
            Vector3 offset = target.position - _owner.position;
            float distance = new Vector2(offset.x, offset.z).magnitude;
            float nearness = Mathf.InverseLerp(lockNearDistance, lockFarDistance, distance);
            // Below 5 cm of horizontal distance the direction is undefined, so the current yaw is
            // kept.
            float desiredYaw = distance > 0.05f ? Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg : _yaw;
            // Alvo mais alto que o peito (chefão, topo de morro) faz a câmera olhar mais para cima;
            // em cima da cabeça (distância ~ 0) a conta não vira absurda.
            float pitchToTarget = Mathf.Atan2(offset.y - lockHeightReference, Mathf.Max(distance, 0.5f))
                * Mathf.Rad2Deg * 0.5f;
            // Example: at 4.25 m, nearness is 0.5 and the base pitch is 27°, between 34° and 20°.
            float desiredPitch = Mathf.Lerp(lockPitchNear, lockPitchFar, nearness)
                                 - pitchToTarget
                                 + lockBlockedPitch * _heroBlocking;

            _yaw = Mathf.SmoothDampAngle(_yaw, desiredYaw, ref _yawVelocity, lockYawLag, Mathf.Infinity, dt);
            _pitch = Mathf.SmoothDamp(_pitch, ClampRoomPitch(Mathf.Clamp(desiredPitch, minPitch, maxPitch)),
                ref _pitchVelocity, lockPitchLag, Mathf.Infinity, dt);
            // The free targets track the locked angles, so releasing the lock continues from here
            // without a jump.
            _targetYaw = _yaw;
            _targetPitch = _pitch;
            // Refreshing the last look time stops the auto-recentre from firing the moment the
            // lock ends.
            _lastLookTime = Time.time;

            // _lockArm is never cleared. After the target is lost it keeps the last lock length,
            // and ApplyArm fades it out through lockWeight.
            _lockArm = Mathf.Lerp(lockArmNear, lockArmFar, nearness);
            // _lockBlend é aplicado em ApplyArm e ApplyPivot para entrar/sair devagar.
        }

        /// <summary>
        /// Limita o ângulo ao que o ambiente permite: o mínimo de interior e, embaixo de teto
        /// baixo, o mínimo próprio e o máximo que o teto deixa.
        /// </summary>
        private float ClampRoomPitch(float pitch)
        {
            // Em interior sem teto baixo a câmera fica por cima das paredes.
            if (_interiorBlend > 0.01f)
                pitch = Mathf.Max(pitch, Mathf.Lerp(minPitch, Mathf.Max(interiorPitch, _interiorPitchFloor),
                    _interiorBlend * (1f - _lowCeilingBlend)));

            if (_lowCeilingBlend > 0.01f)
            {
                // Under a low ceiling the lowest allowed pitch also rises toward
                // lowCeilingMinPitch.
                pitch = Mathf.Max(pitch, Mathf.Lerp(minPitch, lowCeilingMinPitch, _lowCeilingBlend));
                // Espaço justo acima da cabeça: a câmera não pode subir para olhar o herói de
                // cima por cima do teto.
                pitch = Mathf.Min(pitch, Mathf.Lerp(maxPitch, CeilingPitch, _lowCeilingBlend));
            }
            return pitch;
        }

        /// <summary>
        /// Mínimo do interior: o ângulo mais baixo, a partir de interiorPitch e subindo de 6 em 6
        /// graus até interiorMaxPitch, de onde nada tapa a vista da cabeça do herói.
        /// </summary>
        private void UpdateInteriorPitchFloor(float dt)
        {
            float floor = interiorPitch;
            if (_interiorBlend > 0.01f && _lowCeilingBlend < 0.5f)
            {
                Vector3 head = _owner.position + Vector3.up * occluderHeroHeight;
                float target = Mathf.Max(interiorPitch, interiorMaxPitch);
                // Steps through 52, 58, 64 and 70 with the defaults. If none of them is clear, the
                // loop leaves floor at 76, which the Min below keeps.
                for (floor = interiorPitch; floor < target; floor += 6f)
                {
                    if (SightClear(head, _targetYaw, floor, interiorArm)) break;
                }
                floor = Mathf.Min(floor, target);
            }

            // Primeira vez: começa no valor achado, sem subir do zero.
            if (_interiorPitchFloor <= 0f) _interiorPitchFloor = floor;
            _interiorPitchFloor = Mathf.SmoothDamp(_interiorPitchFloor, floor, ref _interiorPitchVelocity,
                0.3f, Mathf.Infinity, dt);
        }

        private bool SightClear(Vector3 from, float yaw, float pitch, float arm)
        {
            Vector3 dir = Quaternion.Euler(pitch, yaw, 0f) * Vector3.back;
            // The segment runs from the hero's head to where the arm would put the camera, without
            // shoulder offset.
            Vector3 segment = _owner.position + Vector3.up * pivotHeight + dir * arm - from;
            float length = segment.magnitude;
            if (length < 0.05f) return true;
            int count = Physics.SphereCastNonAlloc(from, 0.1f, segment / length, _ceilingHits, length,
                collisionLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = _ceilingHits[i];
                // Hits at distance 0 come from colliders the sphere already overlaps at its start
                // and have no usable point, so they are skipped.
                if (hit.distance <= 0f) continue;
                if (!string.IsNullOrEmpty(passThroughTag) && hit.collider.CompareTag(passThroughTag)) continue;
                if (hit.transform != _owner && !hit.transform.IsChildOf(_owner)) return false;
            }
            return true;
        }

        private float CeilingPitch => CeilingPitchFor(_ceilingClearance);

        /// <summary>Maior ângulo que cabe no espaço livre acima do herói com o braço de teto baixo.</summary>
        internal float CeilingPitchFor(float clearance)
        {
            if (float.IsInfinity(clearance)) return maxPitch;
            // The camera rises arm·sin(pitch) above the pivot. Example: 1.25 m of clearance with a
            // 2.5 m arm gives asin(0.5) = 30°. The clamp keeps Asin defined when the clearance is
            // negative or longer than the arm.
            return Mathf.Max(lowCeilingMinPitch,
                Mathf.Asin(Mathf.Clamp(clearance / Mathf.Max(lowCeilingArm, 0.1f), -1f, 1f)) * Mathf.Rad2Deg);
        }

        /// <summary>
        /// Procura teto baixo acima do herói quando ele está num interior e suaviza o espaço livre
        /// medido. O Asin em CeilingPitchFor recebe o valor já limitado, senão o ângulo sai NaN.
        /// </summary>
        private void UpdateCeiling(bool inside, float dt)
        {
            float clearance = inside ? CeilingClearance(_owner.position) : Mathf.Infinity;
            bool low = !float.IsInfinity(clearance);
            _lowCeilingBlend = Mathf.MoveTowards(_lowCeilingBlend, low ? 1f : 0f, dt / 0.6f);
            if (!low) return;
            if (float.IsInfinity(_ceilingClearance))
            {
                // Teto recém encontrado: a câmera pula ali, sem passar por um ângulo bom para outro lugar.
                _ceilingClearance = clearance;
                return;
            }
            // Sem mola, a câmera saltaria de ângulo a cada mudança do teto medido.
            _ceilingClearance = Mathf.SmoothDamp(_ceilingClearance, clearance, ref _ceilingVelocity,
                0.2f, Mathf.Infinity, dt);
        }

        /// <summary>Espaço livre acima do herói (metros); infinito se o teto for alto ou de passagem.</summary>
        internal float CeilingClearance(Vector3 feet)
        {
            // Mede no centro, 0,3 m acima dos pés, e em quatro pontos a 0,5 m para os lados.
            // Se o centro bate mas a maioria dos pontos em volta não (escada ou viga só de um
            // lado), não conta como teto baixo.
            Vector3 head = feet + Vector3.up * 0.3f;
            float center = CeilingDistance(head);
            // A centre probe that starts inside geometry (-1) or finds nothing above counts as no
            // low ceiling.
            if (float.IsInfinity(center) || center < 0f)
                return float.PositiveInfinity;
            int cover = 0;
            int block = 0;
            foreach (Vector3 offset in CeilingOffsets)
            {
                float distance = CeilingDistance(head + offset * 0.5f);
                if (distance < 0f) continue;
                cover++;
                if (!float.IsInfinity(distance)) block++;
            }
            // cover counts side probes not starting inside geometry, and block counts those that
            // found a ceiling. Example: 1 of 4 blocked is rejected, 2 of 4 counts.
            if (cover > 0 && (block == 0 || block * 2 < cover))
                return float.PositiveInfinity;
            float below = head.y + center;
            // The result is the height available to the camera above the pivot. Example: feet at 0
            // with a hit 1.8 m above the probe puts the ceiling at 2.1. That gives 2.1 - 0.72 -
            // 0.18 - 0.06 = 1.14 m.
            return below - (feet.y + pivotHeight) - cameraRadius - 0.06f;
        }

        /// <summary>
        /// Distância do teto acima da cabeça e -1 com superfície dentro/colada (escada rente em
        /// cima da cabeça: nada de ângulo de novo até sair debaixo dela).
        /// </summary>
        private float CeilingDistance(Vector3 origin)
        {
            if (Physics.CheckSphere(origin, 0.05f, collisionLayers, QueryTriggerInteraction.Ignore))
                return -1f;
            int count = Physics.RaycastNonAlloc(origin, Vector3.up,
                _ceilingHits, Mathf.Max(0.1f, lowCeilingProbe - 0.3f), collisionLayers, QueryTriggerInteraction.Ignore);
            float best = Mathf.Infinity;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = _ceilingHits[i];
                if (!string.IsNullOrEmpty(passThroughTag) && hit.collider.CompareTag(passThroughTag)) continue;
                if (hit.transform == _owner || hit.transform.IsChildOf(_owner)) continue;
                best = Mathf.Min(best, hit.distance);
            }
            return best;
        }

        /// <summary>
        /// Embaixo de teto baixo, com o braço encurtado por parede/escada e sem a mão na câmera,
        /// ela gira de lado, até lowCeilingSwing graus, para onde o braço cabe mais.
        /// </summary>
        private void SwingAwayFromWalls(float dt)
        {
            if (_lowCeilingBlend < 0.5f || lowCeilingSwing <= 0f || _aimBlend > 0.01f) return;
            // The swing waits 0.6 s after the last look input, so it never fights the player.
            if (Time.time - _lastLookTime < 0.6f) return;
            Vector3 origin = _owner.position + Vector3.up * pivotHeight;
            float wanted = lowCeilingArm * 0.85f;
            float current = FreeArm(origin, _targetYaw, _targetPitch);
            // The swing only acts when the arm is under 60% of lowCeilingArm, 1.5 m with the
            // default 2.5 m.
            if (current >= lowCeilingArm * 0.6f) return;
            // Procura do desvio menor para o maior e para no primeiro que já dá espaço suficiente.
            float best = current;
            float bestYaw = _targetYaw;
            // With the defaults it tries 15° to 120° in 15° steps. Each step tries right (+1)
            // before left.
            for (float side = 15f; side <= lowCeilingSwing + 0.01f; side += 15f)
            {
                foreach (float s in Sides)
                {
                    float yaw = _targetYaw + s * side;
                    float arm = FreeArm(origin, yaw, _targetPitch);
                    // Another yaw wins only if it frees at least 0.3 m more arm, so small
                    // differences cause no drift. On a tie the right side is kept.
                    if (arm > best + 0.3f) { best = arm; bestYaw = yaw; }
                }
                if (best >= wanted) break;
            }
            // bestYaw is copied from _targetYaw and only replaced by a better candidate, so an
            // exact compare detects "nothing better".
            if (bestYaw == _targetYaw) return;
            _targetYaw = Mathf.MoveTowardsAngle(_targetYaw, bestYaw, lowCeilingSwingSpeed * dt);
        }

        /// <summary>
        /// Comprimento do braço neste ângulo: a obstrução mais perto, limitado pela borda da sala.
        /// </summary>
        internal float FreeArm(Vector3 origin, float yaw, float pitch)
        {
            Vector3 dir = Quaternion.Euler(pitch, yaw, 0f) * Vector3.back;
            int count = Physics.SphereCastNonAlloc(origin, cameraRadius, dir,
                _ceilingHits, lowCeilingArm, collisionLayers, QueryTriggerInteraction.Ignore);
            // If nothing is hit, the result is the full low-ceiling arm, cut by the room edge when
            // inside the room.
            float best = Mathf.Min(lowCeilingArm, RoomLimit(origin, dir));
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = _ceilingHits[i];
                if (hit.distance <= 0f) continue;
                if (!string.IsNullOrEmpty(passThroughTag) && hit.collider.CompareTag(passThroughTag)) continue;
                if (hit.transform == _owner || hit.transform.IsChildOf(_owner)) continue;
                best = Mathf.Min(best, hit.distance);
            }
            return best;
        }

        /// <summary>
        /// Distância até a borda da sala atual na direção dada, menos o raio da câmera;
        /// infinito fora da sala.
        /// </summary>
        private float RoomLimit(Vector3 from, Vector3 back)
        {
            if (_room == null || !_room.Contains(from)) return Mathf.Infinity;
            // The result never falls below 0.3 m, even with the origin pressed against the edge.
            return Mathf.Max(0.3f, _room.DistanceToEdge(from, back) - cameraRadius);
        }

        /// <summary>
        /// Lock-on: herói entre a câmera e o alvo desloca o enquadramento para o lado e
        /// empina um pouco (UpdateLocked). _heroBlocking sobe rápido e desce com calma.
        /// </summary>
        private void UpdateHeroBlocking(Transform target, float dt)
        {
            bool blocking = false;
            if (target != null)
            {
                if (_camera == null) _camera = Camera.main;
                if (_camera != null)
                {
                    // Da câmera até o alvo, só na layer do herói.
                    Vector3 origin = _camera.transform.position;
                    Vector3 toTarget = target.position - origin;
                    float distance = toTarget.magnitude;
                    // The cast is limited to the hero's own layer and stops 0.2 m short of the
                    // target, so the target itself does not count.
                    if (distance > 0.3f && Physics.SphereCast(origin, 0.12f, toTarget / distance,
                            out RaycastHit hit, distance - 0.2f,
                            1 << _owner.gameObject.layer, QueryTriggerInteraction.Ignore))
                    {
                        blocking = hit.transform == _owner || hit.transform.IsChildOf(_owner);
                    }
                }
            }
            // The blocking weight rises in 0.25 s and falls in 0.8 s, so the framing does not
            // flicker when the hero brushes the line of sight.
            _heroBlocking = Mathf.MoveTowards(_heroBlocking, blocking ? 1f : 0f, dt / (blocking ? 0.25f : 0.8f));
        }

        private void ApplyArm(float lockWeight)
        {
            if (_follow == null) return;
            // Em interior sem teto baixo o braço atravessa os obstáculos (as paredes pontilham);
            // embaixo de teto baixo volta a colidir com tudo e as paredes seguram a câmera.
            var avoid = _follow.AvoidObstacles;
            // In an interior without a low ceiling, the Obstacle layer is dropped from the
            // collision filter so walls do not shorten the arm.
            avoid.CollisionFilter = _interiorBlend > 0.5f && _lowCeilingBlend < 0.5f
                ? (LayerMask)(collisionLayers.value & ~LayerMask.GetMask("Obstacle"))
                : collisionLayers;
            _follow.AvoidObstacles = avoid;
            float interior = Mathf.Lerp(interiorArm, lowCeilingArm, _lowCeilingBlend);
            float roamArm = Mathf.Lerp(ArmForPitch(_pitch) + sprintArmBoost * _sprintBlend, interior, _interiorBlend);
            float distance = _lockArm > 0f ? _lockArm : roamArm;
            // Under a low ceiling, both the lock arm and the free arm are capped at lowCeilingArm.
            distance = Mathf.Lerp(distance, Mathf.Min(distance, lowCeilingArm), _lowCeilingBlend);
            _follow.CameraDistance = Mathf.Lerp(roamArm, distance, lockWeight);
            _follow.ShoulderOffset = new Vector3((lockShoulder + lockBlockedShoulder * _heroBlocking) * lockWeight, 0f, 0f);

            // Mira: o braço encurta e a câmera vai para o ombro.
            _follow.CameraDistance = Mathf.Lerp(_follow.CameraDistance, 1.8f, Mathf.SmoothStep(0f, 1f, _aimBlend));
            if (_lowCeilingBlend > 0.01f)
            {
                Vector3 origin = _owner.position + Vector3.up * pivotHeight + _focus;
                Vector3 back = Quaternion.Euler(_pitch, _yaw, 0f) * Vector3.back;
                float limit = RoomLimit(origin, back);
                // The room edge limits the arm only under a low ceiling. Above that, the
                // over-the-walls view may leave the room's bounds.
                _follow.CameraDistance = Mathf.Lerp(_follow.CameraDistance, Mathf.Min(_follow.CameraDistance, limit),
                    _lowCeilingBlend);
            }
            // The aim shoulder blends over both the lock and the free offsets.
            _follow.ShoulderOffset = Vector3.Lerp(_follow.ShoulderOffset, new Vector3(0.42f, 0.03f, 0f), _aimBlend);
            if (boomCamera != null)
            {
                var lens = boomCamera.Lens;
                lens.FieldOfView = Mathf.Lerp(
                    Mathf.Lerp(baseFov, lowCeilingFov, _lowCeilingBlend) + sprintFovBoost * _sprintBlend,
                    Mathf.Lerp(lockFov, lowCeilingFov, _lowCeilingBlend), lockWeight);
                // Aiming narrows the lens to 40° over whatever the lock and sprint settled on.
                lens.FieldOfView = Mathf.Lerp(lens.FieldOfView, 40f, _aimBlend);
                boomCamera.Lens = lens;
            }
        }

        public float ArmForPitch(float pitch)
        {
            if (pitch < 0f)
                return Mathf.Lerp(armLength, armLengthLow, Mathf.Clamp01(pitch / Mathf.Min(minPitch, -0.01f)));
            // Example: 30° with maxPitch 60 gives 0.5, so 3.75 m.
            return Mathf.Lerp(armLength, armLengthHigh, Mathf.Clamp01(pitch / Mathf.Max(maxPitch, 0.01f)));
        }

        private void ApplyPivot(Transform target, float dt)
        {
            Vector3 focus = Vector3.zero;
            if (target != null)
            {
                Vector3 toTarget = target.position - _owner.position;
                // The height difference is halved so a tall or raised target moves the pivot up
                // less than sideways.
                toTarget.y *= 0.5f;
                // Example: an enemy 6 m away gives 2.4 m, clamped to lockMaxFocus 1.8 m.
                focus = Vector3.ClampMagnitude(toTarget * lockFocus, lockMaxFocus);
            }
            _focus = Vector3.SmoothDamp(_focus, focus, ref _focusVelocity, 0.25f, Mathf.Infinity, dt);
            pivot.position = _owner.position + Vector3.up * pivotHeight + _focus;

            _trauma = Mathf.Max(0f, _trauma - shakeDecay * dt);
            // The shake grows with the square of trauma. Trauma 0.5 gives 0.25 × 2.2 = 0.55°.
            float shake = _trauma * _trauma * maxShakeAngle;
            float time = Time.time * shakeFrequency;
            // Each axis samples a different noise row offset from _seed. Zero shake skips the
            // noise calls.
            float noisePitch = shake == 0f ? 0f : (Mathf.PerlinNoise(_seed, time) * 2f - 1f) * shake;
            float noiseYaw = shake == 0f ? 0f : (Mathf.PerlinNoise(_seed + 7f, time) * 2f - 1f) * shake;
            float noiseRoll = shake == 0f ? 0f : (Mathf.PerlinNoise(_seed + 13f, time) * 2f - 1f) * shake * 0.6f;
            pivot.rotation = Quaternion.Euler(_pitch + noisePitch, _yaw + noiseYaw, noiseRoll);
        }

        private void AddTrauma(float amount)
        {
            // Trauma stays in 0..1 however many hits stack.
            _trauma = Mathf.Clamp01(_trauma + amount);
        }

        /// <summary>
        /// Abre um buraco pontilhado (shader próprio) nas árvores entre a câmera e o herói.
        /// hideLayers cobre copas (layer "Foliage") e troncos ("Obstacle" com a tag) na mesma
        /// varredura, do pivô até a câmera. Sem suporte do shader, a árvore some (só a sombra fica).
        /// </summary>
        private void UpdateOccluders()
        {
            if (hideLayers.value == 0) return;
            if (_camera == null) _camera = Camera.main;
            if (_camera == null) return;

            Vector3 origin = pivot.position;
            Vector3 toCamera = _camera.transform.position - origin;
            float distance = toCamera.magnitude;
            float now = Time.time;
            bool dithered = _fader != null && _fader.IsSupported;

            if (distance > 0.1f)
            {
                int count = Physics.SphereCastNonAlloc(origin, hideRadius, toCamera / distance,
                    _hideHits, distance, hideLayers, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < count; i++)
                {
                    Transform t = TreeOf(_hideHits[i].collider);
                    if (t == null) continue;
                    if (dithered)
                    {
                        _fader.MarkOccluding(t, now);
                    }
                    else
                    {
                        // Renderers are switched only on the first hit. Later hits just refresh
                        // the timestamp the delay counts from.
                        if (!_hidden.ContainsKey(t)) SetVisible(t, false);
                        _hidden[t] = now;
                    }
                }
            }

            // Embaixo de teto baixo, portas perto da câmera também abrem o buraco.
            if (dithered && _lowCeilingBlend > 0.5f)
                MarkDoorsNearCamera(_camera.transform.position, now);

            if (dithered)
            {
                CameraOccluderFader.SetGlobals(_owner.position + Vector3.up * occluderHeroHeight,
                    Mathf.Lerp(occluderRadius, Mathf.Max(occluderRadius, 3.2f), _interiorBlend),
                    occluderSoftness, occluderCenterOpacity, occluderOuterOpacity, occluderNearFade);
                _fader.Tick(now, Time.deltaTime, occluderFadeIn, occluderFadeOut, unhideDelay);
            }

            // Plano B (shader ausente): some inteiro. Solta sozinha depois do delay.
            _toShow.Clear();
            foreach (var pair in _hidden)
                if (pair.Key == null || now - pair.Value > unhideDelay) _toShow.Add(pair.Key);
            foreach (Transform t in _toShow)
            {
                _hidden.Remove(t);
                if (t != null) SetVisible(t, true);
            }
        }

        /// <summary>Marca as portas de casa perto da câmera (no plano e numa faixa de altura)
        /// como tapando o herói.</summary>
        private void MarkDoorsNearCamera(Vector3 cameraPosition, float now)
        {
            var all = HouseDoor.All;
            const float reach = 1.8f;
            for (int i = 0; i < all.Count; i++)
            {
                HouseDoor door = all[i];
                if (door == null) continue;
                Vector3 offset = door.Center - cameraPosition;
                // Only doors whose centre lies from 2.6 m below to 0.6 m above the camera count.
                if (Mathf.Abs(offset.y + 1f) > 1.6f) continue;
                offset.y = 0f;
                if (offset.sqrMagnitude >= reach * reach) continue;
                _fader.MarkOccluding(door.transform, now);
            }
        }

        private Transform TreeOf(Collider collider)
        {
            if (collider == null) return null;
            // A foliage collider's parent is treated as the tree, so hiding covers all of its
            // renderers.
            if (collider.gameObject.layer == _foliageLayer) return collider.transform.parent;
            // Tronco: o próprio colisor com a tag de passagem.
            if (string.IsNullOrEmpty(passThroughTag) || !collider.CompareTag(passThroughTag)) return null;
            return collider.transform;
        }

        private void SetVisible(Transform tree, bool visible)
        {
            if (!_rendererCache.TryGetValue(tree, out Renderer[] renderers))
            {
                renderers = tree.GetComponentsInChildren<Renderer>();
                // Renderers are looked up once per tree and cached. Destroyed entries are skipped
                // below.
                _rendererCache[tree] = renderers;
            }
            foreach (Renderer r in renderers)
            {
                if (r == null) continue;
                r.shadowCastingMode = visible ? UnityEngine.Rendering.ShadowCastingMode.On
                                              : UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
            }
        }

        private void ShowAllHidden()
        {
            foreach (var pair in _hidden)
                if (pair.Key != null) SetVisible(pair.Key, true);
            _hidden.Clear();
        }

        /// <summary>
        /// Reposiciona a câmera atrás do herói instantaneamente (usado depois de um teleporte).
        /// </summary>
        public void SnapBehindHero()
        {
            _yaw = _targetYaw = _owner.eulerAngles.y;
            _pitch = _targetPitch = defaultPitch;
            _yawVelocity = _pitchVelocity = 0f;
            _focus = _focusVelocity = Vector3.zero;
            _lastOwnerPosition = _owner.position;
            _lastLookTime = Time.time;
            if (pivot != null)
            {
                pivot.position = _owner.position + Vector3.up * pivotHeight;
                pivot.rotation = Quaternion.Euler(_pitch, _yaw, 0f);
            }
            // Clearing the previous state makes Cinemachine place the camera this frame without
            // damping from the old spot.
            if (boomCamera != null) boomCamera.PreviousStateIsValid = false;
            if (_follow != null) _follow.CameraDistance = ArmForPitch(_pitch);
        }

        private void ConfigureFollow()
        {
            if (_follow == null) return;
            _follow.Damping = positionLag;
            // Height comes entirely from the pivot, so the follow adds no vertical arm.
            _follow.VerticalArmLength = 0f;   // a altura vem do pivot
            _follow.CameraSide = 1f;          // herói à esquerda: ele sai do enfoque e o inimigo entra na mira
            _follow.ShoulderOffset = Vector3.zero;
            _follow.CameraDistance = ArmForPitch(defaultPitch);

            var avoid = _follow.AvoidObstacles;
            avoid.Enabled = true;
            avoid.CollisionFilter = collisionLayers;
            avoid.IgnoreTag = passThroughTag;
            avoid.CameraRadius = cameraRadius;
            avoid.DampingIntoCollision = pullInDamping;
            avoid.DampingFromCollision = releaseDamping;
            _follow.AvoidObstacles = avoid;
        }

        /// <summary>
        /// With no PlayerInput the look input is treated as mouse. The scheme name must match the
        /// input actions exactly.
        /// </summary>
        private bool IsMouse => _playerInput == null || _playerInput.currentControlScheme == "KeyboardMouse";
    }
}
