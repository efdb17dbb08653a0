using System.Collections.Generic;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Weather;
using Assets.Project.Environment.Scripts;
using UnityEngine;
using UnityEngine.Rendering;

namespace Assets.Project.NPCs.Scripts
{
    /// <summary>An umbrella for an NPC, raised when it rains and they are out in the open.</summary>
    /// <remarks>
    ///   * Nothing while seated or lying down: the canopy does not open and the arm is not raised.
    ///   * The arm is raised first and the canopy opens once it is mostly up; closing folds the canopy
    ///     back down before the arm is lowered.
    ///
    /// The left hand carries it, unless anything is drawn on the left tool bone; then the right hand does.
    ///
    /// The parts are built at run time, never saved, and destroyed together with this component.
    /// </remarks>
    [DisallowMultipleComponent]
    public sealed class NpcUmbrella : MonoBehaviour
    {
        /// <summary>
        /// Rain cover is probed by ray only this often, not every frame, so shelter is noticed up
        /// to 0.4 s late.
        /// </summary>
        private const float CheckInterval = 0.4f;
        private const float ArmSeconds = 0.35f;
        private const float OpenSeconds = 0.32f;
        private const float CanopyRadius = 0.36f;
        private const float CanopyLift = 0.1f;

        private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        private NpcRoutine _routine;
        private Transform _arm;
        private Transform _head;
        private Transform _umbrella, _shaft, _canopy;
        private bool _leftHand = true;
        private float _weight;
        private float _open;
        private float _nextCheck;
        private float _nextDrip;
        private bool _covered;
        private bool _isOpen;
        private bool _shown;
        private float _topAboveHead = 0.3f;

        private readonly List<Object> _owned = new List<Object>();

        /// <summary>True for as long as the umbrella stands over the head.</summary>
        public bool IsOpen { get { return _isOpen; } }

        /// <summary>Called once the body is built. One umbrella per person.</summary>
        public void Bind(NpcRoutine routine)
        {
            _routine = routine;
            _head = FindDeep(transform, "head");
            // An NPC whose left hand holds anything carries the umbrella in the right hand instead.
            _leftHand = !HasTool(FindDeep(transform, "tool_l"));
            _arm = FindDeep(transform, _leftHand ? "left_arm" : "right_arm");
            // Without the arm bone there is nothing to pose, so the component switches itself off.
            if (_arm == null) { enabled = false; return; }

            if (_head != null)
            {
                float top = _head.position.y;
                foreach (Renderer r in GetComponentsInChildren<Renderer>())
                {
                    if (r == null || r is ParticleSystemRenderer) continue;
                    top = Mathf.Max(top, r.bounds.max.y);
                }
                // How far above the head the canopy has to sit to clear everything the body wears.
                _topAboveHead = Mathf.Clamp(top - _head.position.y, CanopyLift, 0.6f);
            }

            // Binding again reuses the existing parts instead of building a second umbrella.
            if (_umbrella == null) Build();
        }

        private void OnDestroy()
        {
            // The child GameObjects go with the body, but the meshes and the palette texture do
            // not, so they are destroyed here.
            foreach (Object o in _owned)
                if (o != null) Destroy(o);
        }

        private void LateUpdate()
        {
            if (_arm == null || _umbrella == null) return;
            float dt = Time.deltaTime;
            // A zero step, as when time is paused, freezes the umbrella where it is.
            if (dt <= 0f) return;

            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + CheckInterval;
                Vector3 head = _head != null ? _head.position : transform.position + Vector3.up;
                _covered = RainCover.CoveredByRay(head, 0.25f, 0);
            }

            // This relies on the order of the weather kinds, with every kind from Rain upward
            // counting as rain.
            bool raining = WorldWeather.KindNow >= WeatherKind.Rain;
            bool standing = _routine == null || !_routine.IsSeatedOrLying;

