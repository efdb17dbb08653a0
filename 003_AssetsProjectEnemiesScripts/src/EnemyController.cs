using UnityEngine;
using Assets.Project.Core.Scripts.Animation;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Combat;
using Assets.Project.Core.Scripts.Combat.Interfaces;
using Assets.Project.Core.Scripts.Fx;
using Assets.Project.Enemies.Scripts.Setup;

namespace Assets.Project.Enemies.Scripts
{
/// <summary>
/// Motor built on CharacterController: Update handles grounding, gravity and jump; LateUpdate
/// combines walk velocity, knockback and vertical speed into a single Move per frame.
/// </summary>
[RequireComponent(typeof(CharacterController))]
public class EnemyController : MonoBehaviour, IKnockbackReceiver
{
    [Header("Movement")]
    public float MoveSpeed = 1.5f;
    public float ChaseSpeed = 3.5f;
    public float RotationSmoothTime = 0.12f;
    public float Acceleration = 10f;
    public float Deceleration = 5f;

    [Header("Jump")]
    public float JumpHeight = 1.2f;
    public float Gravity = -15f;
    public float JumpTimeout = 0.5f;
    public float FallTimeout = 0.15f;
    public float KnockbackDamp = 8f;

    [Header("Lançado (gancho que lança)")]
    [Tooltip("Fração da gravidade enquanto flutua depois do topo de um lançamento "
        + "(o malabarismo no ar).")]
    [Range(0f, 1f)]
    public float JuggleGravityScale = 0.08f;

    private CharacterController _controller;
    private Animator _animator;
    private bool _hasAnimator;

    private Vector3 _currentVelocity;
    private Vector3 _externalForce;
    private float _blastUntil;
    private float _verticalVelocity;
    private float _rotationVelocity;
    private float _jumpTimeoutDelta;
    private bool _grounded;
    private bool _jumpRequested;
    private bool _canMove = true;
    private bool _hasMoveCommand;
    // PlaySpawn pode chegar antes de Start resolver o Animator; nesse caso a animação espera por ele.
    private bool _spawnPending;
    private float _spawnStartedAt = -10f;
    private float _hitStopUntil;
    private float _hangUntil;

    private void OnEnable()
    {
        // Registra como empurrador de vegetação enquanto estiver ativo.
        VegetationPushers.Register(transform);
    }

    void Start()
    {
        _controller = GetComponent<CharacterController>();
        _animator = ResolveAnimator();
        _hasAnimator = _animator != null;
        _jumpTimeoutDelta = JumpTimeout;

        if (_spawnPending)
            StartSpawnAnimation();
    }

    void Update()
    {
        // Hit stop runs on unscaled time, so it still ends when timeScale is slowed or zero. It is
        // checked before the scripted-motion return so the animator is never left frozen.
        if (_hitStopUntil > 0f && Time.unscaledTime >= _hitStopUntil)
            EndHitStop();

        // During scripted motion the controller is disabled, so grounding, gravity and jump are
        // skipped entirely.
        if (InScriptedMotion)
            return;

        GroundedCheck();
        ApplyGravity();
        HandleJump();
    }

    /// <summary>Movimenta em direção ao alvo no chão. Ignora componente Y da direção.</summary>
    public void MoveTowards(Vector3 targetPosition, bool isChasing = false)
    {
        float speed = isChasing ? ChaseSpeed : MoveSpeed;
        Vector3 dir = targetPosition - transform.position;
        Vector3 flatDir = new Vector3(dir.x, 0f, dir.z).normalized;

        if (flatDir != Vector3.zero)
        {
            // Yaw with 0° facing +Z: flatDir (1,0,0) gives 90°.
            float targetAngle = Mathf.Atan2(flatDir.x, flatDir.z) * Mathf.Rad2Deg;
            float smoothed = Mathf.SmoothDampAngle(
                transform.eulerAngles.y, targetAngle, ref _rotationVelocity, RotationSmoothTime);
            transform.rotation = Quaternion.Euler(0f, smoothed, 0f);

            Vector3 target = flatDir * speed;
            // Frame-rate dependent approach: at 60 fps with Acceleration 10 it closes about 17% of
            // the gap per frame. A factor above 1 is clamped by Lerp and snaps straight to the
            // target.
            _currentVelocity = Vector3.Lerp(
                _currentVelocity, target, Time.deltaTime * Acceleration);
            // LateUpdate clears this every frame, so callers must call every frame or the motor
            // starts decelerating.
            _hasMoveCommand = true;
        }
        else
        {
            _hasMoveCommand = false;
        }
    }

