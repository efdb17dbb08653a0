using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Assets.Project.Core.Scripts.Events;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Modding
{
    /// <summary>
    /// Modding runtime: discovers the <c>mods/</c> folders (the built-in ones and those the player puts in
    /// persistent data), reads the manifests, resolves load order, and runs the content loaders over the
    /// active mods in order, so a later mod overrides an earlier one. Loaders register themselves
    /// (<see cref="SpellContentLoader"/>, the catalogs' own loaders).
    /// </summary>
    public static class ModManager
    {
        /// <summary>Loaders in registration order; each loader decides its own <see cref="IContentLoader.Order"/>.</summary>
        private static readonly List<IContentLoader> Loaders = new List<IContentLoader>();

        private static List<ModInfo> _allMods = new List<ModInfo>();
        private static List<ModInfo> _activeMods = new List<ModInfo>();

        /// <summary>The current load's log (errors, warnings, timings).</summary>
        public static ModLog Log { get; } = new ModLog(true);

        /// <summary>True once <see cref="Initialize"/> or <see cref="Reload"/> ran and finished.</summary>
        public static bool IsInitialized { get; private set; }

        /// <summary>Increments on every (re)load. Catalogs cache it to know when their cache is stale.</summary>
        public static int Generation { get; private set; }

        public static IReadOnlyList<ModInfo> AllMods => _allMods;
        public static IReadOnlyList<ModInfo> ActiveMods => _activeMods;

        /// <summary>
        /// Entering Play Mode without an assembly reload keeps the statics from the last session, so the
        /// loaders would stay registered and the old mods listed. This clears them before the loaders
        /// register again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Loaders.Clear();
            _allMods = new List<ModInfo>();
            _activeMods = new List<ModInfo>();
            Log.Clear();
            IsInitialized = false;
            Generation = 0;
        }

        /// <summary>
        /// Loads the content at game start, before the first scene. Loaders registered after this get
        /// their content on the next <see cref="Reload"/>.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Bootstrap() => Initialize();

        /// <summary>Registers a <see cref="IContentLoader"/> for a content kind. Call it before the load runs.</summary>
        public static void RegisterLoader(IContentLoader loader)
        {
            // A null loader, or a second loader of a type already registered, is ignored. A
            // registration hook that runs twice therefore cannot make one content kind load twice.
            if (loader == null || Loaders.Any(l => l.GetType() == loader.GetType()))
            {
                return;
            }

            Loaders.Add(loader);

            // A late registration loads nothing now; the loader waits for the next Reload.
            if (IsInitialized)
            {
                Debug.LogWarning($"[Mods] Loader {loader.GetType().Name} registrado depois da carga; o conteúdo dele entra no próximo Reload().");
            }
        }

        /// <summary>Loads every mod and its content once. Does nothing if it already has.</summary>
        public static void Initialize()
        {
            // After the first load this does nothing; Reload is the way to load again.
            if (IsInitialized)
            {
                return;
            }

            LoadAll();
            IsInitialized = true;
        }

        /// <summary>
        /// Releases the loaded assets and loads everything again, picking up what is in the
        /// <c>mods/</c> folders.
        /// </summary>
        public static void Reload()
        {
            // Unlike Initialize, this always runs a full load, even before the first one.
            LoadAll();
            IsInitialized = true;
        }

        /// <summary>Turns a mod on or off and saves it to <c>mods.json</c>; it takes effect on the next reload.</summary>
        public static void SetModEnabled(string modId, bool enabled)
        {
            // In demo scope the settings file is never touched, and the core id can never be
            // turned off.
            if (GameState.DemoScope.Enabled || modId == "core")
            {
                return; // the game itself is always on.
            }

            ModSettingsStore settings = ModSettingsStore.Load(ModPaths.SettingsFile, Log);
            settings.SetEnabled(modId, enabled);
            settings.Save(ModPaths.SettingsFile, Log);
        }

        /// <summary>
        /// Searches every discovered mod, disabled or failed ones included; null when no id
        /// matches.
        /// </summary>
        public static ModInfo FindMod(string modId) => _allMods.FirstOrDefault(m => m.Id == modId);

        // ------------------------------------------------------------------ load

        private static void LoadAll()
        {
            // Taken before anything loads: these are the previous load's assets, kept alive until
            // the loaders have swapped in new ones.
            List<UnityEngine.Object> garbage = ModAssets.BeginReload();
            Log.Clear();
            // Bumped before discovery, so the context and the reload event both carry the new
            // generation.
            Generation++;

            _allMods = Discover();
            ModSettingsStore settings = GameState.DemoScope.Enabled
                ? new ModSettingsStore() // every mod enabled, no order preference.
                : ModSettingsStore.Load(ModPaths.SettingsFile, Log);

            // Newly found mods are appended as enabled. The file is written only when that changed
            // something, and never in demo scope.
            if (!GameState.DemoScope.Enabled && settings.AddMissing(_allMods))
            {
                settings.Save(ModPaths.SettingsFile, Log);
            }

            foreach (ModInfo mod in _allMods)
            {
                // Only mods still in the Found state can become Disabled. A mod that already
                // failed keeps its state, and the core is never disabled.
                if (mod.State == ModState.Found && !mod.IsCore && !settings.IsEnabled(mod.Id))
                {
                    mod.State = ModState.Disabled;
                }
            }

            // Only the mods returned here are handed to the loaders and marked Loaded; the rest of
            // AllMods keeps its state.
            _activeMods = ModLoadOrder.Resolve(_allMods, settings, Log);
            ContentLoadContext context = new ContentLoadContext(Log, _activeMods, Generation);

            // The loaders run by Order, not by mod. Within one, mods run by load order and files by name,
            // so later ones override earlier ones.
            foreach (IContentLoader loader in Loaders.OrderBy(l => l.Order))
            {
                RunLoader(loader, context);
            }

            // A mod counts as Loaded even if some of its files logged errors; those errors are in
            // Log.
            foreach (ModInfo mod in _activeMods)
            {
                mod.State = ModState.Loaded;
            }

            string loadOrder = string.Join(", ", _activeMods.Select(m => m.ToString()));
            Log.Info(null, null, $"{_activeMods.Count} mod(s) ativo(s): {loadOrder}. " +
                     $"Erros: {Log.ErrorCount}, avisos: {Log.WarningCount}.");

            // The loaders have replaced their references to the old assets, so those are destroyed now
            // instead of piling up with each reload.
            ModAssets.DestroyAll(garbage);

            // Published last, after the old assets are destroyed, so listeners only ever see the
            // new content.
            EventBus.Publish(new ContentReloadedEvent(Generation));
        }

        private static void RunLoader(IContentLoader loader, ContentLoadContext context)
        {
            try
            {
                // If preparing fails, this loader reads no files and its EndLoad is skipped; the
                // other loaders still run.
                loader.BeginLoad(context);
            }
            catch (Exception ex)
            {
                Log.Error("core", loader.Folder, $"falha ao preparar {loader.GetType().Name}: {ex}");
                return;
            }

            foreach (ModInfo mod in _activeMods)
            {
                foreach (ModContentFile file in EnumerateContentFiles(mod, loader.Folder))
                {
                    try
                    {
                        // A bad file is logged under its mod and skipped; the next file still
                        // loads.
                        loader.LoadFile(file, context);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(mod.Id, file.RelativePath, ContentLoadContext.Describe(ex));
                    }
                }
            }

            try
            {
                // EndLoad runs even when some files failed, so the loader finishes with whatever
                // it got.
                loader.EndLoad(context);
            }
            catch (Exception ex)
            {
                Log.Error("core", loader.Folder, $"falha ao validar {loader.GetType().Name}: {ex}");
            }
        }

        // ------------------------------------------------------------------ discovery

        private static List<ModInfo> Discover() => Discover(ModPaths.BuiltInModsFolder, ModPaths.UserModsFolder);

        /// <summary>The folders can be passed in so the discovery can be tested against temporary folders.</summary>
        internal static List<ModInfo> Discover(string builtInFolder, string userFolder)
        {
            List<ModInfo> mods = new List<ModInfo>();
            bool demo = GameState.DemoScope.Enabled;

            // In demo scope only the built-in "core" folder is scanned, and the player's folder is
            // neither created nor read.
            ScanFolder(builtInFolder, ModSource.BuiltIn, mods, coreOnly: demo);

            if (!demo)
            {
                // Created up front so the player can find the mods folder.
                try
                {
                    Directory.CreateDirectory(userFolder);
                }
                catch (Exception ex)
                {
                    // A failed create only warns; ScanFolder then finds no folder and adds no user
                    // mods.
                    Log.Warning(null, null, $"não foi possível criar {userFolder}: {ex.Message}");
                }

                // Scanned after the built-in folder, so a user mod reusing a built-in id is the
                // copy rejected as a duplicate.
                ScanFolder(userFolder, ModSource.User, mods);
            }

            // Without a manifest, the core is the project data itself; the loaders read that.
            if (!mods.Any(m => m.IsCore))
            {
                ModManifest coreManifest = new ModManifest { Id = "core", Name = Application.productName };
                mods.Insert(0, new ModInfo(coreManifest, Path.Combine(builtInFolder, "core"), ModSource.BuiltIn, GameVersion));
            }

            return mods;
        }

        /// <summary>Walks the direct child folders of <paramref name="folder"/>: each one with a <c>mod.json</c> is a mod.</summary>
        private static void ScanFolder(string folder, ModSource source, List<ModInfo> mods, bool coreOnly = false)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }

            string[] directories = Directory.GetDirectories(folder);
            // The ordinal sort makes the scan order, and so the winner of a duplicate id, the same
            // on every file system; "B" sorts before "a".
            Array.Sort(directories, StringComparer.Ordinal);

            foreach (string directory in directories)
            {
                string folderName = Path.GetFileName(directory);

                if (coreOnly && folderName != "core")
                {
                    continue;
                }

                // A mod folder that is itself a link is skipped here, because TryResolveInside
                // only checks the pieces below the mod root.
                if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                {
                    Log.Warning(folderName, null, "pasta de mod é um atalho/link simbólico; ignorada");
                    continue;
                }

                string manifestPath = Path.Combine(directory, ModManifest.FileName);
                if (!File.Exists(manifestPath))
                {
                    Log.Warning(folderName, null, "pasta sem mod.json; ignorada");
                    continue;
                }

                ModInfo mod = ReadMod(directory, manifestPath, source, folderName);
                // In demo scope, a folder named "core" whose manifest declares another id is
                // dropped too.
                if (mod == null || (coreOnly && !mod.IsCore))
                {
                    continue;
                }

                // The first mod found with an id wins; later copies are only logged.
                ModInfo existing = mods.FirstOrDefault(m => m.Id == mod.Id);
                if (existing != null)
                {
                    Log.Error(mod.Id, null, $"id '{mod.Id}' já usado por {existing.RootPath}; esta cópia ({directory}) foi ignorada");
                    continue;
                }

                mods.Add(mod);
            }
        }

        private static ModInfo ReadMod(string dir, string manifestPath, ModSource source, string folderName)
        {
            ModManifest manifest;
            try
            {
                manifest = Newtonsoft.Json.JsonConvert.DeserializeObject<ModManifest>(
                    ModJson.ReadText(manifestPath), ModJson.ManifestSettings);
                if (manifest == null)
                {
                    throw new InvalidDataException("empty file");
                }
            }
            catch (Exception ex)
            {
                Log.Error(folderName, ModManifest.FileName, $"manifesto inválido: {ContentLoadContext.Describe(ex)}");
                return null;
            }

            // A manifest that sets these to null would otherwise leave null lists for the
            // load-order code.
            manifest.Dependencies ??= new List<ModDependency>();
            manifest.LoadAfter ??= new List<string>();
            manifest.LoadBefore ??= new List<string>();

            if (!Content.ContentId.IsValidNamespace(manifest.Id))
            {
                Log.Error(folderName, ModManifest.FileName, $"\"id\" inválido: '{manifest.Id}' (use letras minúsculas, números e _)");
                return null;
            }

            bool core = manifest.Id == "core";
            if (core && source != ModSource.BuiltIn)
            {
                Log.Error(folderName, ModManifest.FileName, "o id 'core' é reservado para o jogo base");
                return null;
            }

            SemVersion version;
            if (core)
            {
                // The core always takes the game's own version; its manifest "version" is ignored.
                version = GameVersion;
            }
            else if (!SemVersion.TryParse(manifest.Version, out version))
            {
                Log.Error(manifest.Id, ModManifest.FileName, $"\"version\" inválida: '{manifest.Version}' (use 1.0.0)");
                return null;
            }

            ModInfo mod = new ModInfo(manifest, Path.GetFullPath(dir), source, version);

            // An incompatible mod is still returned, so it shows in AllMods with its problem.
            // Satisfies fills error only for a range it cannot parse; an ordinary mismatch gets
            // the generic text.
            if (!core && !SemVersion.Satisfies(GameVersion, manifest.GameVersion, out string error))
            {
                mod.Fail(error ?? $"made for game {manifest.GameVersion}, current version {GameVersion}");
                Log.Error(mod.Id, ModManifest.FileName, mod.Problems[mod.Problems.Count - 1]);
            }

            return mod;
        }

        private static IEnumerable<ModContentFile> EnumerateContentFiles(ModInfo mod, string folder)
        {
            string folderPath = Path.Combine(mod.RootPath, folder);
            if (!Directory.Exists(folderPath))
            {
                yield break;
            }

            string[] files;
            try
            {
                // Every *.json in the folder and all its subfolders is offered to the loader; no
                // other files are.
                files = Directory.GetFiles(folderPath, "*.json", SearchOption.AllDirectories);
            }
            catch (Exception ex)
            {
                Log.Error(mod.Id, folder, $"não foi possível listar arquivos: {ex.Message}");
                yield break;
            }

            // Sorting the full paths ordinally fixes the order files load within a mod. A later
            // file therefore overrides an earlier one in the same way on every machine.
            Array.Sort(files, StringComparer.Ordinal);

            foreach (string file in files)
            {
                string relative = ModPaths.ToRelative(mod.RootPath, file);
                // Each file is checked again right before it is handed over. One that leaves the
                // mod folder or passes through a link is skipped with a warning.
                if (!ModPaths.TryResolveInside(mod.RootPath, relative, out string path, out string error))
                {
                    Log.Warning(mod.Id, relative, error);
                    continue;
                }

                yield return new ModContentFile(mod, path);
            }
        }

        /// <summary>This game's version, read from the build. A version that doesn't parse counts as 0.0.0.</summary>
        private static SemVersion GameVersion => SemVersion.TryParse(Application.version, out SemVersion v)
            ? v
            : new SemVersion(0, 0, 0);
    }
}