            if (raining && !_covered && standing && isActiveAndEnabled)
            {
                _weight = Mathf.MoveTowards(_weight, 1f, dt / ArmSeconds);
                // The arm reaches full weight in 0.35 s, so the canopy opens about 0.21 s after it
                // starts rising from rest.
                if (_weight > 0.6f) SetOpen(true);
            }
            else
            {
                SetOpen(false);
                // The arm only lowers once the canopy is almost folded, so closing always runs
                // canopy first and arm second.
                if (_open <= 0.05f) _weight = Mathf.MoveTowards(_weight, 0f, dt / ArmSeconds);
            }

            _open = Mathf.MoveTowards(_open, _isOpen ? 1f : 0f, dt / OpenSeconds);

            bool visible = _weight > 0.02f;
            // SetActive is called only when visibility changes, not every frame.
            if (visible != _shown)
            {
                _shown = visible;
                _umbrella.gameObject.SetActive(visible);
            }
            if (!visible) return;

            PoseArm();
            PlaceUmbrella();
            if (_isOpen && _open > 0.9f && raining) Drip();
        }

        private void SetOpen(bool open)
        {
            // The early return plays the open or close sound once per change, not every frame.
            if (open == _isOpen) return;
            _isOpen = open;
            Vector3 at = _canopy != null ? _canopy.position : transform.position + Vector3.up;
            Sfx.Play(open ? "core:umbrella_open" : "core:umbrella_close", at);
        }

        /// <summary>Points the hand upward at a slant away from the arm, so the handle end rests beside the head.</summary>
        private void PoseArm()
        {
            Quaternion natural = _arm.rotation;
            Vector3 outward = transform.right * (_leftHand ? -1f : 1f);
            Vector3 wanted = (transform.forward * 0.78f + Vector3.up * 0.5f + outward * 0.14f).normalized;
            // This turns the arm's current down axis onto the wanted direction. It runs in
            // LateUpdate on top of the animated pose and is blended in by weight.
            Quaternion target = Quaternion.FromToRotation(natural * Vector3.down, wanted) * natural;
            _arm.rotation = Quaternion.Slerp(natural, target, Smooth(_weight));
        }

        /// <summary>Aims the whole shaft from the hand to a point above the head; the canopy sits at its top.</summary>
        private void PlaceUmbrella()
        {
            // Clamped so a zero scale cannot cause a divide by zero below.
            float scale = Mathf.Max(0.01f, transform.lossyScale.y);
            Vector3 handle = _arm.TransformPoint(new Vector3(0f, -0.23f, 0.03f));
            Vector3 anchor = (_head != null ? _head.position : transform.position + Vector3.up * 0.7f * scale)
                + Vector3.up * (_topAboveHead + CanopyLift * scale)
                + transform.forward * 0.03f * scale;

            Vector3 to = anchor - handle;
            float length = to.magnitude;
            // When the hand is almost at the anchor, the shaft points straight up at 0.3 instead,
            // which avoids dividing by a near-zero length.
            if (length < 0.05f * scale) { to = Vector3.up * 0.3f * scale; length = to.magnitude; }
            Vector3 up = to / length;
            // At low weight the shaft leans forward and swings upright as the arm rises.
            up = Vector3.Slerp(transform.forward, up, Smooth(_weight)).normalized;

            Vector3 across = Vector3.ProjectOnPlane(transform.forward, up);
            // If forward is parallel to the shaft, its projection vanishes, so the body's up axis
            // is used as the facing.
            if (across.sqrMagnitude < 0.0001f) across = Vector3.ProjectOnPlane(transform.up, up);
            _umbrella.SetPositionAndRotation(handle, Quaternion.LookRotation(across.normalized, up));

            // The shaft mesh is one unit long, so its y scale equals the length. The length is
            // divided by the body scale because the umbrella inherits that scale.
            float shaft = length / scale;
            _shaft.localScale = new Vector3(1f, shaft, 1f);
            _canopy.localPosition = new Vector3(0f, shaft, 0f);

            float spread = Smooth(_open);
            // This makes the canopy overshoot briefly while opening. At spread 0.5 it is 1 + 1 ×
            // 0.12 × 0.75 = 1.09, back to 1 when fully open, and closing has no overshoot.
            float bulge = _isOpen ? 1f + Mathf.Sin(spread * Mathf.PI) * 0.12f * (1f - spread * 0.5f) : 1f;
            float span = Mathf.Lerp(0.18f, 1f, spread) * bulge;
            // Closed, the canopy is 0.18 wide and 1.9 tall relative to open, so it folds into a
            // tall narrow shape.
            float dome = Mathf.Lerp(1.9f, 1f, spread);
            _canopy.localScale = new Vector3(span, dome, span);
        }