    public void MoveVelocity(Vector3 velocity)
    {
        velocity.y = 0f;
        _currentVelocity = Vector3.Lerp(
            _currentVelocity, velocity, Time.deltaTime * Acceleration);
        // 0.0001 squared is a speed of 0.01 m/s.
        _hasMoveCommand = velocity.sqrMagnitude > 0.0001f;
    }

    public void Dash(Vector3 velocity)
    {
        velocity.y = 0f;
        // No smoothing: the dash speed applies at once and decays through LateUpdate's
        // deceleration once move calls stop.
        _currentVelocity = velocity;
        _hasMoveCommand = true;
    }

    /// <summary>Pula se estiver no chão e o timeout de pulo já acabou.</summary>
    public void Jump()
    {
        // Only queues the jump; HandleJump fires it on a later Update, and only if still grounded
        // then.
        if (_grounded && _jumpTimeoutDelta <= 0f)
            _jumpRequested = true;
    }

    public void StopMovement(bool immediate = false)
    {
        _hasMoveCommand = false;
        // A non-immediate stop applies a single frame of deceleration; LateUpdate keeps slowing it
        // down afterwards.
        _currentVelocity = immediate
            ? Vector3.zero
            : Vector3.Lerp(_currentVelocity, Vector3.zero, Time.deltaTime * Deceleration);
    }

    /// <summary>Dispara um Animator trigger.</summary>
    public void PlayTrigger(string triggerName)
    {
        if (_hasAnimator && !string.IsNullOrEmpty(triggerName))
            _animator.SetTrigger(triggerName);
    }

    public void PlayState(string stateName, float transition = 0.05f, int layer = 0,
        float normalizedTime = 0f)
    {
        if (!_hasAnimator || string.IsNullOrEmpty(stateName)) return;
        _animator.CrossFade(stateName, transition, layer, normalizedTime);
    }

    /// <summary>
    /// Ação por cima da locomoção, tocada na camada 1 do Animator.
    /// </summary>
    public void PlayAction(string stateName, float transition = 0.05f)
    {
        if (!_hasAnimator || string.IsNullOrEmpty(stateName)) return;
        // Transition is in seconds here, while PlayState's transition is normalized.
        _animator.CrossFadeInFixedTime(stateName, transition, 1, 0f);
    }

    /// <summary>Toca o Hurt na camada de ação; ignorado durante Spawn, Attack ou Roar.</summary>
    public void PlayHurt(string stateName)
    {
        if (!_hasAnimator || IsSpawning || Assets.Project.Core.Scripts.Animation.CharacterAnimator.IsAttacking(_animator))
            return;
        if (Assets.Project.Core.Scripts.Animation.CharacterAnimator.IsIn(_animator, 1, "Roar"))
            return;
        PlayAction(stateName, 0.05f);
    }

    public void HitStop(float seconds)
    {
        if (!_hasAnimator || seconds <= 0f) return;
        _animator.speed = 0f;
        // Max keeps a shorter hit stop from cutting a running one: 0.2 s at t=5, then 0.05 s at
        // t=5.1, still ends at 5.2.
        _hitStopUntil = Mathf.Max(_hitStopUntil, Time.unscaledTime + seconds);
    }

    private void EndHitStop()
    {
        _hitStopUntil = 0f;
        if (_hasAnimator)
            _animator.speed = 1f;
    }

    private void OnDisable()
    {
        VegetationPushers.Unregister(transform);
        // Restores animator speed so it doesn't stay at 0 while this component is off.
        if (_hitStopUntil > 0f)
            EndHitStop();
    }

    /// <summary>Toca o Spawn no layer 1 do Animator, ou assim que ele for resolvido.</summary>
    public void PlaySpawn()
    {
        // Set before the check so Start can start the animation if the Animator isn't resolved
        // yet.
        _spawnPending = true;
        if (_hasAnimator)
            StartSpawnAnimation();
    }

    private void StartSpawnAnimation()
    {
        _spawnPending = false;
        _spawnStartedAt = Time.time;
        _animator.Play("Spawn", 1, 0f); // normalizedTime=0 garante reset se já estava em outro state
        var sounds = EnemyIdentity.SoundsOf(GetComponent<EnemyIdentity>());
        Sfx.Play(sounds.spawn, transform.position);
    }

