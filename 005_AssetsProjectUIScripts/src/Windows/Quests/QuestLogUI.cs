/*
 * Drives the journal window and the always-on quest tracker card from one UI Toolkit document.
 * Update polls a dirty flag raised by storage, load, tracking and reading events, and
 * RefreshTracker then re-reads the journal, flashes a notice when the tracked quest or its
 * objective changes, and rebuilds the open window. Show freezes time and builds the list and
 * detail columns from the current section. Hide restores the time scale. The list buttons in
 * entries are kept in the same order as the quest list known, and selection, focus and navigation
 * all index one through the other. A DetailsSheet shows the full quest over the window and takes
 * over input while it blocks it.
 */
namespace Assets.Project.UI.Scripts.Windows.Quests
{
    using Assets.Project.Core.Scripts.Events;
    using Assets.Project.Core.Scripts.GameState;
    using Assets.Project.Core.Scripts.Localization;
    using Assets.Project.Core.Scripts.Settings;
    using Assets.Project.Core.Scripts.WorldTime;
    using Assets.Project.UI.Scripts.Menus;
    using Assets.Project.UI.Scripts.Windows.Common;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;
    using UnityEngine.InputSystem;
    using UnityEngine.UIElements;

    /// <summary>
    /// Quest log and tracker. Pressing L toggles a window that slides in.
    /// Beside it, while anything is tracked, a small card shows where the
    /// tracked quest stands - also with the log closed. Data comes from
    /// <see cref="QuestJournal"/> and <see cref="ReadingArchive"/>.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class QuestLogUI : MonoBehaviour
    {
        /// <summary>
        /// Added one scheduled tick after the shade is shown, so the window's slide-in transition
        /// starts from the closed state instead of jumping straight to open.
        /// </summary>
        const string OpenClass = "is-open";
        /// <summary>
        /// How long, in milliseconds, the flash class stays on the tracker after a notice.
        /// </summary>
        const long NoticeMs = 3200;
        /// <summary>
        /// Character budget for the summary in the detail column; longer text is clamped, and the
        /// read button's label changes when that happens.
        /// </summary>
        const int SummaryChars = 260;

        /// <summary>
        /// One button per quest, in the same order as known; group headers go into the list but
        /// never into this collection, so entries[i] always belongs to known[i].
        /// </summary>
        readonly List<Button> entries = new List<Button>();
        /// <summary>
        /// The quests or the readings, depending on readingsMode; replaced wholesale on each
        /// refresh, on show and on a section switch.
        /// </summary>
        List<QuestInfo> known = new List<QuestInfo>();
        VisualElement root;
        VisualElement tracker;
        VisualElement shade;
        VisualElement window;
        VisualElement list;
        VisualElement detail;
        VisualElement empty;
        VisualElement objectives;
        VisualElement hints;
        Label trackerNotice;
        Label trackerTitle;
        Label trackerObjective;
        Label count;
        Label eyebrow;
        Label title;
        Label giver;
        Label status;
        Label summary;
        Label stepsNote;
        Button trackButton;
        Button readButton;
        Button questsTab;
        Button readingsTab;
        Label objectivesHeading;
        /// <summary>
        /// False for the quest section, true for the readings section; decides which source fills
        /// known.
        /// </summary>
        bool readingsMode;
        /// <summary>
        /// Full-page sheet opened over the window by OpenPage; while it blocks input, Update
        /// forwards input to it instead of handling the list.
        /// </summary>
        DetailsSheet page;
        /// <summary>
        /// Quest shown in the detail column; matched against other lists by Id, never by reference,
        /// because lists are re-read.
        /// </summary>
        QuestInfo selected;

        /// <summary>Tracked quest (and objective) last shown, for change notices.</summary>
        QuestInfo shownTracked;
        /// <summary>
        /// Objective text last painted on the card, compared by value to detect an objective change
        /// on the same quest.
        /// </summary>
        string shownObjective;
        /// <summary>
        /// Starts true so the first Update paints the tracker; raised by events and cleared only
        /// inside RefreshTracker.
        /// </summary>
        bool dirty = true;
        bool visible;
        /// <summary>
        /// False until the first refresh after startup or a load, so that refresh records a
        /// baseline silently instead of flashing a notice.
        /// </summary>
        bool trackerReady;
        /// <summary>
        /// Cached hint state: whether gamepad glyphs are shown and for which family, so
        /// Hints(false) rebuilds the footer only when the device changes.
        /// </summary>
        bool padHints;
        GamepadFamily hintFamily;
        /// <summary>
        /// Frame on which the window opened; input checks compare against it so the opening key
        /// press is not read twice.
        /// </summary>
        int openedFrame;
        /// <summary>
        /// Time scale saved by Show and put back by Hide.
        /// </summary>
        float previousTimeScale;
        /// <summary>
        /// Callback from the caller of Show; run only when the player closes the window, and
        /// cleared by Hide.
        /// </summary>
        Action returnOnClose;
        IVisualElementScheduledItem focusRequest;
        IVisualElementScheduledItem openRequest;
        IVisualElementScheduledItem noticeRequest;
        IDisposable storageChanged;
        IDisposable loaded;

        public static QuestLogUI Instance { get; private set; }

        public bool IsVisible => visible;

        /// <summary>
        /// Height (in <paramref name="target"/>'s own space) of any tracker drawn
        /// at that element's left edge - lets the minimap keep a gap instead of
        /// overlapping it. 0 when nothing is drawn there.
        /// </summary>
        public static float TrackerBottomIn(VisualElement target)
        {
            // Without a live instance or with the card hidden there is nothing to keep clear of.
            var instance = Instance;
            if (instance == null
                || instance.tracker == null
                || instance.tracker.style.display.value == DisplayStyle.None)
            {
                return 0f;
            }

            // Both heights come from the panels' visual tree roots, so the result converts between
            // panels of different scale.
            float rootHeight = instance.root.panel?.visualTree.worldBound.height ?? 0f;
            float targetHeight = target?.panel?.visualTree.worldBound.height ?? 0f;
            float trackerBottom = instance.tracker.worldBound.yMax;
            // A zero height means a panel is not laid out yet; returning 0 avoids a division by
            // zero and a meaningless offset.
            if (rootHeight <= 0f || targetHeight <= 0f || trackerBottom <= 0f)
            {
                return 0f;
            }

            // Scales the card's bottom edge by the ratio of the panel heights: a bottom at 270 in
            // a 1080-high panel becomes 180 in a 720-high one.
            return trackerBottom / rootHeight * targetHeight;
        }

        public static QuestLogUI Create(Transform parent)
        {
            var settings = UiPanels.Screen();
            if (settings == null)
            {
                Debug.LogError("[Missões] PanelSettings de tela da interface ausente.");
                return null;
            }

            var go = new GameObject("QuestLog");
            // The object stays inactive while components are added, so Awake on QuestLogUI runs
            // only after the UIDocument already has its panel settings.
            go.SetActive(false);
            go.transform.SetParent(parent, false);

            var document = go.AddComponent<UIDocument>();
            document.panelSettings = settings;
            document.sortingOrder = 135f;

            var component = go.AddComponent<QuestLogUI>();
            go.SetActive(true);
            return component;
        }

        void Awake()
        {
            // The last instance to wake becomes the static Instance; OnDestroy clears it only if
            // it still points here.
            Instance = this;
            root = GetComponent<UIDocument>().rootVisualElement;
            // The root itself must not swallow input: the tracker and the rest of
            // the HUD stay interactive.
            root.pickingMode = PickingMode.Ignore;
            // The style sheet has to be in place before the tracker and window are built, as every
            // element is styled by class.
            root.styleSheets.Add(Resources.Load<StyleSheet>("QuestLog"));
            root.AddToClassList("ql-root");

            // Both builders must run before the subscriptions below, since any handler can touch
            // the tracker or window fields.
            BuildTracker();
            BuildWindow();
            page = new DetailsSheet(root);

            // Storage changes only mark the log dirty; the actual re-read happens once in the next
            // Update, however many events arrive.
            storageChanged = EventBus.Subscribe<StorageChangedEvent>(_ => dirty = true);
            loaded = EventBus.Subscribe<GameLoadedEvent>(_ =>
            {
                // A load closes the window and clears trackerReady, so the quest tracked in the
                // loaded save is painted without a change notice.
                Hide();
                dirty = true;
                trackerReady = false;
            });
            QuestJournal.TrackedChanged += MarkDirty;
            ReadingArchive.Changed += MarkDirty;
            // Scoped to this document's panel.
            UiSounds.Bind(root.panel);
        }

        /// <summary>
        /// Closing on disable puts the saved time scale back, so disabling the object never leaves
        /// the game frozen.
        /// </summary>
        void OnDisable() => Hide();

        void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }

