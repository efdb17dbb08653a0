/*
 * Mirrors the inventory's equipped items onto the player's rig: hand and back items are
 * instantiated under socket transforms, and armor prefabs are broken into per-bone visual copies
 * while the body renderers they cover are hidden. Inventory equip and unequip events drive the
 * changes, and a full replay of the equipped set runs on Start, right after subscribing and on
 * request. Each equip first tears down what the slot held, so replays rebuild rather than
 * duplicate. Hand models can also be set on the ground or handed to a caller, their socket pose
 * kept in RestingModel records until RestoreHandModels reparents them, and each LateUpdate slides
 * the left socket toward a guard offset while the CombatController reports blocking.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Assets.Project.Items.Scripts;
using Assets.Project.Core.Scripts.Combat;
using Assets.Project.Player.Scripts.Combat;

namespace Assets.Project.Player.Scripts.Equipment
{
    /// <summary>
    /// Expects a CombatController on the same GameObject for the shield slide; without one the left
    /// socket stays at rest.
    /// </summary>
    public class PlayerEquipment : MonoBehaviour
    {
        [Header("Attachment Points (Weapons / Items)")]
        [SerializeField] private Transform leftHandle;
        [SerializeField] private Transform rightHandle;
        [SerializeField] private Transform backHandle;

        [Header("Escudo na defesa")]
        [Tooltip("Quanto o escudo se afasta do antebraço enquanto defende (espaço do antebraço; −X = para " +
                 "fora, para a face do escudo). Parado ele fica colado no braço.")]
        [SerializeField] private Vector3 shieldGuardOffset = new Vector3(-0.09f, 0f, 0f);
        [Tooltip("Tempo (s) para o escudo ir e voltar do afastamento (acompanha a mistura da camada Guard).")]
        [SerializeField] private float shieldGuardBlendTime = 0.1f;

        [Header("Character Rig Root (for armor auto binding)")]
        [SerializeField] private Transform characterRigRoot;

        /// <summary>
        /// Instance under the right socket, or under LeftHandle for an OffHand-category weapon;
        /// cleared on unequip.
        /// </summary>
        private GameObject primaryEquippedModel;
        /// <summary>
        /// Instance on the left socket, whether shield or off-hand weapon; offHandIsWeapon tells
        /// which.
        /// </summary>
        private GameObject shieldEquippedModel;
        // When the off-hand holds a weapon rather than a shield.
        private bool offHandIsWeapon;
        // The model of a two-handed weapon's LeftGauntlet twin, which rides as a
        // child of LeftHandle while the weapon is held.
        private GameObject pairedLeftModel;
        // While the hand models rest off the player's hands, where each one came from.
        private RestingModel restingPrimary;
        private RestingModel restingShield;
        private GameObject backEquippedModel;
        // Whether we have an active subscription to inventory events — used to
        // unsubscribe safely in OnDisable.
        private bool eventsRegistered;
        private CombatController combat;
        /// <summary>
        /// Left socket's local position at Awake, the base the guard slide offsets from.
        /// </summary>
        private Vector3 leftHandleRest;
        // How far the shield has moved to its guard position: 0 at rest, 1 braced.
        private float shieldGuardBlend;
        /// <summary>
        /// Reverse-grip flags from item data, fed to WeaponGrip.Correction when fitting an off-hand
        /// weapon.
        /// </summary>
        private bool primaryReverseGrip;
        private bool offHandReverseGrip;

        /// <summary>
        /// Per armor slot, the _visual GameObjects parented to rig bones; Awake creates the four
        /// armor keys.
        /// </summary>
        private readonly Dictionary<EquipmentSlot, List<GameObject>> armorVisuals = new();

        // Body renderers currently hidden by each worn armor piece. Armor arrives
        // fully modelled and does not conform to the rig, so the bare limb would
        // show through the gaps; the armor is the visible layer and the limb is
        // concealed. Reference-counted so pieces that share a renderer cannot
        // re-show it while one of them is still worn.
        private readonly Dictionary<EquipmentSlot, List<Renderer>> coveredBody = new();
        /// <summary>
        /// Per hidden renderer: how many worn slots currently hide it, and whether it was enabled
        /// before the first of them did, which is the state it returns to when the count runs out.
        /// </summary>
        private readonly Dictionary<Renderer, (int Count, bool Visible)> coverage = new();

        public GameObject PrimaryModel => primaryEquippedModel;

        // The model riding on the off-hand socket when it is a weapon, or null
        // otherwise.
        public GameObject OffHandModel => offHandIsWeapon ? shieldEquippedModel : null;

        /// <summary>
        /// Unlike OffHandModel, returns the left-socket instance whether it is a shield or a
        /// weapon.
        /// </summary>
        public GameObject ShieldModel => shieldEquippedModel;

        public GameObject BackModel => backEquippedModel;

        // Body renderers the given armor slot's pieces are keeping hidden — empty
        // for bare flesh.
        public IReadOnlyList<Renderer> CoveredRenderers(EquipmentSlot slot) =>
            coveredBody.TryGetValue(slot, out var renderers) ? renderers : Array.Empty<Renderer>();

        public Transform LeftHandle => leftHandle;
        public GameObject PairedLeftModel => pairedLeftModel;

        /// <summary>
        /// Set by RestHandModels or TakeHandModel and cleared only by RestoreHandModels; while set,
        /// newly equipped hand models go straight to the ground.
        /// </summary>
        public bool HandsResting { get; private set; }

        /// <summary>
        /// Also true for resting or taken models, since the fields keep their references while the
        /// models are off the sockets.
        /// </summary>
        public bool HasHandModels => primaryEquippedModel != null || shieldEquippedModel != null;

        /* =============================================================
         *  Unity lifecycle
         * ============================================================= */

        private void Awake()
        {
            // Only warns; methods that need a missing socket return early instead.
            ValidateHandles();
            combat = GetComponent<CombatController>();
            // Captured here, before LateUpdate first moves the socket, so the guard slide always
            // measures from the position at Awake.
            if (leftHandle != null)
                leftHandleRest = leftHandle.localPosition;
            if (characterRigRoot == null)
                characterRigRoot = transform;

            // Only these four armor slots get lists; ArmorParts returns an empty array for any
            // other slot.
            armorVisuals[EquipmentSlot.Head] = new List<GameObject>();
            armorVisuals[EquipmentSlot.Chest] = new List<GameObject>();
            armorVisuals[EquipmentSlot.Legs] = new List<GameObject>();
            armorVisuals[EquipmentSlot.BootsGauntlets] = new List<GameObject>();
        }

        private void OnEnable()  { TryRegisterEvents(); }

        private void OnDisable()
        {
            // Put any resting hand models back on the player first.
            RestoreHandModels();
            UnregisterEvents();
        }

        /// <summary>
        /// Replays the equipped set; when the inventory is not ready yet this returns quietly and
        /// the replay happens on the subscription path instead.
        /// </summary>
        private void Start() { UpdateVisualEquipment(); }

        // While blocking, the shield slides out from the arm to its guard
        // position; otherwise it eases back to rest.
        private void LateUpdate()
        {
            if (leftHandle == null) return;

            // Target is 1 while blocking, 0 otherwise; a missing CombatController counts as not
            // blocking.
            var target = combat != null && combat.IsBlocking ? 1f : 0f;
            // Fraction of the full slide covered this frame: with the 0.1 s default and a 0.016 s
            // frame it is 0.16, so a full slide takes about seven frames.
            float step = shieldGuardBlendTime > 0f
                ? Time.deltaTime / shieldGuardBlendTime
                : 1f;
            var blend = Mathf.MoveTowards(shieldGuardBlend, target, step);
            // Once the blend has settled at its target the socket is left untouched, so nothing
            // rewrites its position every frame at rest.
            if (Mathf.Approximately(blend, shieldGuardBlend)) return;

            shieldGuardBlend = blend;
            // SmoothStep eases both ends of the slide; at blend 0.5 the factor is 0.5, putting the
            // socket 0.045 out along −X with the default offset.
            leftHandle.localPosition =
                leftHandleRest + shieldGuardOffset * Mathf.SmoothStep(0f, 1f, blend);
        }

        /* =============================================================
         *  Event wiring
         * ============================================================= */

        // InventoryManager.Instance can be null when our OnEnable runs early.
        // Retry on a short Invoke until it exists, then subscribe once.
        private void TryRegisterEvents()
        {
            Debug.Log($"[PlayerEquipment] TryRegisterEvents | InventoryManager = {InventoryManager.Instance}");

            // Guards against subscribing twice.
            if (eventsRegistered) return;

            if (InventoryManager.Instance == null)
            {
                Debug.Log("[PlayerEquipment] InventoryManager ainda não existe, tentando novamente...");
                // Retries every 0.2 s until the singleton appears.
                Invoke(nameof(TryRegisterEvents), 0.2f);
                return;
            }

            if (InventoryManager.Instance.Equipment == null)
            {
                // Unlike a missing manager, a missing Equipment is not retried; events stay
                // unsubscribed until OnEnable runs again.
                Debug.LogError("[PlayerEquipment] InventoryManager existe mas Equipment é NULL");
                return;
            }

            InventoryManager.Instance.Equipment.OnItemEquipped += OnItemEquipped;
            InventoryManager.Instance.Equipment.OnItemUnequipped += OnItemUnequipped;

            eventsRegistered = true;
            Debug.Log("[PlayerEquipment] Eventos registrados com sucesso");

            // Catches up with items equipped before the subscription existed.
            UpdateVisualEquipment();
        }

        private void UnregisterEvents()
        {
            if (!eventsRegistered) return;
            if (InventoryManager.Instance?.Equipment == null) return;

            InventoryManager.Instance.Equipment.OnItemEquipped -= OnItemEquipped;
            InventoryManager.Instance.Equipment.OnItemUnequipped -= OnItemUnequipped;
            eventsRegistered = false;
        }

        private void ValidateHandles()
        {
            if (leftHandle == null) Debug.LogWarning("PlayerEquipment: LeftHandle not assigned.");
            if (rightHandle == null) Debug.LogWarning("PlayerEquipment: RightHandle not assigned.");
            if (backHandle == null) Debug.LogWarning("PlayerEquipment: BackHandle not assigned.");
        }

        /* =============================================================
         *  Inventory events
         * ============================================================= */

        private void OnItemEquipped(EquipmentSlot slot, Item item)
        {
            // Items without a model are ignored, so the slot keeps whatever visual it already had.
            if (item?.data?.itemModel == null) return;

            Debug.Log($"PlayerEquipment: Equipando {item.data.itemName} no slot {slot}");

            // Slots not listed here get no visual.
            switch (slot)
            {
                case EquipmentSlot.PrimaryHand: EquipPrimaryItem(item); break;
                case EquipmentSlot.OffHand:     EquipShieldItem(item); break;
                case EquipmentSlot.Back:        EquipBackItem(item); break;
                case EquipmentSlot.Head:
                case EquipmentSlot.Chest:
                case EquipmentSlot.Legs:
                case EquipmentSlot.BootsGauntlets:
                    EquipArmor(slot, item);
                    break;
            }
        }

        /// <summary>
        /// The item argument is not used; the slot alone decides what is torn down.
        /// </summary>
        private void OnItemUnequipped(EquipmentSlot slot, Item item)
        {
            switch (slot)
            {
                case EquipmentSlot.PrimaryHand: UnequipPrimaryItem(); break;
                case EquipmentSlot.OffHand:     UnequipShieldItem(); break;
                case EquipmentSlot.Back:        UnequipBackItem(); break;
                case EquipmentSlot.Head:
                case EquipmentSlot.Chest:
                case EquipmentSlot.Legs:
                case EquipmentSlot.BootsGauntlets:
                    UnequipArmor(slot);
                    break;
            }
        }

        /* =============================================================
         *  Weapon / Shield
         * ============================================================= */

        // A two-handed weapon rides in the primary hand; its twin left handle
        // then rides along as a child of LeftHandle.
        private void EquipPrimaryItem(Item item)
        {
            // Needs the right socket even when the item will go on the left one.
            if (rightHandle == null) return;

            // Clearing first keeps at most one primary instance and one paired twin.
            UnequipPrimaryItem();

            // Off-hand weapons live on the left-hand socket — the same socket a
            // shield occupies.
            var handle = item.data.weaponCategory == WeaponCategory.OffHand && leftHandle != null
                ? leftHandle
                : rightHandle;

            primaryEquippedModel = Instantiate(item.data.itemModel, handle);
            ResetLocalTransform(primaryEquippedModel.transform);
            primaryReverseGrip = item.data.reverseGrip;

            // Ranged weapon models carry their own grip rotation.
            var ranged = primaryEquippedModel.GetComponent<RangedWeaponVisual>();
            // Overrides the identity rotation just set by ResetLocalTransform.
            if (ranged != null)
                primaryEquippedModel.transform.localRotation = ranged.GripRotation;

            // The twin starts as a child of the weapon model and is moved to LeftHandle only when
            // the hands are not resting.
            pairedLeftModel = GauntletPair.FindLeft(primaryEquippedModel.transform)?.gameObject;
            // While resting, the new weapon goes straight to the ground with its twin still under
            // it; AttachPairedLeft then runs later from RestoreHandModels.
            if (HandsResting)
                restingPrimary = RestOnGround(primaryEquippedModel, false);
            else
                AttachPairedLeft();
            // Re-run because the off-hand correction depends on the primary's reverse-grip flag,
            // which just changed.
            FitOffHandGrip();
        }

        private void AttachPairedLeft()
        {
            // Needs both sockets because the twin's rotation is derived from the two socket
            // rotations.
            if (pairedLeftModel == null || leftHandle == null || rightHandle == null) return;

            var left = pairedLeftModel.transform;
            // worldPositionStays is false, so the zeroed local pose below places the twin at the
            // socket itself.
            left.SetParent(leftHandle, false);
            left.localPosition = Vector3.zero;
            left.localRotation = OffHandGrip(leftHandle.localRotation, rightHandle.localRotation);
        }

        private void DetachPairedLeft()
        {
            // Parks the twin back under the weapon model at GauntletPair.RestOffset so it travels
            // with the weapon when that is set down or taken.
            if (pairedLeftModel == null || primaryEquippedModel == null) return;

            var left = pairedLeftModel.transform;
            left.SetParent(primaryEquippedModel.transform, false);
            left.localPosition = GauntletPair.RestOffset;
            left.localRotation = Quaternion.identity;
        }

        // Turns an off-hand weapon to match the main hand's grip, corrected for
        // reverse grips on either side.
        private void FitOffHandGrip()
        {
            // Shields keep the identity rotation from EquipShieldItem; only off-hand weapons are
            // turned.
            if (!offHandIsWeapon || shieldEquippedModel == null ||
                leftHandle == null || rightHandle == null) return;

            // With no primary weapon, the off-hand's own flag stands in for the main hand's in the
            // correction.
            var rotation = OffHandGrip(leftHandle.localRotation, rightHandle.localRotation)
                         * WeaponGrip.Correction(offHandReverseGrip,
                               primaryEquippedModel != null ? primaryReverseGrip : offHandReverseGrip);
            // While the model rests, the rotation is written into its record so RestoreModel
            // applies it on return, instead of turning the grounded model.
            if (HandsResting && restingShield != null)
            {
                restingShield.Rotation = rotation;
                return;
            }

            shieldEquippedModel.transform.localRotation = rotation;
        }

        // A shield — or an off-hand weapon — rides the left-hand socket.
        private void EquipShieldItem(Item item)
        {
            if (leftHandle == null) return;

            UnequipShieldItem();

            shieldEquippedModel = Instantiate(item.data.itemModel, leftHandle);
            ResetLocalTransform(shieldEquippedModel.transform);
            offHandIsWeapon = item.data.IsOffHandWeapon;
            offHandReverseGrip = item.data.reverseGrip;

            // Runs before the resting check so a resting record captures the fitted rotation.
            FitOffHandGrip();

            if (HandsResting)
                restingShield = RestOnGround(shieldEquippedModel, true);
        }

        // Rotation that mirrors a main-hand grip onto the left hand — the left
        // hand's correction inverted, transplanted as a rotation between the
        // hand bones.
        public static Quaternion OffHandGrip(Quaternion leftHandle, Quaternion rightHandle) =>
            Quaternion.Inverse(leftHandle) * rightHandle;

        private void EquipBackItem(Item item)
        {
            // Back items need no grip fitting; the model sits at the back socket's origin.
            if (backHandle == null) return;
            UnequipBackItem();

            backEquippedModel = Instantiate(item.data.itemModel, backHandle);
            ResetLocalTransform(backEquippedModel.transform);
        }

        private void UnequipPrimaryItem()
        {
            // Restoring first puts a resting or taken model back under its socket before it is
            // destroyed, and the record is then dropped so a later RestoreHandModels ignores it.
            RestoreModel(restingPrimary);
            restingPrimary = null;
            // The twin is destroyed on its own because while attached it lives under LeftHandle,
            // outside the weapon's hierarchy.
            if (pairedLeftModel != null) Destroy(pairedLeftModel);
            pairedLeftModel = null;
            if (primaryEquippedModel != null) Destroy(primaryEquippedModel);
            primaryEquippedModel = null;
        }

        private void UnequipShieldItem()
        {
            RestoreModel(restingShield);
            restingShield = null;
            if (shieldEquippedModel != null) Destroy(shieldEquippedModel);
            shieldEquippedModel = null;
            // Reset so OffHandModel reports null until the next off-hand equip.
            offHandIsWeapon = false;
        }

        private void UnequipBackItem()
        {
            if (backEquippedModel != null) Destroy(backEquippedModel);
        }

        // Shows or hides every renderer under the hand sockets.
        public void SetHandModelsVisible(bool visible)
        {
            // Reaches inactive renderers too and anything else parented under the sockets, such as
            // the paired twin; models resting or taken are not under a socket and keep their
            // state.
            foreach (var handle in new[] { leftHandle, rightHandle })
            {
                if (handle == null) continue;
                foreach (var renderer in handle.GetComponentsInChildren<Renderer>(true))
                    renderer.enabled = visible;
            }
        }

        // Sets both hand models down on the ground beside the player until
        // RestoreHandModels puts them back.
        public void RestHandModels()
        {
            // A second call while resting does nothing, so the socket poses recorded by the first
            // call are kept.
            if (HandsResting) return;
            HandsResting = true;
            // Detached first so the twin moves to the ground with the primary model.
            DetachPairedLeft();

            // Either call returns null when its model is absent.
            restingPrimary = RestOnGround(primaryEquippedModel, false);
            restingShield = RestOnGround(shieldEquippedModel, true);
        }

        // Hands one of the hand models — left or right — over to the caller,
        // unparented; null when it is absent or already resting. The model comes
        // back with RestoreHandModels.
        public Transform TakeHandModel(bool left)
        {
            var model = left ? shieldEquippedModel : primaryEquippedModel;
            // A model already resting or taken has a record and is refused.
            if (model == null || (left ? restingShield : restingPrimary) != null) return null;

            // Marks the hands as resting even though only one model leaves; the other stays on its
            // socket until RestoreHandModels.
            HandsResting = true;
            if (!left) DetachPairedLeft();
            var modelTransform = model.transform;
            var rest = new RestingModel
            {
                Model = modelTransform,
                Parent = modelTransform.parent,
                Position = modelTransform.localPosition,
                Rotation = modelTransform.localRotation,
                Scale = modelTransform.localScale,
                Ranged = model.GetComponent<RangedWeaponVisual>()
            };
            // Ranged visuals are cancelled and switched off while away; RestoreModel turns them
            // back to the enabled state recorded here.
            if (rest.Ranged != null)
            {
                rest.RangedEnabled = rest.Ranged.enabled;
                rest.Ranged.Cancel();
                rest.Ranged.enabled = false;
            }
            if (left) restingShield = rest; else restingPrimary = rest;
            // Keeps its world pose, so the caller receives it where it stood on the socket.
            modelTransform.SetParent(null, true);

            return modelTransform;
        }

        // A model leaning against a wall at its marker: its longest axis stood
        // upright along the marker, tilted back from there. World space; parent
        // under the marker to keep it attached.
        public static void LeanPose(Transform model, Transform marker, float tilt,
            out Vector3 position, out Quaternion rotation)
        {
            // Maps index 0, 1, 2 to the local x, y, z unit axis.
            static Vector3 Axis(int index) =>
                index == 0 ? Vector3.right : index == 1 ? Vector3.up : Vector3.forward;

            // Only active meshes count, measured in the model's own space and then scaled by its
            // lossy scale to get world-sized extents.
            var bounds = ModelBounds(
                model.GetComponentsInChildren<MeshFilter>(false), model);
            var size = Vector3.Scale(bounds.size, model.lossyScale);

            // `longest` takes the index of the smallest extent and `shortest` that of the largest,
            // x winning ties. For size (0.1, 1.2, 0.05), `longest` is 2 and `shortest` is 1; for a
            // cube both start at 0 and the tie-break below moves `shortest` to 1.
            int longest = size.x <= size.y && size.x <= size.z ? 0 : size.y <= size.z ? 1 : 2;
            int shortest = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
            if (shortest == longest) shortest = (longest + 1) % 3;

            // The marker's frame tipped back by tilt degrees about its own X axis.
            var wall = marker.rotation * Quaternion.Euler(-tilt, 0f, 0f);
            // Maps the `longest` axis onto the wall frame's forward and the `shortest` one onto
            // its up, so in the example above the model's 1.2 span stands along the wall's up.
            rotation = wall * Quaternion.Inverse(
                Quaternion.LookRotation(Axis(longest), Axis(shortest)));

            // Subtracting the rotated, scaled bounds centre puts the box centre on the marker;
            // adding the half-span along the up axis then lifts it so the box's lower end sits at
            // the marker.
            var center = rotation * Vector3.Scale(bounds.center, model.lossyScale);
            float depth = Mathf.Abs(Vector3.Dot(Axis(shortest), Vector3.Scale(bounds.extents, model.lossyScale)));
            position = marker.position - center + wall * Vector3.up * depth;
        }

        /// <summary>
        /// With nothing resting this only clears HandsResting and re-seats the twin, which is why
        /// OnDisable can call it unconditionally.
        /// </summary>
        public void RestoreHandModels()
        {
            RestoreModel(restingPrimary);
            RestoreModel(restingShield);
            restingPrimary = restingShield = null;
            HandsResting = false;
            // Runs after the primary is back under its socket, moving the twin from the weapon to
            // LeftHandle again.
            AttachPairedLeft();
        }

        private static void RestoreModel(RestingModel rest)
        {
            // A null record, or one whose model has been destroyed, is a no-op.
            if (rest?.Model == null) return;

            // Reparents without keeping the world pose, then writes back the local pose recorded
            // when the model left, so the socket's current placement decides where it reappears.
            rest.Model.SetParent(rest.Parent, false);
            rest.Model.localPosition = rest.Position;
            rest.Model.localRotation = rest.Rotation;
            rest.Model.localScale = rest.Scale;
            if (rest.Ranged != null) rest.Ranged.enabled = rest.RangedEnabled;
        }

        // Lays a hand model on the ground beside the player. A ray is cast down
        // from a point at the player's side; the nearest hit that is neither the
        // player nor the model itself gives the ground point and its normal, and
        // the model lies flat along it, its longest axis pointing the player's
        // forward. With no hit it lies at the drop point on a flat up normal.
        private RestingModel RestOnGround(GameObject model, bool left)
        {
            // Returns null for a missing model, which callers store as not resting.
            if (model == null) return null;

            var tr = model.transform;
            var rest = new RestingModel
            {
                Model = tr,
                Parent = tr.parent,
                Position = tr.localPosition,
                Rotation = tr.localRotation,
                Scale = tr.localScale,
                Ranged = model.GetComponent<RangedWeaponVisual>()
            };
            if (rest.Ranged != null)
            {
                rest.RangedEnabled = rest.Ranged.enabled;
                rest.Ranged.Cancel();
                rest.Ranged.enabled = false;
            }

            // Measured in the model's own space: the longest extent plays the
            // forward, the one least spanned the up axis.
            var filters = model.GetComponentsInChildren<MeshFilter>();
            // The model is its own root here, so the bounds are in its local space regardless of
            // where it stands now.
            var bounds = ModelBounds(filters, tr);
            var size = bounds.size;
            static Vector3 Axis(int index) =>
                index == 0 ? Vector3.right : index == 1 ? Vector3.up : Vector3.forward;
            // Same index selection as LeanPose: `longest` holds the smallest extent's index and
            // `shortest` the largest's.
            int longest = size.x <= size.y && size.x <= size.z ? 0 : size.y <= size.z ? 1 : 2;
            int shortest = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
            if (shortest == longest) shortest = (longest + 1) % 3;

            // The player's vertical scale sizes both the ray and the clearance, so a scaled-up
            // player searches further.
            float scale = transform.lossyScale.y;

            // Out to the matching side and a little forward; after the drop,
            // wherever the ray found the ground is where it lies.
            var drop = transform.TransformPoint(
                new Vector3(left ? -0.34f : 0.34f, 0f, 0.23f));
            // The flat up normal and the unmoved drop point stand when the ray hits nothing.
            var normal = Vector3.up;
            float nearest = float.MaxValue;
            // The ray starts one scaled unit above the drop point and reaches one below it,
            // ignoring triggers.
            foreach (var hit in Physics.RaycastAll(drop + Vector3.up * scale,
                         Vector3.down, 2f * scale, ~0, QueryTriggerInteraction.Ignore))
            {
                // Hits on the player's own colliders or on the model's are skipped; among the rest
                // only the closest counts.
                if (hit.transform.IsChildOf(transform)) continue;
                if (hit.transform.IsChildOf(tr)) continue;
                if (hit.distance >= nearest) continue;
                nearest = hit.distance;
                drop = hit.point;
                normal = hit.normal;
            }

            // Player facing projected onto the ground; if the player faces along the normal the
            // projection collapses and the player's right is used instead.
            var forward = Vector3.ProjectOnPlane(transform.forward, normal).normalized;
            if (forward.sqrMagnitude < 0.01f)
                forward = Vector3.ProjectOnPlane(transform.right, normal).normalized;

            // Unparented with its world pose kept, so the model no longer follows the player.
            tr.SetParent(null, true);
            // The inverse LookRotation sends the `shortest` axis (largest extent) to the projected
            // forward and the `longest` axis (smallest extent) to the ground normal, so the model
            // lies flat with its long side pointing ahead of the player.
            tr.SetPositionAndRotation(drop, Quaternion.LookRotation(forward, normal)
                * Quaternion.Inverse(Quaternion.LookRotation(Axis(shortest), Axis(longest))));

            // Move the model's centre onto the ray's hit.
            var centre = tr.TransformPoint(bounds.center);
            tr.position += drop - centre;

            // Then lift it so its lowest mesh-bound corner rests just above the
            // ground.
            float lowest = float.MaxValue;
            // Same mesh corners as ModelBounds, but measured as heights along the normal above the
            // plane through the hit point.
            foreach (var filter in filters)
            {
                if (filter.sharedMesh == null) continue;
                var meshBounds = filter.sharedMesh.bounds;
                for (int c = 0; c < 8; c++)
                {
                    var corner = new Vector3(
                        (c & 1) == 0 ? meshBounds.min.x : meshBounds.max.x,
                        (c & 2) == 0 ? meshBounds.min.y : meshBounds.max.y,
                        (c & 4) == 0 ? meshBounds.min.z : meshBounds.max.z);
                    lowest = Mathf.Min(lowest, Vector3.Dot(
                        filter.transform.TransformPoint(corner) - drop, normal));
                }
            }
            // With no meshes the model stays centred on the hit. Otherwise it moves so its lowest
            // corner ends 0.002 scaled units above the plane: a lowest corner at −0.05 with scale
            // 1 gives a 0.052 lift.
            if (lowest != float.MaxValue)
                tr.position += normal * (0.002f * scale - lowest);

            return rest;
        }

        // A model's bounds around its root: the union of its meshes' corners,
        // taken through their own world transforms into the root's space.
        private static Bounds ModelBounds(MeshFilter[] filters, Transform root)
        {
            // With no usable mesh the result stays default: zero centre and zero size.
            var bounds = default(Bounds);
            // The first corner seeds a zero-size box; later corners grow it.
            bool first = false;
            foreach (var filter in filters)
            {
                if (filter.sharedMesh == null) continue;
                var b = filter.sharedMesh.bounds;
                for (int c = 0; c < 8; c++)
                {
                    var corner = new Vector3(
                        (c & 1) == 0 ? b.min.x : b.max.x,
                        (c & 2) == 0 ? b.min.y : b.max.y,
                        (c & 4) == 0 ? b.min.z : b.max.z);
                    // Going through each filter's world transform places child meshes with their
                    // own offsets correctly in the root's space; all eight corners are used
                    // because a child's box can be rotated relative to the root.
                    var point = root.InverseTransformPoint(
                        filter.transform.TransformPoint(corner));
                    if (!first)
                    {
                        bounds = new Bounds(point, Vector3.zero);
                        first = true;
                    }
                    else
                        bounds.Encapsulate(point);
                }
            }
            return bounds;
        }

        /* =============================================================
         *  Armor
         * ============================================================= */

        private void EquipArmor(EquipmentSlot slot, Item item)
        {
            // Clearing first releases this slot's hidden renderers and destroys its old pieces
            // before the new piece counts its own.
            UnequipArmor(slot);

            // Temporary copy of the prefab, read for coverage and structure and then destroyed;
            // only the _visual copies stay.
            var tempInstance = Instantiate(item.data.itemModel);
            // Without ArmorCoverage the piece hides nothing and no coveredBody entry is made for
            // the slot.
            if (tempInstance.TryGetComponent<ArmorCoverage>(out var coverage))
            {
                var covered = new List<Renderer>();
                foreach (var boneName in coverage.bones)
                {
                    // Bone names missing from the rig are skipped.
                    var bone = FindBoneInPlayerHierarchy(boneName);
                    if (bone == null) continue;

                    foreach (var renderer in bone.GetComponentsInChildren<Renderer>(true))
                    {
                        // Each renderer's hidden once, however many of its
                        // pieces are worn; the count unwinds them one by one.
                        if (covered.Contains(renderer)) continue;
                        covered.Add(renderer);

                        // The local `coverage` shadows the field, hence this.coverage. A renderer
                        // already hidden by another slot gains a count and keeps the visibility
                        // recorded first; a new one records its current enabled state. Example:
                        // Chest and Legs both cover a renderer, count 2; removing Chest leaves 1
                        // and it stays hidden.
                        if (this.coverage.TryGetValue(renderer, out var held))
                            this.coverage[renderer] = (held.Count + 1, held.Visible);
                        else
                            this.coverage[renderer] = (1, renderer.enabled);
                        renderer.enabled = false;
                    }
                }
                coveredBody[slot] = covered;
            }

            tempInstance.transform.position = Vector3.zero;
            tempInstance.transform.rotation = Quaternion.identity;
            tempInstance.transform.localScale = Vector3.one;

            var attachedParts = new List<GameObject>();
            // A null starting bone makes the root part look up its bone anywhere in the rig.
            AttachArmorPartsRecursive(tempInstance.transform, null, attachedParts);

            armorVisuals[slot] = attachedParts;
            Destroy(tempInstance);
        }

        private void UnequipArmor(EquipmentSlot slot)
        {
            // Each renderer this slot hid gives up one count; the last count restores the enabled
            // state recorded before any armor hid it.
            if (coveredBody.TryGetValue(slot, out var covered))
            {
                foreach (var renderer in covered)
                {
                    // Renderers destroyed since they were hidden are skipped.
                    if (renderer == null) continue;
                    if (!coverage.TryGetValue(renderer, out var held)) continue;

                    if (held.Count > 1)
                        coverage[renderer] = (held.Count - 1, held.Visible);
                    else
                    {
                        renderer.enabled = held.Visible;
                        coverage.Remove(renderer);
                    }
                }
                coveredBody.Remove(slot);
            }

            // Non-armor slots have no list and stop here.
            if (!armorVisuals.ContainsKey(slot)) return;

            foreach (var visual in armorVisuals[slot])
                if (visual != null) Destroy(visual);

            armorVisuals[slot].Clear();
        }

        private void AttachArmorPartsRecursive(
            Transform armorPart,
            Transform currentPlayerBone,
            List<GameObject> attachedParts)
        {
            // The bone this part's visual and its children attach under; stays null when no bone
            // is found at the root level.
            Transform playerBonePosition = null;

            // Top-level parts, and children of parts that found no bone, search the whole rig by
            // name.
            if (currentPlayerBone == null)
            {
                playerBonePosition = FindBoneInPlayerHierarchy(armorPart.name);
                if (playerBonePosition != null)
                    Debug.Log($"[PlayerEquipment] Bone raiz '{armorPart.name}' encontrado no player");
            }
            else
            {
                // Below a found bone only its direct children are matched; on a miss the part
                // stays with the parent's bone, so nested sub-parts of one bone share it.
                var childBone = FindDirectChildBone(currentPlayerBone, armorPart.name);
                if (childBone != null)
                {
                    playerBonePosition = childBone;
                    Debug.Log($"[PlayerEquipment] Child bone '{armorPart.name}' encontrado em '{currentPlayerBone.name}'");
                }
                else playerBonePosition = currentPlayerBone;
            }

            // Children are handled before this part's own visual, so their copies enter
            // attachedParts first.
            foreach (Transform child in armorPart)
                AttachArmorPartsRecursive(child, playerBonePosition, attachedParts);

            if (HasVisualComponent(armorPart))
            {
                if (playerBonePosition != null)
                {
                    var newVisual = new GameObject(armorPart.name + "_visual");
                    newVisual.transform.SetParent(playerBonePosition, false);

                    CopyVisualComponents(armorPart, newVisual.transform);

                    // A part named like its bone sits exactly on it; any other part keeps its pose
                    // relative to its parent in the prefab, now applied relative to the bone.
                    if (armorPart.name == playerBonePosition.name)
                    {
                        ResetLocalTransform(newVisual.transform);
                        Debug.Log($"[PlayerEquipment] Visual '{armorPart.name}' centralizado no bone '{playerBonePosition.name}'");
                    }
                    else
                    {
                        newVisual.transform.localPosition = armorPart.localPosition;
                        newVisual.transform.localRotation = armorPart.localRotation;
                        newVisual.transform.localScale = armorPart.localScale;
                        Debug.Log($"[PlayerEquipment] Visual '{armorPart.name}' anexado ao bone '{playerBonePosition.name}' " +
                                  $"(localPos: {newVisual.transform.localPosition}, localRot: {newVisual.transform.localEulerAngles})");
                    }

                    attachedParts.Add(newVisual);
                }
                else
                {
                    Debug.LogWarning($"[PlayerEquipment] Visual '{armorPart.name}' não pôde ser anexado - nenhum bone de contexto disponível");
                }
            }
        }

        /// <summary>
        /// Depth-first over the rig root and every descendant, inactive ones included; the first
        /// name match wins, so duplicate names resolve to the earliest in that order. The whole
        /// hierarchy is gathered on every call.
        /// </summary>
        private Transform FindBoneInPlayerHierarchy(string boneName)
        {
            foreach (var t in characterRigRoot.GetComponentsInChildren<Transform>(true))
                if (t.name == boneName) return t;
            return null;
        }

        /// <summary>
        /// Only immediate children are compared; the first name match wins.
        /// </summary>
        private Transform FindDirectChildBone(Transform parent, string childName)
        {
            foreach (Transform child in parent)
                if (child.name == childName) return child;
            return null;
        }

        /// <summary>
        /// A MeshFilter alone is enough to count, even without a renderer.
        /// </summary>
        private bool HasVisualComponent(Transform t) =>
            t.GetComponent<MeshFilter>() != null ||
            t.GetComponent<SkinnedMeshRenderer>() != null ||
            t.GetComponent<MeshRenderer>() != null ||
            t.GetComponent<SpriteRenderer>() != null;

        /// <summary>
        /// Copies shared mesh and material references rather than duplicating assets; each
        /// component type present on the source is added once to the destination, and the `is var`
        /// patterns only bind the added component.
        /// </summary>
        private void CopyVisualComponents(Transform source, Transform destination)
        {
            var srcMeshFilter = source.GetComponent<MeshFilter>();
            if (srcMeshFilter != null && destination.gameObject.AddComponent<MeshFilter>() is var dstMeshFilter)
                dstMeshFilter.sharedMesh = srcMeshFilter.sharedMesh;

            var srcMeshRenderer = source.GetComponent<MeshRenderer>();
            if (srcMeshRenderer != null && destination.gameObject.AddComponent<MeshRenderer>() is var dstMeshRenderer)
                dstMeshRenderer.sharedMaterials = srcMeshRenderer.sharedMaterials;

            var srcSkinnedMeshRenderer = source.GetComponent<SkinnedMeshRenderer>();
            if (srcSkinnedMeshRenderer != null && destination.gameObject.AddComponent<SkinnedMeshRenderer>() is var dstSkinnedMeshRenderer)
            {
                dstSkinnedMeshRenderer.sharedMesh = srcSkinnedMeshRenderer.sharedMesh;
                dstSkinnedMeshRenderer.sharedMaterials = srcSkinnedMeshRenderer.sharedMaterials;
            }

            var srcSpriteRenderer = source.GetComponent<SpriteRenderer>();
            if (srcSpriteRenderer != null && destination.gameObject.AddComponent<SpriteRenderer>() is var dstSpriteRenderer)
            {
                dstSpriteRenderer.sprite = srcSpriteRenderer.sprite;
                dstSpriteRenderer.material = srcSpriteRenderer.material;
                dstSpriteRenderer.color = srcSpriteRenderer.color;
                dstSpriteRenderer.sortingLayerID = srcSpriteRenderer.sortingLayerID;
                dstSpriteRenderer.sortingOrder = srcSpriteRenderer.sortingOrder;
            }
        }

        private void UpdateVisualEquipment()
        {
            // Returns quietly when the inventory is not ready.
            if (InventoryManager.Instance?.Equipment == null) return;

            // Null values unequip their slot, so slots emptied while unsubscribed are cleared too.
            foreach (var kvp in InventoryManager.Instance.Equipment.GetAllEquippedItems())
                if (kvp.Value != null) OnItemEquipped(kvp.Key, kvp.Value);
                else OnItemUnequipped(kvp.Key, null);
        }

        // The pieces currently worn in an armor slot — empty for bare flesh.
        public IReadOnlyList<GameObject> ArmorParts(EquipmentSlot slot) =>
            armorVisuals.TryGetValue(slot, out var parts) ? parts : Array.Empty<GameObject>();

        /// <summary>
        /// Public entry for a full replay of the equipped set.
        /// </summary>
        public void RefreshVisualEquipment() => UpdateVisualEquipment();

        /* =============================================================
         *  Helpers
         * ============================================================= */

        private static void ResetLocalTransform(Transform t)
        {
            t.localPosition = Vector3.zero;
            t.localRotation = Quaternion.identity;
            t.localScale = Vector3.one;
        }

        /// <summary>
        /// Snapshot of a hand model's socket pose, taken when it leaves for the ground or a caller;
        /// RestoreModel reads it back.
        /// </summary>
        private sealed class RestingModel
        {
            public Transform Model;
            /// <summary>
            /// Parent to return to; the pose fields are local to it.
            /// </summary>
            public Transform Parent;
            public Vector3 Position;
            public Vector3 Scale;
            public Quaternion Rotation;
            public RangedWeaponVisual Ranged;
            /// <summary>
            /// Whether the ranged visual was enabled before it was switched off.
            /// </summary>
            public bool RangedEnabled;
        }
    }
}