    /// <summary>True se a camada 1 ainda estiver tocando o Spawn.</summary>
    public bool IsSpawning
    {
        get
        {
            if (_spawnPending)
                return true;
            if (Time.time - _spawnStartedAt < 0.15f)
                return true; // cobre o frame entre PlaySpawn e a primeira atualização do Animator
            // After 10 s from the start, a layer still reporting Spawn no longer counts as
            // spawning.
            return _hasAnimator && Time.time - _spawnStartedAt < 10f
                && CharacterAnimator.IsIn(_animator, 1, "Spawn");
        }
    }

    private void HandleJump()
    {
        if (_jumpRequested && _grounded)
        {
            // v = sqrt(2·g·h): height 1.2 with Gravity -15 gives 6 m/s. Gravity must be negative,
            // or the root is NaN.
            _verticalVelocity = Mathf.Sqrt(JumpHeight * -2f * Gravity);
            if (_hasAnimator) _animator.SetBool(CharacterAnimator.Jump, true);
            _jumpRequested = false;
        }
    }

    private void ApplyGravity()
    {
        if (_grounded)
        {
            // Keeps a small downward push so Move keeps touching the ground and isGrounded stays
            // true; an upward jump speed is left alone.
            if (_verticalVelocity < 0f) _verticalVelocity = -2f;
            if (_hasAnimator)
            {
                _animator.SetBool(CharacterAnimator.Jump, false);
                _animator.SetBool(CharacterAnimator.FreeFall, false);
            }
            if (_jumpTimeoutDelta >= 0f)
                _jumpTimeoutDelta -= Time.deltaTime;
        }
        else
        {
            // Malabarismo: depois do topo de um lançamento, até o fim da flutuação, a queda usa
            // só uma fração da gravidade. Spike encerra a flutuação antes.
            bool hanging = _verticalVelocity <= 0f && Time.time < _hangUntil;
            _verticalVelocity += Gravity * (hanging ? JuggleGravityScale : 1f) * Time.deltaTime;

            if (_hasAnimator) _animator.SetBool(CharacterAnimator.FreeFall, true);
        }
    }

    /// <summary>True se estiver fora do chão ou ainda subindo.</summary>
    public bool IsAirborne => !_grounded || _verticalVelocity > 0f;

    /// <summary>
    /// Lança o alvo para cima até <paramref name="height"/>, sem reduzir uma subida que já seja
    /// mais rápida, e zera o movimento horizontal. Flutua no topo do arco por mais
    /// <paramref name="hang"/>s.
    /// </summary>
    public void Launch(float height, float hang)
    {
        if (InScriptedMotion || height <= 0f) return;

        float lift = AttackData.LaunchSpeed(height, Gravity);
        _verticalVelocity = Mathf.Max(_verticalVelocity, lift);
        // Hang ends at time-to-apex plus hang: lift 6 with Gravity -15 reaches the top in 0.4 s.
        // The 0.01 floor avoids dividing by zero when Gravity is 0.
        _hangUntil = Time.time
            + lift / Mathf.Max(0.01f, Mathf.Abs(Gravity))
            + Mathf.Max(0f, hang);

        // The launch goes straight up; BlastAway sets its push after this reset.
        _currentVelocity = Vector3.zero;
        _externalForce = Vector3.zero;
        _hasMoveCommand = false;
        _jumpRequested = false;
    }

    /// <summary>Encerra a flutuação e, se estiver no ar, força a queda com pelo menos <paramref name="speed"/>.</summary>
    public void Spike(float speed)
    {
        _hangUntil = 0f;
        if (IsAirborne)
            _verticalVelocity = Mathf.Min(_verticalVelocity, -Mathf.Abs(speed));
    }

    private void GroundedCheck()
    {
        _grounded = _controller.isGrounded;
        if (_hasAnimator)
            _animator.SetBool(CharacterAnimator.Grounded, _grounded);
    }

