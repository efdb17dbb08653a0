/*
 * Drives the start menu of a Unity UI Toolkit document. It looks up each screen element by name,
 * wires the title buttons to actions, and switches between the title, new game, load, mods and
 * language screens, while a separate pause-menu window stands in for options. Start must run
 * first, since the other paths check or rely on the root element it resolves. Each frame Update
 * keeps the cursor free, lets the new-game form take typing, routes back input and gamepad
 * shortcuts, and repaints the hint row only when its state key changes. Leaving for a scene sets a
 * flag that blocks input, clicks and screen changes from then on.
 */
using System;
using System.Collections.Generic;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Localization;
using Assets.Project.Core.Scripts.Modding;
using Assets.Project.Core.Scripts.QA.Replay;
using Assets.Project.Core.Scripts.Saving;
using Assets.Project.Core.Scripts.Scenes;
using Assets.Project.Core.Scripts.Settings;
using Assets.Project.UI.Scripts.Windows.Common;
using Assets.Project.UI.Scripts.Windows.PauseMenu;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.Menus
{
    /// <summary>
    /// Navegação do menu inicial: TÍTULO → NOVO JOGO → CARREGAR → OPÇÕES → sai para o jogo.
    /// As telas vivem num único documento UXML; aqui ficam só regras
    /// de navegação, ações dos botões e input (teclado/gamepad <i>e</i> mouse).
    ///
    /// Pelo mouse os botões funcionam por clique; pelo teclado/controle o foco segue o
    /// padrão de UI do Unity (UINavigation/FocusController) — setas movem, Enter/Space
    /// (ou A no gamepad) aciona. B/Esc volta a tela.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class MainMenuController : MonoBehaviour
    {
        /// <summary>
        /// Values 0 to 5 identify the current screen; the int cast is also the low bits of the hint
        /// key in UpdateHints, so new values must stay below 16. Options has no element in _screens
        /// and is entered only through OpenOptions.
        /// </summary>
        public enum Screen
        {
            Title,
            NewGame,
            Load,
            Mods,
            Options,
            Language
        }

        [Header("Referências")]
        [Tooltip("Janela de opções (a mesma do menu de pausa, em modo menu inicial).")]
        [SerializeField]
        private PauseMenuUI optionsMenu;

        [Header("Partida")]
        [SerializeField]
        private string gameplayScene = "World";

        /// <summary>
        /// Optional; every use goes through ?., so a menu without a camera rig still navigates.
        /// </summary>
        [Tooltip("Câmera do cenário; muda de enquadramento conforme a tela.")]
        [SerializeField]
        private MenuCameraRig cameraRig;

        private VisualElement _root;
        private VisualElement _fader;

        /// <summary>
        /// Filled in Start for every Screen except Options, so lookups for Options miss by design
        /// and callers use TryGetValue.
        /// </summary>
        private readonly Dictionary<Screen, VisualElement> _screens = new Dictionary<Screen, VisualElement>();
        /// <summary>
        /// Order of insertion is the order used for arrow-key cycling, default title focus and the
        /// intro stagger, so buttons must be bound in visual order.
        /// </summary>
        private readonly List<Button> _menuButtons = new List<Button>();
        /// <summary>
        /// Rebuilt on every visit to the language screen and used only to pick the button to focus
        /// there.
        /// </summary>
        private readonly List<Button> _languageButtons = new List<Button>();

        private Button _continueButton;
        private Button _loadButton;
        private Label _continueDetail;
        private Label _modsLabel;
        private Button _languageButton;

        private NewGameScreen _newGame;
        private LoadGameScreen _load;
        private ModsScreen _mods;

        /// <summary>
        /// Built in Start with a callback that returns the element of the screen currently shown,
        /// or null while Options is open.
        /// </summary>
        public ConfirmDialog Confirm { get; private set; }
        private InputHintRow _hints;
        /// <summary>
        /// -1 never equals a computed key, since keys are built from non-negative bits, so this
        /// value forces the next UpdateHints to repaint.
        /// </summary>
        private int _hintsState = -1;

        private SaveSlotInfo _latest;
        private Screen _current = Screen.Title;
        /// <summary>
        /// Set once by LeaveTo and never cleared here; Update, button clicks, ShowScreen,
        /// ChooseLanguage and the start actions all check it.
        /// </summary>
        private bool _leaving;

        private void Start()
        {
            Time.timeScale = 1f; // o menu precisa animar.
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            ModManager.Initialize();

            // If the root is missing, Start stops here and leaves _root null, which Update and
            // OnLanguageChanged check before doing anything.
            _root = GetComponent<UIDocument>().rootVisualElement.Q<VisualElement>("MainMenuRoot");
            if (_root == null)
            {
                Debug.LogError("[MainMenu] 'MainMenuRoot' não encontrado no UXML.");
                return;
            }

            _fader = _root.Q<VisualElement>("MenuFader");
            Confirm = new ConfirmDialog(_root.Q<VisualElement>("ConfirmDialog"), () =>
                _screens.TryGetValue(_current, out var s) ? s : null);

            // Element names must match the UXML; a missing one is stored as null and will fail
            // when the screen objects below use it.
            _screens[Screen.Title] = _root.Q<VisualElement>("TitleScreen");
            _screens[Screen.NewGame] = _root.Q<VisualElement>("NewGameScreen");
            _screens[Screen.Load] = _root.Q<VisualElement>("LoadScreen");
            _screens[Screen.Mods] = _root.Q<VisualElement>("ModsScreen");
            _screens[Screen.Language] = _root.Q<VisualElement>("LanguageScreen");
            _newGame = new NewGameScreen(_screens[Screen.NewGame], this);
            _load = new LoadGameScreen(_screens[Screen.Load], this);
            // In the demo build _mods stays null; ShowScreen refuses Mods there, so OnShow and
            // Focus are never reached on it.
            if (!DemoScope.Enabled)
                _mods = new ModsScreen(_screens[Screen.Mods], this);

            BindTitle();
            Bind("LanguageBackButton", BackToTitle);
            BindFooter();
            Loc.Changed += OnLanguageChanged;

            var hintsRoot = _root.Q<VisualElement>("MenuHints");
            if (hintsRoot != null)
                _hints = new InputHintRow(hintsRoot);

            // The options window is told it runs from the main menu, and its Closed event brings
            // the title screen back through OnOptionsClosed.
            if (optionsMenu != null)
            {
                optionsMenu.SetContext(PauseMenuUI.MenuContext.MainMenu);
                optionsMenu.Closed += OnOptionsClosed;
            }

            // ModManager.Initialize ran above, so the footer can already count mods here.
            RefreshSaves();
            RefreshFooter();
            // Every screen starts hidden; ShowScreen(Title) then reveals only the title, because
            // _current already equals Title and nothing is hidden twice.
            foreach (var s in _screens.Values)
                UiFx.HideImmediate(s);

            ShowScreen(Screen.Title);
            PlayIntro();

            MusicPlayer.Play("core:menu_theme");
        }

        /// <summary>
        /// Loc.Changed is a static event, so unsubscribing here stops it calling back into a
        /// destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            if (optionsMenu != null)
                optionsMenu.Closed -= OnOptionsClosed;
            Loc.Changed -= OnLanguageChanged;
            _newGame?.OnHide();
        }

        /// <summary>
        /// Calls OnHide whenever the object is disabled, not only on destroy, so the new-game form
        /// is closed in both cases.
        /// </summary>
        private void OnDisable()
        {
            _newGame?.OnHide();
        }

        /// <summary>O idioma mudou (no menu ou nas opções): reconstrói o que depende de
        /// textos vindos do código — o seletor de save, o rodapé etc.</summary>
        private void OnLanguageChanged()
        {
            if (_root == null)
                return;
            RefreshSaves();
            RefreshFooter();
            _hintsState = -1; // força repintar as dicas
            UpdateHints();
        }

        /// <summary>
        /// Returns at once after LeaveTo or a failed Start, so no input is handled during the scene
        /// change.
        /// </summary>
        private void Update()
        {
            if (_leaving || _root == null)
                return;

            if (Cursor.lockState != CursorLockMode.None)
                Cursor.lockState = CursorLockMode.None;
            // With a gamepad in use the pointer is hidden; it comes back as soon as the tracker
            // reports another device.
            var cursorVisible = !InputDeviceTracker.UsingGamepad;
            if (Cursor.visible != cursorVisible)
                Cursor.visible = cursorVisible;

            // O cadastro consome a digitação antes de voltar e dos atalhos.
            if (_current == Screen.NewGame && _newGame.ConsumeNativeKeyboardInput())
                return;

            // Back input wins over shortcuts in the same frame; hints are refreshed after either
            // path so they reflect any screen change made here.
            if (BackPressed(out var fromGamepadBack))
                HandleBack(fromGamepadBack);
            else
                HandleShortcuts();

            UpdateHints();
        }

        /// <summary>Botão norte do gamepad randomiza o nome no cadastro; botão oeste ou
        /// Delete apaga o save selecionado (com confirmação).</summary>
        private void HandleShortcuts()
        {
            // While the confirmation dialog is open, shortcuts are ignored so a delete or rename
            // cannot happen behind it.
            if (Confirm.IsOpen)
                return;
            var gp = Gamepad.current;
            var kb = Keyboard.current;
            if (_current == Screen.NewGame && gp != null && gp.buttonNorth.wasPressedThisFrame)
                _newGame.RandomizeName();
            else if (_current == Screen.Load && _load.CanDelete &&
                     ((gp != null && gp.buttonWest.wasPressedThisFrame) ||
                      (kb != null && kb.deleteKey.wasPressedThisFrame)))
                _load.AskDeleteSelected();
        }

        /// <summary>Mostra no rodapé as teclas disponíveis na tela atual — em submenus
        /// e diálogo de confirmação o jogador precisa saber que B/Esc volta.</summary>
        private void UpdateHints()
        {
            if (_hints == null) return;
            var dialog = Confirm.IsOpen;
            // Packs the state that changes the hint row into one int. Example: Load is 2, with the
            // dialog closed, deletable and non-empty slot selected the key is 2 | 32 = 34; opening
            // the dialog makes it 50.
            var key = (int)_current
                      | (dialog ? 16 : 0)
                      | (_current == Screen.Load && _load.CanDelete ? 32 : 0)
                      | (_current == Screen.Load && _load.SelectedIsEmpty ? 64 : 0);
            // Rebuilding hint elements every frame is skipped unless the key differs from the last
            // painted state.
            if (key == _hintsState) return;
            _hintsState = key;

            // The options window shows no hint row of its own from here; the row is hidden while
            // Options is current and shown on all other screens.
            _hints.Root.style.display = _current == Screen.Options ? DisplayStyle.None : DisplayStyle.Flex;
            if (dialog)
                _hints.Show(new[] { InputHint.KeyOnly("← →", "Choose"), InputHint.Both(GamepadButtonHint.South, "Confirm", "Enter"), InputHint.Both(GamepadButtonHint.East, "Cancel", "Esc") });
            else
                switch (_current)
                {
                    case Screen.NewGame: _hints.Show(new[] { InputHint.KeyOnly("Enter", "Start"), InputHint.PadOnly(GamepadButtonHint.South, "Confirm"), InputHint.PadOnly(GamepadButtonHint.North, "Random name"), InputHint.Both(GamepadButtonHint.East, "Back", "Esc") }); break;
                    case Screen.Load:
                        // The confirm label follows the selected slot: an empty slot starts a new
                        // game, a filled one plays it.
                        var loadHints = new List<InputHint> { InputHint.KeyOnly("Arrows", "Choose"), InputHint.Both(GamepadButtonHint.South, _load.SelectedIsEmpty ? "New game" : "Play", "Enter")};
                        if (_load.CanDelete)
                            loadHints.Add(InputHint.Both(GamepadButtonHint.West, "Delete", "Delete"));
                        loadHints.Add(InputHint.Both(GamepadButtonHint.East, "Back", "Esc"));
                        _hints.Show(loadHints.ToArray());
                        break;
                    case Screen.Title: _hints.Show(new[] { InputHint.KeyOnly("Arrows", "Navigate"), InputHint.Both(GamepadButtonHint.South, "Confirm", "Enter"), InputHint.Both(GamepadButtonHint.East, "Exit", "Esc") }); break;
                    default: _hints.Show(new[] { InputHint.KeyOnly("Arrows", "Navigate"), InputHint.Both(GamepadButtonHint.South, "Confirm", "Enter"), InputHint.Both(GamepadButtonHint.East, "Back", "Esc") }); break;
                }
        }

        // ------------------------------------------------------------------
        // Título / botões principais
        // ------------------------------------------------------------------

        private void BindTitle()
        {
            _continueButton = Bind("ContinueButton", ContinueLatest);
            Bind("NewGameButton", () => OpenNewGame(null));
            _loadButton = Bind("LoadGameButton", () => ShowScreen(Screen.Load));
            var trainingButton = Bind("TrainingButton", StartTraining);
            // When training is unavailable the button is hidden and taken out of _menuButtons, so
            // arrow navigation, default focus and the intro skip it.
            if (trainingButton != null && !CombatTraining.Available)
            {
                trainingButton.style.display = DisplayStyle.None;
                _menuButtons.Remove(trainingButton);
            }
            Bind("OptionsButton", OpenOptions);
            var modsButton = Bind("ModsButton", () => ShowScreen(Screen.Mods));
            // Same treatment for mods in the demo build, matching ShowScreen, which refuses the
            // Mods screen there.
            if (modsButton != null && DemoScope.Enabled)
            {
                modsButton.style.display = DisplayStyle.None;
                _menuButtons.Remove(modsButton);
            }
            // Com replays habilitadas no build, um botão antes de Sair abre a replay escolhida.
            if (QaReplayPlayer.EnabledInBuild)
            {
                // Built in code rather than UXML and styled with the same classes as the other
                // menu items.
                var watchReplay = new Button(QaReplayPlayer.ChooseAndOpen) { name = "WatchReplayButton" };
                watchReplay.AddToClassList("mm-menu-item");
                var watchReplayLabel = new Label("Watch replay");
                watchReplayLabel.AddToClassList("mm-menu-item__label");
                watchReplay.Add(watchReplayLabel);

                var menuList = _root.Q<VisualElement>("MenuList");
                var quitButton = _root.Q<Button>("QuitButton");
                if (menuList != null)
                {
                    // Inserted just before Quit so it sits above it; without a Quit button it goes
                    // to the end of the list. It is added to _menuButtons before Quit is bound,
                    // keeping list order equal to visual order.
                    menuList.Insert(quitButton != null ? menuList.IndexOf(quitButton) : menuList.childCount, watchReplay);
                    _menuButtons.Add(watchReplay);
                }
            }
            Bind("QuitButton", AskQuit);

            // Added to _menuButtons by hand and given the same up/down handler, so it joins the
            // title cycle even though it may sit outside MenuList.
            _languageButton = Bind("QuickLanguageButton", () => ShowScreen(Screen.Language));
            if (_languageButton != null)
            {
                _menuButtons.Add(_languageButton);
                _languageButton.RegisterCallback<NavigationMoveEvent>(OnMenuNavigate, TrickleDown.TrickleDown);
            }

            _continueDetail = _root.Q<Label>("ContinueDetail");
            // TrickleDown lets OnMenuNavigate see arrow moves before the default focus navigation
            // handles them.
            _root.Q<VisualElement>("MenuList")?.RegisterCallback<NavigationMoveEvent>(OnMenuNavigate, TrickleDown.TrickleDown);
        }

        /// <summary>
        /// Returns null and logs a warning when the name is missing, so callers must null-check the
        /// result.
        /// </summary>
        private Button Bind(string name, Action onClick)
        {
            var b = _root.Q<Button>(name);
            if (b == null)
            {
                Debug.LogWarning($"[MainMenu] Botão '{name}' não encontrado.");
                return null;
            }

            // Every click is ignored once LeaveTo has run, which keeps a second click from
            // starting another scene load.
            b.clicked += () =>
            {
                if (!_leaving)
                    onClick();
            };
            // Only items styled as menu entries join the title cycle; other buttons bound here,
            // such as the language back button, do not.
            if (b.ClassListContains("mm-menu-item"))
                _menuButtons.Add(b);
            return b;
        }

        /// <summary>Setas cima/baixo no título circulam entre as opções visíveis.</summary>
        private void OnMenuNavigate(NavigationMoveEvent evt)
        {
            // Left and right moves are left to the default navigation.
            if (evt.direction != NavigationMoveEvent.Direction.Up &&
                evt.direction != NavigationMoveEvent.Direction.Down)
                return;

            // Disabled or hidden buttons are skipped, so Continue is not reached when there is no
            // save.
            var visible = _menuButtons.FindAll(b => b.enabledSelf && b.resolvedStyle.display != DisplayStyle.None);
            if (visible.Count == 0)
                return;

            var focused = _root.focusController?.focusedElement as Button;
            var index = visible.IndexOf(focused);
            var step = evt.direction == NavigationMoveEvent.Direction.Down ? 1 : -1;
            // Wraps around the visible list. Example: 4 visible, focus on index 0, Up gives (0 - 1
            // + 4) % 4 = 3, the last item. If focus is outside the list, the first visible item is
            // chosen.
            var moved = index < 0 ? 0 : (index + step + visible.Count) % visible.Count;

            visible[moved].Focus();
            // Stops the event so the default navigation does not move focus a second time.
            evt.StopPropagation();
        }

        public void RefreshSaves()
        {
            // Called from Start, on language change and publicly, so the title reflects the latest
            // save state after other screens change saves.
            _latest = SaveService.MostRecent(SaveSlots.Player);

            // "Carregar" só fica ativo se existir algum save.
            var anySave = SaveService.GetSlotInfos(SaveSlots.Player).Exists(i => i.Exists);

            if (_continueButton != null)
            {
                // Without a recent save the Continue button is both disabled and removed from
                // layout.
                _continueButton.SetEnabled(_latest != null);
                _continueButton.style.display = _latest != null ? DisplayStyle.Flex : DisplayStyle.None;
            }

            if (_continueDetail != null && _latest != null)
            {
                // The detail is only written when a save exists; otherwise the label keeps
                // whatever text it had. The no-loc class marks it as text built here, with each
                // part translated through Loc.
                var s = _latest.Summary;
                _continueDetail.AddToClassList("no-loc");
                _continueDetail.text = $"{s.CharacterName}  ·  " +
                                       $"{Loc.F("Level {0}", s.Level)}  ·  " +
                                       $"{Loc.T(s.Location)?.ToUpperInvariant()}";
            }

            // Load stays clickable only when at least one player slot exists.
            _loadButton?.SetEnabled(anySave);
        }

        private void ContinueLatest()
        {
            if (_latest != null)
                ContinueGame(_latest.Slot);
        }

        // ------------------------------------------------------------------
        // Navegação entre telas
        // ------------------------------------------------------------------

        public void ShowScreen(Screen screen)
        {
            // Checks run before any state change, so a refused request leaves the current screen,
            // camera and focus untouched.
            if (screen == Screen.Mods && DemoScope.Enabled)
                return;
            if (_leaving)
                return;
            // The new-game form gets OnHide when left, but not when ShowScreen is called for
            // NewGame again.
            if (_current == Screen.NewGame && screen != Screen.NewGame)
                _newGame.OnHide();

            // The outgoing screen is hidden without animation; there is no element to hide when
            // leaving Options.
            if (_screens.TryGetValue(_current, out var leaving) && _current != screen)
                UiFx.HideImmediate(leaving);

            // _current and the camera change even for Options, which then returns below because it
            // has no element.
            _current = screen;
            // Cada etapa tem seu plano de câmera.
            cameraRig?.GoTo(ShotFor(screen));

            if (!_screens.TryGetValue(screen, out var entering))
                return;

            switch (screen)
            {
                case Screen.NewGame: _newGame.OnShow(); break;
                case Screen.Load: _load.OnShow(); break;
                case Screen.Mods:
                    _mods.OnShow();
                    break;
                case Screen.Language:
                    BuildLanguageChoices();
                    break;
            }

            // The screen is shown after its OnShow has set up its content.
            UiFx.Show(entering);

            // Se o diálogo de confirmação abriu entre troca de tela e este disparo atrasado,
            // roubar o foco dele para a tela de baixo faria Esc/B fechar o diálogo e sair
            // da tela ao mesmo tempo.
            entering.schedule.Execute(() =>
            {
                if (_current == screen && !Confirm.IsOpen && !_leaving)
                    FocusDefault(screen);
            }).ExecuteLater(60);
        }

        /// <summary>
        /// Public so sub-screens can return to the title.
        /// </summary>
        public void BackToTitle()
        {
            ShowScreen(Screen.Title);
        }

        /// <summary>
        /// Stores the preferred slot before showing the screen, so the form's OnShow can already
        /// use it.
        /// </summary>
        public void OpenNewGame(string preferredSlot)
        {
            _newGame.PreferSlot(preferredSlot);
            ShowScreen(Screen.NewGame);
        }

        private void FocusDefault(Screen screen)
        {
            switch (screen)
            {
                // Focuses the first visible, enabled menu button, which is Continue when a save
                // exists and the next entry otherwise.
                case Screen.Title:
                    _menuButtons.Find(b => b.enabledSelf && b.resolvedStyle.display != DisplayStyle.None)?.Focus();
                    break;
                case Screen.NewGame:
                    _newGame.Focus();
                    break;
                case Screen.Load:
                    _load.Focus();
                    break;
                case Screen.Mods:
                    _mods.Focus();
                    break;
                // Focuses the button for the active language, found by name since each choice is
                // named with its code, falling back to the first choice.
                case Screen.Language:
                    (_languageButtons.Find(b => b.name == Loc.Current)
                     ?? (_languageButtons.Count > 0 ? _languageButtons[0] : null))?.Focus();
                    break;
            }
        }

        /// <summary>
        /// Assumes QuickLanguageList exists; the list and _languageButtons are cleared first so
        /// repeated visits do not stack buttons.
        /// </summary>
        private void BuildLanguageChoices()
        {
            var list = _root.Q<VisualElement>("QuickLanguageList");
            list.Clear();
            _languageButtons.Clear();
            foreach (var language in Loc.Languages)
            {
                var code = language.Code;
                // Each button captures its own code copy; the no-loc class marks the native
                // language names as text built here.
                var button = new Button(() => ChooseLanguage(code)) { name = code, text = language.NativeName };
                button.AddToClassList("mm-button");
                button.AddToClassList("mm-language-choice");
                button.AddToClassList("no-loc");
                // The active language is highlighted with the primary style.
                button.EnableInClassList("mm-button--primary", code == Loc.Current);
                list.Add(button);
                _languageButtons.Add(button);
            }
        }

        private void ChooseLanguage(string code)
        {
            // A click that arrives after leaving the language screen or after LeaveTo does
            // nothing.
            if (_leaving || _current != Screen.Language)
                return;
            // Without loaded settings the choice is dropped and the player stays on this screen.
            var settings = SettingsService.Instance;
            if (settings?.Current == null)
                return;

            // Aplicação imediata, diferente do resto das Opções: a troca precisa
            // de retorno na própria tela que o jogador acabou de ler.
            settings.ApplyAndSave(WithLanguage(settings.Current, code));
            // Returns to the title and focuses the language button right away; ShowScreen also
            // schedules its own default focus 60 ms later.
            ShowScreen(Screen.Title);
            _languageButton?.Focus();
        }

        /// <summary>
        /// Sets the language on the object returned by Clone rather than assigning to current.
        /// </summary>
        internal static GameSettings WithLanguage(GameSettings current, string code)
        {
            var updated = current.Clone();
            updated.language = code;
            return updated;
        }

        /// <summary>Plano da câmera do cenário por tela: carregar no lobby; novo jogo
        /// no herói; mods/opções em plano aberto; o resto no título.</summary>
        private static string ShotFor(Screen screen)
        {
            switch (screen)
            {
                case Screen.Load: return "lobby";
                case Screen.NewGame: return "hero";
                case Screen.Mods:
                case Screen.Options: return "wide";
                default: return "title";
            }
        }

        private void HandleBack(bool fromGamepadBack)
        {
            // O diálogo de confirmação tem prioridade: fecha só ele, sem recuar a tela atrás.
            if (Confirm.IsOpen)
            {
                Confirm.CancelFromInput();
                return;
            }

            // In Options, back is passed on to the options window, which decides whether to close;
            // fromGamepadBack tells it the press came from B alone.
            if (_current == Screen.Options)
            {
                optionsMenu?.HandleCancel(fromGamepadBack);
                return;
            }

            // Any other sub-screen goes straight back to the title, without asking.
            if (_current != Screen.Title)
            {
                BackToTitle();
                return;
            }

            // On the title, back asks to quit instead of quitting at once.
            AskQuit();
        }

        private bool BackPressed(out bool fromGamepadBack)
        {
            var escapePressed = Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame;
            // Start counts as back only while Options is open.
            var startPressed = _current == Screen.Options && Gamepad.current != null &&
                               Gamepad.current.startButton.wasPressedThisFrame;
            var gamepadBPressed = Gamepad.current != null && Gamepad.current.buttonEast.wasPressedThisFrame;

            // True only for B pressed on its own. Esc or Start in the same frame makes it false.
            fromGamepadBack = gamepadBPressed && !escapePressed && !startPressed;
            return escapePressed || startPressed || gamepadBPressed;
        }

        // ------------------------------------------------------------------
        // Opções (reaproveita o painel do pause menu)
        // ------------------------------------------------------------------

        private void OpenOptions()
        {
            // A missing options reference only logs, so the title stays visible and usable.
            if (optionsMenu == null)
            {
                Debug.LogWarning("[MainMenu] Sem janela de opções ligada ao menu.");
                return;
            }

            // Options is not in _screens, so ShowScreen cannot handle it; the title is hidden, the
            // state set and the camera moved here instead.
            UiFx.HideImmediate(_screens[Screen.Title]);
            _current = Screen.Options;
            cameraRig?.GoTo(ShotFor(Screen.Options));
            optionsMenu.Show();
        }

        /// <summary>
        /// Only returns to the title if Options is still current, so a close event raised after
        /// another screen took over does nothing.
        /// </summary>
        private void OnOptionsClosed()
        {
            if (_current == Screen.Options)
                ShowScreen(Screen.Title);
        }

        // ------------------------------------------------------------------
        // Iniciar / continuar
        // ------------------------------------------------------------------

        public void StartNewGame(string slot, string characterName)
        {
            if (_leaving)
                return;

            // Clears the slot before starting the new session so nothing from an old save in that
            // slot remains.
            SaveService.Delete(slot);
            var session = GameSession.StartNew(slot, characterName);
            // Uses SouthRoad when that scene is in the build; otherwise the configured gameplay
            // scene.
            var scene = Application.CanStreamedLevelBeLoaded("SouthRoad")
                ? "SouthRoad"
                : gameplayScene;
            LeaveTo($"Starting {session.CharacterName}'s adventure", scene);
        }

        public void ContinueGame(string slot)
        {
            if (_leaving)
                return;

            // Slots that cannot be loaded are ignored with no message.
            var info = SaveService.GetSlotInfo(slot);
            if (!info.CanLoad)
                return;

            GameSession.Continue(slot);
            // An empty location falls back to a fixed caption; otherwise the location is shown in
            // capitals.
            var caption = string.IsNullOrWhiteSpace(info.Summary.Location)
                ? "THE KINGDOM"
                : info.Summary.Location.ToUpperInvariant();
            // Falls back to the gameplay scene when the saved scene is empty, not in the build, or
            // not allowed in the demo.
            var scene = info.Summary.Scene;
            if (string.IsNullOrEmpty(scene) ||
                !Application.CanStreamedLevelBeLoaded(scene) ||
                !DemoScope.AllowsScene(scene))
                scene = gameplayScene;
            LeaveTo($"Returning to {caption}", scene);
        }

        /// <summary>
        /// Nothing happens if the arena is missing from the build or if PrepareFromMainMenu returns
        /// false.
        /// </summary>
        private void StartTraining()
        {
            if (_leaving || !Application.CanStreamedLevelBeLoaded("TrainingArena"))
                return;

            if (!CombatTraining.PrepareFromMainMenu())
                return;

            LeaveTo("Heading to the training hall", "TrainingArena");
        }

        /// <summary>
        /// A null scene falls back to gameplayScene. Order matters: _leaving is set first so
        /// anything later in this frame or from input is ignored.
        /// </summary>
        private void LeaveTo(string caption, string scene = null)
        {
            _leaving = true;
            // Ignore means the root element itself no longer takes pointer picks during the scene
            // change.
            _root.pickingMode = PickingMode.Ignore;
            Sfx.Play2D("core:ui_start", 1f);
            MusicPlayer.FadeOut(1.5f);
            SceneLoader.Load(scene ?? gameplayScene, caption);
        }

        /// <summary>
        /// Confirm runs Quit only if the player accepts; backing out closes the dialog and leaves
        /// the menu as it was.
        /// </summary>
        private void AskQuit()
        {
            Confirm.Show("Quit the game?", "Your adventure will be waiting for you.",
                "Exit", true, Quit, false);
        }

        private static void Quit()
        {
            Application.Quit();
        }

        // ------------------------------------------------------------------
        // Rodapé / intro
        // ------------------------------------------------------------------

        private void BindFooter()
        {
            // The version label gets a DEMO mark in the demo build.
            var version = _root.Q<Label>("VersionLabel");
            if (version != null)
                version.text = "v" + Application.version + (DemoScope.Enabled ? " · DEMO" : "");

            _modsLabel = _root.Q<Label>("ModsLabel");
        }

        /// <summary>
        /// Public so other screens can refresh the mod count after changing mods.
        /// </summary>
        public void RefreshFooter()
        {
            if (_modsLabel == null)
                return;
            if (DemoScope.Enabled)
            {
                _modsLabel.text = "";
                return;
            }
            // Example: core plus two player mods gives 3 - 1 = 2.
            var active = ModManager.ActiveMods.Count - 1; // o core não conta como mod do jogador
            var errors = ModManager.Log.ErrorCount;

            // With 2 active and 1 error the text becomes "2 mods active  ·  1 mod error"; with
            // neither it stays empty.
            var text = active > 0 ? $"{active} mod{(active == 1 ? "" : "s")} active" : "";
            if (errors > 0)
                text += (text.Length > 0 ? "  ·  " : "") + $"{errors} mod error{(errors == 1 ? "" : "s")}";
            _modsLabel.text = text;
        }

        /// <summary>
        /// Entrada escalonada: os botões do menu sobem um a um atrasados (cada um com um
        /// transition-delay único), e o fader se desfaz enquanto isso.
        /// </summary>
        private void PlayIntro()
        {
            // Delays grow by 0.07 s per button from 0.35 s. Example: the fourth button (i = 3)
            // waits 0.35 + 0.21 = 0.56 s.
            for (var i = 0; i < _menuButtons.Count; i++)
            {
                // Two identical entries, so the first two transition entries on each button get
                // the same delay.
                _menuButtons[i].style.transitionDelay = new StyleList<TimeValue>(new List<TimeValue>
                {
                    new TimeValue(0.35f + i * 0.07f),
                    new TimeValue(0.35f + i * 0.07f)
                });
            }

            // Um ciclo de quadros antes de animar, para a transição pegar.
            _root.schedule.Execute(() => _fader?.RemoveFromClassList("is-visible")).ExecuteLater(50);

            // The intro class goes on at 120 ms, after the fader change, so the staggered
            // transitions start from the first state.
            _root.schedule.Execute(() => _root.AddToClassList("mm-root--intro-done")).ExecuteLater(120);

            // At 1.4 s the per-button delays are cleared, so later transitions on these buttons
            // start at once.
            _root.schedule.Execute(() =>
            {
                foreach (var b in _menuButtons)
                    b.style.transitionDelay = StyleKeyword.Null;
            }).ExecuteLater(1400);
        }
    }
}
