using Assets.Project.Core.Scripts.Localization;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.Localization
{
    /// <summary>
    /// The safety net. Any label, button or field built in code without being routed through <see cref="Loc"/>
    /// is still translated here, when it is created or changed.
    /// <para>
    /// Nothing about any window, menu or piece of HUD has to know that it is in another language: the text an
    /// element shows is taken as the source phrase and replaced by its translation.
    /// </para>
    /// </summary>
    public sealed class UiTextLocalizer : MonoBehaviour
    {
        /// <summary>
        /// Marks an element that is never to be translated: player content, which would otherwise be read as
        /// a phrase of the game’s own.
        /// </summary>
        public const string SkipClass = "no-loc";

        /// <summary>
        /// Only the label of a text field is translated; everything else inside a field with this
        /// class is treated as player input.
        /// </summary>
        private const string TextFieldClass = "unity-base-text-field";
        private const string FieldLabelClass = "unity-base-field__label";

        /// <summary>
        /// How often the active documents of the scene are collected again.
        /// </summary>
        private const float DocumentScanInterval = 0.5F;

        /// <summary>
        /// Weak tables hold one entry per element only while the element lives, so nothing is ever
        /// unregistered when a UI is torn down.
        /// </summary>
        private static readonly ConditionalWeakTable<TextElement, Entry> Texts = new ConditionalWeakTable<TextElement, Entry>();
        private static readonly ConditionalWeakTable<VisualElement, Entry> Tooltips = new ConditionalWeakTable<VisualElement, Entry>();
        /// <summary>
        /// Shared by Localize, which uses GeometryWatching, and WatchRoot, which uses Watching, so
        /// a root gets both callbacks without one flag blocking the other.
        /// </summary>
        private static readonly ConditionalWeakTable<VisualElement, Entry> Roots = new ConditionalWeakTable<VisualElement, Entry>();

        private readonly List<UIDocument> documents = new List<UIDocument>();
        private readonly HashSet<IPanel> visited = new HashSet<IPanel>();
        private int seenVersion = -1;
        private float nextScan;
        private int restorePasses;

        /// <summary>
        /// Installs the localizer itself. An object that only exists once somebody remembers to add it to a
        /// scene is an object nobody adds. It hides itself from the hierarchy and survives scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Create()
        {
            // If an instance already exists, for example one placed in a scene, no second host is
            // made.
            if (FindAnyObjectByType<UiTextLocalizer>() != null)
            {
                return;
            }
            GameObject host = new GameObject(nameof(UiTextLocalizer));
            host.hideFlags = HideFlags.HideInHierarchy;
            DontDestroyOnLoad(host);
            host.AddComponent<UiTextLocalizer>();
        }

        private void OnEnable()
        {
            SceneManager.sceneLoaded += this.OnSceneLoaded;
        }

        private void OnDisable()
        {
            SceneManager.sceneLoaded -= this.OnSceneLoaded;
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Makes the next LateUpdate collect the new scene's documents at once instead of up to
            // half a second later.
            this.nextScan = 0F;
        }

        private void LateUpdate()
        {
            if (Loc.Version != this.seenVersion)
            {
                this.seenVersion = Loc.Version;
                // Forces two full passes even when the new language is the source one, so labels
                // still showing the old language are put back.
                this.restorePasses = 2;
                this.nextScan = 0F;
            }
            // In the default language every label is already what it should be; there is no door to open on
            // every frame of the game for no result.
            if (Loc.IsSource && this.restorePasses == 0)
            {
                return;
            }
            if (this.restorePasses > 0)
            {
                this.restorePasses -= 1;
            }

            // Between scans the cached document list is reused; a full walk happens only on a scan
            // or during restore passes.
            bool scan = Time.unscaledTime >= this.nextScan;
            if (!scan && this.restorePasses == 0)
            {
                return;
            }
            if (scan)
            {
                this.nextScan = Time.unscaledTime + DocumentScanInterval;
                this.documents.Clear();
                this.documents.AddRange(FindObjectsByType<UIDocument>(FindObjectsInactive.Exclude, FindObjectsSortMode.None));
            }

            this.visited.Clear();
            foreach (UIDocument document in this.documents)
            {
                // The cached list can hold documents destroyed or disabled since the last scan.
                if (document == null || !document.isActiveAndEnabled)
                {
                    continue;
                }
                IPanel panel = document.rootVisualElement?.panel;
                // Several documents can share one panel; each panel's tree is walked once per
                // pass.
                if (panel == null || !this.visited.Add(panel))
                {
                    continue;
                }
                WatchRoot(panel.visualTree);
                Localize(panel.visualTree);
            }
        }

        /// <summary>
        /// Translates the labels and tooltips of an element and of its entire subtree, and registers the
        /// element so that labels given text later are translated as well.
        /// </summary>
        public static void Localize(VisualElement element)
        {
            // A skipped element is left untouched together with its whole subtree.
            if (element == null || element.ClassListContains(SkipClass))
            {
                return;
            }

            if (!(element is TextElement))
            {
                // Text elements are excluded here; their own text changes arrive through the
                // change event instead.
                Entry box = Roots.GetOrCreateValue(element);
                if (!box.GeometryWatching)
                {
                    box.GeometryWatching = true;
                    // Children added later under this element are picked up when its layout changes.
                    element.RegisterCallback<GeometryChangedEvent>(OnLayoutChanged, TrickleDown.NoTrickleDown);
                }
            }

            // An element that already has an entry is handled even after its tooltip is emptied,
            // so the entry takes the empty value as its new source.
            if (!string.IsNullOrEmpty(element.tooltip) || Tooltips.TryGetValue(element, out _))
            {
                element.tooltip = Translate(Tooltips.GetOrCreateValue(element), element.tooltip);
            }

            if (element.ClassListContains(TextFieldClass))
            {
                foreach (VisualElement child in element.hierarchy.Children())
                {
                    if (child is Label label && label.ClassListContains(FieldLabelClass))
                    {
                        LocalizeText(label);
                    }
                }
                // A field is not descended into: the text written into it is player content, and the above
                // is the only label it has that is the game's own.
                return;
            }

            // A text element is translated and then still descended into, since it can have
            // children of its own.
            if (element is TextElement text)
            {
                LocalizeText(text);
            }

            VisualElement.Hierarchy hierarchy = element.hierarchy;
            for (int index = 0; index < hierarchy.childCount; index++)
            {
                Localize(hierarchy[index]);
            }
        }

        private static void LocalizeText(TextElement element)
        {
            Entry entry = Texts.GetOrCreateValue(element);
            if (!entry.Watching)
            {
                entry.Watching = true;
                // Later changes to the element's text come back through OnTextChanged, once per
                // element.
                element.RegisterCallback<ChangeEvent<string>>(OnTextChanged);
            }
            // Writing the translation below raises the same change event; this guard stops that
            // write from being translated again.
            if (entry.Translating)
            {
                return;
            }

            string current = element.text;
            if (string.IsNullOrEmpty(current) && !Texts.TryGetValue(element, out _))
            {
                return;
            }
            string shown = Translate(entry, current);
            // Writing only on a difference avoids raising a change event when nothing changes.
            if (!string.Equals(shown, current))
            {
                entry.Translating = true;
                try
                {
                    element.text = shown;
                }
                finally
                {
                    entry.Translating = false;
                }
            }
        }

        private static void OnTextChanged(ChangeEvent<string> evt)
        {
            // The ancestor walk keeps text inside a skipped subtree or a text field from being
            // translated when it changes.
            if (!(evt.target is TextElement element) || IsSkipped(element))
            {
                return;
            }
            LocalizeText(element);
        }

        private static void OnLayoutChanged(GeometryChangedEvent evt)
        {
            // Layout changes when children are added, so the subtree is walked again to catch
            // them.
            if (evt.target is VisualElement element && !IsSkipped(element))
            {
                Localize(element);
            }
        }

        private static bool IsSkipped(VisualElement element)
        {
            for (VisualElement current = element; current != null; current = current.parent)
            {
                if (current.ClassListContains(SkipClass) || current.ClassListContains(TextFieldClass))
                {
                    return true;
                }
            }
            return false;
        }

        private static void WatchRoot(VisualElement root)
        {
            Entry entry = Roots.GetOrCreateValue(root);
            if (entry.Watching)
            {
                return;
            }
            entry.Watching = true;
            // Trickling down from the panel root catches hovering over any element, so text or
            // tooltips set late are translated before they are read.
            root.RegisterCallback<PointerOverEvent>(evt =>
            {
                if (evt.target is VisualElement element && !IsSkipped(element))
                {
                    Localize(element);
                }
            }, TrickleDown.TrickleDown);
        }

        private static string Translate(Entry entry, string current)
        {
            if (current == null)
            {
                current = string.Empty;
            }
            // Already translated for this language and untouched since: no lookup.
            if (entry.Version == Loc.Version && string.Equals(current, entry.Shown))
            {
                return current;
            }
            // A new value from the game itself, or a language change while the label still shows the old
            // one: what is now in the element is what it should be showing, translated into this language.
            if (entry.Version < 0 || !string.Equals(current, entry.Shown))
            {
                // Example: the element shows "Start" as written by this class, then the language
                // changes; current equals Shown, so Source stays the earlier phrase and only the
                // lookup is redone.
                entry.Source = current;
            }
            // A null result becomes empty, so Shown is never null and compares cleanly with the
            // element's text.
            entry.Shown = Loc.T(entry.Source) ?? string.Empty;
            entry.Version = Loc.Version;
            return entry.Shown;
        }

        /// <summary>
        /// Source is the phrase in the default language, Shown what this class last wrote, Version
        /// the language it was written for; -1 means never translated.
        /// </summary>
        private sealed class Entry
        {
            public string Source;
            public string Shown;
            public int Version = -1;
            public bool Watching;
            public bool Translating;
            public bool GeometryWatching;
        }
    }
}
