using System;
using System.Collections.Generic;
using System.Linq;

namespace Assets.Project.Core.Scripts.Modding
{
    /// <summary>
    /// Ordem em que os mods do jogo são aplicados.
    /// </summary>
    public static class ModLoadOrder
    {
        /// <summary>
        /// Ordena os mods descobertos: derruba quem tem dependência não atendida e depois ordena
        /// pelo grafo de dependências (<c>dependencies</c>/<c>loadAfter</c>/<c>loadBefore</c>).
        /// Entre os empatados vem o core primeiro, depois a ordem que o jogador escolheu e, por
        /// último, o <c>id</c>. Mods que sobram num ciclo falham.
        /// </summary>
        public static List<ModInfo> Resolve(IReadOnlyList<ModInfo> candidates, ModSettingsStore settings, ModLog log)
        {
            // Only Discovered mods take part. ToDictionary throws if two of them share an Id.
            var active = candidates.Where(m => m.State == ModState.Discovered).ToDictionary(m => m.Id);

            // Runs before the graph is built, so every dependency id added below names a mod that
            // is still active.
            DropUnsatisfiedDependencies(active, log);

            // Arestas do grafo: id -> ids que precisam carregar antes dele: os que este mod
            // declara e os que os outros mods declaram para ele (loadBefore).
            var after = active.Keys.ToDictionary(id => id, _ => new HashSet<string>());
            foreach (var mod in active.Values)
            {
                // When core is present, every other mod waits for it even without declaring it.
                if (!mod.IsCore && active.ContainsKey("core"))
                    after[mod.Id].Add("core");

                foreach (var dep in mod.Manifest.Dependencies)
                    after[mod.Id].Add(dep.Id);

                foreach (var id in mod.Manifest.LoadAfter)
                    // Checado contra active: loadAfter de um mod que não entra no jogo
                    // não é restrição.
                    if (active.ContainsKey(id))
                        after[mod.Id].Add(id);

                // loadBefore is stored reversed: the named mod gains an edge back to this one.
                foreach (var id in mod.Manifest.LoadBefore)
                    if (active.ContainsKey(id))
                        after[id].Add(mod.Id);
            }

            var order = new List<ModInfo>();
            var remaining = new HashSet<string>(active.Keys);
            while (remaining.Count > 0)
            {
                // One mod is placed per pass, the best of those whose predecessors are all placed.
                // Two ready non-core mods with the same preferred index are ordered by ordinal id.
                var ready = remaining
                    .Where(id => after[id].All(dep => !remaining.Contains(dep)))
                    .Select(id => active[id])
                    .OrderBy(m => m.IsCore ? 0 : 1)                            // core primeiro, por definição
                    .ThenBy(m => settings.PreferredIndex(m.Id))                // depois o que o jogador organizou
                    .ThenBy(m => m.Id, StringComparer.Ordinal)                 // e por último: determinismo
                    .FirstOrDefault();

                // Nothing ready while mods remain means each remaining mod waits on another
                // remaining one.
                if (ready == null)
                {
                    // Sobrou um ciclo. Derruba todo mundo que sobrou (inclusive quem só depende
                    // de um mod do ciclo).
                    var ids = string.Join(", ", remaining.OrderBy(x => x, StringComparer.Ordinal));
                    foreach (var id in remaining)
                    {
                        active[id].Fail($"load-order cycle between: {ids}");
                        log.Error(id, "mod.json", $"dependency/order cycle between: {ids}");
                    }
                    break;
                }

                // LoadIndex is the 0-based position in the returned list. Mods failed by a cycle
                // aren't given one here.
                ready.LoadIndex = order.Count;
                order.Add(ready);
                remaining.Remove(ready.Id);
            }

            return order;
        }

        /// <summary>
        /// Derruba, em cascata, quem tem dependência não atendida (ausente, desativado ou em versão
        /// errada — ver <see cref="CheckDependency"/>). Cascata porque derrubar um pode quebrar o
        /// outro. O motivo (e não uma string genérica) vai na mensagem do <see cref="ModInfo"/> e do
        /// <see cref="ModLog"/>, para o dono da mod saber o que falta instalar.
        /// </summary>
        static void DropUnsatisfiedDependencies(Dictionary<string, ModInfo> active, ModLog log)
        {
            bool dropped;
            // Repeats until a pass drops nothing. If C needs B and B needs a missing A, a pass
            // that checks C before B drops only B, and the next pass drops C.
            do
            {
                dropped = false;
                // Snapshot, because active shrinks inside the loop. The break means a mod is
                // failed for its first unmet dependency only.
                foreach (var mod in active.Values.ToList())
                foreach (var dep in mod.Manifest.Dependencies)
                {
                    var reason = CheckDependency(dep, active);
                    if (reason == null) continue;

                    mod.Fail(reason);
                    log.Error(mod.Id, "mod.json", reason);
                    active.Remove(mod.Id);
                    dropped = true;
                    break;
                }
            }
            while (dropped);
        }

        /// <summary>
        /// Por que <paramref name="dep"/> não é atendida por nenhum dos <paramref name="active"/>
        /// (<c>null</c> se é). Mod desativado ou falho não está em <paramref name="active"/>,
        /// então não conta como instalado.
        /// </summary>
        static string CheckDependency(ModDependency dep, Dictionary<string, ModInfo> active)
        {
            if (dep == null || string.IsNullOrEmpty(dep.Id)) return "dependency without id";

            if (!active.TryGetValue(dep.Id, out var installed))
                return $"needs the mod '{dep.Id}', which is not installed, is disabled or failed";

            // A reason from Satisfies takes precedence over the generic message.
            if (!SemVersion.Satisfies(installed.Version, dep.Version, out var why))
                return why ?? $"needs '{dep.Id}' {dep.Version}, but the installed version is {installed.Version}";

            return null;
        }
    }
}
