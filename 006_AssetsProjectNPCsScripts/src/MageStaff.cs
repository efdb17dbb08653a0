/*
 * Keeps a mage NPC's staff model in its right hand and poses it every frame. Configure finds the
 * tool bone under the child Animator, hides the rig's own tool mesh and clones the two staff
 * models from the item catalog under that bone. LateUpdate then feeds Sample the research flag,
 * whether the routine has the NPC seated or lying, the elapsed time of the OpenPassage animation
 * state and the rain ward's charge. Sample shows only the staff that matches the research flag and
 * either leans it beside the body or holds it at the grip, pitched by a timed curve or turned
 * toward the point set by AimAt.
 */
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Items.Scripts;
using UnityEngine;

namespace Assets.Project.NPCs.Scripts
{
    /// <summary>
    ///  Básico carregado pelo feiticeiro e substituído pelo Cajado do Sepulcro quando o estudo se conclui.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(180)]
    public sealed class MageStaff : MonoBehaviour
    {
        /// <summary>
        /// PassageTime scales the state's clamped normalized time into 0 to this many seconds, and
        /// the last phase of StaffPitch ends exactly here (3.6 + 0.6).
        /// </summary>
        public const float PassageSeconds = 4.2f;

        [SerializeField] private Transform grip;
        [SerializeField] private GameObject initialStaff;
        [SerializeField] private GameObject researchedStaff;

        private NpcRoutine routine;
        private Animator animator;
        private NpcRainWard rainWard;
        private Renderer[] initialRenderers, researchRenderers;
        /// <summary>
        /// When set, Sample ignores the pitch curve and points the held staff's +Y axis at this
        /// world point.
        /// </summary>
        private Vector3? aimedTarget;

        /// <summary>
        /// Raises the staff and points its tip toward the target (null releases it).
        /// </summary>
        public void AimAt(Vector3? target)
        {
            this.aimedTarget = target;
            // 2.35 s falls in the hold phase of StaffPitch, so the pose is applied at once instead
            // of waiting for the next LateUpdate.
            Sample(ArcaneResearch.Complete, false, 2.35f);
        }

        public Transform Grip => this.grip;
        public GameObject InitialStaff => this.initialStaff;
        public GameObject ResearchedStaff => this.researchedStaff;

        /// <summary>
        /// Follows the research flag, not which model is currently active.
        /// </summary>
        public string EquippedId => ArcaneResearch.Complete ? "core:sepulcher_staff" : "core:staff";

        /// <summary>
        /// The researched staff wins only while its own object is active; otherwise this is the
        /// initial staff, which may be null.
        /// </summary>
        private GameObject Equipped => (this.researchedStaff != null && this.researchedStaff.activeSelf) ?
            this.researchedStaff : this.initialStaff;

        public bool Available => this.Equipped != null && this.Equipped.activeInHierarchy;

        /// <summary>
        /// The tip sits along the staff's local +Y, 0.72 up on the researched model and 0.69 on the
        /// initial one; with no staff it falls back to the NPC's position.
        /// </summary>
        public Vector3 Tip => this.Equipped != null
            ? this.Equipped.transform.TransformPoint(new Vector3(0f, this.Equipped == this.researchedStaff ? 0.72f : 0.69f, 0f))
            : this.transform.position;

        public Vector3 Direction => this.Equipped != null ? this.Equipped.transform.up : this.transform.forward;

        /// <summary>
        /// Can run more than once: LateUpdate calls it again while grip is null, and staffs that
        /// already exist are kept rather than cloned again.
        /// </summary>
        public void Configure()
        {
            this.animator = this.GetComponentInChildren<Animator>();
            if (this.animator == null) return;
            Transform root = this.animator.transform;
            // Looks for tool_r under the forearm first, then directly under the right arm; if both
            // fail grip becomes null and LateUpdate retries every frame.
            this.grip = root.Find("body/torso/right_arm/right_forearm/tool_r")
                ?? root.Find("body/torso/right_arm/tool_r");
            if (this.grip == null) return;
            // Inactive children are searched too, so the rig's built-in tool mesh stays hidden
            // behind the staff.
            foreach (Renderer renderer in this.grip.GetComponentsInChildren<Renderer>(true))
                if (renderer.name == "tool_r_mesh") renderer.enabled = false;
            if (this.initialStaff == null) this.initialStaff = this.Create("core:staff", "MageInitialStaff");
            if (this.researchedStaff == null) this.researchedStaff = this.Create("core:sepulcher_staff", "MageResearchStaff");
            this.initialRenderers = this.initialStaff != null ? this.initialStaff.GetComponentsInChildren<Renderer>(true) : null;
            this.researchRenderers = this.researchedStaff != null ? this.researchedStaff.GetComponentsInChildren<Renderer>(true) : null;
            this.Sample(ArcaneResearch.Complete, false);
        }

