/*
 * Tracks the player's progress through a fixed list of collectable weapons, keeping every flag in
 * Storage.Player under "core:arsenal/..." keys, where a stored 1 means set and a missing key reads
 * as -1. A weapon moves from sighted (Sight) to discovered (Discover) to received (TryClaim, or
 * RecoverLegacy for items already held), and JournalInfo turns these flags into a journal quest.
 * Discovery also stores the campaign chapter, which later sizes the claim reward and the forging
 * stones that TryClaimSupplies hands out after receipt.
 */
using System.Collections.Generic;
using System.Linq;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Localization;
using Assets.Project.Items.Scripts.Inventory;

namespace Assets.Project.Items.Scripts
{
    public static class AdventureArsenal
    {
        public static readonly string[] Weapons = { "brush_scythe", "gravekeeper_scythe", "vesperal_rapier", "katana", "oak_splitter", "crow_bow", "sepulcher_staff", "lunaria_vigil", "crusher_gloves", "champion_gloves", "lunaria_maul", "dragon_slayer", "frost_lily", "winter_warden", "isolde_sword", "fox_fang", "bear_claws" };
        public static string DiscoveryKey(string id)
        {
            return "core:arsenal/discovered/" + id;
        }
        public static string ReceivedKey(string id)
        {
            return "core:arsenal/received/" + id;
        }
        public static bool Discovered(string id)
        {
            return Storage.Player.Get(DiscoveryKey(id), -1) == 1;
        }
        public static bool Received(string id)
        {
            return Storage.Player.Get(ReceivedKey(id), -1) == 1;
        }
        public static string SightedKey(string id) { return "core:arsenal/sighted/" + id; }
        public static bool Sighted(string id) { return Storage.Player.Get(SightedKey(id), -1) == 1; }
        /// <summary>
        /// Does nothing once the weapon is discovered; the sealed hint is stored only when
        /// non-empty, otherwise an older hint stays.
        /// </summary>
        public static void Sight(string id, string hint)
        {
            if (Discovered(id)) return;
            Storage.Player.Set(SightedKey(id), 1);
            if (!string.IsNullOrEmpty(hint)) Storage.Player.SetText("core:arsenal/sealed/" + id, hint);
        }
        public static void Discover(string id, string clue = null)
        {
            // The chapter is captured only on the first discovery, so later calls never change the
            // reward computed from it; a non-empty clue, however, overwrites the previous one on
            // every call.
            if (!Discovered(id))
            {
                Storage.Player.Set(DiscoveryKey(id), 1);
                Storage.Player.Set("core:arsenal/chapter/" + id, CampaignProgress.Chapter);
            }
            if (!string.IsNullOrEmpty(clue))
            {
                Storage.Player.SetText("core:arsenal/clue/" + id, clue);
            }
        }
        /// <summary>
        /// Undiscovered weapons that were never sighted are skipped. Sighted ones add a sealed row
        /// and a step that is never done, and discovered ones add a clue row and a step that is
        /// done once received. Returns null when no step was produced, and the quest stays Active
        /// while any step, including every sealed one, is unfinished.
        /// </summary>
        public static QuestInfo JournalInfo()
        {
            var steps = new List<QuestStep>(); var rows = new List<string>();
            foreach (var id in Weapons)
            {
                if (!Discovered(id))
                {
                    if (Sighted(id))
                    {
                        var s = ItemCatalog.Find("core:" + id); var title = s != null ? s.itemName : id;
                        rows.Add(Loc.F("{0} (sealed) — {1}", title, Storage.Player.GetText("core:arsenal/sealed/" + id, null)));
                        steps.Add(new QuestStep("Unseal the display of " + title + ".", false));
                    }
                    continue;
                }
                var data = ItemCatalog.Find("core:" + id); var name = data != null ? data.itemName : id;
                var clue = Storage.Player.GetText("core:arsenal/clue/" + id, null);
                rows.Add(Loc.F("{0} — {1}", name, clue));
                steps.Add(new QuestStep("Collect " + name + " at its display or your home ledger.", Received(id)));
            }
            if (steps.Count == 0) return null;
            bool active = steps.Exists(s => !s.Done);
            return new QuestInfo("core:arsenal", "Weapon discoveries", "Discoveries", "Aldória", "Household ledger", string.Join("\n\n", rows.ToArray()), active ? QuestStatus.Active : QuestStatus.Done, steps.ToArray());
        }
        /// <summary>
        /// Keeps only player containers that are Inventory instances; a null manager yields an
        /// empty list, which TryClaim and TryClaimSupplies reject.
        /// </summary>
        public static List<Inventory.Inventory> PlayerInventories(InventoryManager manager)
        {
            var inventories = new List<Inventory.Inventory>();
            if (manager != null) foreach (var container in manager.GetPlayerContainers()) { var owned = container as Inventory.Inventory; if (owned != null) inventories.Add(owned); }
            return inventories;
        }
        public static bool TryClaim(string id, IReadOnlyList<Inventory.Inventory> containers, out string message)
        {
            // The default message covers the early refusals below, such as not yet discovered,
            // already received or no containers.
            message = "This discovery has already been collected.";
            if (!Discovered(id) || Received(id) || containers == null || containers.Count == 0) return false;
            var data = ItemCatalog.Find("core:" + id);
            if (data == null) { message = "This weapon is unavailable. The discovery remains in your journal."; return false; }
            bool busy = false;
            foreach (var container in containers) if (container == null) return false;
            // The plan callback refuses if the weapon was received meanwhile or on a second
            // invocation (busy), then plans one unit across the containers; Received is written
            // only in the commit callback.
            bool ok = Inventory.Inventory.TryTransaction(containers, slots => { if (Received(id) || busy) return false; busy = true; return Inventory.Inventory.PlanAdd(containers, slots, data, 1); }, () => { Storage.Player.Set(ReceivedKey(id), 1); });
            if (ok)
            {
                // The reward is 150 plus 150 per chapter, e.g. chapter 2 gives 450; a missing
                // chapter (-1) gives 0.
                CampaignProgress.Reward("weapon/" + id, 150 + Storage.Player.Get("core:arsenal/chapter/" + id, -1) * 150);
                TryClaimSupplies(id, containers);
            }
            message = ok ? "Received: " + data.itemName : "Your backpack is full. Collect this weapon here later, or at your home in Valedouro.";
            return ok;
        }
        /// <summary>
        /// True only after receipt, with a stored chapter above zero and supplies not yet given, so
        /// chapter 0 or a missing chapter never yields supplies.
        /// </summary>
        public static bool SuppliesPending(string id)
        {
            return Received(id) && Storage.Player.Get("core:arsenal/chapter/" + id, -1) > 0 && Storage.Player.Get("core:arsenal/supplies/" + id, -1) != 1;
        }
        public static bool TryClaimSupplies(string id, IReadOnlyList<Inventory.Inventory> containers)
        {
            if (!SuppliesPending(id) || containers == null || containers.Count == 0) return false;
            foreach (var container in containers) if (container == null) return false;
            // One stack of 12 stones per stage up to the chapter, capped at four: chapter 3 gives
            // stages 1–3, chapter 6 gives 1–4. A missing stone definition aborts without marking
            // supplies as given.
            int stages = System.Math.Min(4, Storage.Player.Get("core:arsenal/chapter/" + id, -1));
            var supplies = new List<Item>();
            for (int stage = 1; stage <= stages; stage++)
            {
                var data = ItemCatalog.Find(WeaponForging.StoneId(stage));
                if (data == null) return false;
                supplies.Add(new Item(data, 12));
            }
            // The plan fails if any stack fails to plan, and the supplies flag is set only on
            // commit, so a failed attempt can be retried later.
            return Inventory.Inventory.TryTransaction(containers, slots => {
                foreach (var item in supplies) if (!Inventory.Inventory.PlanAdd(containers, slots, item.data, item.quantity)) return false;
                return true;
            }, () => Storage.Player.Set("core:arsenal/supplies/" + id, 1));
        }
        /// <summary>
        /// Marks each arsenal weapon found equipped or in any container as discovered and received,
        /// recording the current chapter if it was not yet discovered. No reward is paid here, but
        /// SuppliesPending can still become true afterwards.
        /// </summary>
        public static void RecoverLegacy(InventoryManager manager)
        {
            if (manager == null) return;
            void Take(Item item)
            {
                if (item?.data == null) return;
                // Ids without the "core:" prefix become an empty string, which is not in Weapons
                // and so is ignored.
                string local = item.data.Id.StartsWith("core:") ? item.data.Id.Substring(5) : "";
                if (System.Array.IndexOf(Weapons, local) < 0) return;
                Discover(local);
                Storage.Player.Set(ReceivedKey(local), 1);
            }
            foreach (var slot in manager.Equipment.GetAllEquippedItems()) Take(slot.Value);
            foreach (var container in manager.GetAllContainers()) foreach (var item in container.Items) Take(item);
        }
    }
}
