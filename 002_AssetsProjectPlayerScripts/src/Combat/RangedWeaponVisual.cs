using System;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Player.Scripts.Combat;
using Assets.Project.Player.Scripts.Movement;
using UnityEngine;

namespace Assets.Project.Player.Scripts.Combat
{
    /// Holds a model's grip rotation, springs a mesh bow's string, and glows a held charge,
    /// with values read from the inspector. Put on the weapon model inside <see cref="CombatController"/>;
    /// <c>charge</c> is a particle burst for the charge, and <c>arrowGlow</c> or
    /// <c>arrowLight</c> lets the held arrow match it.
    [DefaultExecutionOrder(80)]
    public class RangedWeaponVisual : MonoBehaviour
    {
        [SerializeField] Transform muzzle;
        [SerializeField] Transform arrow;
        [SerializeField] LineRenderer bowString;
        [SerializeField] ParticleSystem charge;
        [SerializeField] Vector3 gripEuler;
        [SerializeField] Renderer arrowGlow;
        [SerializeField] Light arrowLight;

        CombatController _combat;
        RangedAimController _aim;
        ThirdPersonController _movement;
        RangedWeaponController _ranged;
        Transform _rightGrip;

        MaterialPropertyBlock _glowProperties;

        /// Muzzle position, used to aim the shot.
        public Vector3 MuzzlePosition => muzzle != null ? muzzle.position : transform.position;
        public Quaternion GripRotation => Quaternion.Euler(gripEuler);

        /// <summary>
        /// Every lookup hangs off the parent CombatController. Without one, all of them stay null
        /// and LateUpdate only holds the grip rotation. The first child named "RightHandle" becomes
        /// the grip.
        /// </summary>
        void Awake()
        {
            _combat = GetComponentInParent<CombatController>();
            _aim = _combat != null ? _combat.GetComponent<RangedAimController>() : null;
            _movement = _combat != null ? _combat.GetComponent<ThirdPersonController>() : null;
            _ranged = _combat != null ? _combat.GetComponent<RangedWeaponController>() : null;
            if (_combat != null)
                foreach (var t in _combat.GetComponentsInChildren<Transform>())
                    if (t.name == "RightHandle") { _rightGrip = t; break; }
            _glowProperties = new MaterialPropertyBlock();
        }

        /// Draw colour for a charge level: a dim blue at the start of a hold,
        /// shifting to violet mid-way, and a gold-white at full charge.
        public static Color ChargeColor(float progress)
        {
            // Out-of-range progress holds the end colours. Example: 0.5 falls in the middle band
            // at (0.5 - 0.33) / 0.42 ≈ 0.40 of the way from violet to gold.
            progress = Mathf.Clamp01(progress);
            return progress < 0.33f
                ? Color.Lerp(new Color(0.18f, 0.6f, 1f), new Color(0.8f, 0.25f, 1f), progress / 0.33f)
                : progress < 0.75f
                    ? Color.Lerp(new Color(0.8f, 0.25f, 1f), new Color(1f, 0.72f, 0.12f), (progress - 0.33f) / 0.42f)
                    : Color.Lerp(new Color(1f, 0.72f, 0.12f), new Color(1f, 0.95f, 0.65f), (progress - 0.75f) / 0.25f);
        }

        float _pull;
        float _cant;
        bool _heavyCharge;
        bool _maximumShown;
        bool _drawing;
        float _readyAt;
        /// The bow comes in from the side before the fresh arrow appears on the string.
        float _arrowAt;

        const float TurnSpeed = 1080f;

        /// <summary>
        /// With a positive arrowDelay the arrow stays hidden until _arrowAt. The charge particles
        /// play here only for a model with no mesh string or for a heavy charge.
        /// </summary>
        public void Prepare(Color color, bool heavyCharge = false, float arrowDelay = 0f, float cant = 0f)
        {
            _drawing = true;
            _cant = cant;
            _heavyCharge = heavyCharge;
            _maximumShown = false;
            _arrowAt = Time.time + arrowDelay;
            if (arrow != null) arrow.gameObject.SetActive(arrowDelay <= 0f);
            if ((bowString == null || heavyCharge) && charge != null)
            {
                var main = charge.main;
                main.startColor = color;
                charge.Play();
            }
        }

