using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.NPCs.Scripts
{
    using Assets.Project.Core.Scripts.GameState;

    using Assets.Project.Items.Scripts;

    using Assets.Project.Items.Scripts.Equipment;

    using Assets.Project.Items.Scripts.Inventory;


    /// <summary>
    /// Os materiais de treino (e sua munição). Não viram propriedade:
    /// na desistência o sistema recolhe o que ainda estiver com o jogador — achando
    /// mesmo dentro de mochilas e bolsas — e a escolha sai do salvamento. Tira da
    /// grade do próprio personagem (nada cai no chão), pelo mesmo
    /// caminho do <see cref="EquipmentContainer"/> que a UI usa ao desequipar.
    /// </summary>
    public static class TrainingLoan
    {
        public const string PotionId = "core:small_health_potion";
        public const int Potions = 2;
        public static readonly string[] StarterArmor =
        {
            "core:helmet", "core:armor", "core:legs", "core:boots"
        };
        public const string BackpackId = "core:backpack";

        /// <summary>Empresta (ou troca) a escolha — o que estava emprestado há outra escolha volta antes.</summary>
        public static bool Lend(int option, out string problem)
        {
            problem = null;
            InventoryManager manager = InventoryManager.Instance;
            if (manager == null || option < 0 || option >= PrimeirasArmas.Options.Length)
            {
                problem = "Not right now.";
                return false;
            }

            // The previous loan is taken back first, so switching options never leaves two loans
            // out. If the hands check below fails, that loan is still gone and the record stays
            // cleared.
            Reclaim();

            // Mãos livres: quem pega a arma do posto não sai com outra arma na mão.
            if (!FreeHands(manager))
            {
                problem = "Your backpack is full. Put away the weapon in your hand and come back.";
                return false;
            }

            // O instanceId de cada item emprestado ("|" separa na ficha).
            List<string> ids = new List<string>();
            // Items missing from the catalog are skipped, so only items actually handed over are
            // recorded.
            foreach (string id in PrimeirasArmas.Options[option].Items)
            {
                Item loaned = Create(id);
                if (loaned != null && Give(manager, loaned))
                {
                    ids.Add(loaned.instanceId);
                }
            }

            // Nothing was handed over, so no ammunition is given and the record stays cleared by
            // Reclaim.
            if (ids.Count == 0)
            {
                problem = "The training weapons are gone from the rack.";
                return false;
            }

            GiveAmmo(manager, PrimeirasArmas.Options[option]);
            // Ids are joined with "|", so two items become "a|b". This relies on instance ids
            // never containing "|".
            PrimeirasArmas.SetLent(option, string.Join("|", ids));
            return true;
        }

        /// <summary>Recolhe o que ainda estiver com o jogador — quem achou não guarda, devolve.</summary>
        public static int Reclaim()
        {
            // The record is cleared before anything is removed, so a second call finds nothing to
            // take. Without a manager, the record is still cleared.
            string[] ids = PrimeirasArmas.LentInstanceIds();
            PrimeirasArmas.SetLent(-1, null);

            InventoryManager manager = InventoryManager.Instance;
            if (manager == null || ids.Length == 0)
            {
                return 0;
            }

            // Each id is taken at most once, and the return value counts only items actually
            // found.
            HashSet<string> wanted = new HashSet<string>(ids);
            int taken = 0;

            // O que está equipado sai direto da grade — sem passar pelas mãos (nada cai).
            EquipmentContainer equipment = manager.Equipment;
            if (equipment != null)
            {
                // Goes through a copy so that unequipping inside the loop does not change the
                // sequence being read.
                foreach (var pair in new List<KeyValuePair<EquipmentSlot, Item>>(equipment.GetAllEquippedItems()))
                {
                    if (pair.Value != null && wanted.Contains(pair.Value.instanceId))
                    {
                        equipment.UnequipItem(pair.Key);
                        wanted.Remove(pair.Value.instanceId);
                        taken++;
                    }
                }
            }

            // O resto — inclusive dentro das mochilas e bolsas.
            foreach (IContainer container in manager.GetAllContainers())
            {
                // Once every id is found, the remaining containers are skipped.
                if (container == null || wanted.Count == 0)
                {
                    continue;
                }

                for (int index = 0; index < container.Capacity; index++)
                {
                    Item item = container.GetItemAt(index);
                    if (item != null && wanted.Contains(item.instanceId))
                    {
                        container.RemoveItemAt(index);
                        wanted.Remove(item.instanceId);
                        taken++;
                    }
                }
            }

            return taken;
        }

        /// <summary>Desiste: tira o que foi emprestado (se houver) e entrega o kit inicial.</summary>
        public static bool GiveKit(int option, out string problem)
        {
            problem = null;
            InventoryManager manager = InventoryManager.Instance;
            if (manager == null || option < 0 || option >= PrimeirasArmas.Options.Length)
            {
                problem = "Not right now.";
                return false;
            }

            // Training gear is taken back before the kit is given, so the player does not keep
            // both.
            Reclaim();

            // Mãos livres — quem pega o kit não sai com o material de treino na mão.
            if (!FreeHands(manager))
            {
                problem = "Your backpack is full. Put away the weapon in your hand and come back.";
                return false;
            }

            PrimeirasArmas.WeaponOption weapon = PrimeirasArmas.Options[option];
            // Unlike Lend, missing catalog items are skipped silently here, apart from the warning
            // from Create.
            foreach (string id in weapon.Items)
            {
                Give(manager, Create(id));
            }
            GiveAmmo(manager, weapon);

            foreach (string id in StarterArmor)
            {
                Give(manager, Create(id));
            }

            // Cura e equipamento juntos: a poção primeiro, depois a mochila vestida.
            Give(manager, Create(PotionId, Potions));
            GiveBackpack(manager);
            return true;
        }

        /// <summary>Guarda o que está nas mãos antes de dar a arma do treino — nada de jogar a arma fora.</summary>
        private static bool FreeHands(InventoryManager manager)
        {
            EquipmentContainer equipment = manager.Equipment;
            if (equipment == null)
            {
                return false;
            }

            // Stops at the first hand that cannot be put away. By then the left hand may already
            // have been stored.
            foreach (EquipmentSlot hand in new[] { EquipmentSlot.HandLeft, EquipmentSlot.HandRight })
            {
                if (equipment.IsSlotEmpty(hand))
                {
                    continue;
                }

                bool stored = false;
                // The weapon goes to the first container that accepts it.
                foreach (IContainer container in manager.GetPlayerContainers())
                {
                    if (container != null && manager.UnequipItemToContainer(hand, container))
                    {
                        stored = true;
                        break;
                    }
                }

                if (!stored)
                {
                    return false;
                }
            }

            return true;
        }

        private static Item Create(string id, int quantity = 1)
        {
            ItemData data = ItemCatalog.Find(id);
            if (data == null)
            {
                // Returns null, and callers treat that as "skip this item".
                Debug.LogWarning("[Treino] Item '" + id + "' não existe (gere os itens do tutorial na Unity).");
                return null;
            }

            return new Item(data, quantity);
        }

        private static void GiveBackpack(InventoryManager manager)
        {
            Item backpack = Create(BackpackId);
            if (backpack == null)
            {
                return;
            }

            EquipmentContainer equipment = manager.Equipment;
            // The backpack is worn only if the slot is empty and accepts it. Otherwise it goes
            // into the inventory or onto the ground.
            if (equipment != null && equipment.IsSlotEmpty(EquipmentSlot.Backpack)
                && equipment.CanEquip(backpack, EquipmentSlot.Backpack))
            {
                equipment.EquipItemInSlot(backpack, EquipmentSlot.Backpack);
            }
            else
            {
                Give(manager, backpack);
            }
        }

        private static bool Give(InventoryManager manager, Item item)
        {
            if (item == null)
            {
                return false;
            }

            // Returns true even when the item is dropped, and false only for a null item.
            if (manager.GiveToPlayer(item))
            {
                return true;
            }

            // Mochila cheia: nada de perder o item do tutorial — cai aos pés do jogador.
            GameObject player = GameObject.FindGameObjectWithTag("Player");
            // Drops 0.6 ahead of the player and 0.5 up. With no "Player" tag, it drops at the
            // world origin.
            Vector3 drop = player != null
                ? player.transform.position + player.transform.forward * 0.6f + Vector3.up * 0.5f
                : Vector3.zero;
            manager.DropItemInWorld(item, drop, default);
            return true;
        }

        /// <summary>A arma vem com munição, repartida em pilhas do tamanho máximo.</summary>
        private static void GiveAmmo(InventoryManager manager, PrimeirasArmas.WeaponOption option)
        {
            if (string.IsNullOrEmpty(option.AmmoId) || option.Ammo <= 0)
            {
                return;
            }

            ItemData ammoData = ItemCatalog.Find(option.AmmoId);
            if (ammoData == null)
            {
                return;
            }

            int left = option.Ammo;
            // At least 1, so the loop always ends. For example, 45 rounds with a stack size of 20
            // give 20, 20 and 5.
            int chunk = Mathf.Max(1, ammoData.maxStackSize);
            while (left > 0)
            {
                int amount = Mathf.Min(left, chunk);
                Give(manager, new Item(ammoData, amount));
                left -= amount;
            }
        }
    }
}
