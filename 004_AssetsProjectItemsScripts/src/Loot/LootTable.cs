using System;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.Items.Scripts.Loot
{
    /// <summary>
    /// Uma entrada de tabela de saque: item, chance e quantidade.
    /// A tabela em si é só uma lista destas; os números ficam fora do código.
    /// </summary>
    [Serializable]
    public class LootDrop
    {
        [Tooltip("Id do item (ex. 'copper_coin' ou 'meu_mod:gema'). Sem namespace: primeiro o do mod, depois o core.")]
        public string item = "";
        [Tooltip("Chance de cair (0 a 1). 1 = sempre.")]
        [Range(0f, 1f)] public float chance = 1f;
        [Tooltip("Quantidade mínima quando cai.")]
        [Min(1)] public int min = 1;
        [Tooltip("Quantidade máxima quando cai (inclusive).")]
        [Min(1)] public int max = 1;

        public LootDrop() { }

        public LootDrop(string item, float chance, int min = 1, int max = 1)
        {
            this.item = item;
            this.chance = chance;
            this.min = min;
            this.max = max;
        }
    }

    /// <summary>
    /// Rola uma <see cref="LootDrop"/> para cada entrada e monta <see cref="Item"/>s,
    /// agrupando o que rendeu o mesmo item em stacks de no máximo o
    /// <c>maxStackSize</c> da definição (itens não-empilháveis viram um stack de
    /// 1 cada). Sem UI e sem cena — lógica pura e determinística com a
    /// <see cref="System.Random"/> de quem chama.
    /// </summary>
    public static class LootTable
    {
        /// <summary>
        /// Quantos stacks um saque pode virar, no máximo.
        /// </summary>
        public const int MaxStacks = 40;

        /// <summary>Uma entrada rolada: id do item (sem espaços nas pontas) e quantidade.</summary>
        public readonly struct Result
        {
            public readonly string ItemId;
            public readonly int Quantity;

            public Result(string itemId, int quantity)
            {
                ItemId = itemId;
                Quantity = quantity;
            }

            public override string ToString() => $"{ItemId} x{Quantity}";
        }

        /// <summary>
        /// Rola a tabela. Cada entrada passa no próprio teste de chance; as que
        /// passam caem com quantidade uniforme em <c>[min, max]</c> (mín. 1).
        /// Ids em branco são ignorados. Mesma tabela + mesma seed = mesmo resultado.
        /// </summary>
        public static List<Result> Roll(IReadOnlyList<LootDrop> table, System.Random random)
        {
            List<Result> results = new List<Result>();
            if (table == null) return results;
            // Checked after the table, so a null table returns an empty list even with a null
            // random.
            if (random == null) throw new ArgumentNullException(nameof(random));

            foreach (LootDrop drop in table)
            {
                if (drop == null || string.IsNullOrWhiteSpace(drop.item)) continue;

                float chance = Mathf.Clamp01(drop.chance);
                if (chance <= 0f) continue;
                // Entries with chance 1 draw no number, so adding or removing a sure drop does not
                // shift the other rolls under the same seed. With chance 0.25 the entry passes
                // when the draw is below 0.25.
                if (chance < 1f && random.NextDouble() >= chance) continue;

                // Bad bounds are repaired: min 0 becomes 1, and a max below min becomes min, so
                // min 3 max 2 always gives 3.
                int min = Mathf.Max(1, drop.min);
                int max = Mathf.Max(min, drop.max);
                // The upper bound of Next is exclusive, hence max + 1.
                int quantity = random.Next(min, max + 1);

                results.Add(new Result(drop.item.Trim(), quantity));
            }

            return results;
        }

        /// <summary>
        /// Transforma resultados rolados em itens de pilha: agrupa por definição
        /// (ordem de aparecimento) e emite stacks de <c>maxStackSize</c> cada,
        /// até <see cref="MaxStacks"/>. Ids desconhecidos vão para
        /// <paramref name="unknownIds"/> (quem chama decide o que avisar).
        /// </summary>
        public static List<Item> CreateItems(
            IReadOnlyList<Result> results,
            Func<string, ItemData> find,
            List<string> unknownIds = null)
        {
            List<Item> items = new List<Item>();
            if (results == null || find == null) return items;

            // Acumula por definição preservando a 1ª aparição de cada uma.
            List<ItemData> order = new List<ItemData>();
            Dictionary<ItemData, int> totals = new Dictionary<ItemData, int>();

            foreach (Result result in results)
            {
                ItemData data = find(result.ItemId);
                if (data == null)
                {
                    unknownIds?.Add(result.ItemId);
                    continue;
                }

                if (!totals.ContainsKey(data))
                {
                    order.Add(data);
                    totals[data] = 0;
                }
                // Entries resolving to the same definition merge. For example, 30 and 50 coins
                // with maxStackSize 50 become 80, emitted as 50 then 30.
                totals[data] += result.Quantity;
            }

            foreach (ItemData data in order)
            {
                int left = totals[data];
                // Non-stackable items give one stack per unit, so 3 swords become 3 items; a
                // maxStackSize below 1 counts as 1.
                int perStack = data.isStackable ? Mathf.Max(1, data.maxStackSize) : 1;

                // The cap counts stacks across every definition. Once 40 exist, the rest of this
                // and every later definition is dropped without a warning.
                while (left > 0 && items.Count < MaxStacks)
                {
                    int take = Mathf.Min(perStack, left);
                    items.Add(new Item(data, take));
                    left -= take;
                }
            }

            return items;
        }
    }
}