        public void Release()
        {
            _drawing = false;
            _heavyCharge = false;
            // For 0.18 s after a shot, the idle arrow is kept off the string.
            _readyAt = Time.time + 0.18f;
            if (arrow != null) arrow.gameObject.SetActive(false);
            if (arrowGlow != null) arrowGlow.gameObject.SetActive(false);
            if (arrowLight != null) arrowLight.enabled = false;
            if (charge != null) charge.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        /// A held shot is dropped unfired (the action broke off mid-hold), so the
        /// string relaxes, the charge clears and no arrow is spent.
        public void Cancel()
        {
            Release();
            // Unlike Release, the pull drops to zero at once instead of easing back.
            _pull = 0f;
        }

        /// Sharp light emission for a heavy shot fired; reads as impact, not follow-through.
        public void Flash(Color color)
        {
            if (charge == null) return;
            var main = charge.main;
            main.startColor = color;
            charge.Emit(18);
        }

        /// <summary>
        /// Pull rises at 4 per second (a quarter second to full draw) and falls at 16 (about 0.06 s
        /// back to rest).
        /// </summary>
        void LateUpdate()
        {
            // Ease the string back over a few frames after a shot.
            _pull = Mathf.MoveTowards(_pull, _drawing ? 1f : 0f, Time.deltaTime * (_drawing ? 4f : 16f));
            // Models without a LineRenderer stop here, so they get no turning, arrow display or
            // heavy glow.
            if (bowString == null) return;
            bool aiming = _aim != null && _aim.IsAiming;
            // A weapon is ready like the player is: not hit through i-frames, while drawn or aiming,
            // or while locked on (so it is out already when the weapon is next used). The bow follows
            // the camera while aiming and only turns under the player while locked on.
            bool ready = (_combat == null || !_combat.IsInvulnerable) && (_drawing || aiming || (_movement != null && _movement.LockedTarget != null));
            var target = ready && _combat != null
                ? Aimed(ShotDirection(aiming), _drawing ? _cant : 0f)
                : (transform.parent != null ? transform.parent.rotation : Quaternion.identity) * GripRotation;
            // At 1080 degrees per second, a 180-degree swing takes a sixth of a second.
            transform.rotation = Quaternion.RotateTowards(transform.rotation, target, Time.deltaTime * TurnSpeed);
            // When ready, the nock is pinned to the hand. Otherwise it rests 0.1 m behind, going
            // back to 0.25 m at full pull.
            var gripEnd = ready && _rightGrip != null
                ? transform.InverseTransformPoint(_rightGrip.position)
                : new Vector3(0f, 0f, -0.1f - 0.15f * _pull);
            bowString.SetPosition(1, gripEnd);
            if (arrow != null)
            {
                // The arrow sits 0.2 m ahead of the nock.
                arrow.localPosition = gripEnd + Vector3.forward * 0.2f;
                var show = ready && Time.time >= _readyAt && _combat != null && !_combat.IsAttacking
                    && _ranged != null && _ranged.Arrows > 0;
                // The arrow shows during a draw once its delay has passed. It also shows while
                // idle-ready, if the release pause is over, no attack is running and arrows
                // remain.
                arrow.gameObject.SetActive((_drawing && Time.time >= _arrowAt) || show);
            }
            if (_drawing && _heavyCharge) UpdateCharge();
        }

        /// Rotation that swings a level bow in the shot's aim and rolls about it.
        public static Quaternion Aimed(Vector3 direction, float cant)
            => Quaternion.AngleAxis(-cant, direction) * Quaternion.LookRotation(direction, Vector3.up);

        /// Where the shot leaves the bow. Levelling the recurve tip toward the reference point
        /// uses the whole draw, so the fire animation looses the string into it.
        Vector3 ShotDirection(bool aiming)
        {
            // _aim is non-null here whenever aiming is true. _combat is non-null because the only
            // caller checks it first.
            var toCamera = aiming ? _aim.Direction : _combat.transform.forward;
            if (!_drawing || _rightGrip == null) return toCamera;
            var toReference = transform.position - _rightGrip.position;
            // A hand within 0.1 m of the bow gives no usable direction.
            if (toReference.sqrMagnitude < 0.01f) return toCamera;
            // Elevation relative to the body: a held-level bow would translate a level shot
            // several metres sideways at a close target.
            var rise = Mathf.Asin(Mathf.Clamp(toReference.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
            // Shallow or downward draws keep the camera direction unchanged.
            if (rise < 10f) return toCamera;
            // Rotate around the body's horizontal axis only. An axis derived from the reference
            // ray's own sideways direction gave a twisted path, so the shot drifted off; this
            // keeps a steep shot turning in the row it was fired along.
            var forward = Vector3.ProjectOnPlane(toCamera, Vector3.up);
            // Aiming straight up or down leaves no horizontal heading to pitch.
            if (forward.sqrMagnitude < 0.0001f) return toCamera;
            forward.Normalize();
            // The cross product is the body's right axis, and turning by -rise pitches forward
            // upward. Example: a 30-degree rise fires 30 degrees above level along the camera's
            // heading.
            return Quaternion.AngleAxis(-rise, Vector3.Cross(Vector3.up, forward)) * forward;
        }

        void UpdateCharge()
        {
            // An accumulating drawn charge, where the element keeps changing until
            // it maxes out, then holds on a steady bright gold. Brighter and more
            // insistent the further along it is.
            var p = _combat != null ? _combat.ChargeProgress : 0f;
            var c = ChargeColor(p);
            if (arrowGlow != null)
            {
                arrowGlow.gameObject.SetActive(true);
                _glowProperties.SetColor("_BaseColor", c);
                // Emission is 2x the colour at the start of a hold and 6x at full.
                _glowProperties.SetColor("_EmissionColor", c * Mathf.Lerp(2f, 6f, p));
                arrowGlow.SetPropertyBlock(_glowProperties);
            }
            if (arrowLight != null) { arrowLight.enabled = true; arrowLight.color = c; arrowLight.intensity = Mathf.Lerp(0.15f, 0.8f, p); }
            if (charge != null)
            {
                var main = charge.main;
                main.startColor = c;
                main.startSize = Mathf.Lerp(0.012f, 0.035f, p);
                // A brief spark burst on the bow the moment the charge is at its peak.
                if (p >= 1f && !_maximumShown)
                {
                    charge.Emit(24);
                    _maximumShown = true;
                }
            }
        }
    }
}
