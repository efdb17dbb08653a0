using System;
using Assets.Project.Core.Scripts.Localization;
using Assets.Project.Core.Scripts.Stats;
using UnityEngine;

namespace Assets.Project.Items.Scripts
{
    // Requisitos de uso de um item: Força/Destreza/Inteligência mínimas do
    // personagem. Ficam no próprio ItemData (requiredStrength/...), então valem
    // por instância do asset.
    //
    // Itens estão no assembly Items que não referencia o Player: quem provê os
    // atributos do personagem é o HUD, que expõe a soma (atributos + buffs).
    public static class ItemRequirements
    {
        // HUD registra: atributos efetivos do personagem.
        public static Func<AttributeValues> AttributesProvider;

        /// <summary>
        /// Drops the HUD's delegate at each play-mode entry so a provider from a previous session
        /// is never invoked.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset() => AttributesProvider = null;

        /// <summary>
        /// With no provider registered, attributes fall back to AttributeValues.All(10).
        /// </summary>
        public static AttributeValues Current =>
            AttributesProvider?.Invoke() ?? AttributeValues.All(10);

        // Requisitos nulos (sem provider, ou sem item) deliberadamente permitem:
        // não dá para validar uso no vácuo.
        public static bool Meets(ItemData data, AttributeValues attributes) =>
            data == null
            || (attributes.strength >= data.requiredStrength
                && attributes.dexterity >= data.requiredDexterity
                && attributes.intelligence >= data.requiredIntelligence);

        // "Requires: Strength 1, Dexterity 2, Intelligence 3"; vazio = o item não
        // tem requisito nenhum.
        public static string Describe(ItemData data)
        {
            // Null data, or all three requirements at zero, yields the empty string that callers
            // treat as "no requirement".
            if (data == null || (data.requiredStrength == 0 && data.requiredDexterity == 0 && data.requiredIntelligence == 0))
                return "";

            // All three values are always listed, including zeros, e.g. "Strength 12, Dexterity 0,
            // Intelligence 0".
            return Loc.F("Requires: Strength {0}, Dexterity {1}, Intelligence {2}", data.requiredStrength, data.requiredDexterity, data.requiredIntelligence);
        }

        // Mensagem de recusa ao equipar de menos, ou null quando passa.
        public static string Refusal(ItemData data) =>
            Meets(data, Current) ? null : Describe(data);
    }
}