            // Every subscription made in Awake is undone here, and pending scheduled tasks are
            // paused so none runs against a destroyed element.
            QuestJournal.TrackedChanged -= MarkDirty;
            ReadingArchive.Changed -= MarkDirty;
            focusRequest?.Pause();
            openRequest?.Pause();
            noticeRequest?.Pause();
            storageChanged?.Dispose();
            loaded?.Dispose();
        }

        void MarkDirty() => dirty = true;

        void BuildTracker()
        {
            // The card sits directly under the root, outside the shade, so it stays visible and is
            // laid out while the window is closed.
            tracker = Child(root, "qt-tracker", "QuestTracker");
            tracker.pickingMode = PickingMode.Ignore;

            // Translucent gradient panel with a soft halo instead of a ring -
            // the same visual language as the minimap frame and the HUD chip,
            // not a second elaborate frame next to them.
            var backdrop = Child(tracker, "qt-backdrop");
            // Horizontal fade from fully transparent to the almost opaque fill colour of the same
            // dark tone.
            var fade = new GradientElement { horizontal = true };
            fade.AddToClassList("qt-backdrop-fade");
            fade.startColor = new Color(0.03f, 0.02f, 0.01f, 0f);
            fade.endColor = new Color(0.03f, 0.02f, 0.01f, 0.93f);
            backdrop.Add(fade);
            Child(backdrop, "qt-backdrop-fill");

            trackerNotice = Text(tracker, "qt-notice");

            var head = Child(tracker, "qt-head");
            Child(head, "ql-diamond");
            trackerTitle = Text(head, "qt-title", "TrackerTitle");

            var objectiveRow = Child(tracker, "qt-objective-row");
            Child(objectiveRow, "qt-bullet");
            trackerObjective = Text(objectiveRow, "qt-objective", "TrackerObjective");

            var key = Child(tracker, "qt-key");
            var glyph = Text(key, "mm-key");
            glyph.text = "L";
            glyph.AddToClassList("qt-keycap");
            Text(key, "qt-key-text").text = "Quest log";

            // The whole card ignores the pointer so it never blocks clicks meant for the world or
            // the HUD behind it.
            foreach (var element in tracker.Query<VisualElement>().ToList())
            {
                element.pickingMode = PickingMode.Ignore;
            }
        }

        /// <summary>
        /// Re-reads the journal and repaints the tracker. Runs from Update.
        /// </summary>
        void RefreshTracker()
        {
            // Cleared first, so an event raised during the refresh marks the log dirty again for
            // the next frame.
            dirty = false;
            var quests = QuestJournal.Known();
            // The tracked quest is looked up in the full quest list, even while known holds
            // readings, so the card keeps following a quest in either section.
            var tracking = QuestJournal.TrackedFrom(quests);
            known = readingsMode ? ReadingArchive.Known() : quests;

            var objective = tracking?.Objective;
            // Notices need a previous state to compare with; the first refresh after startup or a
            // load only records one.
            if (trackerReady && tracking != null)
            {
                // A different quest is named by its kind: a lead gives NEXT STEP, an active quest
                // with one unfinished step gives NEW QUEST, anything else TRACKED QUEST.
                if (shownTracked == null || shownTracked.Id != tracking.Id)
                {
                    Notice(tracking.IsLead
                        ? "NEXT STEP"
                        : (tracking.Status == QuestStatus.Active && IsNewlyAccepted(tracking) ? "NEW QUEST" : "TRACKED QUEST"));
                }
                else if (objective != shownObjective)
                {
                    Notice("OBJECTIVE UPDATED");
                }
            }

            // Recorded even when nothing is tracked; a null here makes Update hide the card.
            shownTracked = tracking;
            shownObjective = objective;
            trackerReady = true;

            // The labels keep their old text when nothing is tracked, as the card is hidden in
            // that case.
            if (tracking != null)
            {
                trackerTitle.text = tracking.Title;
                trackerObjective.text = objective;
            }

            if (visible)
            {
                // Rows are rebuilt under the cursor, so a plain Rebuild would let
                // focus fall back to the first window button. Keep the reader on
                // the quest it is already looking at instead.
                RebuildKeepingFocus();
            }

            // An open sheet is refreshed so its objectives and track action reflect the new
            // journal state.
            if (page != null && page.IsOpen)
            {
                page.Refresh();
            }
        }

        /// <summary>
        /// Treated as just accepted when the quest has a single step and it is still open; a
        /// one-step quest tracked again later reads the same way.
        /// </summary>
        static bool IsNewlyAccepted(QuestInfo quest) => quest.Steps.Length == 1 && !quest.Steps[0].Done;

        void Notice(string text)
        {
            trackerNotice.text = text;
            tracker.RemoveFromClassList("qt-tracker--flash");
            // Pausing the pending removal keeps an earlier notice from cutting a new flash short;
            // only the latest removal is left to run.
            noticeRequest?.Pause();
            // Restart the CSS keyframe: removing and re-adding on the next tick is
            // what lets repeated updates flash as often as they happen.
            tracker.schedule.Execute(() => tracker.AddToClassList("qt-tracker--flash")).ExecuteLater(16);
            // The class is removed again after NoticeMs, counted from this call, so the flash
            // lasts about that long after each notice.
            noticeRequest = tracker.schedule.Execute(() => tracker.RemoveFromClassList("qt-tracker--flash"));
            noticeRequest.ExecuteLater(NoticeMs);
        }

        void BuildWindow()
        {
            shade = Child(root, "ql-shade", "QuestLogShade");
            window = Child(shade, "ql-window", "QuestLogWindow");
            // The decorative frame ignores the pointer so it never steals clicks from the header
            // or list beneath it.
            Child(window, "ql-window-frame").pickingMode = PickingMode.Ignore;

            var header = Child(window, "ql-header");
            Text(header, "ql-heading").text = "Journal";
            count = Text(header, "ql-count", "QuestCount");
            Child(header, "ql-spacer");
            // The close button calls Close, not Hide, so a return callback handed to Show still
            // runs when it is clicked.
            var close = CloseGlyph.Apply(new Button(Close) { name = "CloseJournal", tooltip = "Close" });
            close.AddToClassList("ql-close");
            header.Add(close);

            var tabsBand = Child(window, "ql-tabs");
            var tabStrip = Child(tabsBand, "ql-tab-strip");
            questsTab = new Button(() => SwitchSection(false)) { name = "JournalQuests", text = "Quests" };
            // Tabs, like the read and track buttons below, cannot take focus, so keyboard and
            // gamepad focus only ever lands on list entries.
            questsTab.focusable = false;
            readingsTab = new Button(() => SwitchSection(true)) { name = "JournalReadings", text = "Readings" };
            readingsTab.focusable = false;
            questsTab.AddToClassList("mm-button");
            readingsTab.AddToClassList("mm-button");
            tabStrip.Add(questsTab);
            tabStrip.Add(readingsTab);

            var columns = Child(window, "ql-body");

            var scroll = new ScrollView(ScrollViewMode.Vertical) { name = "QuestList" };
            scroll.AddToClassList("ql-list");
            scroll.AddToClassList("inventory-scrollbar");
            columns.Add(scroll);
            // Scroll setup is shared with the shop screen.
            ShopNavigation.ConfigureScroll(scroll);
            // The tab band takes the viewport's width. Scoped to the viewport:
            // the ScrollView root also reports a geometry change when its own
            // child re-lays out, which would feed the band its own width back.
            scroll.contentViewport.RegisterCallback<GeometryChangedEvent>(evt =>
                tabStrip.style.width = evt.newRect.width);
            var visibleRows = scroll.contentContainer;
            // Entries and group headers are added under this element, inside the scroll view's
            // content.
            list = Child(visibleRows, "ql-list-content");

            // The detail column holds both the detail content and the empty state, and ShowDetail
            // shows exactly one of them.
            var only = Child(columns, "ql-detail", "QuestDetail");
            detail = Child(only, "ql-detail-content");
            eyebrow = Text(detail, "ql-eyebrow", "QuestEyebrow");
            title = Text(detail, "ql-title", "QuestTitle");
            var meta = Child(detail, "ql-meta");
            status = Text(meta, "ql-status", "QuestStatus");
            giver = Text(meta, "ql-giver", "QuestGiver");
            var divider = Child(detail, "ql-divider");
            Child(divider, "ql-diamond");
            Child(divider, "ql-divider-line");
            summary = Text(detail, "ql-summary", "QuestSummary");
            objectivesHeading = Text(detail, "ql-section");
            objectivesHeading.text = "OBJECTIVES";
            objectives = Child(detail, "ql-objectives", "QuestObjectives");
            // Counts finished steps, which the detail column leaves out of the objective list.
            stepsNote = Text(detail, "ql-steps-note", "QuestStepsNote");
            var buttons = Child(detail, "ql-buttons");
            readButton = new Button(OpenPage) { name = "ReadQuest", text = "Read full quest" };
            readButton.focusable = false;
            readButton.AddToClassList("mm-button");
            readButton.AddToClassList("ql-track");
            buttons.Add(readButton);
            trackButton = new Button(ToggleTrack) { name = "TrackQuest" };
            trackButton.focusable = false;
            trackButton.AddToClassList("mm-button");
            trackButton.AddToClassList("ql-track");
            buttons.Add(trackButton);

            // Outside `detail` so the empty state never inherits `ql-detail-content`'s
            // scroll/justify rules and can't drift off-centre.
            empty = Child(only, "ql-empty", "QuestEmpty");
            Text(empty, "ql-empty-title").text = "No quests in the log";
            Text(empty, "ql-empty-text").text = "Talk to the folk of Valedouro: someone always needs a hand.";

            var footer = Child(window, "ql-footer");
            hints = Child(footer, "ql-hints", "QuestLogHints");

            // Hidden until Show; the shade receives the window's navigation events.
            shade.style.display = DisplayStyle.None;
            // Registered in the trickle-down phase so the shade handles moves before the focused
            // entry does, replacing the default focus navigation.
            shade.RegisterCallback<NavigationMoveEvent>(Navigate, TrickleDown.TrickleDown);
            // Cancel (Escape or the pad's back button) closes the window like the close button and
            // stops the event reaching anything else.
            shade.RegisterCallback<NavigationCancelEvent>(e =>
            {
                Close();
                e.StopPropagation();
            });
        }

        public void Show(Action onClosedByPlayer = null)
        {
            if (RestTimeLapse.Current != null)
            {
                // The log stays shut while a rest time-lapse is playing.
                return;
            }

            // Opening twice would overwrite the saved time scale with 0, and an inactive component
            // cannot run its scheduled tasks.
            if (visible || !isActiveAndEnabled)
            {
                return;
            }

            UIManager.Instance?.PrepareWindow(this);
            // Stored before Rebuild so the close hint reads Back when the caller asked to be
            // returned to.
            returnOnClose = onClosedByPlayer;
            visible = true;
            openedFrame = Time.frameCount;
            // Re-read here because known may be stale if the window opens before the next dirty
            // refresh.
            known = readingsMode ? ReadingArchive.Known() : QuestJournal.Known();

            // Open on the quest that is being pursued rather than the top of the list.
            selected = QuestJournal.TrackedFrom(known) ?? (known.Count > 0 ? known[0] : null);

            // Rebuild runs before the shade is shown, so the first visible frame already has its
            // rows.
            Rebuild();
            Hints(force: true);
            shade.style.display = DisplayStyle.Flex;
            window.RemoveFromClassList(OpenClass);
            // The open class is added one tick later; adding it in the same frame as the display
            // change would skip the slide transition. The visible check covers a close within that
            // tick.
            openRequest = window.schedule.Execute(() =>
            {
                if (visible)
                {
                    window.AddToClassList(OpenClass);
                }
            });
            openRequest.ExecuteLater(16);

            // Time is frozen while the log is open and restored by Hide; the saved value is
            // whatever the scale was at open time.
            previousTimeScale = Time.timeScale;
            Time.timeScale = 0f;
            UIManager.Instance?.RefreshUIState();
            FocusSelected();
        }

        public void Close()
        {
            if (!visible)
            {
                return;
            }

            // Captured before Hide, because Hide clears returnOnClose.
            var cancel = returnOnClose;
            Hide();
            cancel?.Invoke();
        }

        public void Hide()
        {
            if (!visible)
            {
                return;
            }

            // The sheet is closed first so it cannot stay open over a hidden window.
            page?.Close();
            visible = false;
            returnOnClose = null;
            // Pending focus and opening tasks are paused so neither fires after the window has
            // gone.
            focusRequest?.Pause();
            openRequest?.Pause();
            shade.style.display = DisplayStyle.None;
            window.RemoveFromClassList(OpenClass);
            // Restores the value saved by Show; the visible guard above keeps this from running
            // twice.
            Time.timeScale = previousTimeScale;
            UIManager.Instance?.RefreshUIState();
        }

        void Rebuild()
        {
            // The selected quest may finish (and move to the bottom) while the
            // log is open; never keep pointing at one that is no longer listed.
            selected = known.Find(q => q.Id == selected?.Id) ?? (known.Count > 0 ? known[0] : null);
            questsTab.EnableInClassList("mm-button--primary", !readingsMode);
            readingsTab.EnableInClassList("mm-button--primary", readingsMode);

            list.Clear();
            entries.Clear();

            // Everything not active counts as completed.
            int active = 0;
            int done = 0;
            foreach (var quest in known)
            {
                if (quest.Status == QuestStatus.Active)
                {
                    active++;
                }
                else
                {
                    done++;
                }
            }

            // With 2 active and 1 done this reads "2 active · 1 completed"; in the readings
            // section it is replaced by the total, such as "5 readings".
            count.text = active == 1 ? "1 active" : $"{active} active";
            count.text += "  ·  " + (done == 1 ? "1 completed" : $"{done} completed");
            if (readingsMode)
            {
                count.text = $"{known.Count} readings";
            }

            // The empty-state labels are found by class and reworded for the current section.
            empty.Q<Label>(null, "ql-empty-title").text = readingsMode ? "No readings collected" : "No quests in the log";
            empty.Q<Label>(null, "ql-empty-text").text = readingsMode
                ? "Letters, books and inscriptions you read will be kept here."
                : "Talk to the folk of Valedouro: someone always needs a hand.";

            // Group headers are read from the log itself.
            var tracked = QuestJournal.TrackedFrom(known);
            string lastGroup = null;
            foreach (var quest in known)
            {
                // Readings group together, finished quests go under Done, and active quests go
                // under their own category.
                var group = quest.IsReading ? "Readings" : (quest.Status == QuestStatus.Done ? "Done" : quest.Category);
                if (group != lastGroup)
                {
                    lastGroup = group;
                    Text(list, "ql-group").text = group.ToUpperInvariant();
                }

                // The tracked flag only adds the TRACKED tag; the entry is added whatever its
                // status.
                AddEntry(quest, tracked != null && tracked.Id == quest.Id);
            }

            ShowDetail(selected, tracked);
        }

        void AddEntry(QuestInfo quest, bool isTracked)
        {
            // The name carries the entry's index, which equals its index in known.
            var entry = new Button { name = "Quest_" + entries.Count };
            entry.AddToClassList("ql-entry");
            entry.EnableInClassList("ql-entry--done", quest.Status == QuestStatus.Done);
            entry.EnableInClassList("is-selected", selected != null && selected.Id == quest.Id);

            Child(entry, "ql-diamond");
            var texts = Child(entry, "ql-entry-texts");
            Text(texts, "ql-entry-title").text = quest.Title;
            Text(texts, "ql-entry-region").text = quest.Region;
            if (isTracked)
            {
                Text(entry, "ql-entry-tag").text = "TRACKED";
            }

            // Inner elements ignore the pointer so every click and hover lands on the entry button
            // itself.
            foreach (var child in entry.Query<VisualElement>().ToList())
            {
                if (child != entry)
                {
                    child.pickingMode = PickingMode.Ignore;
                }
            }

            // Focus selects (keyboard navigation + pointer): the two columns
            // stay in sync whichever one the player is using; Enter reads.
            entry.RegisterCallback<FocusInEvent>(_ => Select(quest));
            // Focus and click can both fire for one action; Select ignores the second because the
            // quest is already selected.
            entry.RegisterCallback<ClickEvent>(_ => Select(quest));
            entry.RegisterCallback<NavigationSubmitEvent>(_ =>
            {
                // Ignored on the frame the window opened and while the sheet blocks input, so one
                // submit press cannot open a page on top of another.
                if (Time.frameCount > openedFrame && !page.BlocksInput)
                {
                    Select(quest);
                    OpenPage();
                }
            });

            list.Add(entry);
            entries.Add(entry);
        }

        void Select(QuestInfo quest)
        {
            // Null or already selected quests are ignored, which avoids repainting the detail on
            // every repeated focus or click.
            if (quest == null || (selected != null && selected.Id == quest.Id))
            {
                return;
            }

            selected = quest;
            // Highlights by position, relying on entries and known being in the same order; the
            // bound on both counts keeps the index valid if they differ in length.
            for (int i = 0; i < entries.Count && i < known.Count; i++)
            {
                entries[i].EnableInClassList("is-selected", known[i].Id == quest.Id);
            }

            ShowDetail(quest, QuestJournal.TrackedFrom(known));
        }

        void ShowDetail(QuestInfo quest, QuestInfo tracked)
        {
            // With no quest the empty state replaces the detail, and the buttons and hints are
            // cleared of quest actions.
            detail.style.display = quest != null ? DisplayStyle.Flex : DisplayStyle.None;
            empty.style.display = quest != null ? DisplayStyle.None : DisplayStyle.Flex;

            if (quest == null)
            {
                trackButton.style.display = DisplayStyle.None;
                readButton.style.display = DisplayStyle.None;
                Hints(force: true);
                return;
            }

            bool done = quest.Status == QuestStatus.Done;
            eyebrow.text = (quest.Category + "  ·  " + quest.Region).ToUpperInvariant();
            title.text = quest.Title;
            status.text = quest.IsReading ? "ARCHIVED" : (done ? "COMPLETED" : (quest.IsLead ? "NEXT STEP" : "IN PROGRESS"));
            status.EnableInClassList("ql-status--done", done);
            giver.text = quest.IsReading || string.IsNullOrEmpty(quest.Giver) ? "" : "Requested by " + quest.Giver;
            objectivesHeading.style.display = quest.IsReading ? DisplayStyle.None : DisplayStyle.Flex;

            bool clipped;
            // Loc.T is applied before clamping, so the limit counts characters of the displayed
            // text.
            summary.text = DetailsSheet.Clamp(Loc.T(quest.Summary), SummaryChars, out clipped);

            objectives.Clear();
            int doneSteps = 0;
            // Only unfinished steps get a row; finished ones are counted. With three steps and two
            // done, one row is drawn and the note reads "2 steps done before this one."
            foreach (var step in quest.Steps)
            {
                if (step.Done)
                {
                    doneSteps++;
                    continue;
                }

                var row = Child(objectives, "ql-step");
                var box = new StepCheck(false);
                box.AddToClassList("ql-check");
                row.Add(box);
                Text(row, "ql-step-text").text = step.Text;
            }

            // A finished quest can become tracked again, and then nothing at all is
            // pending - an empty OBJECTIVES heading under a tracked entry is broken.
            stepsNote.text = done
                ? (doneSteps == 1 ? "The only step is done." : $"All {doneSteps} steps done.")
                : (doneSteps > 0
                    ? (doneSteps == 1 ? "1 step done before this one." : $"{doneSteps} steps done before this one.")
                    : "");
            // Hidden when empty so an active quest with no finished steps leaves no gap.
            stepsNote.style.display = string.IsNullOrEmpty(stepsNote.text) ? DisplayStyle.None : DisplayStyle.Flex;
            if (quest.IsReading)
            {
                stepsNote.style.display = DisplayStyle.None;
            }

            readButton.style.display = DisplayStyle.Flex;
            // "Open quest" appears only when the summary fit and no step is finished, so the page
            // shows nothing beyond the column; otherwise it offers the full text.
            readButton.text = quest.IsReading ? "Read document" : (clipped || doneSteps > 0 ? "Read full quest" : "Open quest");

            bool isTracked = tracked != null && tracked.Id == quest.Id;
            // Finished quests lose the track button; ToggleTrack also refuses them.
            trackButton.style.display = done ? DisplayStyle.None : DisplayStyle.Flex;
            trackButton.text = isTracked ? "Stop tracking" : "Track quest";
            trackButton.EnableInClassList("ql-track--on", isTracked);
            Hints(force: true);
        }

        void OpenPage()
        {
            // Nothing opens with the window closed, with no selection, or while a sheet is already
            // open.
            if (!visible || selected == null || page.IsOpen)
            {
                return;
            }

            // Copied to a local so the hint callback keeps referring to the quest opened, even if
            // selection changes later.
            var quest = selected;
            // Tracking is reachable from the page itself, so the choice is right
            // where the objectives are being read. Its hint is re-read each time,
            // so a finished quest stops offering it.
            page.ExtraHints = () => quest.Status == QuestStatus.Active
                ? new[] { (GamepadButtonHint.North, "Track", "T", "Track") }
                : Array.Empty<(GamepadButtonHint Hint, string Text, string Keyboard, string Action)>();
            // The subtitle joins the status and giver; FillPage builds the body and FocusSelected
            // is handed over as the last callback.
            page.Open(
                (quest.Category + "  ·  " + quest.Region).ToUpperInvariant(),
                quest.Title,
                quest.IsReading ? "Saved reading" : (quest.Status == QuestStatus.Done ? "Completed" : (quest.IsLead ? "Next step" : "In progress")) + (string.IsNullOrEmpty(quest.Giver) ? "" : "  ·  Requested by " + quest.Giver),
                null,
                false,
                FillPage,
                FocusSelected);
        }

        void FillPage(DetailsSheet sheet)
        {
            // Re-finds the quest in the current list so a refresh shows its latest steps, falling
            // back to the selected object if it is no longer listed.
            var quest = selected == null ? null : known.Find(q => q.Id == selected.Id) ?? selected;
            if (quest == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(quest.Summary))
            {
                sheet.Paragraph(quest.Summary);
            }

            if (quest.IsReading)
            {
                return;
            }

            sheet.Section("Objectives");
            // Unlike the detail column, the page lists every step, with finished ones checked and
            // styled as done.
            foreach (var step in quest.Steps)
            {
                var row = Child(sheet.Body, "ql-step");
                row.EnableInClassList("ql-step--done", step.Done);
                var box = new StepCheck(step.Done);
                box.AddToClassList("ql-check");
                row.Add(box);
                Text(row, "ql-step-text").text = step.Text;
            }

            // The track action is offered only on active quests and is relabelled from the current
            // tracking state each time the page is filled.
            if (quest.Status == QuestStatus.Active)
            {
                var tracked = QuestJournal.TrackedFrom(known);
                bool isTracked = tracked != null && tracked.Id == quest.Id;
                sheet.AddAction("TrackQuestPage", isTracked ? "Stop tracking" : "Track quest", !isTracked, true, ToggleTrack);
            }
        }

        void ToggleTrack()
        {
            // Only active quests can be tracked, and only while the window is open.
            if (!visible || selected == null || selected.Status != QuestStatus.Active)
            {
                return;
            }

            var tracked = QuestJournal.TrackedFrom(known);
            // Calling it on the tracked quest passes null, which stops tracking; on any other
            // quest it tracks that one instead.
            QuestJournal.Track(tracked != null && tracked.Id == selected.Id ? null : selected.Id);
        }

        void RebuildKeepingFocus()
        {
            // The focused entry's index, or -1 when focus is elsewhere, such as on the sheet.
            int focused = entries.IndexOf(root.panel?.focusController?.focusedElement as Button);
            Rebuild();
            if (page != null && page.IsOpen)
            {
                // Nobody is browsing the list here, only the detail page above it.
                return;
            }

            // Focus returns to the same position; if the list shrank it moves to the last row, so
            // index 4 with three entries focuses index 2.
            if (focused >= 0 && entries.Count > 0)
            {
                entries[Mathf.Min(focused, entries.Count - 1)].Focus();
            }
        }

        void FocusSelected()
        {
            focusRequest?.Pause();
            // Focus is requested after a short delay so the rebuilt rows exist and are laid out; a
            // newer request cancels an older one.
            focusRequest = shade.schedule.Execute(() =>
            {
                if (!visible || entries.Count == 0)
                {
                    return;
                }

                // FindIndex gives -1 when the selection is missing, which Max turns into the first
                // entry; the index is valid in entries because both lists share one order.
                int index = Math.Max(0, known.FindIndex(q => selected != null && q.Id == selected.Id));
                entries[index].Focus();
                ShopNavigation.Reveal(entries[index]);
            });
            focusRequest.ExecuteLater(30);
        }

        void Navigate(NavigationMoveEvent e)
        {
            // Every move is consumed here so the default focus navigation never runs alongside
            // this handling.
            e.StopPropagation();
            e.PreventDefault();

            // Left/right move between the two sections; up/down walk the entries.
            if (e.direction == NavigationMoveEvent.Direction.Left)
            {
                SwitchSection(false);
                return;
            }

            if (e.direction == NavigationMoveEvent.Direction.Right)
            {
                SwitchSection(true);
                return;
            }

            if (entries.Count == 0)
            {
                return;
            }

            if (e.direction != NavigationMoveEvent.Direction.Up && e.direction != NavigationMoveEvent.Direction.Down)
            {
                return;
            }

            int focused = entries.IndexOf(root.panel?.focusController?.focusedElement as Button);
            int step = e.direction == NavigationMoveEvent.Direction.Down ? 1 : -1;
            // Without a focused entry navigation starts at the first; otherwise it moves one row
            // and clamps at the ends without wrapping, so Down on the last of three stays on the
            // last.
            focused = focused < 0 ? 0 : Mathf.Clamp(focused + step, 0, entries.Count - 1);
            entries[focused].Focus();
            ShopNavigation.Reveal(entries[focused]);
        }

        void Update()
        {
            // All journal changes since the last frame are applied in one refresh.
            if (dirty)
            {
                RefreshTracker();
            }

            // The card shows only while something is tracked, no game window is open and the
            // player is not in the training arena.
            bool showCard = shownTracked != null && !GameUi.IsWindowOpen && !CombatTraining.InArena;
            tracker.style.display = showCard ? DisplayStyle.Flex : DisplayStyle.None;

            var keyboard = Keyboard.current;
            var pad = Gamepad.current;

            if (!visible)
            {
                // Not while another window is open, so the key never stacks two
                // panels over each other.
                if (keyboard?.lKey.wasPressedThisFrame == true
                    && !GameUi.IsWindowOpen)
                {
                    Show();
                }

                return;
            }

            // Runs every visible frame but only rebuilds the footer when the input device or
            // gamepad family changes.
            Hints(false);

            // The key that opened the window must not also close it on the same frame.
            if (Time.frameCount <= openedFrame)
            {
                return;
            }

            // L also closes; after the opening-frame check above this cannot undo the press that
            // opened the window.
            if (keyboard?.lKey.wasPressedThisFrame == true)
            {
                Close();
                return;
            }

            // While the sheet blocks input it gets the frame's input, and the list ignores section
            // switches and closing here.
            if (page.BlocksInput)
            {
                page.Update();
                if (page.IsOpen)
                {
                    // Tracking works from the detail page too, without a trip back
                    // to the list: offered on the page, bound here like on the entry.
                    if (keyboard?.tKey.wasPressedThisFrame == true
                        || pad?.buttonNorth.wasPressedThisFrame == true)
                    {
                        ToggleTrack();
                    }
                }

                return;
            }

            if (keyboard?.tabKey.wasPressedThisFrame == true
                || pad?.leftShoulder.wasPressedThisFrame == true
                || pad?.rightShoulder.wasPressedThisFrame == true)
            {
                SwitchSection(!readingsMode);
                return;
            }

            // The pad's East button and stick click close only while the pad is the active device.
            if (InputDeviceTracker.UsingGamepad
                && (pad?.buttonEast.wasPressedThisFrame == true
                    || pad?.leftStickButton.wasPressedThisFrame == true))
            {
                Close();
                return;
            }

            // T or the pad's North button tracks or untracks the selected quest; ToggleTrack
            // ignores finished ones.
            if (keyboard?.tKey.wasPressedThisFrame == true
                || pad?.buttonNorth.wasPressedThisFrame == true)
            {
                ToggleTrack();
            }
        }

        void Hints(bool force)
        {
            var gamepad = InputDeviceTracker.UsingGamepad ? InputDeviceTracker.LastGamepad : null;
            // Without a gamepad the family defaults to Xbox, but keyboard labels are used then, so
            // the family does not show.
            var family = gamepad != null ? GamepadFamilies.Of(gamepad) : GamepadFamily.Xbox;
            // Skips the rebuild when nothing relevant changed; callers pass force when the
            // selection or section changed, since that changes which hints appear.
            if (!force && (gamepad != null) == padHints && family == hintFamily)
            {
                return;
            }

            padHints = gamepad != null;
            hintFamily = family;
            hints.Clear();

            // Only the section and close chips get a click action; the read and track chips are
            // labels only.
            Hint(padHints ? (VisualElement)new GamepadGlyph(GamepadButtonHint.RightShoulder, family) : Key("Tab"), "Quests / readings", () => SwitchSection(!readingsMode));
            if (selected != null)
            {
                Hint(padHints ? (VisualElement)new GamepadGlyph(GamepadButtonHint.West, family) : Key("Enter"), "Read", null);
            }

            if (selected != null && selected.Status == QuestStatus.Active)
            {
                Hint(padHints ? (VisualElement)new GamepadGlyph(GamepadButtonHint.North, family) : Key("T"), "Track", null);
            }

            // The close chip reads Back when a return callback is waiting, as Close will hand
            // control back to the caller.
            Hint(padHints ? (VisualElement)new GamepadGlyph(GamepadButtonHint.East, family) : Key("L"), returnOnClose != null ? "Back" : "Close", Close);
        }

        /// <summary>
        /// LB/RB, Tab and left/right all page between the two sections.
        /// Declined while a detail page is open - it is browsed and closed
        /// like any other sheet in the game.
        /// </summary>
        void SwitchSection(bool readings)
        {
            // Switching while a sheet is open, or to the current section, does nothing.
            if (page.IsOpen || readingsMode == readings)
            {
                return;
            }

            readingsMode = readings;
            known = readingsMode ? ReadingArchive.Known() : QuestJournal.Known();
            // Selection resets to the first entry of the new section, or null when it is empty.
            selected = known.Count > 0 ? known[0] : null;
            Rebuild();
            Hints(force: true);
            FocusSelected();
        }

        void Hint(VisualElement glyph, string text, Action click)
        {
            // Chips with an action become unfocusable buttons so clicks work without pulling focus
            // from the list.
            var chip = click != null ? new Button(click) { name = "CloseQuestLog", focusable = false } : new VisualElement();
            chip.AddToClassList("ql-hint");
            if (click != null)
            {
                chip.AddToClassList("ql-hint--button");
            }

            // The glyph and label ignore the pointer so a click anywhere on the chip reaches the
            // chip.
            glyph.pickingMode = PickingMode.Ignore;
            chip.Add(glyph);
            var label = new Label(text) { pickingMode = PickingMode.Ignore };
            label.AddToClassList("ql-hint-text");
            chip.Add(label);
            hints.Add(chip);
        }

        static Label Key(string text)
        {
            var label = new Label(text);
            // Bound through KeyText as well as given the text directly.
            KeyText.Bind(label, text);
            label.AddToClassList("mm-key");
            return label;
        }

        /// <summary>
        /// Creates a styled element, names it only when a name is given, and appends it to the
        /// parent.
        /// </summary>
        static VisualElement Child(VisualElement parent, string className, string name = null)
        {
            var element = new VisualElement();
            element.AddToClassList(className);
            if (name != null)
            {
                element.name = name;
            }

            parent.Add(element);
            return element;
        }

        static Label Text(VisualElement parent, string className, string name = null)
        {
            var label = new Label();
            label.AddToClassList(className);
            if (name != null)
            {
                label.name = name;
            }

            parent.Add(label);
            return label;
        }

        /// <summary>
        /// A small complete square, and a drawn tick once checked - instead of a
        /// "☐"/"☑" glyph stuffed into text that reads as two blue checkboxes.
        /// The square is always complete: a clipped right edge is easy to miss.
        /// </summary>
        sealed class StepCheck : VisualElement
        {
            /// <summary>
            /// Fixed at construction; a change of state is drawn by creating a new check.
            /// </summary>
            readonly bool done;

            public StepCheck(bool done)
            {
                this.done = done;
                // Purely visual, so it never takes pointer input from the row.
                pickingMode = PickingMode.Ignore;
                generateVisualContent += Draw;
            }

            void Draw(MeshGenerationContext context)
            {
                var bounds = contentRect;
                // Nothing is drawn before layout gives the box a size.
                if (bounds.width <= 0f || bounds.height <= 0f)
                {
                    return;
                }

                var painter = context.painter2D;
                var gold = new Color(0.86f, 0.65f, 0.13f);
                // A finished step keeps the same gold outline at 55% opacity, so its tick stands
                // out more than the frame.
                painter.strokeColor = done ? new Color(gold.r, gold.g, gold.b, 0.55f) : gold;
                painter.lineWidth = 2f;
                painter.BeginPath();
                // The square is inset by one pixel on each side so the two-pixel stroke stays
                // inside the content rect and none of its edges is clipped.
                painter.MoveTo(new Vector2(bounds.xMin + 1f, bounds.yMin + 1f));
                painter.LineTo(new Vector2(bounds.xMax - 1f, bounds.yMin + 1f));
                painter.LineTo(new Vector2(bounds.xMax - 1f, bounds.yMax - 1f));
                painter.LineTo(new Vector2(bounds.xMin + 1f, bounds.yMax - 1f));
                painter.ClosePath();
                painter.Stroke();

                if (!done)
                {
                    return;
                }

                painter.strokeColor = new Color(0.96f, 0.80f, 0.41f);
                painter.lineWidth = 2.6f;
                painter.lineCap = LineCap.Round;
                painter.lineJoin = LineJoin.Round;
                painter.BeginPath();
                // The tick's three points are fractions of the box: in a 20 by 20 box they fall at
                // (4, 10.4), (8.4, 14.8) and (16.8, 4.8).
                painter.MoveTo(new Vector2(bounds.xMin + bounds.width * 0.20f, bounds.yMin + bounds.height * 0.52f));
                painter.LineTo(new Vector2(bounds.xMin + bounds.width * 0.42f, bounds.yMin + bounds.height * 0.74f));
                painter.LineTo(new Vector2(bounds.xMin + bounds.width * 0.84f, bounds.yMin + bounds.height * 0.24f));
                painter.Stroke();
            }
        }
    }
}
