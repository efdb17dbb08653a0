using Assets.Project.Items.Scripts;
using Assets.Project.Items.Scripts.Inventory;
using Assets.Project.Player.Scripts.Combat;
using Assets.Project.Player.Scripts.Equipment;
using Assets.Project.Player.Scripts.Movement;
using UnityEngine;

namespace Assets.Project.Player.Scripts.Stats
{
    /// <summary>
    /// Drink from the inventory: pick a potion in the grid and the character drinks it on
    /// animator layer 1 (<c>Drink</c>, 1.35 s: flask in the paw 0.2–1.12 s, gulp at 0.72 s,
    /// input released at 1.12 s). Another action taking over layer 1 interrupts the sip;
    /// nothing is consumed before the gulp. While the flask is shown the left-hand
    /// equipment is hidden and the flask follows the left forearm (<c>left_arm_bottom</c>).
    /// A press made while busy is remembered for <see cref="bufferTime"/> seconds.
    /// </summary>
    [DisallowMultipleComponent]
    public class PlayerDrink : MonoBehaviour
    {
        /// <summary>
        /// Clip timeline in seconds from the reach-for, on animator layer 1. Tick compares _time
        /// against these. Input is released 0.23 s before the clip ends, so the tail of the sip
        /// plays while the player can act again.
        /// </summary>
        public const float Length = 1.35f;
        public const float FlaskShowAt = 0.2f;
        public const float GulpAt = 0.72f;
        public const float FlaskHideAt = 1.12f;
        public const float ReleaseAt = 1.12f;
        public const float DefaultFlaskScale = 0.55f;

        /// <summary>
        /// True from Begin until 1.12 s. IsActive stays true until Length or a cancel.
        /// </summary>
        public bool LocksInput => _drinking && _time < ReleaseAt;
        public bool IsActive => _drinking;

        /// <summary>The sip has happened — the potion has been used.</summary>
        public bool Gulped => _gulped;

        /// <summary>Clip seconds played since the reach-for.</summary>
        public float Elapsed => _time;

        /// <summary>What is in your hand right now (null while nothing is).</summary>
        public ItemData Drinking => _drinking ? _data : null;

        public float MoveSpeedFactor => moveSpeedFactor;

        [Tooltip("Fração da velocidade de andar enquanto bebe (Elden Ring: passinhos).")]
        [SerializeField, Range(0f, 1f)] private float moveSpeedFactor = 0.35f;

        [Tooltip("Aperto feito durante um golpe, rolamento ou o fim de outro gole fica guardado este tempo (s).")]
        [SerializeField, Min(0f)] private float bufferTime = 0.35f;

        [Header("Garrafinha na pata (antebraço esquerdo)")]
        [SerializeField] private Vector3 flaskOffset = DefaultFlaskOffset;
        [SerializeField] private Vector3 flaskEuler = DefaultFlaskEuler;
        [Tooltip("Tamanho do modelo da poção na pata (o do chão é grande para o urso).")]
        [SerializeField, Min(0.01f)] private float flaskScale = 0.55f;

        // The active sip.
        private bool _drinking;
        private float _time;
        private bool _gulped;
        /// <summary>
        /// Frame on which Begin issued the crossfade. Tick skips the interruption check on that
        /// frame, because the animator may not report Drink yet.
        /// </summary>
        private int _startFrame;

        // Where the drunk instance lives — re-resolved at the gulp (the press may have
        // moved the stack in between).
        private IContainer _container;
        private int _index;
        private ItemData _data;

        // The potion in the paw, while it is shown (null outside the 0.20–1.12 s window).
        private GameObject _flask;

        // A press that arrived while the player was busy — fires by itself as soon as
        // possible, while <see cref="bufferTime"/> lasts.
        private IContainer _pendingContainer;
        private int _pendingIndex;
        /// <summary>
        /// Negative means no press is buffered. Only one press is kept, and a newer one replaces
        /// it.
        /// </summary>
        private float _pendingUntil = -1f;

        private ThirdPersonController _movement;
        private CombatController _combat;
        private PlayerStats _stats;
        private PlayerEquipment _equipment;
        private Animator _animator;
        private Transform _forearm;

        // Left-hand equipment turned off for the flask.
        private readonly System.Collections.Generic.List<GameObject> _hiddenLeftHand =
            new System.Collections.Generic.List<GameObject>();