    private void LateUpdate()
    {
        // After KillMotor, _canMove is false and Move is never called again, so leftover velocity
        // and gravity no longer move the body.
        if (_controller == null || !_controller.enabled
            || !enabled || !gameObject.activeInHierarchy || !_canMove)
            return;

        if (!_hasMoveCommand)
            _currentVelocity = Vector3.Lerp(
                _currentVelocity, Vector3.zero, Time.deltaTime * Deceleration);

        Vector3 finalVelocity = _currentVelocity;
        // During a blast the push fades much slower: at 60 fps about 3% per frame instead of 13%.
        float damp = Time.time < _blastUntil ? 2f : KnockbackDamp;
        _externalForce = Vector3.Lerp(_externalForce, Vector3.zero, Time.deltaTime * damp);
        finalVelocity += _externalForce;
        // Vertical motion comes only from _verticalVelocity; knockback never carries y.
        finalVelocity.y = _verticalVelocity;

        _controller.Move(finalVelocity * Time.deltaTime);

        if (_hasAnimator)
            CharacterAnimator.SetLocalVelocity(_animator, transform, _currentVelocity, 0.1f, Time.deltaTime);

        _hasMoveCommand = false;
    }

    // ─── Cutscene: posição e animação roteirizadas, sem gravidade nem parada brusca ──

    public bool InScriptedMotion { get; private set; }

    /// <summary>Assume o controle do personagem no meio da cena: o motor de movimento pessoal cala.</summary>
    public void BeginScriptedMotion()
    {
        if (_controller == null)
            _controller = GetComponent<CharacterController>();
        InScriptedMotion = true;
        _currentVelocity = Vector3.zero;
        _externalForce = Vector3.zero;
        _verticalVelocity = 0f;
        _hangUntil = 0f;
        _jumpRequested = false;
        _hasMoveCommand = false;
        // With the controller off, the transform writes in ScriptedStep are not undone by
        // collision or grounding.
        if (_controller != null) _controller.enabled = false;
    }

    /// <summary>Posiciona num instante da cena e anima o passo.</summary>
    public void ScriptedStep(Vector3 position, Quaternion rotation, float stepSpeed)
    {
        transform.SetPositionAndRotation(position, rotation);
        if (!_hasAnimator) return;

        _animator.SetBool(CharacterAnimator.Grounded, true);
        _animator.SetBool(CharacterAnimator.Jump, false);
        _animator.SetBool(CharacterAnimator.FreeFall, false);
        CharacterAnimator.SetLocalVelocity(_animator, transform, transform.forward * stepSpeed, 0.1f, Time.deltaTime);
    }

    public void EndScriptedMotion()
    {
        if (!InScriptedMotion) return;
        InScriptedMotion = false;
        _verticalVelocity = 0f;
        _externalForce = Vector3.zero;
        if (_controller != null) _controller.enabled = true;
        // Lets physics see the scripted position before the next Move.
        Physics.SyncTransforms();
    }

    /// <summary>Desliga qualquer movimento (usado na morte).</summary>
    public void KillMotor()
    {
        _canMove = false;
        StopMovement(immediate: false);
    }

    private Animator ResolveAnimator()
    {
        Animator local = GetComponent<Animator>();
        // Prefers its own Animator only if it has a controller, otherwise the first child that has
        // one; if none qualifies, it returns the local one, which may be null.
        if (local != null && local.runtimeAnimatorController != null)
            return local;
        Animator[] all = GetComponentsInChildren<Animator>(true);
        for (int i = 0; i < all.Length; i++)
        {
            if (all[i] != null && all[i].runtimeAnimatorController != null)
                return all[i];
        }
        return local;
    }

    // ─── Knockback (IKnockbackReceiver) ───────────────────────
    public bool IsInvulnerable => false;

    public void ApplyKnockback(Vector3 force)
    {
        force.y = 0f;
        // Replaces any earlier push instead of adding to it.
        _externalForce = force;
    }

    public void ClearKnockback() => _externalForce = Vector3.zero;

    /// <summary>
    /// A forma aérea do lançamento: sobe até <paramref name="height"/> e é empurrado para longe
    /// de <paramref name="source"/>; por um instante o empurrão amortece bem mais devagar que o knockback.
    /// </summary>
    public void BlastAway(Vector3 source, float height, float speed)
    {
        // Launch clears _externalForce, so the push must be assigned after it.
        Launch(height, 0f);

        Vector3 away = transform.position - source;
        away.y = 0f;

        // When the source sits on the same spot, the push goes backwards.
        Vector3 direction = away.sqrMagnitude > 0.001f ? away.normalized : -transform.forward;
        _externalForce = direction * speed;
        _blastUntil = Time.time + 0.45f;
    }
}

}
