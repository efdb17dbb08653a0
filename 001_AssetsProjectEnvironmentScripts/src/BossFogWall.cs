/*
 * Builds a mist curtain at runtime as a child object that carries a box collider as the blocker
 * and a single quad mesh drawn with a shader material, and SetClosed switches the two on or off
 * together. Awake leaves the wall open, so something else must call SetClosed(true) to raise it.
 * While closed, LateUpdate fades the material almost fully whenever the straight line from the
 * camera to the hero passes through the quad. CanInteract lets the hero traverse only from the
 * side behind the wall's forward axis, and only while EntryAllowed returns true; Interact then
 * raises Enter with this wall.
 */
using System;
using Assets.Project.Core.Scripts.Cinematics;
using Assets.Project.Core.Scripts.Interaction;
using UnityEngine;
using UnityEngine.Rendering;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// A mist wall at a boss threshold. While closed it shows the mist and blocks
    /// the way; the hero can step through it once entry is allowed.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BossFogWall : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// CanInteract treats a null EntryAllowed as a refusal, so traversal stays off until a
        /// caller assigns it.
        /// </summary>
        public Func<bool> EntryAllowed;
        public Action<BossFogWall> Enter;

        /// <summary>
        /// Width and height are read when Awake builds the mesh and collider, and again in
        /// LateUpdate's hit test, so changing them later moves the test away from the drawn quad.
        /// </summary>
        public float width = 4f;
        public float height = 3.2f;
        public Transform Transform => transform;
        public float InteractionRadius => 2.7f;
        public bool IsClosed { get; private set; }
        public bool IsBlocking => _blocker != null && _blocker.enabled;
        /// <summary>
        /// Points 2.3 units in front of and behind the wall, lifted slightly off the floor; the
        /// inside is the forward side.
        /// </summary>
        public Vector3 InsidePoint => transform.position + transform.forward * 2.3f + Vector3.up * 0.02f;
        public Vector3 OutsidePoint => transform.position - transform.forward * 2.3f + Vector3.up * 0.02f;

        private BoxCollider _blocker;
        private MeshRenderer _renderer;
        private Mesh _mesh;
        private Material _material;
        private Transform _hero;
        private Camera _camera;

        private void Awake()
        {
            var curtain = new GameObject("FogCurtain");
            curtain.transform.SetParent(transform, false);
            // Unity's Ignore Raycast layer keeps default raycasts from hitting the curtain.
            curtain.layer = LayerMask.NameToLayer("Ignore Raycast");
            _blocker = curtain.AddComponent<BoxCollider>();
            _blocker.center = new Vector3(0f, height * 0.5f, 0f);
            // The blocker reaches 0.06 past each edge of the quad and is 0.55 thick, centred on
            // the quad's plane.
            _blocker.size = new Vector3(width + 0.12f, height, 0.55f);

            _mesh = new Mesh { name = "BossFogWall_Runtime" };
            _mesh.vertices = new[]
            {
                new Vector3(-width / 2f, 0f, 0f), new Vector3(width / 2f, 0f, 0f),
                new Vector3(-width / 2f, height, 0f), new Vector3(width / 2f, height, 0f),
            };
            _mesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one };
            _mesh.triangles = new[] { 0, 2, 1, 1, 2, 3 };
            _mesh.RecalculateBounds();
            curtain.AddComponent<MeshFilter>().sharedMesh = _mesh;

            _renderer = curtain.AddComponent<MeshRenderer>();
            _renderer.shadowCastingMode = ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            var shader = Shader.Find("BreadAndBlades/BossFogWall");
            if (shader == null)
            {
                Debug.LogError("[BossFogWall] Missing Resources/Fx/BossFogWall shader.", this);
            }
            else
            {
                _material = new Material(shader);
                _renderer.sharedMaterial = _material;
            }
            // Starting open hides the mist and disables the blocker until a caller closes the
            // wall.
            SetClosed(false);
        }

        /// <summary>Closing shows the mist and turns the blocker on, unless traversal is allowed;
        /// opening hides the mist and removes the blocker.</summary>
        public void SetClosed(bool closed, bool allowTraversal = false)
        {
            IsClosed = closed;
            if (_renderer != null) _renderer.enabled = closed;
            // Closing with allowTraversal shows the mist but leaves the way passable.
            if (_blocker != null) _blocker.enabled = closed && !allowTraversal;
        }

        private void LateUpdate()
        {
            if (!IsClosed || _material == null) return;
            // The hero and camera are looked up lazily and retried every frame while either is
            // missing.
            if (_hero == null) _hero = GameObject.FindGameObjectWithTag("Player")?.transform;
            if (_camera == null) _camera = Camera.main;
            bool heroBehind = false;
            if (!Cutscene.IsPlaying && _hero != null && _camera != null)
            {
                // The hero point is raised one unit; in local space, positive z is the inside
                // side.
                var heroLocal = transform.InverseTransformPoint(_hero.position + Vector3.up);
                var camLocal = transform.InverseTransformPoint(_camera.transform.position);
                if (heroLocal.z > 0f && camLocal.z < 0f)
                {
                    // The lerp factor finds where the segment crosses z = 0; with the camera at z
                    // = -3 and the hero at z = 1, t = 3/4 lands on the plane.
                    var hit = Vector3.Lerp(camLocal, heroLocal, -camLocal.z / (heroLocal.z - camLocal.z));
                    // The crossing counts only if it falls within the quad's width and between its
                    // base and top.
                    heroBehind = Mathf.Abs(hit.x) < width * 0.5f && hit.y >= 0f && hit.y <= height;
                }
            }
            _material.SetFloat("_Opacity", heroBehind ? 0.06f : 1f);
        }

        public bool CanInteract()
        {
            if (!IsClosed || Cutscene.IsPlaying || EntryAllowed == null || !EntryAllowed()) return false;
            var hero = GameObject.FindGameObjectWithTag("Player");
            // The hero must be behind the wall, or at most 0.15 past its plane along forward.
            return hero != null && Vector3.Dot(hero.transform.position - transform.position, transform.forward) < 0.15f;
        }

        public string GetPromptText() => "Traverse the mist";
        /// <summary>
        /// Returns false in every case; Enter fires only when CanInteract passes at that moment.
        /// </summary>
        public bool Interact() { if (CanInteract()) Enter?.Invoke(this); return false; }
        private void OnDestroy()
        {
            // The mesh and material were created here, so they are destroyed with the component.
            if (_mesh != null) Destroy(_mesh);
            if (_material != null) Destroy(_material);
        }
    }
}