        // Default pose of the flask on the left forearm.
        public static readonly Vector3 DefaultFlaskOffset = new Vector3(-0.056f, -0.187f, 0.038f);
        public static readonly Vector3 DefaultFlaskEuler = new Vector3(-60f, -90f, 0f);

        private void Awake()
        {
            _movement = GetComponent<ThirdPersonController>();
            _combat = GetComponent<CombatController>();
            _stats = GetComponent<PlayerStats>();
            _equipment = GetComponent<PlayerEquipment>();
            _animator = GetComponent<Animator>();
        }

        private void OnEnable()
        {
            // Whichever PlayerDrink was enabled last handles inventory drinks.
            ItemUse.Drinker = Request;
        }

        private void OnDisable()
        {
            // Delegate equality means same target and method, so the handler is only cleared if no
            // other PlayerDrink has replaced it since.
            if (ItemUse.Drinker == new System.Func<IContainer, int, bool>(Request))
            {
                ItemUse.Drinker = null;
            }

            // Drops the running sip without consuming anything if the gulp has not happened, then
            // forgets any buffered press.
            Cancel();
            _pendingUntil = -1f;
        }

        /// <summary>
        /// A press on a potion in the bag (inventory <see cref="ItemUse.Drinker"/>
        /// contract). Starts the sip when it can; otherwise remembers it for
        /// <see cref="bufferTime"/> seconds (mid-swing, rolling, mid another sip).
        /// </summary>
        public bool Request(IContainer container, int index)
        {
            // An unusable slot is a refusal and is never buffered.
            if (!ItemUse.IsUsable(container?.GetItemAt(index)))
            {
                return false;
            }

            // Hard refusal — not remembered: no sip while dead or downed.
            if (IsDown)
            {
                return false;
            }

            // Checked before Busy because a drink can start right away. Busy only matters when it
            // can't.
            if (CanStart())
            {
                return Begin(container, index);
            }

            // Only the busy moments are bufferable; anything else is a plain refusal.
            if (!Busy)
            {
                return false;
            }

            _pendingContainer = container;
            _pendingIndex = index;
            _pendingUntil = Time.time + bufferTime;
            // Returning true tells the inventory the press was taken, even though nothing has
            // started yet.
            return true;
        }

        private void Update()
        {
            // Tick runs before the buffered press is checked. A sip that ends this frame lets the
            // next buffered sip start on the same frame.
            if (_drinking)
            {
                Tick(Time.deltaTime);
            }

            if (_pendingUntil < 0f)
            {
                return;
            }

            // Death or being downed discards the press. Other blockers, such as being airborne or
            // swimming, keep it waiting until it expires.
            if (Time.time > _pendingUntil || IsDown)
            {
                _pendingUntil = -1f;
                return;
            }

            if (!CanStart())
            {
                return;
            }

            _pendingUntil = -1f;
            // The press is already cleared, so if Begin refuses (slot emptied, CanUse false) it is
            // not retried.
            Begin(_pendingContainer, _pendingIndex);
        }

        private bool IsDown => (_stats != null && _stats.IsDead) || (_movement != null && _movement.Downed);

        /// <summary>Busy with something else — the only moments worth remembering a press for.</summary>
        private bool Busy => _drinking || (_combat != null && _combat.IsAttacking) || (_movement != null && _movement.IsRolling);

        private bool CanStart()
        {
            if (_drinking || IsDown)
            {
                return false;
            }
            if (_combat != null && _combat.IsAttacking)
            {
                return false;
            }

            // Without a ThirdPersonController there is no movement restriction.
            return _movement == null || (!_movement.IsCarryingCargo && _movement.Grounded &&
                !_movement.IsAirborne && !_movement.IsRolling && !_movement.IsSwimming &&
                !_movement.IsDizzyDown && !_movement.IsStaggered && !_movement.IsClimbing);
        }

        private bool Begin(IContainer container, int index)
        {
            Item instance = container?.GetItemAt(index);
            // CanUse is only checked here. A buffered press of a potion that can't be used is
            // accepted by Request and dropped at this point.
            if (!ItemUse.IsUsable(instance) || !ItemUse.CanUse(instance.data))
            {
                return false;
            }

            _container = container;
            _index = index;
            _data = instance.data;
            _drinking = true;
            _gulped = false;
            _time = 0f;
            _startFrame = Time.frameCount;

            // Drink owns the frame.
            _movement?.CancelDizzy();
            _movement?.CancelIdle();

            // The clock starts now, independent of the 0.12 s blend.
            CrossFade("Drink", 0.12f);
            return true;
        }

