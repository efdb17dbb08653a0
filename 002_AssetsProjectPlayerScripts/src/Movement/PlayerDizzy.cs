using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Combat;
using Assets.Project.Core.Scripts.Fx;
using Assets.Project.Core.Scripts.Haptics;
using Assets.Project.Environment.Scripts;
using UnityEngine;

namespace Assets.Project.Player.Scripts.Movement
{
    /// <summary>
    /// Rodopio do herói: girar o analógico esquerdo seguido no mesmo sentido faz o herói rodopiar, e cada
    /// 360° toca um sopro. Soltar o analógico freia o giro.
    /// <para>
    /// A tontura acumulada derruba o herói depois de <see cref="turnsToFall"/> voltas: ele cai sentado com
    /// estrelinhas em volta da cabeça, fica tonto por uns segundos e levanta. Sem rodopiar, a tontura passa aos poucos.
    /// </para>
    /// <para>
    /// Queda de altura (<see cref="FallFromHeight"/>) entra direto no plop, com poeira e tremor, e depois levanta.
    /// Desligar este componente reseta o rodopio, a queda e as estrelinhas.
    /// </para>
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-10)]
    public class PlayerDizzy : MonoBehaviour
    {
        /// <summary>
        /// With the defaults, the plop happens at 0.55 s and the Sit phase starts at 1.15 s.
        /// </summary>
        public const float FallLength = 1.15f;
        public const float FallPlopAt = 0.55f;
        public const float GetUpLength = 1.25f;

        public enum Phase
        {
            None,   // de boa, corpo solto pra locomoção
            Twirl,  // rodopiando: cresce até a velocidade de entrada e vai tonteando
            Unwind, // soltou o analógico cedo: descendo à velocidade normal
            Fall,   // caiu de tonto: gira pelo chão e plopa sentado
            Sit,    // sentado e tonto
            GetUp,  // levantando (animação) até terminar
        }

        [Header("Start")]
        [Tooltip("Graus que o analógico precisa girar seguido no mesmo sentido (já descontado o que se perde girando devagar).")]
        [SerializeField, Min(0)] private float startWinding = 540f;
        [Tooltip("Abaixo desta velocidade do analógico (graus/s) o rodopio freia e para.")]
        [SerializeField, Min(0)] private float keepRate = 300f;
        [Header("Rodopio")]
        [Tooltip("Velocidade do giro do herói (graus/s): segue a do analógico, entre estes limites.")]
        [SerializeField, Min(0)] private float minTwirlSpeed = 420f;
        [SerializeField, Min(0)] private float maxTwirlSpeed = 1000f;
        [Tooltip("Aceleração do giro do herói (graus/s²).")]
        [SerializeField, Min(1)] private float twirlAcceleration = 1800f;
        [Tooltip("Freio quando o analógico para (graus/s²).")]
        [SerializeField, Min(1)] private float twirlBrake = 2400f;
        [Tooltip("Voltas do herói até cair tonto.")]
        [SerializeField, Min(0.5f)] private float turnsToFall = 5f;
        [Tooltip("Quanto da tontura passa por segundo sem rodopiar (voltas).")]
        [SerializeField, Min(0)] private float recoveryTurnsPerSecond = 1.5f;
        [Header("Tonto no chão")]
        [Tooltip("Tempo sentado e tonto depois da queda (s).")]
        [SerializeField, Min(0)] private float sitSeconds = 2.4f;
        [Tooltip("Freio do giro na queda (graus/s²): ainda sobra um resto de volta antes de sentar.")]
        [SerializeField, Min(1)] private float fallBrake = 1700f;
        [Tooltip("Altura das estrelinhas acima do osso da cabeça (m, escala do herói). O pivô do 'head' do urso fica perto do topo da cabeça.")]
        [SerializeField] private float starsHeight = 0.17f;
        [Tooltip("Tamanho das estrelinhas (os efeitinhos dos pets usam 0,6–0,8; o herói é maior e a câmera fica mais longe).")]
        [SerializeField, Min(0.1f)] private float starsScale = 1.4f;
        [SerializeField, Min(1)] private int starsCount = 3;

        private readonly StickSpin _spin = new StickSpin();

        private Phase _phase;
        private float _phaseTime;
        private float _speed;        // velocidade do giro em graus/segundo (positiva; o sentido vai junto)
        private float _dizziness;    // graus de giro acumulados (passam aos poucos sem rodopiar)
        private float _sinceWhoosh;  // graus desde o último sopro do rodopio
        private bool _plopped;
        private bool _fromHeight;    // a queda atual veio de uma altura: plop cheio, na entrada da Sit

        // Queda de altura: tempo sentado antes de levantar.
        private const float HeightSitSeconds = 0.75f;
        private bool _releaseAnimation; // no próximo Tick, devolve a camada Action ao Empty se o DizzySpin ainda tocar

        private int _yawSign = 1; // sentido do giro (segue o do analógico)

        private Animator _animator;
        private bool _animatorResolved;
        private Transform _head;
        private Transform _starsAnchor;

        /// <summary>Fase atual do rodopio.</summary>
        public Phase Current => _phase;

        /// <summary>Tontura 0–1 (1 = cai).</summary>
        public float Dizziness01 => Mathf.Clamp01(_dizziness / (turnsToFall * 360f));

        /// <summary>Alguma fase do rodopio ou da queda está ativa.</summary>
        public bool HoldsBody => _phase != Phase.None;

        /// <summary>Caindo, sentado ou levantando: o jogador fica sem controle.</summary>
        public bool LocksInput => _phase == Phase.Fall || _phase == Phase.Sit || _phase == Phase.GetUp;

        public StickSpin Spin => _spin;

        private void OnDisable()
        {
            Cancel();
        }

        /// <summary>
        /// Giro deste quadro (graus em Y) para o <see cref="ThirdPersonController"/> aplicar; <c>dt</c> do
        /// controller. <paramref name="allowed"/> é false fora da locomoção (montado, em cutscene): cancela o
        /// rodopio e zera o analógico.
        /// </summary>
        public float Tick(Vector2 stick, bool allowed, float deltaTime)
        {
            // A zero or negative dt (for example, when paused) turns nothing and does not advance
            // the phase.
            if (deltaTime <= 0f)
                return 0f;

            // Runs before the phase logic, so the animation is released on the Tick after the
            // Stop.
            ReleaseAnimationIfStill();

            // Fora da locomoção o analógico é zerado, salvo durante a queda/tontura.
            if (!allowed && !LocksInput)
                _spin.Reset();
            else
                _spin.Tick(stick, deltaTime);

            _phaseTime += deltaTime;

            switch (_phase)
            {
                case Phase.None:
                    Recover(deltaTime);
                    // The twirl only starts inside locomotion, with 540 degrees of stick winding
                    // (1.5 turns) by default.
                    if (allowed && _spin.Winding >= startWinding)
                        BeginTwirl();
                    return 0f;

                case Phase.Twirl:
                    if (!allowed)
                    {
                        Stop();
                        return 0f;
                    }

                    // The first Unwind step is already applied in this same Tick, so no frame goes
                    // without turning.
                    if (_spin.Rate < keepRate)
                    {
                        _phase = Phase.Unwind;
                        _phaseTime = 0f;
                        CrossFade("Empty", 0.35f); // soltou o analógico cedo: o giro vai desacelerando
                        return Unwind(deltaTime);
                    }

                    return Twirl(deltaTime);

                case Phase.Unwind:
                    if (!allowed)
                    {
                        Stop();
                        return 0f;
                    }

                    // Going back to Twirl keeps the current speed and the whoosh counter, because
                    // BeginTwirl is not called.
                    if (_spin.Winding >= startWinding && _spin.Rate >= keepRate)
                    {
                        _phase = Phase.Twirl;
                        _phaseTime = 0f;
                        CrossFade("DizzySpin", 0.15f);
                        return Twirl(deltaTime);
                    }

                    return Unwind(deltaTime);

                case Phase.Fall:
                    // Braking at 1700 degrees/s², a spin at 1000 degrees/s stops in about 0.59 s,
                    // inside the 1.15 s of the fall.
                    _speed = Mathf.MoveTowards(_speed, 0f, fallBrake * deltaTime);
                    if (!_plopped && _phaseTime >= FallPlopAt)
                        Plop();
                    if (_phaseTime >= FallLength)
                        SetPhase(Phase.Sit);
                    return _yawSign * _speed * deltaTime;

                case Phase.Sit:
                    // A fall from a height sits for 0.75 s. A dizzy fall sits for sitSeconds (2.4
                    // s).
                    if (_phaseTime >= (_fromHeight ? HeightSitSeconds : sitSeconds))
                        BeginGetUp();
                    return 0f;

                case Phase.GetUp:
                    if (_phaseTime >= GetUpLength)
                        Finish();
                    return 0f;

                default:
                    return 0f;
            }
        }

        /// <summary>Reseta tudo: fase, giro, tontura e estrelinhas.</summary>
        public void Cancel()
        {
            _phase = Phase.None;
            _phaseTime = 0f;
            _speed = 0f;
            _dizziness = 0f;
            _releaseAnimation = false;
            _fromHeight = false;
            _spin.Reset();
            ClearStars();
        }

        private void BeginTwirl()
        {
            SetPhase(Phase.Twirl);
            // Starts at 60% of the minimum (252 degrees/s) and reaches 420 degrees/s in about 0.09
            // s at 1800 degrees/s².
            _speed = minTwirlSpeed * 0.6f;
            // Starts at 300, so the first whoosh comes after only 60 degrees of turning.
            _sinceWhoosh = 300f; // o primeiro sopro vem logo no começo
            UpdateDirection();
            CrossFade("DizzySpin", 0.2f);
        }

        private float Twirl(float deltaTime)
        {
            UpdateDirection();
            // The Max keeps the clamp valid even if maxTwirlSpeed is set below minTwirlSpeed.
            var target = Mathf.Clamp(_spin.Rate, minTwirlSpeed, Mathf.Max(minTwirlSpeed, maxTwirlSpeed));
            _speed = Mathf.MoveTowards(_speed, target, twirlAcceleration * deltaTime);

            var step = _speed * deltaTime;
            // Dizziness counts the hero's degrees, not the stick's. With the defaults the fall
            // comes at 1800 degrees, about 1.8 s at 1000 degrees/s. It does not recover while in
            // Twirl.
            _dizziness += step;
            _sinceWhoosh += step;
            if (_sinceWhoosh >= 360f)
            {
                // Subtracting instead of zeroing keeps the leftover degrees, so the whooshes stay
                // evenly spaced.
                _sinceWhoosh -= 360f;
                Sfx.Play("core:player_twirl", transform.position + Vector3.up * 0.5f, Mathf.Lerp(0.7f, 1f, Dizziness01), 1f);
            }

            if (_dizziness >= turnsToFall * 360f)
                BeginFall();

            return _yawSign * step;
        }

        private float Unwind(float deltaTime)
        {
            _speed = Mathf.MoveTowards(_speed, 0f, twirlBrake * deltaTime);
            Recover(deltaTime);

            // MoveTowards reaches exactly 0, so this comparison ends the Unwind.
            if (_speed <= 0f)
                SetPhase(Phase.None);

            return _yawSign * _speed * deltaTime;
        }

        private void UpdateDirection()
        {
            // A Direction of 0 keeps the previous sign. The yaw sign is always the opposite of the
            // sign of Direction.
            if (_spin.Direction != 0)
                _yawSign = -_spin.Direction;
        }

        private void Recover(float deltaTime)
        {
            // With the defaults, 540 degrees/s recover, so a full 1800 degrees clears in about 3.3
            // s.
            _dizziness = Mathf.Max(0f, _dizziness - recoveryTurnsPerSecond * 360f * deltaTime);
        }

        /// <summary>Interrompe o rodopio; a animação é solta no próximo <see cref="Tick"/>.</summary>
        private void Stop()
        {
            SetPhase(Phase.None);
            _speed = 0f;
            _spin.Reset();
            // The animation is not cut here. The next Tick checks whether DizzySpin is still
            // playing.
            _releaseAnimation = true;
        }

        /// <summary>
        /// Depois de um <see cref="Stop"/>, se o "DizzySpin" ainda toca na camada Action, volta ao "Empty".
        /// </summary>
        private void ReleaseAnimationIfStill()
        {
            if (!_releaseAnimation)
                return;

            _releaseAnimation = false;
            // Only when the phase is still None, so a twirl that restarted in the meantime keeps
            // its animation.
            if (_phase == Phase.None && ActionIs("DizzySpin"))
                CrossFade("Empty", 0.15f);
        }

        private void BeginFall()
        {
            SetPhase(Phase.Fall);
            _plopped = false;
            _dizziness = 0f; // a tontura zera na queda
            CrossFade("DizzyFall", 0.12f);
        }

        /// <summary>
        /// Queda de altura: toca o DizzyFall já do ponto do plop, fica sentado por pouco tempo e depois
        /// levanta com o DizzyGetUp. Não interrompe uma queda em andamento.
        /// </summary>
        public void FallFromHeight()
        {
            // A height fall can interrupt a Twirl or an Unwind, but not a fall, sit or get-up
            // already in progress.
            if (LocksInput)
                return;

            // Zera o giro: a queda de altura não gira o herói.
            _spin.Reset();
            _fromHeight = true;
            SetPhase(Phase.Fall);
            // Time starts at the plop, so the Fall phase lasts only 0.6 s. Then come 0.75 s
            // sitting and 1.25 s getting up.
            _phaseTime = FallPlopAt;
            _plopped = false;
            _speed = 0f;
            _dizziness = 0f;
            var animator = Animator;
            if (animator != null && animator.isActiveAndEnabled && animator.runtimeAnimatorController != null && animator.layerCount > 1)
                animator.CrossFadeInFixedTime("DizzyFall", 0.06f, 1, FallPlopAt);
            // Sets _plopped, so the Fall case does not plop again.
            Plop();
        }

        private void Plop()
        {
            _plopped = true;
            if (_fromHeight)
            {
                // Impacto da queda de altura: poeira e tremor, sem estrelinhas.
                Sfx.Play("core:player_dizzy", transform.position + Vector3.up * 0.4f, 1f, 0.85f);
                Rumble.Play(Rumble.BodyFall);
                CameraShake.Add(0.4f);
                StoryFx.Dust(transform.position, 0.9f);
                return;
            }

            Sfx.Play("core:player_dizzy", transform.position + Vector3.up * 0.4f, 1f, 1f);
            Rumble.Play(Rumble.BodyFall.Scaled(0.5f));
            CameraShake.Add(0.09f);
            // With the defaults: 1.15 − 0.55 + 2.4 + 0.45 = 3.45 s. This covers the rest of the
            // fall, the whole sit, and 0.45 s of getting up.
            ShowStars(FallLength - FallPlopAt + sitSeconds + 0.45f);
        }

        private void BeginGetUp()
        {
            SetPhase(Phase.GetUp);
            CrossFade("DizzyGetUp", 0.15f);
        }

        private void Finish()
        {
            _fromHeight = false;
            SetPhase(Phase.None);
            _spin.Reset();
            ClearStars();
        }

        private void SetPhase(Phase phase)
        {
            _phase = phase;
            _phaseTime = 0f;
        }

        #region Estrelinhas

        private void ShowStars(float seconds)
        {
            if (!Application.isPlaying)
                return;

            // Clears first, so there is never more than one anchor.
            ClearStars();
            if (ResolveHead() == null)
                return;

            // Âncora no herói, fora do osso da cabeça; segue a posição dela no LateUpdate.
            _starsAnchor = new GameObject("DizzyStars").transform;
            _starsAnchor.SetParent(transform, false);
            PlaceStarsAnchor();
            // The size follows the hero's scale, like the height in PlaceStarsAnchor.
            PetFx.Orbit(PetFxKind.DizzyStars, _starsAnchor, Vector3.zero, starsCount, seconds, starsScale * transform.lossyScale.y);
        }

        private void LateUpdate()
        {
            // Depois da animação: a âncora segue a cabeça.
            if (_starsAnchor != null)
                PlaceStarsAnchor();
        }

        private void PlaceStarsAnchor()
        {
            if (_head == null)
                return;

            _starsAnchor.position = _head.position + Vector3.up * (starsHeight * transform.lossyScale.y);
        }

        private void ClearStars()
        {
            if (_starsAnchor == null)
                return;

            // In edit mode Destroy is not allowed, so DestroyImmediate is used.
            if (Application.isPlaying)
                Destroy(_starsAnchor.gameObject);
            else
                DestroyImmediate(_starsAnchor.gameObject);
            _starsAnchor = null;
        }

        private Transform ResolveHead()
        {
            if (_head != null)
                return _head;

            // Takes the first "body_top" in depth-first order and its direct child "head". If it
            // is not found, the search is repeated on the next call.
            var topRoot = FindDeep(transform, "body_top");
            _head = topRoot != null ? topRoot.Find("head") : null;
            return _head;
        }

        private static Transform FindDeep(Transform root, string name)
        {
            foreach (Transform child in root)
            {
                if (child.name == name)
                    return child;

                var found = FindDeep(child, name);
                if (found != null)
                    return found;
            }

            return null;
        }

        #endregion

        #region Animator

        private Animator Animator
        {
            get
            {
                // Resolves again if the cached Animator was destroyed.
                if (!_animatorResolved || _animator == null)
                {
                    _animatorResolved = true;
                    _animator = GetComponent<Animator>();
                }

                return _animator;
            }
        }

        private void CrossFade(string state, float seconds)
        {
            var animator = Animator;
            if (animator == null || !animator.isActiveAndEnabled || animator.runtimeAnimatorController == null)
                return;
            // Sem a camada Action não há onde tocar.
            if (animator.layerCount <= 1)
                return;

            animator.CrossFadeInFixedTime(state, seconds, 1);
        }

        private bool ActionIs(string state)
        {
            var animator = Animator;
            if (animator == null || !animator.isActiveAndEnabled || animator.runtimeAnimatorController == null)
                return false;
            if (animator.layerCount <= 1)
                return false;

            // During a transition this checks the destination state, so a fade already heading to
            // Empty does not count as DizzySpin.
            return animator.IsInTransition(1)
                ? animator.GetNextAnimatorStateInfo(1).IsName(state)
                : animator.GetCurrentAnimatorStateInfo(1).IsName(state);
        }

        #endregion
    }
}
