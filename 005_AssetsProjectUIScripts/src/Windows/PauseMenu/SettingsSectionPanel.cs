/*
 * Base class for one section of a pause-menu settings screen, built from a UI Toolkit visual tree
 * and bound to a draft GameSettings. Initialize clones the asset, stores the draft, runs the
 * subclass's BuildUI and then Populate, and leaves the panel hidden. Populate runs LoadFromDraft
 * with a flag set, so NotifyChanged calls made while controls are being filled do not raise
 * OnChanged. SetDraft swaps the draft and refills the controls.
 */
using System;
using Assets.Project.Core.Scripts.Settings;
using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.Windows.PauseMenu
{
    public abstract class SettingsSectionPanel : MonoBehaviour
    {
        protected VisualElement panelElement;
        protected VisualTreeAsset panelAsset;

        public abstract string Title { get; }
        protected GameSettings Draft { get; private set; }
        public VisualElement RootElement => panelElement;

        public event Action OnChanged;

        protected abstract void BuildUI();

        protected abstract void LoadFromDraft();

        /// <summary>
        /// True only while LoadFromDraft runs. The finally block clears it, so an exception there
        /// does not leave change notifications muted.
        /// </summary>
        private bool isPopulating;

        public void Initialize(VisualTreeAsset asset, GameSettings draft)
        {
            panelElement = CreateRoot(asset);
            // When the asset is null, CreateRoot returns null and setup stops before Draft is set,
            // so Populate, Show and Hide then do nothing.
            if (panelElement == null)
            {
                Debug.LogError($"{GetType().Name}: VisualTreeAsset não atribuído.");
                return;
            }

            panelAsset = asset;
            Draft = draft;

            panelElement.style.flexGrow = 1;
            // Runs after panelElement and Draft are set, so BuildUI can look up elements with
            // Require.
            BuildUI();
            Populate();
            Hide();
        }

        public void SetDraft(GameSettings draft)
        {
            Draft = draft;
            Populate();
        }

        /// <summary>Reescreve labels com base no Draft atual.</summary>
        public void Populate()
        {
            if (panelElement == null || Draft == null)
            {
                return;
            }

            isPopulating = true;
            try
            {
                LoadFromDraft();
            }
            finally
            {
                isPopulating = false;
            }
        }

        public virtual void Show()
        {
            if (panelElement != null)
            {
                panelElement.style.display = DisplayStyle.Flex;
            }
        }

        public virtual void Hide()
        {
            if (panelElement != null)
            {
                panelElement.style.display = DisplayStyle.None;
            }
        }

        public virtual void DiscardPreview()
        {
        }

        public virtual bool BlocksCancel => false;

        public virtual bool TryHandleCancel()
        {
            return false;
        }

        public virtual void CancelBusy()
        {
        }

        /// <summary>
        /// Subclasses can override this to build the root another way.
        /// </summary>
        protected virtual VisualElement CreateRoot(VisualTreeAsset asset)
        {
            return asset != null ? asset.CloneTree() : null;
        }

        protected void NotifyChanged()
        {
            if (isPopulating)
            {
                return;
            }

            OnChanged?.Invoke();
        }

        /// <summary>
        /// Returns null, with only a warning, when no element matches, so callers must handle null.
        /// </summary>
        protected T Require<T>(string elementName) where T : VisualElement
        {
            var el = panelElement.Q<T>(elementName);
            if (el == null)
            {
                Debug.LogWarning($"{GetType().Name}: elemento '{elementName}' não encontrado no UXML.");
            }

            return el;
        }
    }
}
