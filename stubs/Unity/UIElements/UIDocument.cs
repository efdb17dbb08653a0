// Stand-in for the Unity engine: UI Toolkit's UIDocument. While enabled with panel settings, its root element sits in
// that panel's tree, ordered by sortingOrder; on enable the root is filled from visualTreeAsset (its UXML view).
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class UIDocument : MonoBehaviour
    {
        [SerializeField] PanelSettings m_PanelSettings;
        [SerializeField] VisualTreeAsset sourceAsset;
        [SerializeField] float m_SortingOrder;
        internal TemplateContainer m_root;
        Panel m_panel;
        VisualTreeAsset m_built;
        bool m_wasDisabled;

        internal static readonly List<UIDocument> s_live = new List<UIDocument>();

        public PanelSettings panelSettings
        {
            get => m_PanelSettings;
            set { if (m_PanelSettings == value) return; m_PanelSettings = value; if (m_live) { Leave(); Join(); } }
        }

        public VisualTreeAsset visualTreeAsset
        {
            get => sourceAsset;
            set { sourceAsset = value; if (m_live) Build(true); }
        }

        public float sortingOrder
        {
            get => m_SortingOrder;
            set { m_SortingOrder = value; m_panel?.SortDocuments(); }
        }

        public UIDocument parentUI => null;

        // The document comes first (the engine runs it at execution order -100), so a script's Awake on a scene's
        // object already finds the tree built from the view.
        public VisualElement rootVisualElement
        {
            get
            {
                m_root ??= NewRoot();
                if (m_built == null && sourceAsset != null && enabled && gameObject.activeInHierarchy) Build(false);
                return m_root;
            }
        }

        TemplateContainer NewRoot() => new TemplateContainer(name) { name = name + "-container" };

        void OnEnable()
        {
            s_live.Add(this);
            Build(m_wasDisabled);
            Join();
        }

        void OnDisable()
        {
            s_live.Remove(this);
            m_wasDisabled = true;
            Leave();
        }

        // Fills the root from the view; a root filled once is filled again only when the view changed or the
        // document was disabled, as the engine builds the tree again on enable.
        void Build(bool again)
        {
            var root = m_root ??= NewRoot();
            if (sourceAsset == null || sourceAsset == m_built && !again) return;
            root.Clear();
            sourceAsset.CloneTree(root);
            m_built = sourceAsset;
        }

        void Join()
        {
            if (m_PanelSettings == null) return;
            m_panel = Panel.For(m_PanelSettings);
            m_panel.Attach(this);
        }

        void Leave()
        {
            m_panel?.Detach(this);
            m_panel = null;
        }
    }
}