        private void Drip()
        {
            if (Time.time < _nextDrip) return;
            // The next drop comes after a random 0.35 to 0.8 s.
            _nextDrip = Time.time + Random.Range(ArmSeconds, 0.8f);
            float scale = transform.lossyScale.y;
            float angle = Random.Range(0f, Mathf.PI * 2f);
            // Drops fall from a random point at 95% of the canopy radius, in the canopy's own
            // tilted plane.
            WaterFx.Drip(_canopy.position + _canopy.rotation
                * new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * CanopyRadius * scale * 0.95f, 1, 0.01f);
        }

        private void Build()
        {
            NpcRainHabits.UmbrellaColors(name, out Color main, out Color stripe);
            Texture2D palette = UmbrellaMesh.Palette(main, stripe);
            _owned.Add(palette);

            // The skinned mesh is bound to the skeleton, so the props are parented to the body root and
            // placed in world space each frame.
            Material base_mat = null;
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                Material m = r.sharedMaterial;
                if (m == null) continue;
                // The first mesh material with either texture slot is borrowed, so the umbrella
                // shades like the body.
                if (m.HasProperty(BaseMapId) || m.HasProperty(MainTexId)) { base_mat = m; break; }
            }

            _umbrella = new GameObject("Umbrella").transform;
            _umbrella.SetParent(transform, false);
            _shaft = Part("Shaft", UmbrellaMesh.Shaft(), base_mat, palette);
            Part("Handle", UmbrellaMesh.Handle(), base_mat, palette);
            _canopy = Part("Canopy", UmbrellaMesh.Canopy(CanopyRadius), base_mat, palette);
            // The umbrella starts hidden, and _shown is set to match so the first visible frame
            // switches it on.
            _umbrella.gameObject.SetActive(false);
            _shown = false;
        }

        /// <summary>One part of the umbrella, drawn with the body's material and the umbrella's own palette.</summary>
        private Transform Part(string partName, Mesh mesh, Material material, Texture2D palette)
        {
            _owned.Add(mesh);
            GameObject o = new GameObject(partName);
            o.transform.SetParent(_umbrella, false);
            o.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = o.AddComponent<MeshRenderer>();
            if (material != null) r.sharedMaterial = material;
            // Only the canopy casts a shadow; the thin shaft and handle do not.
            r.shadowCastingMode = partName == "Canopy" ? ShadowCastingMode.On : ShadowCastingMode.Off;
            // A property block swaps in the palette per renderer without changing the shared body
            // material. Both slot names are set so either shader convention picks it up.
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            block.SetTexture(BaseMapId, palette);
            block.SetTexture(MainTexId, palette);
            r.SetPropertyBlock(block);
            return o.transform;
        }

        /// <summary>
        /// The hand bone always exists, so presence is decided by whether anything on it is still drawn.
        /// </summary>
        private static bool HasTool(Transform toolBone)
        {
            if (toolBone == null) return false;
            foreach (Renderer r in toolBone.GetComponentsInChildren<Renderer>(true))
                if (r != null && r.enabled) return true;
            return false;
        }

        private static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            // Smoothstep: 0.25 maps to 0.15625, and 0.5 stays 0.5.
            return x * x * (3f - 2f * x);
        }

        private static Transform FindDeep(Transform root, string target)
        {
            // Depth-first search that returns the first exact name match, or null.
            if (root.name == target) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform hit = FindDeep(root.GetChild(i), target);
                if (hit != null) return hit;
            }
            return null;
        }
    }
}
