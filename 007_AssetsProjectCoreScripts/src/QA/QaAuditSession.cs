/*
 * Records a local QA audit of a play session and writes it through a QaAuditWriter. A hook that
 * runs before the first scene reads command-line switches, creates a persistent object and begins
 * a session. The session opens the writer and, optionally, a QaReplayRecorder, then subscribes to
 * scene, input, cutscene, UI and log callbacks, and every callback feeds its data through Observe.
 * LateUpdate writes one frame row per frame plus throttled route, player-state, settings and
 * UI-hook work, and measures the audit's own cost so it can be reported with the next frame.
 * Finish undoes all subscriptions, flushes summarized logs and closes the replay and the writer;
 * the static instance field lets only one session own collection at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Assets.Project.Core.Scripts.Cinematics;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Localization;
using Assets.Project.Core.Scripts.Modding;
using Assets.Project.Core.Scripts.Saving;
using Assets.Project.Core.Scripts.QA.Replay;
using Assets.Project.Core.Scripts.Scenes;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Debug = UnityEngine.Debug;

namespace Assets.Project.Core.Scripts.QA
{
    /// <summary>
    /// A high execution order runs LateUpdate after scripts with lower order, so each frame is
    /// sampled after their work for that frame.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public sealed class QaAuditSession : MonoBehaviour
    {
        /// <summary>
        /// Holds the latest writer folder after the session ends, so the data can still be located.
        /// </summary>
        public static string LastFolder { get; private set; }
        /// <summary>
        /// Set from the writer's ArchivePath in Finish; it stays null until a session finishes.
        /// </summary>
        public static string LastArchive { get; private set; }
        /// <summary>
        /// The session that currently owns collection. Begin claims it, End releases it, and Finish
        /// runs only for the owner.
        /// </summary>
        private static QaAuditSession instance;
        QaAuditWriter writer;
        QaReplayRecorder replay;
        /// <summary>
        /// Kept so StartGameplaySession can restart with the same replay choice.
        /// </summary>
        bool replayRequested;
        ProfilerRecorder cpu, gc, memory;
        Transform hero;
        Component stats;
        FieldInfo[] statFields;
        /// <summary>
        /// Times are seconds on the session stopwatch. The next* fields are deadlines for throttled
        /// work. callbacksMs sums Observe cost outside LateUpdate, and previousAuditMs is the cost
        /// reported with the following frame.
        /// </summary>
        double previous, nextRoute, nextState, nextUi, callbacksMs, previousAuditMs;
        /// <summary>
        /// sceneId grows by one on each scene load. flags uses the bit values listed under
        /// constants in Metadata.
        /// </summary>
        int sceneId, flags, previousFlags;
        string area, settingsSignature;
        /// <summary>
        /// textEntry mutes input logging while a TextField has focus. sampling marks that
        /// LateUpdate is running, so its own Observe calls are not counted twice.
        /// </summary>
        bool performanceOnly, textEntry, started, sampling;
        string sessionRoot, archiveDirectory;
        /// <summary>
        /// Number of occurrences of one normalized log line that are written in full before later
        /// ones are only counted and summarized.
        /// </summary>
        const int repeatedLogFull = 10;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Runs at subsystem registration, before scenes load, so statics left from an earlier
            // run in the same domain are cleared.
            instance = null; LastFolder = null; LastArchive = null;
        }
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Bootstrap()
        {
            var arguments = System.Environment.GetCommandLineArgs();
            var smoke = Array.IndexOf(arguments, "-qa-smoke") >= 0;
            var off = Array.IndexOf(arguments, "-qa-off") >= 0;
            // -qa-off alone disables everything. With -qa-smoke the object is still created so the
            // smoke coroutine can run, but Begin is skipped.
            if (off && !smoke) return;
            var owner = new GameObject("[QA Audit]");
            DontDestroyOnLoad(owner);
            var session = owner.AddComponent<QaAuditSession>();
            // -qa-performance turns off replay and all behavioral hooks and keeps only frame,
            // scene, settings and log data.
            if (!off) session.Begin(null, Array.IndexOf(arguments, "-qa-performance") >= 0, null);
            if (smoke) session.StartCoroutine(session.Smoke());
        }
        /// <summary>
        /// Returns without effect while a replay plays, after a start, or when another component
        /// owns the session. The default folder is timestamped with an eight-character random
        /// suffix, and its parent becomes sessionRoot for later gameplay sessions. Exports default
        /// to the folder above the data path.
        /// </summary>
        public void Begin(string outputFolder = null, bool onlyPerformance = false, string exportDirectory = null, bool captureReplay = true)
        {
            if (QaReplayPlayer.Active || started || (instance != null && instance != this)) return;
            instance = this; performanceOnly = onlyPerformance; replayRequested = captureReplay;
            outputFolder ??= Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "BreadAndBlades", "DemoQA",
                DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            sessionRoot = Path.GetDirectoryName(Path.GetFullPath(outputFolder));
            archiveDirectory = exportDirectory ?? Path.GetFullPath(Path.Combine(Application.dataPath, ".."));
            try
            {
                // Resets the stopwatch, deadlines and counters, so a restarted session reports
                // times from zero and the first settings tick always fires.
                clock.Restart(); nextRoute = nextState = nextUi = callbacksMs = previousAuditMs = 0; sceneId = flags = previousFlags = 0; settingsSignature = null; axisTimes.Clear();
                QaAudit.SnapshotFailures = QaAudit.SnapshotTicks = 0;
                // The queue size of 8192 and the 512 MiB file limit match the figures written in
                // the cadence notes of Metadata.
                writer = new QaAuditWriter(outputFolder, Metadata(), 8192, 512 * 1024 * 1024, archiveDirectory);
                LastFolder = writer.Folder;
                if (!onlyPerformance && captureReplay && Array.IndexOf(System.Environment.GetCommandLineArgs(), "-qa-no-replay") < 0)
                {
                    // The replay reads the same stopwatch, so its markers line up with writer
                    // event times.
                    replay = new QaReplayRecorder(outputFolder, BuildInfo(), () => clock.Elapsed.TotalSeconds);
                    // Finish clears this hook only if it still points at this instance's method.
                    QaReplayRecorder.OtherBytes = OtherBytes;
                }
                // previous is seeded here, so the first frame's WallMs measures from Begin.
                started = true; previous = clock.Elapsed.TotalSeconds;
                if (!performanceOnly)
                {
                    // Only full mode attaches these hooks. Scene, log and profiler hooks below are
                    // attached in both modes.
                    QaAudit.Sink = Observe;
                    InputSystem.onActionChange += ActionChanged;
                    // The returned subscription is stored so Finish can dispose it.
                    subscriptions.Add(EventBus.Subscribe<AreaChangedEvent>(e => area = e.AreaId));
                    Cutscene.Changed += CutsceneChanged; Cutscene.CaptionChanged += CaptionChanged; DemoExpedition.EndingRequested += Ending;
                }
                SceneManager.sceneLoaded += SceneLoaded; SceneLoader.SceneReady += SceneReady; Application.logMessageReceivedThreaded += Log;
                // A recorder that fails to start comes back as default and invalid, and its values
                // are then written as -1.
                cpu = Recorder(ProfilerCategory.Internal, "Main Thread");
                gc = Recorder(ProfilerCategory.Memory, "GC Allocated In Frame");
                memory = Recorder(ProfilerCategory.Memory, "Total Used Memory");
                // Records which counters are valid, so later -1 values can be read as unavailable
                // rather than zero.
                Observe("counter_support", new
                {
                    cpu = cpu.Valid,
                    gc = gc.Valid,
                    memory = memory.Valid,
                    gpu = FrameTimingManager.IsFeatureEnabled(),
                    note = "-1; GPU data delayed; recorder CPU/GC refer to previous frame"
                });
                // Treats the scene active at Begin as a load: sceneId goes from 0 to 1 and
                // per-scene state is cleared.
                SceneLoaded(SceneManager.GetActiveScene(), LoadSceneMode.Single);
                Observe("session_started", new { mode = performanceOnly ? "performance" : "full", schema = 1 });
                Debug.Log("[QA] Auditoria local iniciada; pasta: " + outputFolder);
            }
            catch (Exception exception)
            {
                // Only the exception type is logged. End releases the instance, and Finish tears
                // down only if started had already been set before the failure.
                Debug.LogWarning("[QA] Coleta indisponível: " + exception.GetType().Name);
                End();
            }
        }
        /// <summary>
        /// Builds the session header for the writer: build info, device and screen data, the bit
        /// values used in frame flags, and notes on cadence and limits. The replay flag uses the
        /// same test as Begin.
        /// </summary>
        object Metadata()
        {
            var build = BuildInfo();
            return new { schema = 1, startedUtc = DateTime.UtcNow.ToString("o"), sessionId = Guid.NewGuid().ToString("N"),
                app = Application.version, unity = Application.unityVersion, product = Application.productName, demo = DemoScope.Enabled,
                editor = Application.isEditor, development = Debug.isDebugBuild, mode = performanceOnly ? "performance" : "full", build,
                replay = new { included = !performanceOnly && replayRequested && Array.IndexOf(System.Environment.GetCommandLineArgs(),"-qa-no-replay") < 0, file = "replay.bbr",
                    note = "Data replay referencing the game's own resources: poses, skeleton bones, particles, camera, lights, UI and sound-source states; no video, audio samples or MP4. Budget ~15 MB per 30 min for the whole ZIP" },
                smoke = Array.IndexOf(System.Environment.GetCommandLineArgs(), "-qa-smoke") >= 0,
                system = new { os = SystemInfo.operatingSystem, cpu = SystemInfo.processorType, threads = SystemInfo.processorCount,
                    ram = SystemInfo.systemMemorySize, gpu = SystemInfo.graphicsDeviceName, vram = SystemInfo.graphicsMemorySize,
                    graphicsApi = SystemInfo.graphicsDeviceVersion, graphicsType = SystemInfo.graphicsDeviceType.ToString(),
                    vendor = SystemInfo.graphicsDeviceVendor, battery = SystemInfo.batteryStatus.ToString(), batteryLevel = SystemInfo.batteryLevel,
                    storage = "not available through Unity; record SSD/HDD manually" },
                settings = Settings(), constants = new { focused = 1, timeScaleZero = 2, loading = 4, cutscene = 8, playerFound = 16, windowOrMovement = 32 },
                cadence = new { route = "every frame; monotonic unclamped wall time", frames = 5, repeatedLogsFull = repeatedLogFull, snapshots = 1, privacy = "EventBus + storage + gameplay actions + UI button IDs + dialogue indices + save/load results", boundedRecording = "bounded queue 8192; files 512 MiB; writer-status reports loss; repeated logs summarized as log_repeat after 10; compact frames.csv (empty = same as previous row); no video/audio recording/microphone/desktop/other apps/device IDs/network",
                    coordinates = "game coordinates only; user file paths redacted", overhead = "collection overhead retained; compare -qa-performance and -qa-off" }
            };
        }
        /// <summary>
        /// Gives the replay recorder an estimate of 35% of the writer's RawBytes, or 0 when no
        /// writer exists.
        /// </summary>
        long OtherBytes() => (long)((writer?.RawBytes ?? 0) * .35);
        static string BuildInfo()
        {
            // Reads build-info.json beside the data folder. When the file is absent the result is
            // null.
            string path = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "build-info.json"));
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        /// <summary>
        /// Settings snapshot. LateUpdate re-sends it only when its signature string changes.
        /// </summary>
        static object Settings() => new { width = Screen.width, height = Screen.height, fullscreen = Screen.fullScreenMode.ToString(),
            refresh = Screen.currentResolution.refreshRateRatio.value, quality = QualitySettings.GetQualityLevel(), vSync = QualitySettings.vSyncCount,
            targetFrameRate = Application.targetFrameRate, language = Loc.Current };
        static ProfilerRecorder Recorder(ProfilerCategory category, string name)
        {
            // A capacity of 1 with wrap-around keeps just the latest sample, summed over the
            // frame. Any failure yields a default recorder.
            try { return ProfilerRecorder.StartNew(category, name, 1, ProfilerRecorderOptions.WrapAroundWhenCapacityReached | ProfilerRecorderOptions.SumAllSamplesInFrame); }
            catch { return default; }
        }
        /// <summary>
        /// -1 marks a counter that is invalid or has no sample yet.
        /// </summary>
        static long Value(ProfilerRecorder r) => r.Valid && r.Count > 0 ? r.LastValue : -1;
        /// <summary>
        /// Treats the value as nanoseconds, so 16,600,000 becomes 16.6 ms. An unavailable counter
        /// stays -1.
        /// </summary>
        static double Milliseconds(ProfilerRecorder r) { long value = Value(r); return value >= 0 ? value * .000001d : -1; }
        /// <summary>
        /// Stamps the writer event and the replay marker with the stopwatch time. Its own cost goes
        /// to callbacksMs only outside LateUpdate, because LateUpdate times its whole body, these
        /// calls included.
        /// </summary>
        void Observe(string kind, object data)
        {
            long start = Stopwatch.GetTimestamp();
            writer?.AddEvent(clock.Elapsed.TotalSeconds, Time.frameCount, kind, data);
            replay?.Marker(clock.Elapsed.TotalSeconds, kind);
            if (!sampling) callbacksMs += (Stopwatch.GetTimestamp() - start) * 1000d / Stopwatch.Frequency;
        }
        void LateUpdate()
        {
            if (!started) return;
            sampling = true;
            long cost = Stopwatch.GetTimestamp();
            double seconds = clock.Elapsed.TotalSeconds;
            // Bits: 1 focused, 2 time scale zero, 4 loading, 8 cutscene, 16 hero found, 32 window
            // open or movement held.
            flags = (Application.isFocused ? 1 : 0) | (Time.timeScale == 0 ? 2 : 0) | (SceneLoader.IsLoading ? 4 : 0) | (Cutscene.IsPlaying ? 8 : 0) |
                (hero != null ? 16 : 0) | (GameUi.IsWindowOpen || GameUi.MovementHeld ? 32 : 0);
            double gpu = -1; ulong gpuTimestamp = 0;
            // GPU time stays -1 and its timestamp 0 unless frame timing is supported and the
            // latest timing reports a positive GPU time.
            if (FrameTimingManager.IsFeatureEnabled())
            {
                FrameTimingManager.CaptureFrameTimings();
                if (FrameTimingManager.GetLatestTimings(1, timing) > 0 && timing[0].gpuFrameTime > 0) { gpu = timing[0].gpuFrameTime; gpuTimestamp = timing[0].frameStartTimestamp; }
            }
            // Bits 1 and 16 survive only if set in both this frame and the previous one, while 2,
            // 4, 8 and 32 survive if set in either. With previous 17 and current 1 the result is
            // 1, which shows the hero was lost. With previous 0 and current 8 the result is 8.
            int transitions = (flags & previousFlags & 17) | ((flags | previousFlags) & 46);
            previousFlags = flags;
            // AuditMs carries the previous frame's cost, since this frame's cost is known only at
            // the end of the method.
            writer.AddFrame(new QaAuditWriter.Frame { Index = Time.frameCount, Seconds = seconds, Scene = sceneId, Flags = transitions, WallMs = (seconds - previous) * 1000,
                UnityMs = Time.unscaledDeltaTime * 1000, CpuMs = Milliseconds(cpu), GpuMs = gpu, GpuTimestamp = gpuTimestamp, GcBytes = Value(gc),
                MemoryBytes = Value(memory), Collections = GC.CollectionCount(0), AuditMs = previousAuditMs });
            previous = seconds;
            // Runs once per second of stopwatch time.
            if (seconds >= nextState)
            {
                nextState = seconds + 1;
                if (hero == null)
                {
                    // The hero is looked up by the Player tag each second until found. SceneLoaded
                    // clears it again.
                    var heroObject = GameObject.FindGameObjectWithTag("Player");
                    hero = heroObject != null ? heroObject.transform : null;
                    stats = hero != null ? hero.GetComponent("PlayerStats") : null;
                    // Finds the stats component by its type name and reflects its public instance
                    // fields once per hero lookup.
                    statFields = stats != null ? stats.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public) : null;
                }
                QaAudit.CharacterName = GameSession.Current?.CharacterName;
                string nextSettings = "" + Screen.width + ":" + Screen.height + ":" + QualitySettings.GetQualityLevel() + ":" + QualitySettings.vSyncCount + ":" + Application.targetFrameRate + ":" + Loc.Current + ":" + Screen.fullScreenMode;
                // The first tick always sends settings because Begin resets the signature to null.
                if (nextSettings != settingsSignature) { settingsSignature = nextSettings; Observe("settings", Settings()); }
                if (!performanceOnly && stats != null)
                {
                    var values = new Dictionary<string, object>();
                    foreach (var field in statFields)
                        if (field.Name.StartsWith("current", StringComparison.Ordinal) && field.FieldType.IsPrimitive)
                            values[field.Name] = field.GetValue(stats);
                    Observe("player_state", values);
                }
            }
            if (!performanceOnly)
            {
                if (seconds >= nextRoute && hero != null)
                { nextRoute = seconds + .2; Vector3 p = hero.position; Observe("route", new { scene = sceneId, area, x = p.x, y = p.y, z = p.z, heading = hero.eulerAngles.y, flags }); }
                // Re-scans each second so UIDocuments created later also get hooked.
                if (seconds >= nextUi) { nextUi = seconds + 1; WatchUi(); }
                // F8, F9 and F10 write marker events that carry no data.
                if (Keyboard.current?.f8Key.wasPressedThisFrame == true) Observe("marker_problem", null);
                if (Keyboard.current?.f9Key.wasPressedThisFrame == true) Observe("marker_help", null);
                if (Keyboard.current?.f10Key.wasPressedThisFrame == true) Observe("marker_break", null);
            }
            replay?.Capture(seconds, false);
            // The audit cost adds callbacks since the last frame, this body and the snapshot ticks
            // that QaAudit added, read and zeroed in one atomic step. For example, 20,000 ticks at
            // a frequency of 10,000,000 add 2 ms.
            previousAuditMs = callbacksMs + (Stopwatch.GetTimestamp() - cost + Interlocked.Exchange(ref QaAudit.SnapshotTicks, 0)) * 1000d / Stopwatch.Frequency;
            callbacksMs = 0;
            sampling = false;
        }
        void SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // UI roots, the hero, the area and text-entry state belong to the old scene, so they
            // are reset before the load event is written.
            UnwatchUi(); replay?.SceneChanged(); sceneId++; hero = null; stats = null; textEntry = false; area = null;
            Observe("scene_loaded", new { scene = sceneId, name = scene.name, mode = mode.ToString() });
        }
        void SceneReady(string scene) => Observe("scene_ready", new { scene });
        void CutsceneChanged(bool active) => Observe("cutscene", new { active, id = Cutscene.CurrentId });
        /// <summary>
        /// Only the scrubbed speaker and the line length are recorded, never the caption text.
        /// </summary>
        void CaptionChanged(string speaker, string line) => Observe("caption", new { speaker = QaAudit.Scrub(speaker), length = line?.Length ?? 0 });
        void Ending() => Observe("demo_ending", null);
        /// <summary>
        /// Unity sends these messages even while stopped, hence the started check.
        /// </summary>
        void OnApplicationFocus(bool focus) { if (started) Observe("focus", new { focused = focus }); }
        void OnApplicationPause(bool paused) { if (started) Observe("application_pause", new { paused }); }
        void ActionChanged(object obj, InputActionChange change)
        {
            // Nothing is recorded while a TextField has focus.
            if (textEntry) return;
            var action = obj as InputAction;
            if (action == null || (change != InputActionChange.ActionStarted && change != InputActionChange.ActionPerformed && change != InputActionChange.ActionCanceled)) return;
            double now = clock.Elapsed.TotalSeconds; bool axis = action.expectedControlType == "Vector2";
            // Vector2 performed events are throttled to one per 0.1 s per action: at 1.00 and 1.05
            // the second is dropped, while 1.12 is kept. Started and canceled phases are always
            // recorded and reset the timer.
            if (axis && change == InputActionChange.ActionPerformed && axisTimes.TryGetValue(action, out double before) && now - before < .1) return;
            if (axis) axisTimes[action] = now;
            // Non-axis actions are recorded with x and y set to 0.
            var value = axis ? action.ReadValue<Vector2>() : Vector2.zero;
            Observe("input_action", new { map = action.actionMap?.name, action = action.name, phase = change.ToString(), device = action.activeControl?.device
                .layout, x = value.x, y = value.y });
        }
        void WatchUi()
        {
            foreach (var document in FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
            {
                // The HashSet ensures each panel tree is hooked only once until UnwatchUi clears
                // it.
                var root = document.rootVisualElement?.panel?.visualTree; if (root == null || !roots.Add(root)) continue;
                // Trickle-down registration lets the root see events before the target elements
                // handle them.
                root.RegisterCallback<ClickEvent>(UiClick, TrickleDown.TrickleDown); root.RegisterCallback<NavigationSubmitEvent>(UiSubmit, TrickleDown.TrickleDown);
                root.RegisterCallback<FocusInEvent>(UiFocus, TrickleDown.TrickleDown); root.RegisterCallback<FocusOutEvent>(UiBlur, TrickleDown.TrickleDown);
            }
        }
        void UiFocus(FocusInEvent evt)
        {
            textEntry = false;
            // Text entry counts as active if the focused element or any ancestor is a TextField.
            for (var element = evt.target as VisualElement; element != null; element = element.parent)
                if (element is TextField) { textEntry = true; return; }
        }
        void UiBlur(FocusOutEvent evt) => textEntry = false;
        void UiClick(ClickEvent evt) => UiActivate(evt.target as VisualElement, "click");
        void UiSubmit(NavigationSubmitEvent evt) => UiActivate(evt.target as VisualElement, "submit");
        void UiActivate(VisualElement element, string via)
        {
            // Climbs to the nearest Button ancestor, and clicks outside any button write nothing.
            for (; element != null; element = element.parent)
                if (element is Button) { Observe("ui_activate", new { name = element.name, type = element.GetType().Name, via }); return; }
        }
        /// <summary>
        /// The threaded log hook can run off the main thread, so the shared counters are guarded by
        /// a lock.
        /// </summary>
        void Log(string message, string stack, LogType type)
        {
            double now = clock.Elapsed.TotalSeconds;
            string safeMessage = QaAudit.Scrub(message);
            // Digit runs become #, so "Loaded 12 items" and "Loaded 7 items" share one key.
            string key = type.ToString() + "|" + System.Text.RegularExpressions.Regex.Replace(safeMessage ?? "", "[0-9]+", "#");
            long summary = 0;
            lock (logCounts)
            {
                if (!logCounts.TryGetValue(key, out LogCount count))
                {
                    // Once 4096 keys exist, new lines fold into one overflow key per level, which
                    // keeps the first message seen.
                    if (logCounts.Count >= 4096) key = type.ToString() + "|*";
                    if (!logCounts.TryGetValue(key, out count)) logCounts[key] = count = new LogCount { level = type.ToString(), message = safeMessage };
                }
                count.total++;
                // After ten full writes, later occurrences are counted and summarized at most once
                // per 5 s. With reported at 0, an 11th hit at t=20 emits a summary of 1; hits at
                // t=21 to t=24 are only counted.
                if (count.total > repeatedLogFull)
                {
                    count.suppressed++;
                    if (now - count.reported < 5) return;
                    summary = count.suppressed; count.suppressed = 0; count.reported = now;
                }
            }
            if (summary > 0)
            {
                // Frame -1 is written because Time.frameCount cannot be read off the main thread.
                writer?.AddEvent(now, -1, "log_repeat", new { level = type.ToString(), message = safeMessage, suppressedSinceLast = summary });
                return;
            }
            // The stack is kept only for warnings, errors, asserts and exceptions.
            writer?.AddEvent(now, -1, "log", new { level = type.ToString(), message = safeMessage, stack = type == LogType.Log ? null : QaAudit.Scrub(stack) });
        }
        /// <summary>
        /// Writes pending suppressed counts, then clears all keys, so a restarted session counts
        /// repeats from zero.
        /// </summary>
        void FlushRepeatedLogs()
        {
            lock (logCounts)
            {
                foreach (var count in logCounts.Values)
                    if (count.suppressed > 0)
                    {
                        writer?.AddEvent(clock.Elapsed.TotalSeconds, -1, "log_repeat", new { level = count.level, message = count.message, suppressedSinceLast = count.suppressed });
                        count.suppressed = 0;
                    }
                logCounts.Clear();
            }
        }
        /// <summary>
        /// Calls to this method compile only where one of these symbols is defined.
        /// </summary>
        [Conditional("BREAD_AND_BLADES_QA_AUDIT"), Conditional("UNITY_EDITOR")]
        public static void StartGameplaySession()
        {
            QaAuditSession session = instance;
            if (session == null || session.started) return;
            // The new folder is a sibling of the previous one and reuses the mode, export folder
            // and replay choice.
            string folder = Path.Combine(session.sessionRoot, DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            session.Begin(folder, session.performanceOnly, session.archiveDirectory, session.replayRequested);
        }
        [Conditional("BREAD_AND_BLADES_QA_AUDIT"), Conditional("UNITY_EDITOR")]
        public static void CompleteGameplaySession() { instance?.Finish(); }
        public static void StopForReplay() { instance?.End(); }
        public static void ResumeAfterReplay()
        {
            // Finds the component even though StopForReplay released the instance. It resumes in
            // full mode with default folders.
            var session = FindAnyObjectByType<QaAuditSession>();
            if (session != null) session.Begin(null, false, null);
        }
        public void End()
        {
            // Only the owner ends the session; the instance is cleared after finishing.
            if (instance != this) return;
            Finish(); instance = null;
        }
        void Finish()
        {
            // Hooks come off first, so no callback writes while the writer closes.
            if (instance != this || !started) return;
            QaAudit.Sink = null; InputSystem.onActionChange -= ActionChanged; SceneManager.sceneLoaded -= SceneLoaded;
            SceneLoader.SceneReady -= SceneReady; Cutscene.Changed -= CutsceneChanged; Cutscene.CaptionChanged -= CaptionChanged;
            DemoExpedition.EndingRequested -= Ending; Application.logMessageReceivedThreaded -= Log; UnwatchUi();
            foreach (var subscription in subscriptions) subscription.Dispose();
            subscriptions.Clear(); FlushRepeatedLogs();
            // Delegate equality compares target and method, so another session's hook is left
            // untouched.
            if (QaReplayRecorder.OtherBytes == new Func<long>(OtherBytes)) QaReplayRecorder.OtherBytes = null;
            // The replay closes before session_ended, so its End value can go into that final
            // event.
            replay?.Dispose(); var replayEnd = replay?.End; replay = null;
            if (started) Observe("session_ended", new { elapsedSeconds = clock.Elapsed.TotalSeconds, snapshotFailures = QaAudit.SnapshotFailures, replay = replayEnd });
            // The writer is disposed only after the last event has been queued.
            writer?.Dispose(); LastArchive = writer?.ArchivePath;
            if (writer?.Failure != null) Debug.LogWarning("[QA] Falha ao finalizar métricas: " + writer.Failure + "; dados preservados: " + LastFolder);
            else if (writer?.ArchiveFailure != null) Debug.LogWarning("[QA] Não foi possível exportar na pasta do jogo: " + writer.ArchiveFailure + (LastArchive != null ? "; cópia local: " + LastArchive : "; dados preservados: " + LastFolder));
            else if (LastArchive != null) Debug.Log("[QA] ZIP de métricas pronto: " + LastArchive);
            // Clearing started lets Begin run again on this component.
            writer = null; cpu.Dispose(); gc.Dispose(); memory.Dispose(); started = false;
        }
        void UnwatchUi()
        {
            foreach (var root in roots)
            {
                root.UnregisterCallback<ClickEvent>(UiClick, TrickleDown.TrickleDown); root.UnregisterCallback<NavigationSubmitEvent>(UiSubmit, TrickleDown.TrickleDown);
                root.UnregisterCallback<FocusInEvent>(UiFocus, TrickleDown.TrickleDown); root.UnregisterCallback<FocusOutEvent>(UiBlur, TrickleDown.TrickleDown);
            }
            roots.Clear();
        }
        void OnApplicationQuit() => End();
        void OnDestroy() => End();
        /// <summary>
        /// Automated check with a single 120 s real-time deadline covering boot and the World load.
        /// It exits with 2 on a boot timeout, 3 on a world timeout, 4 on failure and 0 on pass.
        /// </summary>
        IEnumerator Smoke()
        {
            float deadline = Time.realtimeSinceStartup + 120;
            while (SceneManager.GetActiveScene().name != "MainMenu" || SceneLoader.IsLoading)
            {
                if (Time.realtimeSinceStartup > deadline) { Debug.LogError("[QA Smoke] Boot timeout"); Application.Quit(2); yield break; }
                yield return null;
            }
            QaAudit.Record("automated_smoke", new { simulated = false });
            // Passes when demo scope is on, Catacomb_3 cannot be loaded and the build scene count
            // equals the demo scene list.
            bool boundaries = DemoScope.Enabled && !Application.CanStreamedLevelBeLoaded("Catacomb_3") && SceneManager.sceneCountInBuildSettings == DemoScope.Scenes.Length;
            GameSession.StartNew("qa_telemetry_smoke_" + Guid.NewGuid().ToString("N").Substring(0, 8), "QA");
            SceneLoader.Load("World");
            while (SceneManager.GetActiveScene().name != "World" || SceneLoader.IsLoading)
            {
                if (Time.realtimeSinceStartup > deadline) { GameSession.End(); Debug.LogError("[QA Smoke] World timeout"); Application.Quit(3); yield break; }
                yield return null;
            }
            // Waits 8 real seconds in World before saving.
            yield return new WaitForSecondsRealtime(8);
            bool save = SaveService.Save(GameSession.Current.Slot);
            // Stays true only when every active mod's id is "core"; with no active mods it stays
            // true.
            bool core = true; foreach (var mod in ModManager.ActiveMods) if (mod.Id != "core") core = false;
            QaAudit.Record("player_smoke_result", new { boundaries, core, save, saveFolder = QaAudit.Scrub(SaveService.SavesFolder), gpu = FrameTimingManager.IsFeatureEnabled() });
            Debug.Log("[QA Smoke] " + (boundaries && core && save ? "PASS" : "FAIL") + " saveFolder=" + SaveService.SavesFolder);
            GameSession.End(); End(); Application.Quit(boundaries && core && save ? 0 : 4);
        }
        /// <summary>
        /// The shared timebase for events, frames, replay and log throttling, restarted by Begin.
        /// </summary>
        readonly Stopwatch clock = new Stopwatch();
        /// <summary>
        /// One reused buffer for the latest frame timing.
        /// </summary>
        readonly FrameTiming[] timing = new FrameTiming[1];
        readonly HashSet<VisualElement> roots = new HashSet<VisualElement>();
        readonly List<IDisposable> subscriptions = new List<IDisposable>();
        readonly Dictionary<InputAction, double> axisTimes = new Dictionary<InputAction, double>();
        /// <summary>
        /// Per-key counts. reported is the stopwatch time of the last summary, and level and
        /// message come from the first occurrence.
        /// </summary>
        sealed class LogCount { public long total, suppressed; public double reported; public string level, message; }
        readonly Dictionary<string, LogCount> logCounts = new Dictionary<string, LogCount>();
    }
}
