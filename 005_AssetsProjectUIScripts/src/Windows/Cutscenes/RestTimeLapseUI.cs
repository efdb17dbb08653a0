/*
 * Shows the rest time-lapse cutscene as letterbox bars plus a black veil. The veil's opacity
 * follows the running cutscene's Blackout value. LateUpdate polls RestTimeLapse.Current every
 * frame. When a new cutscene appears, the overlay is shown and other UI documents are hidden, with
 * their earlier display styles saved in `hidden`. Restore puts those documents back and hides the
 * overlay, both when the cutscene ends and when this component is disabled.
 */
using System.Collections.Generic;
using Assets.Project.Core.Scripts.WorldTime;
using Assets.Project.UI.Scripts.Windows.Common;
using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.Windows.Cutscenes
{
    [RequireComponent(typeof(UIDocument))]
    public sealed class RestTimeLapseUI : MonoBehaviour
    {
        private readonly Dictionary<UIDocument, DisplayStyle> hidden = new Dictionary<UIDocument, DisplayStyle>();
        private VisualElement root;
        private VisualElement veil;
        private RestTimeLapse showing;

        public static RestTimeLapseUI Create(Transform parent)
        {
            var panel = UiPanels.Screen();
            // Without screen panel settings nothing is created and callers get null.
            if (panel == null) return null;

            var host = new GameObject("RestTimeLapse");
            // The host stays inactive so the component's Awake runs only on activation below,
            // after the document has its panel settings and sorting order.
            host.SetActive(false);
            host.transform.SetParent(parent, false);

            var document = host.AddComponent<UIDocument>();
            document.panelSettings = panel;
            document.sortingOrder = 350f;

            var ui = host.AddComponent<RestTimeLapseUI>();
            host.SetActive(true);
            return ui;
        }

        private void Awake()
        {
            root = GetComponent<UIDocument>().rootVisualElement;
            root.styleSheets.Add(Resources.Load<StyleSheet>("RestTimeLapse"));
            root.AddToClassList("rest-time-lapse");
            root.pickingMode = PickingMode.Ignore;
            root.style.position = Position.Absolute;
            // Stretches the root over the whole screen. PickingMode.Ignore lets pointer input pass
            // through it.
            root.style.top = root.style.right = root.style.bottom = root.style.left = 0;

            Bar(true);
            Bar(false);

            veil = new VisualElement { pickingMode = PickingMode.Ignore };
            veil.style.position = Position.Absolute;
            veil.style.top = veil.style.right = veil.style.bottom = veil.style.left = 0;
            veil.style.backgroundColor = Color.black;
            root.Add(veil);
            // The overlay starts hidden until a cutscene is seen.
            root.style.display = DisplayStyle.None;
        }

        private void Bar(bool top)
        {
            var bar = new VisualElement { pickingMode = PickingMode.Ignore };
            bar.style.position = Position.Absolute;
            bar.style.left = bar.style.right = 0;
            if (top) bar.style.top = 0;
            else bar.style.bottom = 0;
            // Each bar covers 9% of the screen height, at the top or the bottom.
            bar.style.height = Length.Percent(9f);
            bar.style.backgroundColor = Color.black;
            root.Add(bar);
        }

        private void LateUpdate()
        {
            var cutscene = RestTimeLapse.Current;
            if (cutscene == null)
            {
                Restore();
                return;
            }

            if (showing != cutscene)
            {
                // Restoring first shows any documents hidden for an earlier cutscene again, so
                // they are captured afresh with their real display style.
                Restore();
                showing = cutscene;
                root.style.display = DisplayStyle.Flex;

                // Every other UI document except loading screens is hidden while the lapse plays
                // and restored when it ends.
                var ours = GetComponent<UIDocument>();
                foreach (var other in Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
                {
                    if (other == ours || other.rootVisualElement == null) continue;
                    if (other.name.Contains("Loading")) continue;
                    // The previous display value is saved, so a document that was already hidden
                    // stays hidden after Restore.
                    hidden[other] = other.rootVisualElement.style.display.value;
                    other.rootVisualElement.style.display = DisplayStyle.None;
                }
            }

            // Set every frame: for example, Blackout 0 leaves the scene visible and 1 covers it in
            // black.
            veil.style.opacity = cutscene.Blackout;
        }

        private void Restore()
        {
            if (root != null) root.style.display = DisplayStyle.None;
            foreach (var entry in hidden)
                if (entry.Key != null && entry.Key.rootVisualElement != null)
                    entry.Key.rootVisualElement.style.display = entry.Value;
            hidden.Clear();
            showing = null;
        }

        private void OnDisable()
        {
            // Disabling the overlay mid-cutscene also ends that cutscene before restoring the
            // other UI.
            showing?.End();
            Restore();
        }
    }
}
