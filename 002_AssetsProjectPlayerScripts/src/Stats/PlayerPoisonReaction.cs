using Assets.Project.Core.Scripts.Fx;
using UnityEngine;

namespace Assets.Project.Player.Scripts.Stats
{
    // O engasgo do envenenado: o tronco e a cabeça se dobram um instante e saem
    // duas tosses pela boca. A pose entra em LateUpdate, depois de o corpo ter
    // sido escrito em Update, e é desfeita no Update seguinte.
    [DefaultExecutionOrder(1400)]
    public class PlayerPoisonReaction : MonoBehaviour
    {
        /// <summary>
        /// The pose and coughs run only inside this window after Trigger.
        /// </summary>
        public const float Duration = 1.05f;
        // Tosses, nos dois espasmos mais fortes do engasgo.
        public static readonly float[] CoughAt = { 0.24f, 0.48f };

        /// <summary>
        /// Offset from the head position, turned by the root's rotation, not by the head's.
        /// </summary>
        private static readonly Vector3 Mouth = new Vector3(0f, -0.13f, 0.20f);

        private Transform _body;
        private Transform _head;
        private Quaternion _bodyPose;
        private Quaternion _headPose;
        private bool _applied;
        /// <summary>
        /// Negative infinity makes the elapsed time infinite, so nothing plays until the first
        /// Trigger.
        /// </summary>
        private float _started = float.NegativeInfinity;
        private int _puffs;
        private StatusFxRig _cough;

        public StatusFxRig CoughFx => _cough;

        private void Awake()
        {
            // Bones are found by exact name. Without both there is no pose, and without the head
            // there are no puffs.
            foreach (Transform part in GetComponentsInChildren<Transform>())
            {
                if (part.name == "body_top") _body = part;
                if (part.name == "head") _head = part;
            }
        }

        public void Trigger()
        {
            // Triggering mid-animation restarts it and emits both coughs again.
            _started = Time.time;
            _puffs = 0;
        }

        private void Update()
        {
            // Devolve a pose guardada no quadro anterior.
            Restore();
        }

        private void LateUpdate()
        {
            float time = Time.time - _started;
            if (time > Duration)
            {
                return;
            }

            Sample(time);
            EmitCoughs(time);
        }

        public void EmitCoughs(float time)
        {
            // A while, so a long frame that passes both times emits both puffs at once; the first
            // is full strength, the second 0.7.
            while (_puffs < CoughAt.Length && time >= CoughAt[_puffs])
            {
                Puff(_puffs == 0 ? 1f : 0.7f);
                _puffs++;
            }
        }

        private void Puff(float strength)
        {
            if (_head == null)
            {
                return;
            }

            if (_cough == null)
            {
                _cough = StatusFxRig.Create(transform, StatusFxKind.PoisonCough);
            }
            if (!_cough.IsPlaying)
            {
                _cough.Play();
            }

            _cough.Puff(_head.position + transform.rotation * Mouth,
                transform.TransformDirection(new Vector3(0f, -0.3f, 1f)), strength);
        }

        private void OnDisable()
        {
            Clear();
        }

        // O estado acabou (nocaute): nada de a onda terminar depois do corpo ter sumido.
        public void Clear()
        {
            Restore();
            _started = float.NegativeInfinity;
            if (_cough != null)
            {
                _cough.Stop(true);
            }
        }

        private void Restore()
        {
            if (!_applied)
            {
                return;
            }

            if (_body != null) _body.localRotation = _bodyPose;
            if (_head != null) _head.localRotation = _headPose;
            _applied = false;
        }

        public void Sample(float time)
        {
            // Undoes any pose left from this frame first, so two calls never stack.
            Restore();
            if (_body == null || _head == null || time < 0f || time >= Duration)
            {
                return;
            }

            // Dobrado para a frente, com dois espasmos pelo meio.
            float bend = Mathf.Sin(Mathf.PI * time / Duration);
            // The spasms peak at 0.25 s and 0.49 s, right after the coughs. At 0.25 s jolt is
            // about 1, adding 8° to the body and 17° to the head.
            float jolt = Mathf.Exp(-Mathf.Pow((time - 0.25f) / 0.08f, 2f)) +
                         0.7f * Mathf.Exp(-Mathf.Pow((time - 0.49f) / 0.07f, 2f));

            // The animated pose is kept and restored in the next Update, so the offset never
            // builds up across frames.
            _bodyPose = _body.localRotation;
            _headPose = _head.localRotation;
            _body.localRotation = _bodyPose * Quaternion.Euler(10f * bend + 8f * jolt, 0f, 2f * bend);
            _head.localRotation = _headPose * Quaternion.Euler(
                12f * bend + 17f * jolt, 3f * Mathf.Sin(time * 18f) * bend, -2f * bend);
            _applied = true;
        }
    }
}