        /// <summary>Advance the sip's clock.</summary>
        public void Tick(float deltaTime)
        {
            if (!_drinking)
            {
                return;
            }

            // Another action replacing the Drink state on layer 1 interrupts the sip.
            if (Time.frameCount > _startFrame && HasAnimator && !ActionIs("Drink"))
            {
                Cancel();
                return;
            }

            _time += deltaTime;

            // The flask only appears before the gulp. Show, gulp, hide and finish all run in one
            // Tick, so a single long frame can pass several steps. A frame jumping from 0.1 s past
            // 1.12 s never shows the flask at all.
            if (_flask == null && !_gulped && _time >= FlaskShowAt && _time < ReleaseAt)
            {
                ShowFlask();
            }

            // The gulp happens at most once per sip. _gulped is only reset by Begin, so Gulped
            // still reads true after a finished sip.
            if (!_gulped && _time >= GulpAt)
            {
                Gulp();
            }

            // Hiding also returns the left-hand equipment.
            if (_flask != null && _time >= ReleaseAt)
            {
                HideFlask();
            }

            if (_time >= Length)
            {
                Finish();
            }
        }

        /// <summary>Abort the sip — nothing consumed if the gulp has not happened.</summary>
        public void Cancel()
        {
            if (!_drinking)
            {
                return;
            }

            Finish();
        }

        /// <summary>
        /// Like <see cref="Cancel"/>, but if the drinking state is playing, the animator
        /// blends back to the Empty state.
        /// </summary>
        public void CancelAndRelease()
        {
            if (!_drinking)
            {
                return;
            }

            // Read before Finish: Empty is only faded in if Drink still owns layer 1, so an action
            // that already replaced it is left alone.
            bool playing = ActionIs("Drink");
            Finish();
            if (playing)
            {
                CrossFade("Empty", 0.15f);
            }
        }

        private void Gulp()
        {
            _gulped = true;
            // The gulp counts even when no copy of the potion is found anywhere; then nothing is
            // consumed.
            if (FindDrink(out IContainer container, out int index))
            {
                ItemUse.TryUse(container, index);
            }
        }

        /// <summary>
        /// The instance being drunk — the chosen slot if still the same potion, else that
        /// container's copy, else the first copy found in any player container.
        /// </summary>
        private bool FindDrink(out IContainer container, out int index)
        {
            container = null;
            index = -1;

            if (_data == null)
            {
                return false;
            }

            // Same ItemData reference in the chosen slot is the fast path. Otherwise the stack may
            // have moved since the press.
            if (_container != null && _container.GetItemAt(_index)?.data == _data)
            {
                container = _container;
                index = _index;
                return true;
            }

            if (Holds(_container, out index))
            {
                container = _container;
                return true;
            }

            if (InventoryManager.Instance == null)
            {
                return false;
            }

            foreach (IContainer player in InventoryManager.Instance.GetPlayerContainers())
            {
                // The chosen container was already scanned above, so it is skipped here.
                if (player != _container && Holds(player, out index))
                {
                    container = player;
                    return true;
                }
            }

            return false;
        }

        private bool Holds(IContainer container, out int index)
        {
            index = -1;
            if (container == null)
            {
                return false;
            }

            // The first matching slot in index order wins.
            for (int i = 0; i < container.Capacity; i++)
            {
                if (container.GetItemAt(i)?.data == _data)
                {
                    index = i;
                    return true;
                }
            }

            return false;
        }

        private void Finish()
        {
            // Every ending path (complete, Cancel, disable) goes through here, so the flask is
            // always removed and the left hand restored.
            _drinking = false;
            _time = 0f;
            _container = null;
            _data = null;
            HideFlask();
        }

        // The flask is a copy of the potion's own model (ItemData.itemModel). Its colliders
        // are switched off while it rides on the bone.

        private void ShowFlask()
        {
            // Nothing is instantiated outside play mode.
            if (!Application.isPlaying || _data == null || _data.itemModel == null)
            {
                return;
            }

            Transform forearm = ResolveForearm();
            if (forearm == null)
            {
                return;
            }

            // The hand must be free before the potion is grabbed.
            HideLeftHand();

            _flask = Object.Instantiate(_data.itemModel, forearm);
            _flask.name = "DrinkFlask";

            // The copy's colliders are turned off so the prop riding the bone doesn't collide with
            // the character or the world.
            foreach (Collider collider in _flask.GetComponentsInChildren<Collider>())
            {
                collider.enabled = false;
            }

            // Worked example: flaskScale 0.55 on a character with lossyScale.y 2 gives a flask 1.1
            // units in world size.
            Place(_flask.transform, forearm, flaskOffset, flaskEuler, flaskScale * transform.lossyScale.y);
        }