        /// <summary>
        /// Returns null when the catalog has no entry or no model for the id. The clone sits at the
        /// grip with identity local pose, and its colliders are switched off.
        /// </summary>
        private GameObject Create(string id, string instanceName)
        {
            GameObject source = ItemCatalog.Find(id)?.itemModel;
            if (source == null) return null;
            GameObject model = Object.Instantiate(source, this.grip, false);
            model.name = instanceName;
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity; // +Y é o eixo do cajado
            model.transform.localScale = Vector3.one;
            foreach (Collider collider in model.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            return model;
        }

        private void Awake() => Configure();

        private void LateUpdate()
        {
            if (this.grip == null) this.Configure();
            if (this.routine == null) this.routine = this.GetComponent<NpcRoutine>();
            if (this.rainWard == null) this.rainWard = this.GetComponent<NpcRainWard>();
            this.Sample(ArcaneResearch.Complete, this.routine != null && this.routine.IsSeatedOrLying,
                this.PassageTime(), this.rainWard != null ? this.rainWard.StaffCharge : 0f);
        }

        /// <summary>Segundos decorridos no gesto de abrir a passagem (-1 fora dele).</summary>
        private float PassageTime()
        {
            if (this.animator == null || !this.animator.isActiveAndEnabled || this.animator.runtimeAnimatorController == null)
                return -1f;
            AnimatorStateInfo state = this.animator.GetCurrentAnimatorStateInfo(0);
            // During a blend into OpenPassage the incoming state is read, so the gesture starts
            // with the transition.
            if (this.animator.IsInTransition(0))
            {
                AnimatorStateInfo next = this.animator.GetNextAnimatorStateInfo(0);
                if (next.IsName("OpenPassage")) state = next;
            }
            if (!state.IsName("OpenPassage")) return -1f;
            // For example, a normalized time of 0.5 gives 2.1 s; values past 1 hold at 4.2 s.
            return Mathf.Clamp01(state.normalizedTime) * PassageSeconds;
        }

        /// <summary>
        /// Pitch in degrees about local X: 4 at rest, a dip to -12 by 0.6 s, a raise to 72 by 1.2
        /// s, a hold with a 0.6° sway until 3.6 s, then a return to 4 by 4.2 s. For example, 0.9 s
        /// gives SmoothStep 0.5, so Lerp(-12, 72, 0.5) = 30.
        /// </summary>
        private static float StaffPitch(float time)
        {
            if (time < 0f) return 4f;
            if (time < 0.6f) return Mathf.Lerp(4f, -12f, Mathf.SmoothStep(0f, 1f, time / 0.6f));
            if (time < 1.2f) return Mathf.Lerp(-12f, 72f, Mathf.SmoothStep(0f, 1f, (time - 0.6f) / 0.6f));
            if (time < 3.6f) return 72f + Mathf.Sin((time - 1.2f) * 7f) * 0.6f;
            return Mathf.Lerp(72f, 4f, Mathf.SmoothStep(0f, 1f, (time - 3.6f) / 0.6f));
        }

        public void Sample(bool researchComplete, bool resting, float passageSeconds = -1f, float wardCharge = 0f)
        {
            if (this.grip == null) return;
            Show(this.initialStaff, !researchComplete);
            Show(this.researchedStaff, researchComplete);
            GameObject item = researchComplete ? this.researchedStaff : this.initialStaff;
            // Nothing is posed if the matching staff was never created.
            if (item == null) return;
            if (resting)
            {
                // Half of this value lifts the staff above the NPC origin, so the researched staff
                // rests 0.239 up, 0.38 to the right and 0.12 back, in NPC space.
                float diameter = researchComplete ? 0.478f : 0.418f;
                item.transform.position = this.transform.TransformPoint(new Vector3(0.38f, diameter * 0.5f, -0.12f));
                item.transform.rotation = this.transform.rotation * Quaternion.Euler(-8f, 0f, -7f);
            }
            else
            {
                item.transform.position = this.grip.position;
                item.transform.rotation = this.transform.rotation *
                    Quaternion.Euler(StaffPitch(passageSeconds) - Mathf.Clamp01(wardCharge) * 4f, 0f, -4f);
                if (this.aimedTarget.HasValue)
                    item.transform.rotation = Quaternion.FromToRotation(Vector3.up,
                        (this.aimedTarget.Value - this.grip.position).normalized);
            }
            Renderer[] shown = researchComplete ? this.researchRenderers : this.initialRenderers;
            // The shown staff's renderers are switched on at every call, so a renderer that was
            // disabled comes back on the next sample.
            if (shown != null) foreach (Renderer renderer in shown) if (renderer != null) renderer.enabled = true;
        }

        private static void Show(GameObject item, bool show)
        {
            // SetActive is called only when the state actually changes.
            if (item != null && item.activeSelf != show) item.SetActive(show);
        }
    }
}
