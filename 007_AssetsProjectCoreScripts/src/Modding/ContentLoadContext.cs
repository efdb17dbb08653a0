using System;
using System.Collections.Generic;
using Assets.Project.Core.Scripts.Content;

namespace Assets.Project.Core.Scripts.Modding
{
    // Estado compartilhado durante UMA carga de conteúdo (um ciclo de hot reload). Vive do
    // início até o fim da carga; nada disso sobrevive ao ciclo seguinte.
    public sealed class ContentLoadContext
    {
        public ModLog Log { get; }
        public IReadOnlyList<ModInfo> ActiveMods { get; }
        public int Generation { get; }

        private readonly Dictionary<string, ModInfo> _modsById = new Dictionary<string, ModInfo>();

        public ContentLoadContext(ModLog log, IReadOnlyList<ModInfo> activeMods, int generation)
        {
            Log = log;
            ActiveMods = activeMods;
            Generation = generation;
            // If two mods share an id, the last one wins in this map.
            foreach (ModInfo mod in activeMods)
                _modsById[mod.Id] = mod;
        }

        public bool IsModActive(string modId)
        {
            return _modsById.ContainsKey(modId);
        }

        public bool TryGetMod(string modId, out ModInfo mod)
        {
            return _modsById.TryGetValue(modId, out mod);
        }

        // "Aponta pra outra definição" (ex.: extends: "outro_ruleset"): id completo passa
        // direto; id curto resolve contra o próprio mod (se existe lá), senão contra o core.
        // Erro claro nos dois casos — o id resolvido tem que EXISTIR no registry.
        public bool TryResolveReference<T>(string raw, ModInfo fromMod, ContentRegistry<T> registry,
                                           out string id, out string error) where T : class
        {
            id = null;
            // A colon marks a full id, which is taken as written and only has to exist.
            if (raw != null && raw.IndexOf(':') >= 0)
            {
                if (!ContentId.TryNormalize(raw, out id, out error, "core")) return false;
                if (registry.Contains(id)) return true;
                error = "'" + raw + "' doesn't exist";
                return false;
            }

            string inMod;
            // A short id is tried in the mod's own namespace first, so a mod's definition shadows
            // core's definition with the same short name.
            if (!ContentId.TryNormalize(raw, out inMod, out error, fromMod.Id)) return false;
            if (registry.Contains(inMod)) { id = inMod; return true; }
            string inCore = ContentId.Normalize(raw, "core");
            if (registry.Contains(inCore)) { id = inCore; return true; }
            error = "'" + raw + "' doesn't exist (looked in " + inMod + " and " + inCore + ")";
            return false;
        }

        // Erro que JÁ é legível (JSON malformado, formato, dado inválido) vai só com a
        // mensagem; o resto leva o nome do tipo na frente.
        public static string Describe(Exception e)
        {
            // For example, a NullReferenceException is logged as "NullReferenceException: "
            // followed by its message.
            if (e is Newtonsoft.Json.JsonException || e is FormatException || e is System.IO.InvalidDataException)
                return e.Message;
            return e.GetType().Name + ": " + e.Message;
        }
    }
}
