using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Interaction;
using Assets.Project.Core.Scripts.Localization;
using Assets.Project.Core.Scripts.QA;
using Assets.Project.Core.Scripts.Settings;
using Assets.Project.UI.Scripts.Menus;
using Assets.Project.UI.Scripts.Windows.Common;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.Windows.Dialogue
{
    [RequireComponent(typeof(UIDocument))]
    public sealed class DialogueUI : MonoBehaviour
    {
        /// <summary>
        /// Reveal speed in cost units per second on unscaled time; most characters cost 1, so plain
        /// text appears at about 55 characters per second.
        /// </summary>
        private const float CharsPerSecond = 55f;
        /// <summary>
        /// Seconds after the choices appear during which clicks on them are ignored.
        /// </summary>
        private const float ChoiceDelay = 0.25f;
        /// <summary>
        /// Cost of every step when the line has no letters or digits, so a line such as "..."
        /// reveals at 55 / 11 = 5 steps per second.
        /// </summary>
        private const float SilenceCost = 11f;
        /// <summary>
        /// Caps the frame time added to the budget: a 0.5 s hitch adds at most 0.05 * 55 = 2.75
        /// units instead of 27.5.
        /// </summary>
        private const float MaxTypeStep = 0.05f;
        private const string OpenClass = "is-open";

        private VisualElement root, shade, box;
        private VisualElement nameplate, inspectHeader, talkSlot, inspectSlot, choices, pips, hints, advance;
        private Label speaker, role, heading, body, inspectEyebrow;
        private readonly List<Button> buttons = new List<Button>();
        private readonly StringBuilder typed = new StringBuilder();
        private string full = "";
        private Conversation conversation;
        private Transform player;
        /// <summary>
        /// line indexes conversation.Lines, shown counts revealed characters of full, and
        /// openedFrame holds the frame Show ran on so the key that opened the window is ignored.
        /// </summary>
        private int line, shown, openedFrame;
        /// <summary>
        /// budget is the unspent reveal credit, and nextVoice is the unscaled time before which the
        /// speech sound is not replayed.
        /// </summary>
        private float budget, choicesReadyAt, nextVoice;
        /// <summary>
        /// padHints and hintChoosing, with hintFamily, record the state the hint row was last built
        /// for, so Hints can skip rebuilding it.
        /// </summary>
        private bool choosing, padHints, hintChoosing, silent;
        private GamepadFamily hintFamily;
        private IVisualElementScheduledItem focusRequest, openRequest, choicesRequest;
        private IDisposable loaded;
        /// <summary>
        /// Saved in Show and put back in Hide, but only for conversations that paused the world.
        /// </summary>
        private float previousTimeScale;

        public bool IsVisible => conversation != null;
        /// <summary>
        /// Reads true when no conversation is open.
        /// </summary>
        public bool CanCancel => conversation?.CanCancel ?? true;

        private bool Inspecting => conversation?.Kind == ConversationKind.Inspect;

        /// <summary>
        /// Returns null when no screen PanelSettings exist. The object stays inactive while
        /// components are added, so Awake runs only at SetActive(true), after panelSettings is
        /// assigned.
        /// </summary>
        public static DialogueUI Create(Transform parent)
        {
            PanelSettings panelSettings = UiPanels.Screen();
            if (panelSettings == null)
            {
                Debug.LogError("[História] PanelSettings de tela da interface ausente.");
                return null;
            }

            GameObject go = new GameObject("StoryDialogue");
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            UIDocument document = go.AddComponent<UIDocument>();
            document.panelSettings = panelSettings;
            document.sortingOrder = 140f;
            DialogueUI ui = go.AddComponent<DialogueUI>();
            go.SetActive(true);
            return ui;
        }

        private void Awake()
        {
            root = GetComponent<UIDocument>().rootVisualElement;
            root.pickingMode = PickingMode.Ignore;
            root.styleSheets.Add(Resources.Load<StyleSheet>("StoryDialogue"));
            root.AddToClassList("story-root");
            BuildWindow();
            // These hooks point at this instance; OnDestroy clears them only if they still point
            // here, so a newer instance keeps its hooks.
            Conversation.Open = Show;
            Conversation.Close = CloseOwned;
            // Loading a game closes any open dialogue; the subscription is disposed in OnDestroy.
            loaded = EventBus.Subscribe<GameLoadedEvent>(_ => Hide());
            UiSounds.Bind(root.panel);
        }

        private void BuildWindow()
        {
            shade = new VisualElement { name = "DialogueShade" };
            shade.AddToClassList("story-shade");
            root.Add(shade);

            GradientElement backdrop = new GradientElement
            {
                horizontal = false,
                startColor = new Color(0.03f, 0.02f, 0.01f, 0f),
                endColor = new Color(0.03f, 0.02f, 0.01f, 0.94f)
            };
            backdrop.AddToClassList("story-backdrop");
            shade.Add(backdrop);

            // talkSlot is added before box, and inspectSlot inside box; Show places the choices
            // container in one of them according to the conversation kind.
            VisualElement stage = Child(shade, "story-stage", "DialogueStage");
            talkSlot = Child(stage, "story-choice-slot-talk");
            box = Child(stage, "story-box", "DialogueWindow");
            Child(box, "story-box-frame").pickingMode = PickingMode.Ignore;

            nameplate = Child(box, "story-nameplate");
            Child(nameplate, "story-diamond");
            speaker = Text(nameplate, "story-name", "Speaker");
            role = Text(nameplate, "story-role", "SpeakerTitle");

            inspectHeader = Child(box, "story-inspect-header");
            inspectEyebrow = Text(inspectHeader, "story-eyebrow");
            inspectEyebrow.text = "EXAMINE";
            heading = Text(inspectHeader, "story-heading", "InspectTitle");
            VisualElement divider = Child(inspectHeader, "story-divider");
            Child(divider, "story-divider-line");
            Child(divider, "story-diamond");
            Child(divider, "story-divider-line");

            VisualElement bodyRow = Child(box, "story-body-row");
            body = Text(bodyRow, "story-body", "Body");
            body.enableRichText = true;
            body.AddToClassList("no-loc");
            advance = new AdvanceArrow { name = "AdvanceArrow" };
            advance.AddToClassList("story-advance");
            bodyRow.Add(advance);

            inspectSlot = Child(box, "story-choice-slot-inspect");
            // The choices container is left detached here and attached by Show.
            choices = new VisualElement { name = "Choices" };
            choices.AddToClassList("story-choices");

            VisualElement footer = Child(box, "story-footer");
            pips = Child(footer, "story-pips");
            hints = Child(footer, "story-hints", "DialogueHints");

            shade.style.display = DisplayStyle.None;

            // Handled while trickling down and then stopped with default prevented, so built-in
            // focus moves never run and Navigate alone moves focus.
            shade.RegisterCallback<NavigationMoveEvent>(Navigate, TrickleDown.TrickleDown);
            shade.RegisterCallback<NavigationSubmitEvent>(e =>
            {
                // The open gesture (E) is still held when this window appears, so the framework's own keydown repeat
                // would re-submit a focused control used to open it, closing the window that same frame. Ignore
                // submits on the frame it opened.
                if (Time.frameCount <= openedFrame)
                    e.StopImmediatePropagation();
            }, TrickleDown.TrickleDown);
            // Escape or gamepad back arriving as a navigation cancel goes through Cancel, which
            // does nothing unless the conversation allows cancelling.
            shade.RegisterCallback<NavigationCancelEvent>(e =>
            {
                Cancel();
                e.StopPropagation();
            }, TrickleDown.NoTrickleDown);

            // A left press anywhere on the shade advances the text, except on a Button or its
            // children, whose own click handlers run instead.
            shade.RegisterCallback<PointerDownEvent>(e =>
            {
                if (e.button == 0 && !InsideButton(e.target as VisualElement))
                    Advance();
            });
        }

        /// <summary>
        /// Disabling closes the dialogue so time scale, movement hold and OnClose are not left
        /// pending.
        /// </summary>
        private void OnDisable() => Hide();

        private void OnDestroy()
        {
            if (Conversation.Open == Show) Conversation.Open = null;
            if (Conversation.Close == CloseOwned) Conversation.Close = null;
            focusRequest?.Pause();
            openRequest?.Pause();
            choicesRequest?.Pause();
            loaded?.Dispose();
        }

        /// <summary>
        /// Closes only when the given conversation is the one on screen; a close request for any
        /// other conversation is ignored.
        /// </summary>
        private void CloseOwned(Conversation owned)
        {
            if (conversation == owned) Hide();
        }

        /// <summary>
        /// Returns false and changes nothing when the conversation is null, has no speaker or
        /// lines, this component is inactive, no Player exists, or the player is beyond Radius
        /// (Radius 3 with the player 3.5 away fails).
        /// </summary>
        public bool Show(Conversation next)
        {
            if (next == null || next.Speaker == null || next.Lines.Length == 0 || !isActiveAndEnabled)
                return false;
            next = next.WithExtraTopics();
            player = GameObject.FindGameObjectWithTag("Player")?.transform;
            if (player == null || Vector3.Distance(player.position, next.Speaker.position) > next.Radius)
                return false;

            UIManager.Instance?.PrepareWindow(this);
            // Any conversation already shown is closed first, and its OnClose runs before the
            // fields are overwritten.
            Hide();

            conversation = next;
            next.IsOpen = true;
            line = 0;
            openedFrame = Time.frameCount;
            GameUi.HoldMovement(this, true);

            bool inspect = Inspecting;
            shade.EnableInClassList("story--inspect", inspect);
            shade.EnableInClassList("story--talk", !inspect);
            nameplate.style.display = inspect ? DisplayStyle.None : DisplayStyle.Flex;
            inspectHeader.style.display = inspect ? DisplayStyle.Flex : DisplayStyle.None;

            speaker.text = next.SpeakerName;
            heading.text = next.SpeakerName;
            inspectEyebrow.text = string.IsNullOrEmpty(next.SpeakerTitle) ? "EXAMINE" : next.SpeakerTitle.ToUpperInvariant();
            bool named = !string.IsNullOrEmpty(next.SpeakerTitle);
            role.text = named ? Loc.T(next.SpeakerTitle).ToUpperInvariant() : "";
            role.style.display = named ? DisplayStyle.Flex : DisplayStyle.None;

            (inspect ? inspectSlot : talkSlot).Add(choices);

            BuildPips();
            shade.style.display = DisplayStyle.Flex;
            // The open class is removed now and added 16 ms later, so the style change from closed
            // to open happens in a later frame; the callback checks IsVisible in case Hide ran in
            // between.
            box.RemoveFromClassList(OpenClass);
            // One frame, so the box recovers its animatable prerequisite before open.
            openRequest = box.schedule.Execute(() => { if (IsVisible) box.AddToClassList(OpenClass); });
            openRequest.ExecuteLater(16);

            // Captured before pausing, so Hide can restore whatever scale was in effect, not
            // simply 1.
            previousTimeScale = Time.timeScale;
            if (next.PauseWorld) Time.timeScale = 0f;
            next.OnOpen?.Invoke();
            StartLine();
            Hints(true);
            UIManager.Instance?.RefreshUIState();
            return true;
        }

        /// <summary>
        /// With nothing open it still pauses the scheduled callbacks, releases the movement hold
        /// and hides the shade, but skips the audit, time scale, IsOpen and OnClose.
        /// </summary>
        public void Hide()
        {
            if (conversation != null) QaAudit.Record("dialogue_closed", new { line });
            focusRequest?.Pause();
            openRequest?.Pause();
            choicesRequest?.Pause();
            // conversation is cleared before OnClose runs, so IsVisible already reads false inside
            // that callback and a Show called from it starts cleanly.
            Conversation ended = conversation;
            conversation = null;
            choosing = false;
            GameUi.HoldMovement(this, false);
            // shade is null only before BuildWindow has run.
            if (shade != null)
            {
                shade.style.display = DisplayStyle.None;
                box.RemoveFromClassList(OpenClass);
                ClearChoices();
            }
            if (ended != null && ended.PauseWorld) Time.timeScale = previousTimeScale;
            if (ended != null) ended.IsOpen = false;
            ended?.OnClose?.Invoke();
            if (ended != null) UIManager.Instance?.RefreshUIState();
        }

        private void Cancel() { if (conversation?.CanCancel ?? false) Hide(); }

        /// <summary>
        /// Resets the reveal for Lines[line]; a null entry becomes an empty key before
        /// localization.
        /// </summary>
        private void StartLine()
        {
            QaAudit.Record("dialogue_line", new { line, of = conversation.Lines.Length, speaker = conversation.Speaker ? conversation.Speaker.GetEntityId().ToString() : "", Kind = conversation.Kind.ToString() });
            ClearChoices();
            choosing = false;
            conversation.OnLine?.Invoke(line);
            full = Loc.T(conversation.Lines[line] ?? "");
            shown = 0;
            budget = 0f;
            // Silence is judged on the localized text, and it changes both the reveal cost and
            // whether the voice plays.
            silent = IsSilence(full);
            // For talk lines with letters a voice sound plays at once, and Type may replay it no
            // sooner than 1.45 s later.
            nextVoice = Time.unscaledTime + 1.45f;
            if (!Inspecting && !silent) NpcSpeech.Play(conversation.SpeakerName);
            // Rendering 0 characters still lays out the whole line, transparent, so the box takes
            // its final size at once.
            Render(0);
            advance.style.visibility = Visibility.Hidden;

            // Highlights the current line's pip; with fewer than two lines no pips exist and the
            // loop does nothing.
            for (int i = 0; i < pips.childCount; i++)
                pips[i].EnableInClassList("is-current", i == line);
            Hints(true);
        }

        /// <summary>
        /// Adds frame time to budget and spends it on characters. At 60 fps each frame adds about
        /// 0.92, so the first character (cost 1) appears on the second frame, with 0.83 left over.
        /// Each step goes to the next rich-text boundary, so shown can jump several characters at
        /// once.
        /// </summary>
        private void Type()
        {
            if (shown >= full.Length) return;
            budget += Mathf.Min(Time.unscaledDeltaTime, MaxTypeStep) * CharsPerSecond;
            int before = shown;
            while (shown < full.Length && budget >= Cost(shown))
            {
                budget -= Cost(shown);
                shown = UnicodeText.NextRichTextBoundary(full, shown);
            }
            // When no character could be afforded this frame, the text is not rebuilt.
            if (shown == before) return;

            // The voice repeats at most every 1.45 s and not once the last character is revealed.
            if (!Inspecting && !silent && Time.unscaledTime >= nextVoice && shown < full.Length)
            {
                NpcSpeech.Play(conversation.SpeakerName);
                nextVoice = Time.unscaledTime + 1.45f;
            }
            Render(shown);
            // After the end is reached, the first check of Type returns early, so LineFinished
            // runs once per line from here.
            if (shown >= full.Length) LineFinished();
        }

        /// <summary>
        /// The cost of revealing index depends on the character before it, so a pause comes after
        /// punctuation rather than before it.
        /// </summary>
        private float Cost(int index)
        {
            if (silent) return SilenceCost;
            if (index == 0) return 1f;
            return PunctuationCost(full[index - 1], index < full.Length ? full[index] : '\0');
        }

        /// <summary>
        /// A sentence mark followed by another one costs 1, so "?!" or "..." reveal quickly and the
        /// long 6 falls on the character after the last mark: in "Hi. So" the space costs 6. A
        /// comma-like mark makes the next character cost 3.
        /// </summary>
        internal static float PunctuationCost(char previous, char next)
        {
            if (".!?;:。！？；：…".IndexOf(previous) >= 0)
                return ".!?;:。！？；：…".IndexOf(next) < 0 ? 6f : 1f;
            switch (previous)
            {
                case ',': case '，': case '、': return 3f;
                default: return 1f;
            }
        }

        /// <summary>
        /// True for null, blank, or text with no letter or digit, such as "..." or "—". Rich-text
        /// tags contain letters, so "&lt;b&gt;...&lt;/b&gt;" is not silent.
        /// </summary>
        internal static bool IsSilence(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return true;
            foreach (char c in text)
                if (char.IsLetterOrDigit(c)) return false;
            return true;
        }

        /// <summary>
        /// The unrevealed rest follows a fully transparent alpha tag, so it stays in the layout and
        /// line wrapping does not shift as text appears; "Hello" at count 2 renders as
        /// "He&lt;alpha=#00&gt;llo".
        /// </summary>
        private void Render(int count)
        {
            typed.Clear().Append(full, 0, count);
            if (count < full.Length)
                typed.Append("<alpha=#00>").Append(full, count, full.Length - count);
            body.text = typed.ToString();
        }

        /// <summary>
        /// On the last line with CanComplete false, the arrow stays hidden and Advance cannot close
        /// the window, so only Cancel or a Conversation.Close call ends it. On the last line with
        /// choices, the choices are shown; in every other case the advance arrow appears.
        /// </summary>
        private void LineFinished()
        {
            bool last = line + 1 >= conversation.Lines.Length;
            if (last && !conversation.CanComplete)
            {
                advance.style.visibility = Visibility.Hidden;
                Hints(true);
                return;
            }
            if (last && conversation.Choices.Length > 0)
                ShowChoices();
            else
                advance.style.visibility = Visibility.Visible;
        }

        /// <summary>
        /// A press while text is still typing reveals the rest at once; the next press moves to the
        /// next line or closes. Presses are ignored while choices are shown and on the opening
        /// frame.
        /// </summary>
        private void Advance()
        {
            if (!IsVisible || choosing || Time.frameCount <= openedFrame) return;
            if (shown < full.Length)
            {
                shown = full.Length;
                Render(shown);
                LineFinished();
                return;
            }
            if (line + 1 < conversation.Lines.Length)
            {
                Sfx.Play2D("core:ui_click", 1f);
                line++;
                StartLine();
            }
            else if (conversation.CanComplete)
            {
                Sfx.Play2D("core:ui_close", 1f);
                Hide();
            }
        }

        /// <summary>
        /// Builds one pip per line, but only when there are two or more lines.
        /// </summary>
        private void BuildPips()
        {
            pips.Clear();
            if (conversation.Lines.Length < 2) return;
            for (int i = 0; i < conversation.Lines.Length; i++)
                Child(pips, "story-pip");
        }

        private void ShowChoices()
        {
            choosing = true;
            choicesReadyAt = Time.unscaledTime + ChoiceDelay;
            foreach (Conversation.Choice c in conversation.Choices)
            {
                // A copy per loop pass, so each button's closure keeps its own choice.
                Conversation.Choice picked = c;
                AddChoice(picked.Text, picked.Confirm != null,
                    () =>
                    {
                        QaAudit.Record("dialogue_choice", new { index = Array.IndexOf(conversation.Choices, picked), line });
                        // The confirm action is read before Hide and invoked after it, so it runs
                        // with the window closed and may open another conversation.
                        Action confirm = picked.Confirm;
                        Hide();
                        confirm?.Invoke();
                    });
            }
            choices.RemoveFromClassList(OpenClass);
            // The choices' open class is added after 16 ms and the first choice is focused after
            // 30 ms; both callbacks recheck state, because the window may have closed in between.
            choicesRequest = choices.schedule.Execute(() => { if (choosing) choices.AddToClassList(OpenClass); });
            choicesRequest.ExecuteLater(16);
            focusRequest = choices.schedule.Execute(FocusFirstChoice);
            focusRequest.ExecuteLater(30);
            Hints(true);
        }

        private void AddChoice(string text, bool hasEffect, Action confirm)
        {
            Button b = new Button(() =>
            {
                // Clicks count only while this window is open, choices are showing, and
                // ChoiceDelay has passed since ShowChoices.
                if (IsVisible && choosing && Time.unscaledTime >= choicesReadyAt) confirm();
            })
            { name = "Choice" + buttons.Count };
            b.AddToClassList("story-choice");
            b.AddToClassList(hasEffect ? "story-choice--action" : "story-choice--leave");
            // Pointer gets the hover highlight; pickable text would keep focus while another row glows.
            Child(b, "story-choice-mark").pickingMode = PickingMode.Ignore;
            Label label = Text(b, "story-choice-text");
            label.text = text;
            label.pickingMode = PickingMode.Ignore;
            // Hovering a row focuses it, so the pointer and keyboard focus highlight the same
            // choice.
            b.RegisterCallback<PointerEnterEvent>(_ =>
                { if (b.panel?.focusController?.focusedElement != b) b.Focus(); });
            choices.Add(b);
            buttons.Add(b);
        }

        private void ClearChoices()
        {
            // choices is null only before BuildWindow has run.
            if (choices == null) return;
            choices.Clear();
            buttons.Clear();
            choices.RemoveFromClassList(OpenClass);
        }

        private void FocusFirstChoice()
        {
            if (IsVisible && choosing && buttons.Count > 0)
            {
                buttons[0].Focus();
                ShopNavigation.Reveal(buttons[0]);
            }
        }

        /// <summary>
        /// Up and down wrap around the choice buttons. With 3 buttons, Down from index 2 gives
        /// (2+1+3)%3 = 0 and Up from 0 gives (0-1+3)%3 = 2. When no button has focus, the first one
        /// is picked. Left and right are consumed and ignored.
        /// </summary>
        private void Navigate(NavigationMoveEvent e)
        {
            e.StopPropagation();
            e.PreventDefault();
            if (!choosing || buttons.Count == 0) return;
            if (e.direction != NavigationMoveEvent.Direction.Up && e.direction != NavigationMoveEvent.Direction.Down) return;
            int i = buttons.IndexOf(root.panel?.focusController?.focusedElement as Button);
            int step = e.direction == NavigationMoveEvent.Direction.Down ? 1 : -1;
            i = i < 0 ? 0 : (i + step + buttons.Count) % buttons.Count;
            buttons[i].Focus();
            ShopNavigation.Reveal(buttons[i]);
        }

        private void Update()
        {
            if (!IsVisible) return;
            // Closing needs 1.5 units more distance than Show allowed: with Radius 3 the window
            // opens within 3 and closes beyond 4.5. A speaker that is destroyed or inactive also
            // closes it.
            if (conversation.Speaker == null
                || !conversation.Speaker.gameObject.activeInHierarchy
                || player == null
                || Vector3.Distance(player.position, conversation.Speaker.position) > conversation.Radius + 1.5f)
            {
                Hide();
                return;
            }
            Hints(false);
            Type();

            // The arrow bobs on unscaled time, so it still moves while Time.timeScale is 0.
            if (advance.resolvedStyle.visibility == Visibility.Visible)
                advance.style.translate = new Translate(0f, -Mathf.Abs(Mathf.Sin(Time.unscaledTime * 5f)) * 4f);

            // The key that opened the window is still down on the opening frame, so input is read
            // only from the next frame.
            if (Time.frameCount <= openedFrame) return;
            bool escape = Keyboard.current?.escapeKey.wasPressedThisFrame ?? false;
            bool padBack = InputDeviceTracker.UsingGamepad && (Gamepad.current?.buttonEast.wasPressedThisFrame ?? false);
            if (escape || padBack) { Cancel(); return; }

            if (!ConfirmPressed()) return;
            // While choosing, confirm only restores focus to the first choice when no button is
            // focused; a focused button handles the submit itself.
            if (choosing)
            {
                if (root.panel?.focusController?.focusedElement is Button) return;
                FocusFirstChoice();
            }
            else
            {
                Advance();
            }
        }

        private static bool ConfirmPressed()
        {
            Keyboard kb = Keyboard.current;
            if (kb != null && (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame ||
                               kb.spaceKey.wasPressedThisFrame || kb.eKey.wasPressedThisFrame))
                return true;
            return Gamepad.current?.buttonSouth.wasPressedThisFrame ?? false;
        }

        /// Prompts rebuild only when their source or meaning changes.
        private void Hints(bool force)
        {
            // Show, StartLine and ShowChoices force a rebuild; Update passes false and rebuilds
            // only when the device, gamepad family or choosing state changed.
            bool pad = InputDeviceTracker.UsingGamepad && InputDeviceTracker.LastGamepad != null;
            GamepadFamily family = pad ? GamepadFamilies.Of(InputDeviceTracker.LastGamepad) : GamepadFamily.Switch;
            if (!force && pad == padHints && family == hintFamily && choosing == hintChoosing) return;
            padHints = pad;
            hintFamily = family;
            hintChoosing = choosing;
            hints.Clear();
            string enter = choosing ? "Choose" : "Next";
            string escape = Inspecting ? "Close" : "Exit";
            // The advance prompt appears while text is still typing, more lines remain, or the
            // conversation can complete.
            if ((conversation?.CanComplete ?? false) || shown < full.Length || line + 1 < conversation.Lines.Length)
                Hint(pad ? new GamepadGlyph(GamepadButtonHint.Advance, family) : (VisualElement)Key("Enter"), enter, null);
            // The cancel prompt is a clickable Button that calls Cancel, and it is not focusable,
            // so navigation never lands on it.
            if (conversation?.CanCancel ?? false)
                Hint(pad ? new GamepadGlyph(GamepadButtonHint.Back, family) : (VisualElement)Key("Esc"), escape, Cancel);
        }

        private void Hint(VisualElement glyph, string text, Action click)
        {
            // The row is a Button only when a click action is given; otherwise it is a plain
            // element.
            VisualElement row = click != null ? new Button(click) { name = "CloseDialogue", focusable = false } : new VisualElement();
            row.AddToClassList("story-hint");
            if (click != null) row.AddToClassList("story-hint--button");
            glyph.pickingMode = PickingMode.Ignore;
            row.Add(glyph);
            Label l = new Label(text) { pickingMode = PickingMode.Ignore };
            l.AddToClassList("story-hint-text");
            row.Add(l);
            hints.Add(row);
        }

        private static Label Key(string text)
        {
            Label l = new Label(text);
            KeyText.Bind(l, text);
            l.AddToClassList("mm-key");
            l.AddToClassList("story-key");
            return l;
        }

        private static VisualElement Child(VisualElement parent, string className, string name = null)
        {
            VisualElement e = new VisualElement { };
            e.AddToClassList(className);
            if (name != null) e.name = name;
            parent.Add(e);
            return e;
        }

        private static Label Text(VisualElement parent, string className, string name = null)
        {
            Label l = new Label();
            l.AddToClassList(className);
            if (name != null) l.name = name;
            parent.Add(l);
            return l;
        }

        /// <summary>
        /// Walks up from the pressed element through its parents, so a press on a choice's label or
        /// mark still counts as inside that choice's Button.
        /// </summary>
        private static bool InsideButton(VisualElement element)
        {
            for (VisualElement e = element; e != null; e = e.parent)
                if (e is Button) return true;
            return false;
        }

        private sealed class AdvanceArrow : VisualElement
        {
            /// <summary>
            /// Ignores picking, so presses on the arrow reach the shade and advance the text.
            /// </summary>
            public AdvanceArrow()
            {
                pickingMode = PickingMode.Ignore;
                generateVisualContent += Draw;
            }

            private void Draw(MeshGenerationContext context)
            {
                Rect rect = contentRect;
                // Before layout the content rect has no size, so nothing is drawn until it does.
                if (rect.width <= 0f || rect.height <= 0f) return;
                Painter2D p = context.painter2D;
                p.fillColor = new Color(0.96f, 0.8f, 0.41f);
                // Down-turning cue, apex at the bottom edge.
                p.BeginPath();
                p.MoveTo(new Vector2(rect.xMin, rect.yMin));
                p.LineTo(new Vector2(rect.xMax, rect.yMin));
                p.LineTo(new Vector2(rect.center.x, rect.yMax));
                p.ClosePath();
                p.Fill();
            }
        }
    }
}
