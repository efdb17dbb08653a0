using System.Collections.Generic;

namespace Assets.Project.Core.Scripts.Modding
{
    // Mod descoberto: manifesto + de onde veio + problemas + estado de carregamento. Pro jogador
    // vira uma linha na lista ("meu_skin 2.1.0") e, se der problema, o motivo embaixo.
    public sealed class ModInfo
    {
        public ModManifest Manifest { get; }
        public string RootPath { get; }
        public ModSource Source { get; }
        public SemVersion Version { get; }

        // Mensagens de tudo que impediu ESTE mod de valer. Guardadas aqui pra tela de mods
        // mostrar depois. Sem problema, a lista vem vazia.
        public List<string> Problems { get; } = new List<string>();

        // Ordem em que o mod entrou na carga. -1 = não carregou.
        public int LoadIndex { get; internal set; } = -1;

        // Estado atual do mod na carga.
        public ModState State { get; internal set; }

        public string Id { get { return Manifest.Id; } }
        /// <summary>
        /// "core" is also the namespace builtins register under.
        /// </summary>
        public bool IsCore { get { return Id == "core"; } }

        // Entrou na carga atual? Um mod reprovado ou que falhou não.
        public bool IsActive { get { return State == ModState.Loaded; } }

        public ModInfo(ModManifest manifest, string rootPath, ModSource source, SemVersion version)
        {
            Manifest = manifest;
            RootPath = rootPath;
            Source = source;
            Version = version;
        }

        // Mod reprovado — registra o motivo pra aparecer na tela de mods.
        internal void Fail(string reason)
        {
            // Each call appends its reason, so a mod can show several problems.
            State = ModState.Failed;
            Problems.Add(reason);
        }

        public override string ToString()
        {
            return Id + " " + Version;
        }
    }
}
