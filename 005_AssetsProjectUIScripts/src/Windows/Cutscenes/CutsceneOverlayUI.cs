/*
 * Draws the cutscene letterbox bars, a caption under the lower bar, a full-screen black fade and a
 * hold-to-skip prompt on a UI Toolkit panel with a high sorting order. Create builds the
 * GameObject inactive, so the UIDocument already has its panel settings and sort order when the
 * object is enabled and Awake runs. Awake builds the element tree and subscribes to the Cutscene
 * events Changed, CaptionChanged and FadeRequested. Those handlers only set targets. Update then
 * eases the shown values toward those targets using unscaled time. While a cutscene plays, other
 * UIDocuments are hidden, and their earlier display values are restored when it ends or when the
 * overlay is destroyed.
 */
using System.Collections.Generic;
using Assets.Project.Core.Scripts.Cinematics;
using Assets.Project.Core.Scripts.Saving;
using Assets.Project.Core.Scripts.Settings;
using Assets.Project.UI.Scripts.Windows.Common;
using Assets.Project.UI.Scripts.Windows.PauseMenu;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.Windows.Cutscenes
{
    [RequireComponent(typeof(UIDocument))]
    public sealed class CutsceneOverlayUI : MonoBehaviour
    {
        /// <summary>
        /// Seconds of continuous holding needed before a skip is requested. It is also the divisor
        /// for the progress fill width.
        /// </summary>
        public const float HoldToSkip = 1f;
        /// <summary>
        /// Height of the top bar in percent of the panel at full extension. The bottom bar uses a
        /// fixed 15.4 percent in ApplyBars so the caption has room.
        /// </summary>
        private const float BarHeight = 11f;

        /// <summary>
        /// Holds each document hidden by HideOtherPanels with the display value it had, so
        /// ShowOtherPanels can put it back. It also stops a document from being hidden twice.
        /// </summary>
        private readonly Dictionary<UIDocument, DisplayStyle> hidden = new Dictionary<UIDocument, DisplayStyle>();

        private VisualElement root;
        private VisualElement top;
        private VisualElement bottom;
        private VisualElement fade;
        private VisualElement skip;
        private VisualElement skipFill;
        private Label speaker;
        private Label line;

        /// <summary>
        /// bars and fadeAlpha are the shown 0..1 values, and the matching Target fields are where
        /// Update moves them.
        /// </summary>
        private float bars;
        private float barsTarget;
        private float fadeAlpha;
        private float fadeTarget;
        /// <summary>
        /// Rate in alpha units per second, set by OnFade as one over the duration.
        /// </summary>
        private float fadeSpeed = 1f;
        /// <summary>
        /// Seconds the skip input has been held. It drains back toward zero when the input is
        /// released.
        /// </summary>
        private float held;
        private bool playing;

        public static CutsceneOverlayUI Create(Transform parent)
        {
            PanelSettings panels = UiPanels.Screen();
            // Returns null after logging an error, so callers must handle a missing overlay.
            if (panels == null)
            {
                Debug.LogError("[Cutscene] PanelSettings de tela da interface ausente.");
                return null;
            }

            GameObject go = new GameObject("CutsceneOverlay");
            // Kept inactive so both components are fully configured before anything is enabled.
            // Awake runs at SetActive(true) and needs the document's rootVisualElement.
            go.SetActive(false);
            go.transform.SetParent(parent, false);

            UIDocument document = go.AddComponent<UIDocument>();
            document.panelSettings = panels;
            // Draws this panel above documents with a lower sorting order.
            document.sortingOrder = 90f;

            CutsceneOverlayUI overlay = go.AddComponent<CutsceneOverlayUI>();
            go.SetActive(true);
            return overlay;
        }

        private void Awake()
        {
            root = GetComponent<UIDocument>().rootVisualElement;

            // Optional stylesheet. When it loads, it styles the "mm-key" class used by the
            // keyboard key label.
            StyleSheet glyphs = Resources.Load<StyleSheet>("InputGlyphs");
            if (glyphs != null)
            {
                root.styleSheets.Add(glyphs);
            }

            // Ignoring picking keeps the overlay from taking pointer input meant for panels
            // underneath.
            root.pickingMode = PickingMode.Ignore;
            root.style.position = Position.Absolute;
            root.style.left = root.style.right = root.style.top = root.style.bottom = 0;

            // Box adds each element to root in call order, so the fade is drawn first and the bars
            // and skip prompt render on top of it.
            fade = Box(new Color(0f, 0f, 0f, 1f));
            fade.style.left = fade.style.right = fade.style.top = fade.style.bottom = 0;
            fade.style.opacity = 0f;

            top = Box(Color.black);
            top.style.left = top.style.right = top.style.top = 0;

            bottom = Box(Color.black);
            bottom.style.left = bottom.style.right = bottom.style.bottom = 0;
            bottom.style.justifyContent = Justify.Center;
            bottom.style.alignItems = Align.Center;

            speaker = new Label { pickingMode = PickingMode.Ignore };
            speaker.style.color = new Color(0.96f, 0.78f, 0.42f);
            speaker.style.fontSize = 20;
            speaker.style.unityFontStyleAndWeight = FontStyle.Bold;
            speaker.style.marginBottom = 2;

            line = new Label { pickingMode = PickingMode.Ignore };
            line.style.color = new Color(0.97f, 0.95f, 0.9f);
            line.style.fontSize = 22;
            line.style.whiteSpace = WhiteSpace.Normal;
            line.style.unityTextAlign = TextAnchor.MiddleCenter;
            line.style.maxWidth = Length.Percent(70);

            bottom.Add(speaker);
            bottom.Add(line);

            skip = new VisualElement { pickingMode = PickingMode.Ignore };
            skip.style.position = Position.Absolute;
            skip.style.right = 28;
            skip.style.top = 18;
            skip.style.alignItems = Align.FlexEnd;

            // The glyph factory returns a gamepad south-button glyph when a gamepad was the last
            // device used, and otherwise a "Space" key label.
            InputGlyphPrompt prompt = new InputGlyphPrompt("Hold {0} to skip", () =>
            {
                if (InputDeviceTracker.UsingGamepad)
                {
                    return new GamepadGlyph(GamepadButtonHint.South, GamepadFamilies.Of(InputDeviceTracker.LastGamepad));
                }

                VisualElement key = new Label("Space");
                key.AddToClassList("mm-key");
                return key;
            }) { name = "CutsceneSkipPrompt" };
            prompt.style.fontSize = 15;

            VisualElement track = new VisualElement { pickingMode = PickingMode.Ignore };
            track.style.width = 120;
            track.style.height = 3;
            track.style.backgroundColor = new Color(1f, 1f, 1f, 0.2f);
            track.style.marginTop = 4;

            // Update sets this width as a percentage of the 120 px track.
            skipFill = new VisualElement { pickingMode = PickingMode.Ignore };
            skipFill.style.height = Length.Percent(100f);
            skipFill.style.width = Length.Percent(0f);
            skipFill.style.backgroundColor = new Color(0.96f, 0.78f, 0.42f);
            track.Add(skipFill);

            skip.Add(prompt);
            skip.Add(track);
            root.Add(skip);

            Cutscene.Changed += OnChanged;
            Cutscene.CaptionChanged += OnCaption;
            Cutscene.FadeRequested += OnFade;

            // Starts with zero-height bars and an empty caption, and keeps the prompt hidden until
            // a cutscene begins.
            ApplyBars();
            OnCaption("", "");

            skip.style.display = DisplayStyle.None;
            // Picks up a cutscene that started before this overlay subscribed, because its Changed
            // event was already raised.
            if (Cutscene.IsPlaying)
            {
                OnChanged(true);
            }
        }

        private void OnDestroy()
        {
            Cutscene.Changed -= OnChanged;
            Cutscene.CaptionChanged -= OnCaption;
            Cutscene.FadeRequested -= OnFade;

            // Restores hidden panels if the overlay is destroyed mid-cutscene.
            ShowOtherPanels();
        }

        private VisualElement Box(Color color)
        {
            VisualElement element = new VisualElement { pickingMode = PickingMode.Ignore };
            element.style.position = Position.Absolute;
            element.style.backgroundColor = color;
            root.Add(element);
            return element;
        }

        private void OnChanged(bool started)
        {
            playing = started;
            barsTarget = started ? 1f : 0f;
            // Resets skip progress so a new cutscene never starts partly skipped.
            held = 0f;
            // The prompt appears only for cutscenes that can be skipped.
            skip.style.display = started && Cutscene.CanSkip ? DisplayStyle.Flex : DisplayStyle.None;

            if (started)
            {
                HideOtherPanels();
            }
            else
            {
                ShowOtherPanels();
                // Ending a cutscene fades the black layer out over 0.35 s, clearing any fade the
                // cutscene left at full alpha.
                OnFade(0f, 0.35f);
            }
        }

        private void OnCaption(string who, string text)
        {
            // Toggles "no-loc" on when the speaker matches the player's character name, or
            // "Adventurer" when there is no session.
            speaker.EnableInClassList("no-loc", who == (GameSession.Current?.CharacterName ?? "Adventurer"));
            speaker.text = who ?? "";
            speaker.style.display = string.IsNullOrEmpty(who) ? DisplayStyle.None : DisplayStyle.Flex;
            line.text = text ?? "";
        }

        private void OnFade(float alpha, float seconds)
        {
            fadeTarget = alpha;
            // Durations of 0.001 s or less use 1000 per second, which is effectively instant. For
            // example, 0.5 s gives a speed of 2, so alpha goes from 0 to 1 in half a second.
            fadeSpeed = seconds <= 0.001f ? 1000f : 1f / seconds;
        }

        private void HideOtherPanels()
        {
            UIDocument own = GetComponent<UIDocument>();

            foreach (UIDocument document in Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
            {
                // Skips this overlay's own document, documents without a root, and documents
                // already recorded as hidden.
                if (document == own || document.rootVisualElement == null || hidden.ContainsKey(document))
                {
                    continue;
                }

                // The pause menu, the story dialogue panel and any object whose name contains
                // "Loading" stay visible during cutscenes.
                if (document.GetComponent<PauseMenuUI>() != null
                    || document.gameObject.name == "StoryDialogue"
                    || document.gameObject.name.Contains("Loading"))
                {
                    continue;
                }

                hidden[document] = document.rootVisualElement.style.display.value;
                document.rootVisualElement.style.display = DisplayStyle.None;
            }
        }

        private void ShowOtherPanels()
        {
            foreach (KeyValuePair<UIDocument, DisplayStyle> entry in hidden)
            {
                // Destroyed documents compare equal to null in Unity, so they are skipped instead
                // of throwing.
                if (entry.Key != null && entry.Key.rootVisualElement != null)
                {
                    entry.Key.rootVisualElement.style.display = entry.Value;
                }
            }

            // Cleared after restoring, so the next cutscene records fresh display values.
            hidden.Clear();
        }

        private void Update()
        {
            // Unscaled time keeps the bars and fade moving while timeScale is zero.
            float dt = Time.unscaledDeltaTime;

            // At 2.5 per second, the bars take 0.4 s to open or close fully.
            bars = Mathf.MoveTowards(bars, barsTarget, dt * 2.5f);
            fadeAlpha = Mathf.MoveTowards(fadeAlpha, fadeTarget, dt * fadeSpeed);

            ApplyBars();
            fade.style.opacity = fadeAlpha;

            // Skip input is ignored when nothing plays, when the cutscene is unskippable, or while
            // time is paused.
            if (!playing || !Cutscene.CanSkip || Time.timeScale <= 0f)
            {
                return;
            }

            bool holding = (Keyboard.current != null && (Keyboard.current.spaceKey.isPressed || Keyboard.current.enterKey.isPressed))
                || (Gamepad.current != null && Gamepad.current.buttonSouth.isPressed);

            // Releasing drains progress at 2 per second, so a hold of 0.8 s falls back to zero in
            // 0.4 s instead of resetting at once.
            held = holding ? held + dt : Mathf.MoveTowards(held, 0f, dt * 2f);
            skipFill.style.width = Length.Percent(Mathf.Clamp01(held / HoldToSkip) * 100f);

            // Once the threshold is reached, progress resets and the prompt hides right after the
            // skip request.
            if (held >= HoldToSkip)
            {
                held = 0f;
                Cutscene.RequestSkip();
                skip.style.display = DisplayStyle.None;
            }
        }

        private void ApplyBars()
        {
            // Applies smoothstep to the bar value. A bar value of 0.25 gives 0.15625, so the top
            // bar is about 1.7 percent tall. The bottom bar's opacity follows the same curve, so
            // the caption fades with it.
            float eased = bars * bars * (3f - 2f * bars);

            top.style.height = Length.Percent(BarHeight * eased);
            bottom.style.height = Length.Percent(15.4f * eased);
            bottom.style.opacity = eased;
        }
    }
}
