/*
 * Test helper that instantiates a world-item prefab at its own position plus an offset and fills
 * it with the assigned Item or, failing that, a random definition from ItemDatabase. It runs
 * automatically on Start when spawnOnStart is set, or on demand.
 */
using UnityEngine;

namespace Assets.Project.Items.Scripts
{
    public class SpawnWorldItemForTest : MonoBehaviour
    {
        public GameObject worldItemPrefab;
        public Item item;
        public Vector3 offset = Vector3.zero;
        public bool spawnOnStart = true;

        private void Start()
        {
            if (spawnOnStart) SpawnNow();
        }

        /// <summary>
        /// Also callable from the component's context menu in the inspector.
        /// </summary>
        [ContextMenu("SpawnNow")]
        public void SpawnNow()
        {
            if (worldItemPrefab == null)
            {
                Debug.LogError("Assign worldItemPrefab in inspector.");
                return;
            }

            Vector3 pos = transform.position + offset;
            GameObject go = Instantiate(worldItemPrefab, pos, Quaternion.identity);
            WorldItem wi = go.GetComponent<WorldItem>();
            if (wi == null)
            {
                Debug.LogWarning("Prefab não tem WorldItem.");
                return;
            }

            if (item != null)
            {
                // An assigned item takes priority, and the return skips the random fallback.
                wi.Initialize(item);
                return;
            }

            // fallback: random item from database
            var db = ItemDatabase.Instance;
            if (db != null)
            {
                var list = db.GetAllItems();
                if (list != null && list.Count > 0)
                {
                    // The int overload of Random.Range excludes its upper bound, so the index
                    // stays within 0..Count-1.
                    ItemData def = list[UnityEngine.Random.Range(0, list.Count)];
                    if (def != null)
                    {
                        Item randItem = def.CreateItem(1);
                        // If no database, no definitions or no created item is available, the
                        // spawned object is left uninitialised.
                        if (randItem != null)
                            wi.Initialize(randItem);
                    }
                }
            }
        }
    }
}
