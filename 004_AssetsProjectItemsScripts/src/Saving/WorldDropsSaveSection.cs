/*
 * Persists runtime drops, meaning loot bags and items dropped at runtime, per scene through
 * SaveService. ByScene holds the last captured drops for each scene name; OrphansByScene holds
 * drops whose items could not be recreated on the last spawn. Capture rebuilds the entries of open
 * gameplay scenes from live objects plus orphans and writes only non-empty scenes. Restore
 * replaces both maps from the JSON, then respawns drops for the active scene. A scene counts as
 * gameplay only when it contains the InventoryManager instance.
 */
using System;
using System.Collections.Generic;
using Assets.Project.Core.Scripts.Modding;
using Assets.Project.Core.Scripts.Saving;
using Assets.Project.Items.Scripts.Loot;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Assets.Project.Items.Scripts.Saving
{
    /// <summary>
    /// Um item jogado no chão — avulso (vira <see cref="WorldItem"/>) ou parte de uma bag.
    /// Guarda também os ids instanciados, quantidade, durabilidade e reforço de cada item.
    /// </summary>
    [Serializable]
    public class DropSaveData
    {
        /// <summary>
        /// The two values of kind. The default is Bag, so JSON without "kind" restores as a bag.
        /// </summary>
        public const string Bag = "bag";
        public const string Item = "item";

        /// <summary>
        /// World position plus yaw. Item drops captured below set only x, y and z, leaving yaw at
        /// 0.
        /// </summary>
        public float x;
        public float y;
        public float z;
        public float yaw;

        /// <summary>
        /// title and lifeLeft are passed through to LootBag.Restore and carried over into orphan
        /// copies; item drops leave them at their defaults.
        /// </summary>
        public string title;
        public float lifeLeft;

        public string kind = Bag;

        public List<ItemSaveData> items = new List<ItemSaveData>();
    }

    /// <summary>
    /// O que está no chão, por cena.
    ///
    /// Mantém por cena em vez de uma lista única.
    ///
    /// Itens cujo mod sumiu são preservados por cena no restore: o gameplay continua
    /// sem eles (estado real), mas o arquivo mantém e devolve quando o mod voltar.
    /// </summary>
    public sealed class WorldDropsSaveSection : ISaveSection
    {
        public const string SectionKey = "core:world_drops";

        /// <summary>
        /// Static and keyed by scene name, so the state outlives any single section instance.
        /// Scenes that are not open keep their last captured list across captures.
        /// </summary>
        private static readonly Dictionary<string, List<DropSaveData>> ByScene = new Dictionary<string, List<DropSaveData>>();
        /// <summary>
        /// Cleared for a scene each time SpawnFor runs there, then refilled with that spawn's
        /// failures.
        /// </summary>
        private static readonly Dictionary<string, List<DropSaveData>> OrphansByScene = new Dictionary<string, List<DropSaveData>>();

        public string Key => SectionKey;
        public int RestoreOrder => 20;

        /// <summary>
        /// Clearing at SubsystemRegistration keeps drops from a previous play session from leaking
        /// in when statics are not reset between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            ByScene.Clear();
            OrphansByScene.Clear();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void RegisterSection() => SaveService.Register(new WorldDropsSaveSection());

        /// <summary>Quantos drops a cena tinha na última captura.</summary>
        public static int StoredCount(string scene) => ByScene.TryGetValue(scene ?? string.Empty, out List<DropSaveData> drops) ? drops.Count : 0;

        public JToken Capture()
        {
            // 1. zera o que era nosso nas cenas abertas; a *pertença* usa a cena do componente.
            var scratch = new Dictionary<string, List<DropSaveData>>();
            // Only loaded gameplay scenes get a fresh list. Other scenes' ByScene entries are left
            // exactly as they were.
            for (int index = 0; index < SceneManager.sceneCount; index++)
            {
                Scene scene = SceneManager.GetSceneAt(index);
                if (scene.isLoaded && IsGameplay(scene))
                    scratch[scene.name] = new List<DropSaveData>();
            }

            // 2. fotografa o mundo.
            foreach (LootBag bag in UnityEngine.Object.FindObjectsByType<LootBag>(FindObjectsInactive.Exclude))
                if (scratch.TryGetValue(bag.gameObject.scene.name, out List<DropSaveData> bagDrops) && bag.TryCapture(out DropSaveData bagState))
                    bagDrops.Add(bagState);
            // Runtime-dropped items that can currently be interacted with are saved, one item per
            // drop at index 0. Bags above are saved only when TryCapture succeeds.
            foreach (WorldItem item in UnityEngine.Object.FindObjectsByType<WorldItem>(FindObjectsInactive.Exclude))
                if (scratch.TryGetValue(item.gameObject.scene.name, out List<DropSaveData> itemDrops) && item.DroppedAtRuntime && item.CanInteract())
                    itemDrops.Add(new DropSaveData
                    {
                        kind = DropSaveData.Item,
                        x = item.transform.position.x,
                        y = item.transform.position.y,
                        z = item.transform.position.z,
                        items = new List<ItemSaveData> { ToData(item.ItemInstance, 0) },
                    });

            // 3. cena aberta sem nada vivo passou a valer "vazia" — exceto os órfãos.
            foreach (KeyValuePair<string, List<DropSaveData>> entry in scratch)
                if (OrphansByScene.TryGetValue(entry.Key, out List<DropSaveData> orphans))
                    entry.Value.AddRange(orphans);

            // 4. só guarda cenas com conteúdo.
            foreach (KeyValuePair<string, List<DropSaveData>> entry in scratch)
                ByScene[entry.Key] = entry.Value;

            // Empty lists stay in ByScene, which is why StoredCount returns 0 for them, but they
            // are omitted from the JSON.
            var section = new JObject();
            foreach (KeyValuePair<string, List<DropSaveData>> entry in ByScene)
                if (entry.Value.Count > 0)
                    section[entry.Key] = Newtonsoft.Json.Linq.JArray.FromObject(entry.Value);
            return section;
        }

        public void Restore(JToken data)
        {
            // Both maps are emptied first, so scenes absent from data end up with no drops. A null
            // or empty list is skipped, and data that is not an object leaves everything empty.
            ByScene.Clear();
            OrphansByScene.Clear();
            if (data is JObject section)
                foreach (KeyValuePair<string, JToken> entry in section)
                {
                    List<DropSaveData> loaded = entry.Value?.ToObject<List<DropSaveData>>();
                    if (loaded != null && loaded.Count > 0)
                        ByScene[entry.Key] = loaded;
                }

            // a cena já aberta.
            SpawnFor(SceneManager.GetActiveScene());
        }

        public void ResetToDefault()
        {
            ByScene.Clear();
            OrphansByScene.Clear();
            // Only the active scene's live objects are removed; other loaded scenes keep theirs
            // until their own capture or spawn.
            ClearLiveDrops(SceneManager.GetActiveScene());
        }

        private static void ClearLiveDrops(Scene scene)
        {
            // An invalid or non-gameplay scene is left untouched.
            if (!scene.IsValid() || !IsGameplay(scene))
                return;
            foreach (LootBag bag in UnityEngine.Object.FindObjectsByType<LootBag>(FindObjectsInactive.Exclude))
                if (bag.gameObject.scene == scene)
                    Remove(bag.gameObject);
            foreach (WorldItem item in UnityEngine.Object.FindObjectsByType<WorldItem>(FindObjectsInactive.Exclude))
                if (item.gameObject.scene == scene && item.DroppedAtRuntime)
                    Remove(item.gameObject);
        }

        private static void Remove(GameObject go)
        {
            // Desativa antes de destruir: o Destroy só efetiva no fim do frame.
            go.SetActive(false);
            // DestroyImmediate is used outside play mode, where Unity does not allow Destroy.
            if (Application.isPlaying)
                UnityEngine.Object.Destroy(go);
            else
                UnityEngine.Object.DestroyImmediate(go);
        }

        private static void SpawnFor(Scene scene)
        {
            // Without an InventoryManager no state is changed, and orphans from earlier runs stay
            // in place.
            if (!scene.IsValid() || !IsGameplay(scene) || InventoryManager.Instance == null)
                return;
            // Existing drops are cleared first so respawning never duplicates them. Old orphans
            // are discarded because they are recomputed below from ByScene, which still holds
            // every entry, orphans included.
            ClearLiveDrops(scene);
            OrphansByScene.Remove(scene.name);
            if (!ByScene.TryGetValue(scene.name, out List<DropSaveData> drops))
                return;

            // Counts individual items, not drops.
            int skipped = 0;
            foreach (DropSaveData drop in drops)
            {
                var alive = new List<Item>();
                var orphans = new List<ItemSaveData>();
                foreach (ItemSaveData data in drop.items ?? new List<ItemSaveData>())
                {
                    // A null result sends the item's data to the orphan list unchanged, so it is
                    // written back on the next Capture.
                    Item item = InventorySaveSection.CreateItem(data.itemId, data.quantity, data.durability, data.reinforcementLevel, data.instanceId);
                    if (item != null)
                        alive.Add(item);
                    else
                    {
                        skipped++;
                        orphans.Add(data);
                    }
                }
                if (orphans.Count > 0)
                {
                    // An orphan copy keeps the drop's metadata but holds only the failed items.
                    // For example, a bag of 3 where one item fails respawns as a 2-item bag, with
                    // a 1-item orphan bag stored at the same spot.
                    if (!OrphansByScene.TryGetValue(scene.name, out List<DropSaveData> pending))
                        OrphansByScene[scene.name] = pending = new List<DropSaveData>();
                    pending.Add(new DropSaveData
                    {
                        kind = drop.kind,
                        x = drop.x,
                        y = drop.y,
                        z = drop.z,
                        yaw = drop.yaw,
                        title = drop.title,
                        lifeLeft = drop.lifeLeft,
                        items = orphans,
                    });
                }
                // A drop whose items all failed spawns nothing.
                if (alive.Count == 0)
                    continue;

                var position = new Vector3(drop.x, drop.y, drop.z);
                // A bag is rebuilt as one object; an item drop places each surviving item
                // separately at the same position.
                if (drop.kind == DropSaveData.Bag)
                    LootBag.Restore(alive, position, drop.yaw, drop.title, drop.lifeLeft);
                else
                    // sem impulso: o item só cai no lugar.
                    foreach (Item item in alive)
                        InventoryManager.Instance.DropItemInWorld(item, position, Vector3.zero);
            }

            if (skipped > 0)
                Debug.LogWarning($"[Save] {skipped} item(ns) no chão de '{scene.name}' aguardam seus mods; os dados continuam no save.");
        }

        /// <summary>
        /// Compares scenes by identity with the scene holding the InventoryManager, not by name.
        /// </summary>
        private static bool IsGameplay(Scene scene) => InventoryManager.Instance != null && InventoryManager.Instance.gameObject.scene == scene;

        /// <summary>
        /// Copies the persistent fields of one item. The caller supplies the index.
        /// </summary>
        internal static ItemSaveData ToData(Item item, int index) => new ItemSaveData
        {
            index = index,
            itemId = item.data.itemId,
            quantity = item.quantity,
            durability = item.durability,
            reinforcementLevel = item.reinforcementLevel,
            instanceId = item.instanceId,
        };
    }
}
