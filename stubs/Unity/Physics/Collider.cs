// Stand-in for the Unity engine: Collider and its kinds (BoxCollider, SphereCollider, CapsuleCollider),
// each a shape in world space taken from its Transform when asked.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public abstract class Collider : Component
    {
        internal static readonly List<Collider> s_all = new List<Collider>();
        [SerializeField] bool m_Enabled = true;
        [SerializeField] bool m_IsTrigger;
        [SerializeField] LayerMask m_IncludeLayers;
        [SerializeField] LayerMask m_ExcludeLayers;

        protected Collider() { s_all.Add(this); }

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }
        public LayerMask includeLayers { get => m_IncludeLayers; set => m_IncludeLayers = value; }
        public LayerMask excludeLayers { get => m_ExcludeLayers; set => m_ExcludeLayers = value; }
        public Rigidbody attachedRigidbody => gameObject != null ? gameObject.GetComponentInParent<Rigidbody>(true) : null;
        /// <summary>
        /// Computed from the Transform whatever the enabled and active state; Unity gives an empty
        /// box for a collider that is disabled or on an inactive object.
        /// </summary>
        public Bounds bounds => Shape.Bounds;
        public Vector3 ClosestPoint(Vector3 position) => Geo.ClosestPoint(Shape, position);

        internal bool Live => IsAlive(this) && m_Enabled && gameObject != null && gameObject.activeInHierarchy;
        internal abstract Shape Shape { get; }

        internal static float MaxAbs(float a, float b) => Math.Max(Math.Abs(a), Math.Abs(b));

        // A capsule along the local axis 'direction' (0 x, 1 y, 2 z), scaled and turned by the Transform.
        internal Shape CapsuleShape(Vector3 center, float radius, float height, int direction)
        {
            var t = transform;
            var s = t.lossyScale;
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float along = Math.Abs(direction == 0 ? s.x : direction == 2 ? s.z : s.y);
            float r = radius * (direction == 0 ? MaxAbs(s.y, s.z) : direction == 2 ? MaxAbs(s.x, s.y) : MaxAbs(s.x, s.z));
            float half = Math.Max(height * along * 0.5f - r, 0f);
            var c = t.TransformPoint(center);
            var w = t.rotation * axis;
            return Shape.Capsule(c - w * half, c + w * half, r);
        }
    }

    public class BoxCollider : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] Vector3 m_Size = Vector3.one;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }

        internal override Shape Shape
        {
            get
            {
                var t = transform;
                var s = Vector3.Scale(m_Size, t.lossyScale);
                return Shape.Box(t.TransformPoint(m_Center), t.rotation, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)) * 0.5f);
            }
        }
    }

    public class SphereCollider : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] float m_Radius = 0.5f;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }

        internal override Shape Shape
        {
            get
            {
                var t = transform;
                var s = t.lossyScale;
                var c = t.TransformPoint(m_Center);
                return Shape.Capsule(c, c, m_Radius * Math.Max(MaxAbs(s.x, s.y), Math.Abs(s.z)));
            }
        }
    }

    public class CapsuleCollider : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] float m_Radius = 0.5f;
        [SerializeField] float m_Height = 2f;
        [SerializeField] int m_Direction = 1;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        public float height { get => m_Height; set => m_Height = value; }
        public int direction { get => m_Direction; set => m_Direction = value; }

        internal override Shape Shape => CapsuleShape(m_Center, m_Radius, m_Height, m_Direction);
    }
}
