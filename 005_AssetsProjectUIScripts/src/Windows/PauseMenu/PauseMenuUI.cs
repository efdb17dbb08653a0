/*
 * Drives one UI Toolkit menu that serves both as the in-game pause screen and as the main-menu
 * options screen. It switches between a root button list, one settings section at a time, and a
 * confirmation dialog, all inside the same document. Start builds everything once and hides it;
 * after that, Show and Hide toggle the display, freeze and restore Time.timeScale, and notify
 * UIManager and the Closed event. The section panels are created as child GameObjects and all edit
 * one shared draft GameSettings, and each of their change notifications recomputes whether the
 * draft differs from the applied settings. HandleCancel peels back one layer per press: a busy
 * section, an open dropdown, the dialog, the section, then the menu itself.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Assets.Project.Core.Scripts;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Scenes;
using Assets.Project.Core.Scripts.Settings;
using Assets.Project.UI.Scripts.Windows.Common;

namespace Assets.Project.UI.Scripts.Windows.PauseMenu
{
    /// <summary>
    /// Menu de pausa do jogo: continuar, salvar, configurações e voltar ao menu principal.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class PauseMenuUI : MonoBehaviour
    {
        /// <summary>
        /// Em que situação o menu está sendo usado.
        /// Pausa no jogo e o do menu principal têm o mesmo visual e as mesmas seções,
        /// o que muda é o que faz sentido na tela (salvar, treinamento...).
        /// </summary>
        public enum MenuContext
        {
            /// <summary>
            /// InGame shows the elements marked "in-game-only", can show the training button,
            /// titles the root "Game paused", and is the only context that freezes time or asks
            /// UIManager to prepare the window.
            /// </summary>
            InGame,
            MainMenu
        }

        [Header("Contexto")]
        [SerializeField] private MenuContext context = MenuContext.InGame;
        [Header("Comportamento")]
        [Tooltip("Congela o jogo (Time.timeScale = 0) enquanto o menu está aberto.")]
        [SerializeField] private bool pauseGameWhileOpen = true;

        [Header("Assets das seções")]
        [SerializeField] private VisualTreeAsset graphicsPanelAsset;
        [SerializeField] private VisualTreeAsset audioPanelAsset;
        [SerializeField] private VisualTreeAsset controlsPanelAsset;
        [Tooltip("Template de uma linha da lista de controles.")]
        [SerializeField] private VisualTreeAsset bindingRowAsset;

        /// <summary>
        /// Every element below is looked up by name in Initialize; any of them may be null if the
        /// UXML lacks it, so most uses check for null first.
        /// </summary>
        private UIDocument uiDocument;
        private VisualElement rootElement;
        private VisualElement mainMenuElement;
        private VisualElement windowElement;
        private VisualElement sectionHostElement;
        private VisualElement quitConfirmElement;
        private VisualElement footerElement;
        private Label titleLabel;
        private Button applyButton;
        private Button closeButton;

        /// <summary>
        /// All created sections in creation order; Hide, GoToRoot, OpenSection, DiscardChanges and
        /// RefreshDraft each loop over this list.
        /// </summary>
        private readonly List<SettingsSectionPanel> sections = new List<SettingsSectionPanel>();
        private GraphicsSettingsPanel graphicsPanel;
        private AudioSettingsPanel audioPanel;
        private LanguageSettingsPanel languagePanel;
        private ControlsSettingsPanel controlsPanel;
        /// <summary>
        /// The section on screen, or null at the root; this null check is how most methods choose
        /// between section and root behavior.
        /// </summary>
        private SettingsSectionPanel activeSection;

        /// <summary>
        /// One settings object handed to every section; RefreshDraft replaces it with a fresh copy
        /// and pushes that copy to each section so they keep editing the same instance.
        /// </summary>
        private GameSettings draft;
        /// <summary>
        /// Captured by Show just before freezing and restored by Hide; a stored value of 0 or less
        /// is restored as 1. For example, if Show ran while timeScale was already 0, Hide sets it
        /// to 1 rather than leaving the game frozen.
        /// </summary>
        private float previousTimeScale = 1f;
        private bool isVisible;
        /// <summary>
        /// True while the draft differs from the applied settings, or whenever no SettingsService
        /// exists; it drives the footer, the Apply button, the gamepad north shortcut and the
        /// apply-or-discard prompt.
        /// </summary>
        private bool hasPendingChanges;

        // Confirmação de saída, dentro do próprio UIDocument.
        private bool isQuitConfirmOpen;
        /// <summary>
        /// Callbacks for the dialog's two buttons; HideQuitConfirm clears them, so ConfirmPending
        /// and DeclinePending copy them to locals before closing it.
        /// </summary>
        private Action pendingConfirmAction;
        private Action pendingDeclineAction;
        private Button saveButton;
        private Button trainingButton;
        private Common.InputHintRow hints;
        /// <summary>
        /// Bit mask of the hint layout last shown; -1 matches no real mask, so the first
        /// UpdateHints call always builds the row.
        /// </summary>
        private int hintsState = -1;
        /// <summary>
        /// Root button last clicked; returning from a section or the dialog refocuses it. Show
        /// resets it so each opening starts from the first navigable button.
        /// </summary>
        private Button lastRootButton;
        /// <summary>
        /// Handle to the delayed focus job; pausing it cancels a focus request that has not run
        /// yet.
        /// </summary>
        private IVisualElementScheduledItem pendingFocus;

        /// <summary>Avisa o dono da janela que o jogador fechou pela tela.</summary>
        public event Action Closed;

        public MenuContext Context => context;
        public bool IsVisible => isVisible;

        /// <summary>
        /// Está na tela principal do menu (sem seção ou confirmação abertas).
        /// </summary>
        public bool IsAtRoot => activeSection == null && !isQuitConfirmOpen;

        private void Awake()
        {
            // Cached in Awake so it is ready when Start calls Initialize.
            uiDocument = GetComponent<UIDocument>();
        }

        private void Start()
        {
            // At this point isVisible is still false, so this Hide only sets the root to display
            // none; it does not touch timeScale, UIManager or Closed.
            Initialize();
            Hide();
        }

        private void Initialize()
        {
            // Everything else hangs off this element; if it is missing, rootElement stays null and
            // Show, Hide and ApplyContext return at once.
            rootElement = uiDocument.rootVisualElement.Q<VisualElement>("PauseMenuRoot");
            if (rootElement == null)
            {
                Debug.LogError("PauseMenuUI: 'PauseMenuRoot' não encontrado no UXML.");
                return;
            }

            mainMenuElement = rootElement.Q<VisualElement>("MainMenu");
            windowElement = rootElement.Q<VisualElement>("PauseMenuWindow");
            sectionHostElement = rootElement.Q<VisualElement>("SectionHost");
            quitConfirmElement = rootElement.Q<VisualElement>("QuitConfirm");
            footerElement = rootElement.Q<VisualElement>("PauseMenuFooter");
            titleLabel = rootElement.Q<Label>("PauseMenuTitle");
            applyButton = rootElement.Q<Button>("ApplyButton");
            closeButton = rootElement.Q<Button>("ClosePauseMenuButton");

            // The draft must exist before CreateSections, since each panel is initialized with it;
            // without a SettingsService, sections edit defaults that ApplyChanges refuses to
            // apply.
            draft = SettingsService.Instance != null ? SettingsService.Instance.Current.Clone() : GameSettings.CreateDefault();

            // WireMainMenu runs before ApplyContext so the training button has been looked up;
            // WireQuitConfirm ends by hiding the dialog, so the menu starts without it.
            ShareStyleSheetsWithPanel();
            CreateSections();
            WireMainMenu();
            WireFooter();
            WireQuitConfirm();

            // Built after the other wiring and appended as the root's last child; UpdateHints
            // fills it each time the hint state changes.
            hints = new InputHintRow(null);
            hints.Root.AddToClassList("pause-hints");
            rootElement.Add(hints.Root);

            // GoToRoot runs after the sections exist so it can hide all of them and set the root
            // title.
            ApplyContext();
            GoToRoot();

            // Rolagem automática ao navegar.
            sectionHostElement?.RegisterCallback<FocusInEvent>(OnSectionFocusIn, TrickleDown.TrickleDown);
        }

        /// <summary>
        /// Copia para a raiz do painel as folhas de estilo da raiz do menu e dos seus
        /// ancestrais, para que elementos levados à raiz do painel (como o popup do
        /// dropdown) também as recebam.
        /// </summary>
        private void ShareStyleSheetsWithPanel()
        {
            // With no panel yet there is nothing to copy into, and the method does nothing.
            VisualElement panelRoot = rootElement.panel?.visualTree;
            if (panelRoot == null) return;

            // Walks from the menu root up through every ancestor; the Contains check keeps a sheet
            // shared by several ancestors from being added twice.
            for (VisualElement element = rootElement; element != null; element = element.parent)
            {
                for (int i = 0; i < element.styleSheets.count; i++)
                {
                    StyleSheet sheet = element.styleSheets[i];
                    if (sheet != null && !panelRoot.styleSheets.Contains(sheet))
                        panelRoot.styleSheets.Add(sheet);
                }
            }
        }

        /// <summary>Troca o contexto e reaplica a tela.</summary>
        public void SetContext(MenuContext newContext)
        {
            // Called before Initialize, this only stores the value, because ApplyContext returns
            // while rootElement is null; Initialize applies it later.
            context = newContext;
            ApplyContext();
        }

        private void ApplyContext()
        {
            if (rootElement == null) return;

            bool inGame = context == MenuContext.InGame;

            // Every element carrying the "in-game-only" class is shown in InGame and hidden in
            // MainMenu.
            rootElement.Query<VisualElement>(className: "in-game-only").ForEach(
                element => element.style.display = inGame ? DisplayStyle.Flex : DisplayStyle.None);

            RefreshTrainingButton();

            // The title changes only at the root, so switching context while a section is open
            // keeps the section's title until GoToRoot.
            if (activeSection == null && titleLabel != null)
                titleLabel.text = RootTitle;
        }

        private string RootTitle => context == MenuContext.InGame ? "Game paused" : "Options";

        /// <summary>
        /// In the MainMenu context time is never frozen, even when pauseGameWhileOpen is on.
        /// </summary>
        private bool PausesGame => pauseGameWhileOpen && context == MenuContext.InGame;

        // ----------------------------------------------------------------
        // Seções
        // ----------------------------------------------------------------

        private void CreateSections()
        {
            graphicsPanel = CreateSection<GraphicsSettingsPanel>("GraphicsSettingsPanel", graphicsPanelAsset);
            audioPanel = CreateSection<AudioSettingsPanel>("AudioSettingsPanel", audioPanelAsset);
            // The language section gets no asset; its Initialize receives null.
            languagePanel = CreateSection<LanguageSettingsPanel>("LanguageSettingsPanel", null);

            // Built in two steps so RowTemplate is set before SetupSection calls Initialize.
            controlsPanel = CreateSectionObject<ControlsSettingsPanel>("ControlsSettingsPanel");
            controlsPanel.RowTemplate = bindingRowAsset;
            SetupSection(controlsPanel, controlsPanelAsset);
        }

        private T CreateSection<T>(string objectName, VisualTreeAsset asset) where T : SettingsSectionPanel
        {
            T panel = CreateSectionObject<T>(objectName);
            SetupSection(panel, asset);
            return panel;
        }

        private T CreateSectionObject<T>(string objectName) where T : SettingsSectionPanel
        {
            var go = new GameObject(objectName);
            // Parented without keeping world position, so each panel object lives under this
            // menu's GameObject.
            go.transform.SetParent(transform, false);
            return go.AddComponent<T>();
        }

        private void SetupSection(SettingsSectionPanel panel, VisualTreeAsset asset)
        {
            // The panel's root is added to the section host only when both exist; the panel is
            // still registered for changes and listed in sections either way.
            panel.Initialize(asset, draft);

            if (panel.RootElement != null && sectionHostElement != null)
                sectionHostElement.Add(panel.RootElement);

            // Every edit in any section recomputes the dirty flag against the applied settings.
            panel.OnChanged += MarkDirty;
            sections.Add(panel);
        }

        // ----------------------------------------------------------------
        // Navegação
        // ----------------------------------------------------------------

        private void WireMainMenu()
        {
            RegisterMenuButton("GraphicsButton", () => OpenSection(graphicsPanel));
            RegisterMenuButton("AudioButton", () => OpenSection(audioPanel));
            RegisterMenuButton("LanguageButton", () => OpenSection(languagePanel));
            RegisterMenuButton("ControlsButton", () => OpenSection(controlsPanel));

            RegisterMenuButton("ResumeButton", Hide);
            RegisterMenuButton("SaveButton", SaveGame);
            RegisterMenuButton("TrainingButton", OpenTraining);
            // The message is picked on each click, so it follows CombatTraining.InArena at that
            // moment.
            RegisterMenuButton("MainMenuButton", () => ShowConfirm(
                "Return to the main menu?",
                CombatTraining.InArena ? "Nothing from the training hall is saved." : "The game will be saved first.",
                "Return to menu",
                ReturnToMainMenu));

            RegisterMenuButton("QuitButton", () => ShowConfirm(
                "Quit the game?",
                "The game will be saved before quitting.",
                "Exit",
                QuitGame));

            // Kept in fields so SaveGame and RefreshTrainingButton can update these two buttons
            // later.
            saveButton = rootElement.Q<Button>("SaveButton");
            trainingButton = rootElement.Q<Button>("TrainingButton");
        }

        /// <summary>
        /// O botão do treinamento só aparece no jogo, quando o treinamento está disponível.
        /// Dentro da arena ele serve para preparar uma luta.
        /// </summary>
        private void RefreshTrainingButton()
        {
            if (trainingButton == null) return;

            // Hidden in the MainMenu context or while training is unavailable; the label depends
            // on whether the player is already in the arena.
            bool show = context == MenuContext.InGame && CombatTraining.Available;
            trainingButton.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            trainingButton.text = CombatTraining.InArena ? "Prepare a fight" : "Combat training";
        }

        private void OpenTraining()
        {
            // Inside the arena there is no confirmation: the pause closes and the training menu
            // callback runs, if one is set.
            if (CombatTraining.InArena)
            {
                // Fecha a pausa e abre o menu do treinamento.
                Hide();
                CombatTraining.OpenMenu?.Invoke();
                return;
            }

            ShowConfirm(
                "Go to the training hall?",
                "The game is saved first. Nothing done there is kept: you come back exactly as you left.",
                "Go", delegate
                {
                    // The time scale is reset before entering; if Enter reports failure, the menu
                    // is hidden, and Hide restores the time scale saved on Show.
                    Time.timeScale = 1f;
                    if (!CombatTraining.Enter())
                        Hide();
                },
                declineText: null, onDecline: null, focusConfirm: true);
        }

        private void RegisterMenuButton(string elementName, Action onClick)
        {
            Button button = rootElement.Q<Button>(elementName);
            if (button == null)
            {
                Debug.LogWarning($"PauseMenuUI: botão '{elementName}' não encontrado no UXML.");
                return;
            }

            // The clicked button is recorded before the action runs, so later refocusing returns
            // to it.
            button.clicked += () =>
            {
                lastRootButton = button;
                onClick();
            };
        }

        private void WireFooter()
        {
            if (applyButton != null)
                applyButton.clicked += ApplyChanges;

            // The close button acts as Back inside a section and as Close at the root.
            if (closeButton != null)
                closeButton.clicked += () =>
                {
                    if (activeSection != null)
                        LeaveSection();
                    else
                        RequestClose();
                };
        }

        private void WireQuitConfirm()
        {
            Button quitConfirmYes = rootElement.Q<Button>("QuitConfirmYes");
            Button quitConfirmNo = rootElement.Q<Button>("QuitConfirmNo");

            if (quitConfirmYes != null)
                quitConfirmYes.clicked += ConfirmPending;

            if (quitConfirmNo != null)
                quitConfirmNo.clicked += DeclinePending;

            // Leaves the dialog hidden; since no dialog was open, no focus is scheduled.
            HideQuitConfirm();
        }

        // ----------------------------------------------------------------
        // Ciclo de vida
        // ----------------------------------------------------------------

        public void Show()
        {
            // A second Show while already visible is ignored, so previousTimeScale is not
            // overwritten with 0.
            if (rootElement == null || isVisible)
            {
                return;
            }

            // Each opening rebuilds the draft from the applied settings.
            RefreshDraft();

            rootElement.style.display = DisplayStyle.Flex;
            isVisible = true;

            // Cada abertura começa na tela principal.
            if (context == MenuContext.InGame)
                UIManager.Instance?.PrepareWindow(this);

            lastRootButton = null;
            GoToRoot();
            RefreshTrainingButton();

            // The current time scale is saved before freezing so Hide can put it back.
            if (PausesGame)
            {
                previousTimeScale = Time.timeScale;
                Time.timeScale = 0f;
            }

            UIManager.Instance?.RefreshUIState();
        }

        public void Hide()
        {
            if (rootElement == null)
            {
                return;
            }

            // Fecharam com alterações pendentes: descarta, para voltar ao que estava salvo.
            if (hasPendingChanges)
                DiscardChanges();

            foreach (SettingsSectionPanel section in sections)
                section.Hide();

            activeSection = null;
            HideQuitConfirm();

            // Cancela o foco que ainda estava agendado.
            pendingFocus?.Pause();

            // Sem isso, o foco fica dentro da janela escondida.
            rootElement.focusController?.focusedElement?.Blur();

            rootElement.style.display = DisplayStyle.None;

            bool wasVisible = isVisible;
            isVisible = false;

            // The time scale is restored only when this call actually closed a visible menu in a
            // pausing context; repeated calls leave it alone.
            if (PausesGame && wasVisible)
            {
                Time.timeScale = previousTimeScale <= 0f ? 1f : previousTimeScale;
            }

            // UIManager and the Closed listeners hear only the visible-to-hidden transition.
            if (wasVisible)
            {
                UIManager.Instance?.OnWindowClosed();
                Closed?.Invoke();
            }
        }

        public void Toggle()
        {
            if (isVisible)
            {
                Hide();
            }
            else
            {
                Show();
            }
        }

        /// <summary>
        /// Consome o cancelar (Esc ou o B do gamepad).
        ///
        /// Dentro de uma seção leva de volta para a navegação principal; na
        /// navegação fecha tudo (com confirmação se houver alterações).
        /// </summary>
        public bool HandleCancel()
        {
            return HandleCancel(false);
        }

        /// <summary>
        /// Cancelar vindo do B do gamepad: uma seção ocupada não é interrompida,
        /// o cancelar só é consumido.
        /// </summary>
        public bool HandleCancel(bool fromGamepadBack)
        {
            // Returns false only when the menu is hidden; every other path consumes the cancel.
            if (!isVisible)
            {
                return false;
            }

            // For a busy section, a keyboard cancel calls CancelBusy, while the gamepad back
            // button is only swallowed.
            if (activeSection != null && activeSection.BlocksCancel)
            {
                if (!fromGamepadBack)
                    activeSection.CancelBusy();

                return true;
            }

            // Com o dropdown aberto, o cancelar é dele. Só sobe para o
            // menu quando não há dropdown aberto.
            if (IsDropdownOpen)
                return true;

            // Closing the dialog this way runs neither callback. For the apply prompt, the edits
            // stay pending and the view returns to where it was.
            if (isQuitConfirmOpen)
            {
                HideQuitConfirm();
                return true;
            }

            if (activeSection != null)
            {
                // The section gets the first chance at the cancel; only if it declines does the
                // view go back to the root.
                if (activeSection.TryHandleCancel())
                    return true;

                LeaveSection();
                return true;
            }

            RequestClose();
            return true;
        }

        private void LeaveSection()
        {
            // A própria seção pode usar o cancelar (cancelar a escuta, fechar a lista).
            if (activeSection != null && activeSection.TryHandleCancel())
                return;

            // With pending edits, leaving asks to apply or discard first, then goes to the root.
            if (activeSection != null && hasPendingChanges)
            {
                AskApplyThen(GoToRoot);
                return;
            }

            GoToRoot();
        }

        private void RequestClose()
        {
            if (hasPendingChanges)
            {
                // After the prompt has applied or discarded, hasPendingChanges is false, so this
                // Hide does not discard again.
                AskApplyThen(Hide);
                return;
            }

            Hide();
        }

        /// <summary>
        /// Alterações pendentes são tratadas agora: pergunta, e aplica ou descarta antes de seguir.
        /// </summary>
        private void AskApplyThen(Action next)
        {
            ShowConfirm(
                "Apply the changes?",
                "You changed options that haven't been applied yet.",
                "Apply",
                delegate
                {
                    // ConfirmPending and DeclinePending close the dialog without restoring the
                    // window, so both branches show it again before continuing.
                    ShowWindowAgain();
                    ApplyChanges();
                    next();
                },
                "Discard",
                delegate
                {
                    ShowWindowAgain();
                    DiscardChanges();
                    next();
                },
                focusConfirm: true);
        }

        /// <summary>Mostra de novo a janela da pausa, escondida pela confirmação.</summary>
        private void ShowWindowAgain()
        {
            if (windowElement != null)
                windowElement.style.display = DisplayStyle.Flex;
        }

        private void Update()
        {
            if (!isVisible) return;

            UpdateHints();

            // The gamepad north button applies only under the same conditions in which UpdateHints
            // shows the Apply hint, and only when no dialog or dropdown is open.
            Gamepad current = Gamepad.current;
            if (current != null && current.buttonNorth.wasPressedThisFrame &&
                hasPendingChanges && activeSection != null && !activeSection.BlocksCancel &&
                !isQuitConfirmOpen && !IsDropdownOpen)
            {
                ApplyChanges();
            }
        }

        private void UpdateHints()
        {
            if (hints == null) return;

            bool inSection = activeSection != null;

            // Bits: 1 for dialog open, 2 and 4 both for a section open, 8 for pending changes. For
            // example, a section with edits gives 2|4|8 = 14.
            int state = (isQuitConfirmOpen ? 1 : 0) | (activeSection != null ? 2 : 0) |
                        (inSection ? 4 : 0) | (hasPendingChanges ? 8 : 0);

            // The row is rebuilt only when the mask changes, not on every frame.
            if (state == hintsState) return;
            hintsState = state;

            // Aplicar só aparece quando há alterações.

            if (isQuitConfirmOpen)
            {
                // While the dialog is open, only choose and cancel hints are shown.
                hints.Show(
                    InputHint.Both(GamepadButtonHint.A, "Choose", "Enter"),
                    InputHint.Both(GamepadButtonHint.B, "Cancel", "Esc"));
                return;
            }

            var items = new List<InputHint> { InputHint.KeyOnly("Arrows", "Navigate") };
            // The confirm hint reads "Open" at the root and "Select" inside a section.
            items.Add(InputHint.Both(GamepadButtonHint.A, activeSection == null ? "Open" : "Select", "Enter"));

            if (inSection)
                items.Add(InputHint.Caps("← →", "Adjust", "← →"));

            if (hasPendingChanges && activeSection != null)
                items.Add(InputHint.PadOnly(GamepadButtonHint.North, "Apply"));

            items.Add(InputHint.Both(GamepadButtonHint.B, activeSection != null ? "Back" : "Close", "Esc"));
            hints.Show(items.ToArray());
        }

        /// <summary>Volta para a navegação principal do menu, fechando qualquer seção aberta.</summary>
        public void GoToRoot()
        {
            // Clearing activeSection first means UpdateFooter and the hints treat the menu as
            // being at the root.
            activeSection = null;

            foreach (SettingsSectionPanel section in sections)
                section.Hide();

            if (mainMenuElement != null)
                mainMenuElement.style.display = DisplayStyle.Flex;

            if (sectionHostElement != null)
                sectionHostElement.style.display = DisplayStyle.None;

            if (titleLabel != null)
                titleLabel.text = RootTitle;

            if (closeButton != null)
                closeButton.tooltip = "Close";

            UpdateFooter();
            // Focus goes back to the last clicked root button if it can still take focus,
            // otherwise to the first navigable element in the list.
            FocusSoon(mainMenuElement, lastRootButton);
        }

        private void OpenSection(SettingsSectionPanel section)
        {
            // A null section is ignored and the view stays where it was.
            if (section == null) return;

            foreach (SettingsSectionPanel other in sections)
                other.Hide();

            activeSection = section;
            section.Show();

            if (mainMenuElement != null)
                mainMenuElement.style.display = DisplayStyle.None;

            if (sectionHostElement != null)
                sectionHostElement.style.display = DisplayStyle.Flex;

            if (titleLabel != null)
                titleLabel.text = section.Title;

            if (closeButton != null)
                closeButton.tooltip = "Back";

            UpdateFooter();
            // No preferred target here, so the first navigable element in the section gets focus.
            FocusSoon(section.RootElement, null);
        }

        /// <summary>
        /// Foca, um pouco depois, o elemento preferido se ele ainda puder receber foco,
        /// ou o primeiro elemento navegável do escopo. Um pedido novo cancela o anterior.
        /// </summary>
        private void FocusSoon(VisualElement scope, Focusable preferred)
        {
            if (scope == null || rootElement == null) return;

            // Cancels any earlier request, so only the latest scheduled focus runs.
            pendingFocus?.Pause();

            pendingFocus = rootElement.schedule.Execute(() =>
            {
                // Rechecked when the job runs, because the menu may have been hidden during the
                // delay.
                if (!isVisible) return;

                // A preferred element that can no longer take focus, such as a hidden or disabled
                // one, falls back to the first navigable element in the scope.
                Focusable target = preferred != null && preferred.canGrabFocus ? preferred : FirstNavigable(scope);
                if (target == null) return;

                target.Focus();
            });

            // The delay is in milliseconds on the root's scheduler.
            pendingFocus.ExecuteLater(30);
        }

        private static Focusable FirstNavigable(VisualElement scope)
        {
            Focusable found = null;

            // Query visits elements in tree order; only the first match is kept.
            scope.Query<VisualElement>().ForEach(element =>
            {
                if (found == null && IsNavigable(element))
                    found = element;
            });

            return found;
        }

        /// <summary>
        /// Elements with a negative tabIndex are skipped as well.
        /// </summary>
        private static bool IsNavigable(VisualElement element)
        {
            // A ScrollView e as barras de rolagem ficam de fora; sem isso, o primeiro
            // foco poderia cair nelas em vez do conteúdo.
            return element.focusable && element.canGrabFocus && element.tabIndex >= 0 &&
                   !(element is ScrollView) &&
                   element.GetFirstAncestorOfType<Scroller>() == null;
        }

        /// <summary>Rolagem automática ao navegar.</summary>
        private void OnSectionFocusIn(FocusInEvent evt)
        {
            if (!(evt.target is VisualElement element)) return;

            // Only elements inside a ScrollView are scrolled into view; others are left as they
            // are.
            element.GetFirstAncestorOfType<ScrollView>()?.ScrollTo(element);
        }

        /// <summary>
        /// O popup do dropdown vai para a raiz do painel: enquanto estiver aberto,
        /// o cancelar é dele.
        /// </summary>
        private bool IsDropdownOpen => rootElement?.panel?.visualTree?.Q(className: "unity-base-dropdown") != null;

        // ----------------------------------------------------------------
        // Alterações
        // ----------------------------------------------------------------

        private void MarkDirty()
        {
            // Without a SettingsService, the menu always counts as changed, so Apply shows, but
            // ApplyChanges only logs an error.
            hasPendingChanges = SettingsService.Instance == null ||
                                !draft.HasSameValues(SettingsService.Instance.Current);

            UpdateFooter();
        }

        private void ApplyChanges()
        {
            if (SettingsService.Instance == null)
            {
                Debug.LogError("PauseMenuUI: SettingsService não encontrado na cena.");
                return;
            }

            // After applying, the draft is rebuilt from the service's current settings and pushed
            // to each section.
            SettingsService.Instance.ApplyAndSave(draft);

            hasPendingChanges = false;
            RefreshDraft();
            UpdateFooter();
        }

        private void DiscardChanges()
        {
            // Each section first undoes its own previews, then the draft is rebuilt from the
            // applied settings.
            foreach (SettingsSectionPanel section in sections)
                section.DiscardPreview();

            hasPendingChanges = false;
            RefreshDraft();
            UpdateFooter();
        }

        private void RefreshDraft()
        {
            draft = SettingsService.Instance != null ? SettingsService.Instance.Current.Clone() : GameSettings.CreateDefault();

            foreach (SettingsSectionPanel section in sections)
                section.SetDraft(draft);
        }

        private void UpdateFooter()
        {
            if (applyButton != null)
            {
                // The Apply button is both disabled and hidden when there are no changes, and the
                // footer follows the same flag.
                applyButton.SetEnabled(hasPendingChanges);
                // Sem alteração não há o que aplicar: só aparece quando há mudança.
                applyButton.style.display = hasPendingChanges ? DisplayStyle.Flex : DisplayStyle.None;
            }

            if (footerElement != null)
                footerElement.style.display = hasPendingChanges ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // ----------------------------------------------------------------
        // Confirmação de saída
        // ----------------------------------------------------------------

        private void ShowConfirm(
            string title,
            string message,
            string confirmText,
            Action onConfirm,
            string declineText = null,
            Action onDecline = null,
            bool focusConfirm = false)
        {
            // State is set before the element check, so even without the dialog element, cancel
            // still sees it as open and closes it.
            isQuitConfirmOpen = true;
            pendingConfirmAction = onConfirm;
            pendingDeclineAction = onDecline;

            if (quitConfirmElement == null)
            {
                return;
            }

            SetLabel("QuitConfirmTitle", title);
            SetLabel("QuitConfirmMessage", message);

            // O Confirmar leva a cor de destrutivo, a não ser que quem abre a
            // confirmação o marque como a saída preferida (focusConfirm).
            Button quitConfirmYes = quitConfirmElement.Q<Button>("QuitConfirmYes");
            if (quitConfirmYes != null)
            {
                quitConfirmYes.text = confirmText;
                // The danger and primary classes are mutually exclusive, chosen by focusConfirm.
                quitConfirmYes.EnableInClassList("pause-footer-button--danger", !focusConfirm);
                quitConfirmYes.EnableInClassList("pause-footer-button--primary", focusConfirm);
            }

            Button quitConfirmNo = quitConfirmElement.Q<Button>("QuitConfirmNo");
            if (quitConfirmNo != null)
            {
                // Without a decline label, the button reads "Cancel".
                quitConfirmNo.text = declineText ?? "Cancel";
            }

            quitConfirmElement.style.display = DisplayStyle.Flex;

            // A confirmação assume o painel: a janela da pausa, atrás, não mostra nada.
            if (windowElement != null)
            {
                windowElement.style.display = DisplayStyle.None;
            }

            // Focus starts on the confirm button when focusConfirm is set, otherwise on the
            // decline button.
            FocusSoon(quitConfirmElement, focusConfirm ? quitConfirmYes : quitConfirmNo);
        }

        private void SetLabel(string elementName, string text)
        {
            // Called only from ShowConfirm after its null check, so quitConfirmElement is set
            // here.
            Label label = quitConfirmElement.Q<Label>(elementName);
            if (label == null)
                return;

            label.text = text;
        }

        private void HideQuitConfirm()
        {
            HideQuitConfirm(restore: true);
        }

        /// <summary>
        /// Fecha a confirmação. Quem segue direto para outra ação não restaura
        /// a janela da pausa nem o foco.
        /// </summary>
        private void HideQuitConfirm(bool restore)
        {
            // wasOpen ensures focus is restored only when a dialog was actually closed.
            bool wasOpen = isQuitConfirmOpen;

            isQuitConfirmOpen = false;
            pendingConfirmAction = null;
            pendingDeclineAction = null;

            if (quitConfirmElement != null)
                quitConfirmElement.style.display = DisplayStyle.None;

            if (restore && windowElement != null)
            {
                windowElement.style.display = DisplayStyle.Flex;
            }

            if (wasOpen && isVisible && restore)
                FocusSoon(activeSection != null ? activeSection.RootElement : mainMenuElement, lastRootButton);
        }

        private void ConfirmPending()
        {
            // Copied first because HideQuitConfirm clears the field.
            Action action = pendingConfirmAction;

            // Seguindo direto para a ação, não restaura o foco da pausa.
            HideQuitConfirm(restore: false);
            action?.Invoke();
        }

        private void DeclinePending()
        {
            Action action = pendingDeclineAction;
            // With no decline callback, declining behaves like cancel and restores the window and
            // focus.
            if (action == null)
            {
                HideQuitConfirm();
                return;
            }

            // With a decline callback, the callback handles the window itself; in AskApplyThen it
            // calls ShowWindowAgain.
            HideQuitConfirm(restore: false);
            action();
        }

        // ----------------------------------------------------------------
        // Ações do jogo
        // ----------------------------------------------------------------

        private void SaveGame()
        {
            // Without a save system or a save button, the click does nothing.
            if (SaveLoadSystem.Instance == null || saveButton == null)
            {
                return;
            }

            bool saved = SaveLoadSystem.Instance.Save();

            // The failure text depends on whether the player is in the training arena.
            saveButton.text = saved
                ? "Game saved!"
                : CombatTraining.InArena ? "Training isn't saved" : "Save failed";

            saveButton.EnableInClassList("pause-save-done", saved);

            // O botão fica desabilitado até o texto voltar ao normal.
            saveButton.SetEnabled(false);

            // After 1600 ms the button returns to its normal text, style and enabled state.
            saveButton.schedule.Execute(() =>
            {
                saveButton.text = "Save game";
                saveButton.RemoveFromClassList("pause-save-done");
                saveButton.SetEnabled(true);

                // Se o foco se perdeu enquanto o botão estava desabilitado, volta para ele.
                if (isVisible && rootElement.focusController?.focusedElement == null)
                    saveButton.Focus();
            }).ExecuteLater(1600);
        }

        private void ReturnToMainMenu()
        {
            // Time.timeScale is global and persists across scene loads, so it is reset to 1 before
            // leaving.
            Time.timeScale = 1f;

            // Without a SaveLoadSystem, the "MainMenu" scene is loaded directly, with no save.
            if (SaveLoadSystem.Instance != null)
                SaveLoadSystem.Instance.SaveAndReturnToMainMenu();
            else
                SceneLoader.Load("MainMenu", "Returning to menu");
        }

        private void QuitGame()
        {
            Time.timeScale = 1f;

            // The save result is ignored; the game quits either way.
            SaveLoadSystem.Instance?.Save();

            Debug.Log("PauseMenuUI: encerrando o jogo.");
            Application.Quit();
        }
    }
}
