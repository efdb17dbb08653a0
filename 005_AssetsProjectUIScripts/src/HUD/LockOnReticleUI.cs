/*
 * Keeps a UI Toolkit reticle over the current lock-on target. Start subscribes SetTarget to the
 * scene's LockOnSystem, and OnDestroy unsubscribes it. Every show, hide and move goes through
 * TryEnsureReticle, which finds the document and re-queries the reticle once it has left its
 * panel. Each LateUpdate projects the target to the screen, hides the reticle when the target is
 * behind the camera, flips y to top-down coordinates, optionally clamps, and centres the element
 * on the point.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Assets.Project.Player.Scripts.Movement;

namespace Assets.Project.UI.Scripts.HUD
{
    public class LockOnReticleUI : MonoBehaviour
    {
        [Header("UI Toolkit")]
        [SerializeField] UIDocument uiDocument;
        /// <summary>
        /// This is the element name looked up under the document's root.
        /// </summary>
        [SerializeField] string reticleName = "lock-reticle";

        [Header("World Target")]
        [SerializeField] Vector3 worldOffset = new Vector3(0f, 0f, 0f);
        [SerializeField] bool clampToScreen = true;
        /// <summary>
        /// This is the minimum distance kept from each screen edge while clamping is on.
        /// </summary>
        [SerializeField] float screenPadding = 20f;

        VisualElement _reticle;
        Camera _cam;
        /// <summary>
        /// A null target stops LateUpdate early, so the reticle stays where Hide left it.
        /// </summary>
        Transform _target;
        LockOnSystem _lockOn;

        void Awake()
        {
            _cam = Camera.main;
            TryEnsureReticle();
            // The reticle starts hidden until a target arrives; with no document or element found,
            // this does nothing.
            Hide();
        }

        void Start()
        {
            // If no LockOnSystem exists, SetTarget is only reached through its public call.
            _lockOn = FindAnyObjectByType<LockOnSystem>();

            if (_lockOn != null)
                _lockOn.ShownTargetChanged += SetTarget;
        }

        void OnDestroy()
        {
            if (_lockOn != null)
                _lockOn.ShownTargetChanged -= SetTarget;
        }

        bool TryEnsureReticle()
        {
            if (!uiDocument)
            {
                // An unassigned document falls back to a UIDocument on the same GameObject.
                uiDocument = GetComponent<UIDocument>();

                if (!uiDocument)
                    return false;
            }

            var root = uiDocument.rootVisualElement;

            if (root == null)
                return false;

            // The tree can detach from the panel between layout rebuilds; a
            // Q() that still turns the element up outside the panel is stale,
            // and writing to it never reaches the screen.
            if (_reticle == null || _reticle.panel == null)
                _reticle = root.Q<VisualElement>(reticleName);

            return _reticle != null;
        }

        public void SetTarget(Transform target)
        {
            _target = target;

            if (_target != null)
                Show();
            else
                Hide();
        }

        public void Show()
        {
            if (!TryEnsureReticle())
                return;

            _reticle.style.display = DisplayStyle.Flex;
        }

        public void Hide()
        {
            if (!TryEnsureReticle())
                return;

            _reticle.style.display = DisplayStyle.None;
        }

        void LateUpdate()
        {
            if (_target == null)
                return;

            if (!TryEnsureReticle())
                return;

            if (_cam == null)
                _cam = Camera.main;

            if (_cam == null)
                return;

            Vector3 worldPoint = _target.position + worldOffset;
            Vector3 screenPoint = _cam.WorldToScreenPoint(worldPoint);

            // z is depth in front of the camera; a value of 0.01 or less means the point is at or
            // behind the camera.
            if (screenPoint.z <= 0.01f)
            {
                Hide();
                return;
            }

            Show();

            float x = screenPoint.x;
            // Screen y counts up from the bottom and style.top counts down from the top; with
            // height 1080, a screen y of 200 becomes 880.
            float y = Screen.height - screenPoint.y;

            if (clampToScreen)
            {
                // The clamp bounds use the width and height resolved by the last layout pass.
                float width = _reticle.resolvedStyle.width;
                float height = _reticle.resolvedStyle.height;

                float minX = screenPadding;
                float maxX = Screen.width - screenPadding - width;
                float minY = screenPadding;
                float maxY = Screen.height - screenPadding - height;

                x = Mathf.Clamp(x, minX, maxX);
                y = Mathf.Clamp(y, minY, maxY);
            }

            // Half the resolved size is subtracted so the element's centre lands on the point;
            // width 40 at x 500 gives left 480.
            _reticle.style.left = x - (_reticle.resolvedStyle.width * 0.5f);
            _reticle.style.top = y - (_reticle.resolvedStyle.height * 0.5f);
        }
    }
}
