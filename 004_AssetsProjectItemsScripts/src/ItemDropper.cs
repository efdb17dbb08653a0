/*
 * Drops items into the world at this object: from a player container by index, from an equipment
 * slot, or newly created from an ItemData. Each public method first checks
 * InventoryManager.Instance, then computes a position and a direction and passes both to
 * InventoryManager, which performs the removal or spawning. Position is dropPoint or half a unit
 * above the transform. Direction is the transform's forward or the normalized custom direction,
 * optionally rotated by a random spread. OnDrawGizmos previews the same position and direction in
 * the scene view.
 */
using UnityEngine;
using Assets.Project.Items.Scripts.Inventory;

namespace Assets.Project.Items.Scripts
{
    public class ItemDropper : MonoBehaviour
    {
        [Header("Drop Settings")]
        [SerializeField] private Transform dropPoint;
        [SerializeField] private bool usePlayerForward = true;
        /// <summary>
        /// Normalized when used, so only its direction matters; a zero vector stays zero after
        /// Unity's normalization.
        /// </summary>
        [SerializeField] private Vector3 customDropDirection = Vector3.forward;
        [SerializeField] private bool applyRandomSpread = true;
        /// <summary>
        /// Degrees, drawn separately for the X and Y rotation; 15 allows up to ±15° on each axis at
        /// the same time.
        /// </summary>
        [SerializeField] private float spreadAngle = 15f;

        /// <summary>
        /// The default containerId targets the player backpack; a missing manager or container logs
        /// an error and drops nothing.
        /// </summary>
        public void DropItem(int containerIndex, string containerId = "player_backpack")
        {
            if (InventoryManager.Instance == null)
            {
                Debug.LogError("ItemDropper: InventoryManager not found!");
                return;
            }

            IContainer container = InventoryManager.Instance.GetContainer(containerId);
            if (container == null)
            {
                Debug.LogError($"ItemDropper: Container '{containerId}' not found!");
                return;
            }

            // Both values are computed on every call, so each drop gets a fresh random spread.
            Vector3 dropPosition = GetDropPosition();
            Vector3 dropDirection = GetDropDirection();

            InventoryManager.Instance.DropItemFromContainer(container, containerIndex, dropPosition, dropDirection);
        }

        /// <summary>
        /// No container lookup here; the slot goes straight to InventoryManager, which decides what
        /// is dropped.
        /// </summary>
        public void DropEquippedItem(EquipmentSlot slot)
        {
            if (InventoryManager.Instance == null)
            {
                Debug.LogError("ItemDropper: InventoryManager not found!");
                return;
            }

            Vector3 dropPosition = GetDropPosition();
            Vector3 dropDirection = GetDropDirection();

            InventoryManager.Instance.DropEquippedItem(slot, dropPosition, dropDirection);
        }

        public void DropNewItem(ItemData itemData, int quantity = 1)
        {
            if (InventoryManager.Instance == null || itemData == null)
            {
                Debug.LogError("ItemDropper: InventoryManager or ItemData is null!");
                return;
            }

            // A new Item is built from the asset, so nothing is taken from any inventory.
            Item item = itemData.CreateItem(quantity);
            Vector3 dropPosition = GetDropPosition();
            Vector3 dropDirection = GetDropDirection();

            InventoryManager.Instance.DropItemInWorld(item, dropPosition, dropDirection);
        }

        private Vector3 GetDropPosition()
        {
            if (dropPoint != null)
                return dropPoint.position;

            // Uses transform.up, so the half-unit offset follows this object's tilt rather than
            // world up.
            return transform.position + transform.up * 0.5f;
        }

        private Vector3 GetDropDirection()
        {
            Vector3 direction;

            if (usePlayerForward)
                direction = transform.forward;
            else
                direction = customDropDirection.normalized;

            if (applyRandomSpread)
                direction = ApplyRandomSpread(direction);

            return direction;
        }

        /// <summary>
        /// Example with spreadAngle 15: X might draw -8 and Y 12, tilting the direction 8° on one
        /// axis and 12° on the other in a single rotation.
        /// </summary>
        private Vector3 ApplyRandomSpread(Vector3 direction)
        {
            float randomX = Random.Range(-spreadAngle, spreadAngle);
            float randomY = Random.Range(-spreadAngle, spreadAngle);

            Quaternion spread = Quaternion.Euler(randomX, randomY, 0f);
            return spread * direction;
        }

        /// <summary>
        /// The four outer rays show each axis at its extreme alone, not the corner cases where both
        /// axes spread at once; the centre ray is the unspread direction.
        /// </summary>
        private void OnDrawGizmos()
        {
            Vector3 dropPos = GetDropPosition();
            Vector3 dropDir = usePlayerForward ? transform.forward : customDropDirection.normalized;

            Gizmos.color = Color.cyan;
            Gizmos.DrawWireSphere(dropPos, 0.1f);

            Gizmos.color = Color.yellow;
            Gizmos.DrawRay(dropPos, dropDir * 2f);

            if (applyRandomSpread)
            {
                Gizmos.color = new Color(1f, 1f, 0f, 0.3f);
                Vector3 left = Quaternion.Euler(0f, -spreadAngle, 0f) * dropDir;
                Vector3 right = Quaternion.Euler(0f, spreadAngle, 0f) * dropDir;
                Vector3 up = Quaternion.Euler(-spreadAngle, 0f, 0f) * dropDir;
                Vector3 down = Quaternion.Euler(spreadAngle, 0f, 0f) * dropDir;

                Gizmos.DrawRay(dropPos, left * 2f);
                Gizmos.DrawRay(dropPos, right * 2f);
                Gizmos.DrawRay(dropPos, up * 2f);
                Gizmos.DrawRay(dropPos, down * 2f);
            }
        }

        /// <summary>
        /// Drops slot 0 of the default backpack; with no InventoryManager instance it only logs an
        /// error.
        /// </summary>
        [ContextMenu("Test Drop Item")]
        private void TestDropItem()
        {
            DropItem(0);
        }
    }
}
