namespace Assets.Project.Core.Scripts.Modding
{
    // Um arquivo de conteúdo de um mod na hora do carregamento. O carregador de cada
    // categoria recebe os PRÓPRIOS arquivos e pode ler arquivos extras no MESMO mod pelo
    // caminho relativo (ex.: Image.sprite apontando pra um .png do mod).
    public sealed class ModContentFile
    {
        // O mod inteiro — pra caminho relativo e dependências.
        public ModInfo Mod { get; }

        // Caminho completo do arquivo.
        public string FullPath { get; }

        // Caminho relativo à raiz do mod, pra msgs de erro.
        public string RelativePath { get; }

        public ModContentFile(ModInfo mod, string fullPath)
        {
            Mod = mod;
            FullPath = fullPath;
            // The relative path is computed once, for error messages.
            RelativePath = ModPaths.ToRelative(mod.RootPath, fullPath);
        }

        // Texto do arquivo, lido pelo ModJson a cada chamada.
        public string ReadText()
        {
            // Nothing is cached; each call reads the file again.
            return ModJson.ReadText(FullPath);
        }
    }
}
