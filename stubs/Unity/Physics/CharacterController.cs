// Stand-in for the Unity engine: CharacterController, an upright capsule that Move slides along the other
// colliders (up by the step offset, across, then down), with isGrounded, collisionFlags, velocity and the
// OnControllerColliderHit message; ControllerColliderHit; CollisionFlags.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class ControllerColliderHit
    {
        internal ControllerColliderHit(CharacterController controller, Collider collider, Vector3 point, Vector3 normal, Vector3 moveDirection, float moveLength)
        {
            this.controller = controller; this.collider = collider; this.point = point; this.normal = normal;
            this.moveDirection = moveDirection; this.moveLength = moveLength;
        }
        public CharacterController controller { get; }
        public Collider collider { get; }
        public Rigidbody rigidbody => collider.attachedRigidbody;
        public GameObject gameObject => collider.gameObject;
        public Transform transform => collider.transform;
        public Vector3 point { get; }
        public Vector3 normal { get; }
        public Vector3 moveDirection { get; }
        public float moveLength { get; }
    }

    public class CharacterController : Collider
    {
        const float Margin = 1e-4f;
        [SerializeField] float m_Height = 2f;
        [SerializeField] float m_Radius = 0.5f;
        [SerializeField] Vector3 m_Center;
        /// <summary>
        /// slopeLimit is stored and returned, but Move, Slide, Depenetrate and Body never read it,
        /// so in this stub the controller climbs a slope of any angle; Unity's controller does not
        /// climb slopes steeper than this limit.
        /// </summary>
        [SerializeField] float m_SlopeLimit = 45f;
        [SerializeField] float m_StepOffset = 0.3f;
        [SerializeField] float m_SkinWidth = 0.08f;
        [SerializeField] float m_MinMoveDistance = 0.001f;
        CollisionFlags m_flags;

        public float height { get => m_Height; set => m_Height = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float slopeLimit { get => m_SlopeLimit; set => m_SlopeLimit = value; }
        public float stepOffset { get => m_StepOffset; set => m_StepOffset = value; }
        public float skinWidth { get => m_SkinWidth; set => m_SkinWidth = value; }
        public float minMoveDistance { get => m_MinMoveDistance; set => m_MinMoveDistance = value; }
        public Vector3 velocity { get; private set; }
        public CollisionFlags collisionFlags => m_flags;
        public bool isGrounded => (m_flags & CollisionFlags.Below) != 0;

        // The capsule stands upright whatever the Transform's rotation.
        internal override Shape Shape => Body(0f);
        Shape Body(float extra)
        {
            var t = transform;
            var s = t.lossyScale;
            float r = m_Radius * MaxAbs(s.x, s.z) + extra;
            float half = Math.Max(m_Height * Math.Abs(s.y) * 0.5f + extra - r, 0f);
            var c = t.position + Vector3.Scale(m_Center, s);
            return Shape.Capsule(c - Vector3.up * half, c + Vector3.up * half, r);
        }

        public CollisionFlags Move(Vector3 motion)
        {
            if (!Live) return CollisionFlags.None;
            var start = transform.position;
            var side = new Vector3(motion.x, 0f, motion.z);
            if (motion.magnitude < m_MinMoveDistance) { velocity = Vector3.zero; return m_flags; }
            var others = Physics.LiveColliders().FindAll(c => !c.isTrigger && Physics.ShouldCollide(this, c));
            Depenetrate(others);
            float step = isGrounded && side.sqrMagnitude > 0f ? m_StepOffset : 0f;
            var hits = new List<ControllerColliderHit>();
            m_flags = CollisionFlags.None;
            float up = Math.Max(motion.y, 0f) + step, down = Math.Max(-motion.y, 0f) + step;
            if (up > 0f) Slide(Vector3.up * up, others, hits, CollisionFlags.Above, 1);
            if (side.sqrMagnitude > 0f) Slide(side, others, hits, CollisionFlags.Sides, 4);
            if (down > 0f) Slide(Vector3.down * down, others, hits, CollisionFlags.Below, 1);
            velocity = Time.deltaTime > 0f ? (transform.position - start) / Time.deltaTime : Vector3.zero;
            foreach (var hit in hits) Physics.SendTo(gameObject, "OnControllerColliderHit", hit);
            return m_flags;
        }

        void Depenetrate(List<Collider> others)
        {
            for (int pass = 0; pass < 4; pass++)
            {
                bool moved = false;
                foreach (var c in others)
                {
                    Shape me = Body(0f), it = c.Shape;
                    if (!Geo.Overlap(me, it)) continue;
                    float sep = Geo.Separation(me, it, out var n, out _);
                    if (sep >= -Margin) continue;
                    transform.position += n * (Margin - sep);
                    moved = true;
                }
                if (!moved) return;
            }
        }

        // Moves the capsule, grown by the skin width, along 'motion'; on a hit it stops short and slides the
        // rest along the surface, up to 'iterations' times.
        void Slide(Vector3 motion, List<Collider> others, List<ControllerColliderHit> hits, CollisionFlags flag, int iterations)
        {
            var first = motion;
            for (int i = 0; i < iterations && motion.sqrMagnitude > 1e-12f; i++)
            {
                float len = motion.magnitude;
                var dir = motion / len;
                var me = Body(m_SkinWidth);
                float best = len;
                Collider hitCollider = null;
                Vector3 hitNormal = Vector3.zero, hitPoint = Vector3.zero;
                foreach (var c in others)
                {
                    if (!Geo.Sweep(me, dir, len, c.Shape, out var d, out var n, out var p, out var initial)) continue;
                    if (initial && Vector3.Dot(n, dir) >= 0f) continue;   // touching, but moving away
                    if (hitCollider == null || d < best) { best = d; hitCollider = c; hitNormal = n; hitPoint = p; }
                }
                if (hitCollider == null) { transform.position += motion; return; }
                float go = Math.Max(0f, best - Margin);
                transform.position += dir * go;
                m_flags |= flag;
                hits.Add(new ControllerColliderHit(this, hitCollider, hitPoint, hitNormal, dir, go));
                motion = dir * (len - go);
                motion -= hitNormal * Vector3.Dot(motion, hitNormal);
                if (Vector3.Dot(motion, first) <= 0f) return;
            }
        }
    }
}
