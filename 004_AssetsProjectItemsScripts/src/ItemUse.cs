using System;
using System.Collections.Generic;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Content;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Items.Scripts.Inventory;
using UnityEngine;

namespace Assets.Project.Items.Scripts
{
    // Uso genérico de item (botão Usar do inventário + atalho `use`). Quem
    // realmente aplica o efeito registra um handler (o Player registra a cura —
    // Items não conhece o assembly do Player).
    // Item comum (waypoint, quest, chave, material) não tem efeito: nada a usar.
    public static class ItemUse
    {
        // Handler comum: poção de cura comum e qualquer consumível sem effectId.
        public static Func<ItemData, bool> Consumer;
        // Barato e side-effect-free: alimenta apenas a disponibilidade do botão "Usar".
        public static Func<ItemData, bool> ConsumerCheck;
        // Bebe pela alça do inventário SEM mudar a seleção (single source of truth
        // da seleção é o HUD). Registrado pelo Player com o InventoryItemSelector.
        public static Func<IContainer, int, bool> Drinker;

        /// <summary>
        /// Ordinal keys, but always the normalized form, so "town_portal" and "core:town_portal"
        /// share one entry.
        /// </summary>
        static readonly Dictionary<string, Func<ItemData, bool>> Effects =
            new Dictionary<string, Func<ItemData, bool>>(StringComparer.Ordinal);
        static readonly Dictionary<string, Func<ItemData, bool>> Checks =
            new Dictionary<string, Func<ItemData, bool>>(StringComparer.Ordinal);

        // Runtimes compartilham o processo: sem limpar na entrada em play, um mod
        // que sobe varios vezes atribuiria o mesmo efeito a runtimes destruidos (NRE
        // no botao "Usar"). SubsystemRegistration corre antes de qualquer hook de mod.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Consumer = null;
            ConsumerCheck = null;
            Drinker = null;
            Effects.Clear();
            Checks.Clear();
        }

        // Efeitos nomeados: o item declara no campo useEffect e o jogo executa.
        // check (opcional): estado do jogo que torna o efeito aplicável agora — ex.
        // o portal da cidade só com área segura em aberto. Sem check, sempre aplica.

        public static void RegisterEffect(string effectId, Func<ItemData, bool> effect,
            Func<ItemData, bool> check = null)
        {
            if (effect == null || !ContentId.TryNormalize(effectId, out var key, out _)) return;

            // Registering an id again replaces its effect.
            Effects[key] = effect;
            // A new registration without a check also removes the old check, so a stale check
            // can't gate the new effect.
            if (check != null) Checks[key] = check;
            else Checks.Remove(key);
        }

        // Cancela apenas a propria fiacao: outro item do mesmo modulo mantem a sua.
        public static void UnregisterEffect(string effectId, Func<ItemData, bool> effect)
        {
            if (!ContentId.TryNormalize(effectId, out var key, out _)) return;
            // Removal happens only if the stored delegate equals the one given (same method and
            // target); a replacement registered by someone else survives.
            if (Effects.TryGetValue(key, out var current) && current == effect)
            {
                Effects.Remove(key);
                Checks.Remove(key);
            }
        }

        // Item usável: consumível com dados. Critério independe do useSound (um
        // consumível sem som continuaria usável).
        public static bool IsUsable(Item item) =>
            item != null && item.data != null && item.data.itemType == ItemType.Consumable;

        // Poção de cura típica: consumível com som de gole embutido no clipe
        // (core:potion_drink). Com a seleção na família, beber pela alça
        // troca a instância selecionada por outra do mesmo item antes de usar,
        // e o corpo continua pegando o clipe via useSound.
        public static bool IsDrink(ItemData data) =>
            data != null && data.itemType == ItemType.Consumable
            && string.Equals(data.useSound?.Trim(), "core:potion_drink", StringComparison.Ordinal);

        // Se o botão aparece para ESTE item agora, e se Use funcionaria (sem NoNotice).
        public static bool CanUse(ItemData data)
        {
            if (data == null || data.itemType != ItemType.Consumable) return false;
            // Without useEffect the item needs the common Consumer, and ConsumerCheck is optional.
            if (!HasEffect(data)) return Consumer != null
                                         && (ConsumerCheck == null || ConsumerCheck(data));
            // A named effect that was never registered makes the item unusable, not a fallback to
            // the common Consumer.
            return ContentId.TryNormalize(data.useEffect.Trim(), out var key, out _)
                && Effects.ContainsKey(key)
                && (!Checks.TryGetValue(key, out var check) || check(data));
        }

        // Alça do inventário: beber pela seleção quando aquele repositório é o
        // bolso de poções, usar direto no caso genérico.
        public static bool Request(IContainer container, int index)
        {
            // Selection moves to the slot before usability is checked, so it changes even when the
            // use then fails.
            if (container?.ContainerId == "player_potions")
                InventoryManager.Instance?.SelectPotion(index);

            Item item = container?.GetItemAt(index);
            if (!IsUsable(item)) return false;

            // Drinker is taken only for items IsDrink accepts; everything else, and every item
            // when no Drinker is registered, goes through TryUse.
            return Drinker != null && IsDrink(item.data)
                ? Drinker(container, index)
                : TryUse(container, index);
        }

        public static bool HasEffect(ItemData data) =>
            data != null && !string.IsNullOrWhiteSpace(data.useEffect);

        static Func<ItemData, bool> HandlerFor(ItemData data)
        {
            // Null here means a named effect with no registered handler, and TryUse then consumes
            // nothing.
            if (!HasEffect(data)) return Consumer;
            return ContentId.TryNormalize(data.useEffect.Trim(), out var key, out _)
                && Effects.TryGetValue(key, out var h) ? h : null;
        }

        // Usa o item no slot do container. Sucesso? consome UMA unidade (poção:
        // pilha volta só com o que sobrou; portal: abre o caminho e some) e avisa
        // o jogo (ItemUsedEvent → StatusLine). Falha (sem handler / post já
        // existe): nada consumido.
        public static bool TryUse(IContainer container, int index)
        {
            if (container == null) return false;
            var item = container.GetItemAt(index);
            if (!IsUsable(item)) return false;

            var handler = HandlerFor(item.data);
            // The handler runs before anything is removed; if it returns false the stack stays
            // intact.
            if (handler == null || !handler(item.data)) return false;

            // Read before removal, because the slot's item leaves the container below.
            string itemId = item.data.Id;
            Sfx.Play2D(item.data.useSound);

            // Quantity 3 becomes 2 and goes back into the same index; quantity 1 just stays
            // removed.
            var taken = container.RemoveItemAt(index); // pilha +n: leva uma unidade só
            if (taken != null && taken.quantity > 1)
            {
                taken.quantity--;
                container.AddItemAt(taken, index);
            }

            // Published only after a successful use and after the unit is gone.
            EventBus.Publish(new ItemUsedEvent(itemId));
            return true;
        }
    }
}