        /// <summary>
        /// Pose the flask on <paramref name="forearm"/>: every axis is divided by the
        /// forearm's world scale, so <paramref name="worldScale"/> is the flask's size in
        /// the world.
        /// </summary>
        public static void Place(Transform flask, Transform forearm, Vector3 offset, Vector3 euler,
            float worldScale)
        {
            // The offset is in forearm space, so it scales with the bone. Only the flask's own
            // scale is compensated below.
            flask.localPosition = offset;
            flask.localRotation = Quaternion.Euler(euler);

            Vector3 s = forearm.lossyScale;
            // Example: forearm lossyScale 0.5 on every axis and worldScale 1.1 give localScale
            // 2.2. The 0.0001 floor avoids dividing by zero on a zero-scaled bone.
            flask.localScale = new Vector3(1f / Mathf.Max(0.0001f, s.x),
                1f / Mathf.Max(0.0001f, s.y), 1f / Mathf.Max(0.0001f, s.z)) * worldScale;
        }

        private void HideFlask()
        {
            if (_flask != null)
            {
                // Destroy is deferred to the end of the frame. DestroyImmediate is used outside
                // play mode, where deferred destruction does not run.
                if (Application.isPlaying)
                {
                    Destroy(_flask);
                }
                else
                {
                    DestroyImmediate(_flask);
                }

                _flask = null;
            }

            RestoreLeftHand();
        }

        /// <summary>Put the left-hand equipment away while the potion is in the hand.</summary>
        private void HideLeftHand()
        {
            if (_equipment == null)
            {
                _equipment = GetComponent<PlayerEquipment>();
            }

            Transform left = _equipment != null ? _equipment.LeftHandle : null;
            if (left == null)
            {
                return;
            }

            foreach (Transform child in left)
            {
                // Only children that are active are hidden and remembered, so items that were
                // already off stay off on restore. Only direct children are touched.
                if (child.gameObject.activeSelf)
                {
                    child.gameObject.SetActive(false);
                    _hiddenLeftHand.Add(child.gameObject);
                }
            }
        }

        private void RestoreLeftHand()
        {
            foreach (GameObject go in _hiddenLeftHand)
            {
                // An item destroyed meanwhile, for example unequipped, is skipped by Unity's null
                // check.
                if (go != null)
                {
                    go.SetActive(true);
                }
            }

            _hiddenLeftHand.Clear();
        }

        /// <summary>The paw: the <c>left_arm_bottom</c> bone, looked up once.</summary>
        private Transform ResolveForearm()
        {
            // Cached once found. If the bone is missing, the search repeats on every show.
            if (_forearm == null)
            {
                _forearm = FindDeep(transform, "left_arm_bottom");
            }

            return _forearm;
        }

        /// <summary>
        /// Depth-first search in child order that returns the first match. The root itself is never
        /// compared.
        /// </summary>
        private static Transform FindDeep(Transform root, string name)
        {
            foreach (Transform child in root)
            {
                if (child.name == name)
                {
                    return child;
                }

                Transform found = FindDeep(child, name);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// All animator calls here use layer 1, so a controller with a single layer counts as no
        /// animator.
        /// </summary>
        private bool HasAnimator => _animator != null && _animator.isActiveAndEnabled
                                                      && _animator.runtimeAnimatorController != null
                                                      && _animator.layerCount > 1;

        private void CrossFade(string state, float seconds)
        {
            if (!HasAnimator)
            {
                return;
            }

            // Fixed time keeps the blend duration the same whatever the length of the current
            // state.
            _animator.CrossFadeInFixedTime(state, seconds, 1);
        }

        private bool ActionIs(string state)
        {
            if (!HasAnimator)
            {
                return false;
            }

            // During a transition the target state is what counts. A fade into Drink already reads
            // as Drink, and a fade away from it already reads as interrupted.
            return _animator.IsInTransition(1)
                ? _animator.GetNextAnimatorStateInfo(1).IsName(state)
                : _animator.GetCurrentAnimatorStateInfo(1).IsName(state);
        }
    }
}
