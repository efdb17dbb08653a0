/*
 * Runs the combat-training hall's UI Toolkit panel in two modes: a two-step setup, where the
 * player equips the hero and then sets level, attributes and opponent, and a result card shown
 * after a fight. Each frame, Update polls CombatTrainingArena.Current for a setup request or a
 * finished result and opens the matching mode. It then keeps the focus inside the panel, reads pad
 * and keyboard shortcuts, orbits the combat camera during setup and refreshes key glyphs. Every
 * pick is sent straight to the arena, and the Refresh methods then rebuild the affected lists and
 * readouts. Gamepad navigation moves between four zones and remembers the last option focused in
 * each, and LateUpdate draws a pulsing cursor over the focused element.
 */
using System.Collections.Generic;
using Assets.Project.Core.Scripts.Cinematics;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Localization;
using Assets.Project.Core.Scripts.Settings;
using Assets.Project.Core.Scripts.Stats;
using Assets.Project.Items.Scripts;
using Assets.Project.Items.Scripts.Equipment;
using Assets.Project.Player.Scripts.Combat;
using Assets.Project.Player.Scripts.Stats;
using Assets.Project.Player.Scripts.Training;
using Assets.Project.UI.Scripts.Windows.Common;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.Windows.Training
{
    /// <summary>
    /// The combat-training hall panel: the opening choice of hero and foe, and the result shown when a
    /// fight is over.
    ///
    /// <para>While the setup is open the combat camera is taken: it orbits the hero, turned with Q/E,
    /// the right stick, or by dragging with the mouse over the view.</para>
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class TrainingSetupUI : MonoBehaviour
    {
        /// <summary>
        /// Hidden shows neither card. Setup and Result each display one of the two root containers,
        /// and Navigate, KeepFocus and PlaceCursor use the mode to choose which container focus
        /// must stay inside.
        /// </summary>
        private enum Mode { Hidden, Setup, Result }

        /// <summary>step one dresses the hero; step two sets the hero's build and picks the opponent</summary>
        private enum Step { Equipment, Fight }

        /// <summary>
        /// Equipment and Hero are the left panels of steps one and two, Opponent is the right
        /// panel, and Actions is the bottom button bar; each maps to one container in _zones.
        /// </summary>
        private enum Zone { Equipment, Hero, Opponent, Actions }
        /// <summary>
        /// Upper bound for every level change: the clamp on opening, SetLevel, and the automatic
        /// level-up in ChangeAttribute.
        /// </summary>
        public const int MaxLevel = 150;

        /// <summary>
        /// Key and stick speeds are degrees per second and are multiplied by unscaled delta time in
        /// UpdateSetup, so holding E for half a second turns 55 degrees. The drag speed is degrees
        /// per pixel of pointer movement.
        /// </summary>
        private const float OrbitSpeedKeys = 110f;
        private const float OrbitSpeedPad = 140f;
        private const float OrbitSpeedDrag = 0.35f;
        /// <summary>
        /// Used by AimCamera: the eye sits 3.3 units out horizontally and 1.35 above the hero's
        /// origin, looks at a point 0.85 above it, and uses a 40 degree field of view.
        /// </summary>
        private const float CameraDistance = 3.3f;
        private const float CameraHeight = 1.35f;
        private const float LookHeight = 0.85f;
        private const float CameraFov = 40f;

        /// <summary>
        /// Static, like _tab, _picked and _hordeSize, so the chosen slot is kept after the panel
        /// closes and even when a new panel instance is created.
        /// </summary>
        private static Assets.Project.Items.Scripts.EquipmentSlot _slot = Assets.Project.Items.Scripts.EquipmentSlot.RightPaw;
        /// <summary>
        /// Lets RefreshFoes mark the active tab, and lets Default fall back to the active tab
        /// button when the foe list has no rows.
        /// </summary>
        private readonly Dictionary<FoeTab, Button> _tabButtons = new();
        private enum FoeTab { FloorBosses, OptionalBosses, Horde }
        /// <summary>
        /// Starts as FloorBosses, the first enum value, until SetTab changes it.
        /// </summary>
        private static FoeTab _tab;
        /// <summary>what was picked in each tab, so switching back remembers it</summary>
        private static readonly Dictionary<FoeTab, string> _picked = new();
        /// <summary>
        /// Sets the Count of a horde fight in ChosenFight; the size buttons write it and mark the
        /// one that matches.
        /// </summary>
        private static int _hordeSize = 5;
        /// <summary>
        /// Filled once in BuildSetup, one button per TrainingRoster.Slots entry; RefreshSlots
        /// rewrites their labels and icons.
        /// </summary>
        private readonly Dictionary<Assets.Project.Items.Scripts.EquipmentSlot, Button> _slotButtons = new();
        private readonly Dictionary<CharacterAttribute, Label> _attributeValues = new();
        private readonly Dictionary<int, Button> _sizeButtons = new();
        /// <summary>
        /// Per instance and reset from the hero's own level on every ShowSetup; all edits go to the
        /// arena through ApplyBuild.
        /// </summary>
        private int _level = 1;

        /// <summary>every group of options, so the pad can move between them</summary>
        private readonly Dictionary<Zone, VisualElement> _zones = new();

        /// <summary>the option of each group the pad returns to</summary>
        private readonly Dictionary<Zone, Focusable> _zoneFocus = new();
        /// <summary>
        /// One entry per KeyedButton: the element that holds the glyph, the pad hint, and an
        /// optional keyboard label. A null Key means no label is shown on keyboard.
        /// </summary>
        private readonly List<(VisualElement Slot, GamepadButtonHint Button, string Key)> _keys = new();

        // Panels hidden while this one is open.
        private readonly Dictionary<UIDocument, StyleEnum<DisplayStyle>> _hidden = new();

        private VisualElement _root, _setup, _result;
        private VisualElement _slots, _items, _attributes, _foes, _sizes, _stage;
        private TextField _itemSearch, _foeSearch;
        private Label _itemsTitle, _levelValue, _points, _derived, _weapon, _summary, _message;
        private Label _resultEyebrow, _resultTitle, _resultFight, _resultText, _resultStats;
        private Button _start, _unfallen, _repeat;

        private Mode _mode = Mode.Hidden;
        /// <summary>
        /// The attribute build being edited; it starts from the hero's attributes, and ApplyBuild
        /// pushes it to the arena after every change.
        /// </summary>
        private AttributeValues _build;
        /// <summary>
        /// Degrees added to the hero's yaw. Each ShowSetup resets it to zero, so the view opens
        /// facing the hero from the front.
        /// </summary>
        private float _orbit;
        /// <summary>
        /// _cameraTaken is set only after AimCamera has shot, so ReleaseCamera releases only a
        /// camera this panel took. _dragging is true while the left button is held on the stage,
        /// and KeepFocus leaves focus alone during that time.
        /// </summary>
        private bool _cameraTaken, _dragging;
        /// <summary>
        /// Frame of the last Open. Shortcuts ignore that frame and KeepFocus waits five frames
        /// after it.
        /// </summary>
        private int _openedFrame;
        /// <summary>
        /// Kept so a newer focus or message request can pause the pending one instead of both
        /// running.
        /// </summary>
        private IVisualElementScheduledItem _focusRequest, _messageRequest;
        /// <summary>
        /// Last button seen with focus inside the open card; KeepFocus returns to it when focus
        /// strays.
        /// </summary>
        private Button _lastFocused;
        private Zone _zone = Zone.Equipment;
        /// <summary>
        /// Zone to return to when Up is pressed from the action bar; set whenever focus enters
        /// Actions from another zone.
        /// </summary>
        private Zone _beforeActions = Zone.Equipment;
        private Step _step = Step.Equipment;
        /// <summary>
        /// Set by OpenSetupFromResult so the next ShowSetup lands on step two; ShowSetup clears it.
        /// </summary>
        private bool _openOnFight;
        private VisualElement _cursor, _leftPanel, _heroPanel, _rightPanel;
        /// <summary>
        /// Holds "gamepad|family" from the last glyph rebuild; setting it to null forces
        /// RefreshKeys to rebuild.
        /// </summary>
        private string _keysSignature;
        private Button _leave, _next, _back, _resultLeave, _resultSetup;

        public bool IsVisible => _mode != Mode.Hidden;
        /// <summary>
        /// Points allowed at the current level, according to AttributeRules.
        /// </summary>
        private int Budget => AttributeRules.PointsForLevel(_level);
        /// <summary>
        /// Points placed above the starting build of 10 in every attribute, never below zero.
        /// </summary>
        private int Spent => Mathf.Max(0, (_build - AttributeValues.All(10)).Total);

        private bool Horde => _tab == FoeTab.Horde;

        /// <summary>the opponent list for the current tab</summary>
        private List<TrainingRoster.Foe> FoeList()
        {
            // Floor bosses and optional bosses come from the same call with true or false; the
            // Horde tab gets the monster list.
            if (_tab == FoeTab.FloorBosses) return TrainingRoster.Bosses(true);
            if (_tab == FoeTab.OptionalBosses) return TrainingRoster.Bosses(false);
            return TrainingRoster.Monsters();
        }

    //================================================
    // Creation
    //================================================

        /// <summary>Creates the panel under the given parent.</summary>
        public static TrainingSetupUI Create(Transform parent)
        {
            // Without the screen PanelSettings nothing is created and null is returned, so callers
            // must handle a missing panel.
            var settings = UiPanels.Screen();
            if (settings == null)
            {
                Debug.LogError("[Treino] PanelSettings de tela da interface ausente.");
                return null;
            }

            // The object stays inactive while components are added, so the panel's Awake waits for
            // SetActive(true), by which point the UIDocument already has its settings and sorting
            // order and a root to build into.
            var go = new GameObject("TrainingSetup");
            go.SetActive(false);
            go.transform.SetParent(parent, false);

            var document = go.AddComponent<UIDocument>();
            document.panelSettings = settings;
            // Documents with a lower sortingOrder are drawn beneath this one.
            document.sortingOrder = 140;

            var panel = go.AddComponent<TrainingSetupUI>();
            go.SetActive(true);

            return panel;
        }


        private void Awake()
        {
            _root = GetComponent<UIDocument>().rootVisualElement;
            // The root itself lets clicks through, so empty areas do not block documents
            // underneath; only the elements built inside take the pointer.
            _root.pickingMode = PickingMode.Ignore;

            // The style sheet is optional; if it is missing, the elements are still built, just
            // without these styles.
            var sheet = Resources.Load<StyleSheet>("TrainingSetup");
            if (sheet != null) _root.styleSheets.Add(sheet);
            _root.AddToClassList("ts-root");

            // Both cards are built once here; later code only toggles their display and rewrites
            // their contents.
            BuildSetup();
            BuildResult();

            // The cursor is added after both cards, so it is drawn above them. It ignores picking
            // so it never catches a click meant for the button it frames.
            _cursor = Child(_root, "ts-cursor", "Cursor");
            _cursor.pickingMode = PickingMode.Ignore;
            _cursor.style.display = DisplayStyle.None;

            _setup.style.display = DisplayStyle.None;
            _result.style.display = DisplayStyle.None;

            // Registered on the root in the trickle-down phase, so Navigate sees every pad or
            // arrow move before the focused element does and can stop it.
            _root.RegisterCallback<NavigationMoveEvent>(Navigate, TrickleDown.TrickleDown);
            UiSounds.Bind(_root.panel);
        }


        /// <summary>
        /// Disabling the object closes the panel, which also restores the other documents and the
        /// camera.
        /// </summary>
        private void OnDisable() => Hide();


        private void OnDestroy()
        {
            // Restores hidden documents even if Hide never ran, and pauses scheduled callbacks so
            // they cannot fire against a destroyed panel.
            ShowOtherPanels();
            _focusRequest?.Pause();
            _messageRequest?.Pause();
            ReleaseCamera();
        }

    //================================================
    // Updates
    //================================================

        private void Update()
        {
            // Outside the hall there is no arena, so the panel is closed every frame until one
            // exists.
            var arena = CombatTrainingArena.Current;
            if (arena == null)
            {
                Hide();
                return;
            }

            // The hall leads here when the panel is meant to open.
            if (arena.ConsumeSetupRequest()) ShowSetup();

            // A result is read after the setup request, so if both arrive in the same frame, the
            // result card is what remains on screen.
            var result = arena.ConsumeResult();
            if (result != null) ShowResult(result);

            // Focus is corrected before shortcuts read it. Only setup moves the camera, and
            // RefreshKeys returns early unless the device has changed.
            if (_mode != Mode.Hidden) KeepFocus();
            if (_mode != Mode.Hidden) Shortcuts();

            if (_mode == Mode.Setup)
            {
                UpdateSetup();
            }

            if (_mode != Mode.Hidden) RefreshKeys();
        }


        /// <summary>
        /// Runs after every Update, so the cursor frames the focus as it stands at the end of this
        /// frame.
        /// </summary>
        private void LateUpdate() => PlaceCursor();


        private void Shortcuts()
        {
            // Skips the frame in which Open ran, so the press that opened the panel is not read a
            // second time.
            if (Time.frameCount <= _openedFrame) return;

            var pad = Gamepad.current;
            // While a search field has focus, F and Q/E must reach the text instead of acting as
            // shortcuts.
            var typing = _root.panel?.focusController?.focusedElement is TextField;

            // On the result card, North returns to setup and East closes the panel; the setup
            // shortcuts below are not read.
            if (_mode == Mode.Result)
            {
                if (pad != null && pad.buttonNorth.wasPressedThisFrame) OpenSetupFromResult();
                else if (pad != null && pad.buttonEast.wasPressedThisFrame) Hide();
                return;
            }


            if (pad != null)
            {
                // Right press gives +1, left press −1, both or neither 0. A positive shoulder goes
                // to the fight step and a negative one to the equipment step.
                var shoulder = (pad.rightShoulder.wasPressedThisFrame ? 1 : 0) - (pad.leftShoulder.wasPressedThisFrame ? 1 : 0);
                var trigger = (pad.rightTrigger.wasPressedThisFrame ? 1 : 0) - (pad.leftTrigger.wasPressedThisFrame ? 1 : 0);

                // Only the first matching pad action in this chain runs each frame; triggers cycle
                // slots only on step one and West changes tabs only on step two.
                if (shoulder != 0)
                {
                    ShowStep(shoulder > 0 ? Step.Fight : Step.Equipment);
                }
                else if (trigger != 0 && _step == Step.Equipment)
                {
                    CycleSlot(trigger);
                }
                else if (pad.buttonWest.wasPressedThisFrame && _step == Step.Fight)
                {
                    StepFoeTab();
                }
                else if (pad.selectButton.wasPressedThisFrame)
                {
                    GoZone(Zone.Actions);
                }
                else if (pad.buttonEast.wasPressedThisFrame)
                {
                    // East works as back: from step two it returns to step one, and from step one
                    // it closes the panel and returns before the keyboard is read.
                    if (_step == Step.Fight) ShowStep(Step.Equipment);
                    else
                    {
                        Hide();
                        return;
                    }
                }
            }

            var key = Keyboard.current;
            // F starts the fight from either step; StartFight does nothing when no opponent can be
            // chosen.
            if (!typing && key != null && key.fKey.wasPressedThisFrame) StartFight();
        }


        /// <summary>START at the hall puts straight to battle rather than back to the menu.</summary>
        public bool ConsumeCancel()
        {
            // Returns true only when the panel is open and START was pressed this frame. In setup
            // it starts the fight, and on the result card it repeats the last one.
            if (!IsVisible || Gamepad.current == null || !Gamepad.current.startButton.wasPressedThisFrame) return false;
            if (_mode == Mode.Setup) StartFight(); else Repeat();
            return true;
        }

    //================================================
    // Opening and result
    //================================================

        private void ShowSetup()
        {
            // Never over a film or a conversation.
            if (Cutscene.IsPlaying || PlayerStats.Active == null) return;

            // The card opens before the hero's values are read, so the refreshes below write into
            // a visible panel.
            Open(Mode.Setup);

            var hero = PlayerStats.Active;
            // A hero below level 1 shows as 1, and one above 150 shows as 150.
            _level = Mathf.Clamp(hero.CurrentLevel, 1, MaxLevel);
            _build = hero.Attributes;
            _orbit = 0f;
            RefreshAll();
            // Clearing the signature forces key glyphs to be rebuilt for the current device.
            _keysSignature = null;

            // Forgets focus from earlier openings, so each zone starts at its default option.
            _zoneFocus.Clear();
            // Opens on step two after the result card's "Choose another fight" and on step one
            // otherwise, without the step sound.
            ShowStep(_openOnFight ? Step.Fight : Step.Equipment, sound: false);
            _openOnFight = false;
        }


        /// <summary>Step one is the hero; step two is who fights and the button lives with them.</summary>
        private void ShowStep(Step step, bool sound = true)
        {
            // Compared before _step is overwritten, so the sound plays only when the step actually
            // changes.
            var changed = step != _step;
            _step = step;
            var hero = step == Step.Equipment;

            // Step one shows the equipment panel, Leave and Next; step two shows the hero panel,
            // Back, the optional toggle and Start. The opponent panel uses visibility rather than
            // display, so it keeps its space in the layout.
            _leftPanel.style.display = hero ? DisplayStyle.Flex : DisplayStyle.None;
            _heroPanel.style.display = hero ? DisplayStyle.None : DisplayStyle.Flex;
            _rightPanel.style.visibility = hero ? Visibility.Hidden : Visibility.Visible;
            _leave.style.display = hero ? DisplayStyle.Flex : DisplayStyle.None;
            _next.style.display = hero ? DisplayStyle.Flex : DisplayStyle.None;
            _back.style.display = hero ? DisplayStyle.None : DisplayStyle.Flex;
            if (_unfallen != null) _unfallen.style.display = hero ? DisplayStyle.None : DisplayStyle.Flex;
            _start.style.display = hero ? DisplayStyle.None : DisplayStyle.Flex;

            if (sound && changed) Assets.Project.Core.Scripts.Audio.Sfx.Play2D("core:ui_item_pick", 1f);

            // Focus goes to the zone's remembered option if it is still usable, and otherwise to
            // its default.
            var zone = hero ? Zone.Equipment : Zone.Opponent;
            _zone = zone;
            var last = _zoneFocus.TryGetValue(zone, out var focused) && Usable(zone, focused) ? focused : Default(zone);
            Focus(last);
        }


        private void ShowResult(TrainingResult result)
        {
            // No result card is shown while a cutscene plays.
            if (Cutscene.IsPlaying) return;

            Open(Mode.Result);
            FillResult(result);
            _keysSignature = null;

            // A win plays the start sound and a loss plays the close sound.
            Assets.Project.Core.Scripts.Audio.Sfx.Play2D(result.Won ? "core:ui_start" : "core:ui_close", 1f);
            Focus(_repeat);
        }


        private void Open(Mode mode)
        {
            // Holds IsVisible, so it is true when a mode is already showing; the two UIManager
            // calls therefore run only when switching between Setup and Result.
            var wasHidden = IsVisible;

            if (!wasHidden) UIManager.Instance?.PrepareWindow(this);

            _mode = mode;
            // Marks the opening frame for Shortcuts and KeepFocus.
            _openedFrame = Time.frameCount;

            // Only setup hides the other documents; the result card restores any that setup had
            // hidden.
            if (mode == Mode.Setup) HideOtherPanels();
            else ShowOtherPanels();

            _setup.style.display = mode == Mode.Setup ? DisplayStyle.Flex : DisplayStyle.None;
            _result.style.display = mode == Mode.Result ? DisplayStyle.Flex : DisplayStyle.None;

            // The camera belongs to this panel only during setup; any other mode hands it back.
            if (mode != Mode.Setup) ReleaseCamera();

            if (!wasHidden) UIManager.Instance?.RefreshUIState();
        }


        /// <summary>Closes the panel and hands the camera back.</summary>
        public void Hide()
        {
            // Closing twice does nothing, so OnDisable and the action buttons can both call it.
            if (_mode == Mode.Hidden) return;

            _mode = Mode.Hidden;
            // Pauses a pending deferred focus so it cannot run after the panel has closed.
            _focusRequest?.Pause();
            _dragging = false;

            if (_setup != null) _setup.style.display = DisplayStyle.None;
            if (_result != null) _result.style.display = DisplayStyle.None;

            ReleaseCamera();
            ShowOtherPanels();
            UIManager.Instance?.RefreshUIState();
        }


        private void HideOtherPanels()
        {
            var document = GetComponent<UIDocument>();

            // Every UIDocument in the scene is hidden except this one, documents without a root,
            // documents already saved, and any whose GameObject name contains "Loading".
            foreach (var other in Object.FindObjectsByType<UIDocument>())
            {
                if (other == document || other.rootVisualElement == null) continue;
                if (_hidden.ContainsKey(other)) continue;
                if (other.gameObject.name.Contains("Loading")) continue;

                _hidden[other] = other.rootVisualElement.style.display;
                other.rootVisualElement.style.display = DisplayStyle.None;
            }
        }


        private void ShowOtherPanels()
        {
            foreach (var kvp in _hidden)
            {
                // Skips documents destroyed since they were hidden, since Unity's null check
                // catches those.
                if (kvp.Key != null && kvp.Key.rootVisualElement != null)
                    kvp.Key.rootVisualElement.style.display = kvp.Value;
            }

            // Cleared so the next HideOtherPanels saves fresh display values.
            _hidden.Clear();
        }


        private void Focus(Focusable target)
        {
            // A new request cancels the previous one, so only the latest target receives focus.
            _focusRequest?.Pause();
            if (target == null) return;

            // Focus is given 40 ms later through the panel scheduler, after newly shown elements
            // have been laid out, and only if the panel is still open.
            _focusRequest = _root.schedule.Execute(() =>
            {
                if (IsVisible) FocusAny(target);
            });
            _focusRequest.ExecuteLater(40);
        }

    //================================================
    // Setup
    //================================================

        private void BuildSetup()
        {
            _setup = Child(_root, "ts-setup", "TrainingSetup");

            //---------------- left: equipment

            var left = Panel(_setup, "ts-left");
            _leftPanel = left;
            // Each zone is registered as its panel container, which is what ZoneOf and Spatial
            // search.
            _zones[Zone.Equipment] = left;
            Text(left, "mm-eyebrow").text = "TRAINING HALL  ·  1/2";
            Text(left, "ts-heading").text = "Prepare your hero";
            Text(left, "ts-section").text = "EQUIPMENT";

            _slots = Child(left, "ts-slots");
            foreach (var slot in TrainingRoster.Slots)
            {
                var captured = slot;
                // The button's child icon and item label are named so RefreshSlots can find them
                // with Q.
                var button = new Button(() => SelectSlot(captured)) { name = "Slot_" + slot };
                button.AddToClassList("ts-slot");
                Child(button, "ts-slot-icon").name = "Icon";
                var texts = Child(button, "ts-slot-texts");
                Text(texts, "ts-slot-name").text = SlotName(slot);
                Text(texts, "ts-slot-item", "Item");
                // Clicks on the icon or labels land on the slot button itself.
                IgnorePicking(button);
                _slots.Add(button);
                _slotButtons[slot] = button;
            }

            _itemsTitle = Text(left, "ts-section");
            // Every change in the search text rebuilds the item list.
            _itemSearch = SearchField(left, "ItemSearch", RefreshItems);
            // The scroll view's content container is kept, so rows are added to and cleared from
            // inside the scroll area.
            _items = List(left, "ItemList");

            //---------------- left: hero

            var heroPanel = Panel(_setup, "ts-left");
            // Uses the same ts-left class as the equipment panel; the two take the same place, and
            // ShowStep displays only one of them.
            heroPanel.name = "HeroPanel";
            _heroPanel = heroPanel;
            _zones[Zone.Hero] = heroPanel;
            Text(heroPanel, "mm-eyebrow").text = "TRAINING HALL  ·  2/2";
            Text(heroPanel, "ts-heading").text = "Choose the fight";
            BuildHero(heroPanel);

            //---------------- middle: the camera view

            _stage = Child(_setup, "ts-stage", "TrainingStage");
            // Only the primary button starts a drag. Capturing the pointer keeps moves and the
            // release arriving even when the pointer leaves the stage.
            _stage.RegisterCallback<PointerDownEvent>(e =>
            {
                if (e.button != 0) return;
                _dragging = true;
                _stage.CapturePointer(e.pointerId);
            });
            // Dragging 100 pixels to the right lowers the orbit by 35 degrees.
            _stage.RegisterCallback<PointerMoveEvent>(e => { if (_dragging) _orbit -= e.deltaPosition.x * OrbitSpeedDrag; });
            _stage.RegisterCallback<PointerUpEvent>(e =>
            {
                _dragging = false;
                if (_stage.HasPointerCapture(e.pointerId)) _stage.ReleasePointer(e.pointerId);
            });

            var hint = Child(_stage, "ts-stage-hint");
            // The hint lets pointer presses through, so drags can start anywhere on the stage.
            hint.pickingMode = PickingMode.Ignore;
            Text(hint, "ts-stage-hint-text").text = "Drag, Q/E or the right stick to turn the camera";

            //---------------- right: opponent

            var right = Panel(_setup, "ts-right");
            right.name = "OpponentPanel";
            _rightPanel = right;
            _zones[Zone.Opponent] = right;
            Text(right, "ts-section").text = "OPPONENT";

            var tabs = Child(right, "ts-tabs");
            // Each tab button calls SetTab, which does nothing when that tab is already active.
            _tabButtons[FoeTab.FloorBosses] = Tab(tabs, "Floor bosses", () => SetTab(FoeTab.FloorBosses), "FloorBossTab");
            _tabButtons[FoeTab.OptionalBosses] = Tab(tabs, "Optional", () => SetTab(FoeTab.OptionalBosses), "OptionalBossTab");
            _tabButtons[FoeTab.Horde] = Tab(tabs, "Horde", () => SetTab(FoeTab.Horde), "HordeTab");

            _foeSearch = SearchField(right, "FoeSearch", RefreshFoes);
            _foes = List(right, "FoeList");

            // Only the horde asks how many.
            _sizes = Child(right, "ts-sizes");
            Text(_sizes, "ts-sizes-label").text = "How many";
            foreach (var count in CombatTrainingArena.HordeSizes)
            {
                var size = count;
                // A size button stores the count in the static field, then refreshes the list (for
                // the selection mark) and the summary (for the fight name).
                var button = SmallButton(_sizes, size.ToString(), () => { _hordeSize = size; RefreshFoes(); RefreshSummary(); }, "Size" + size);
                button.AddToClassList("ts-size");
                button.AddToClassList("no-loc");
                _sizeButtons[size] = button;
            }

            //---------------- bottom bar

            var bottom = Child(_setup, "ts-bottom");
            // Filled by Message and emptied again 2.6 seconds later.
            _message = Text(bottom, "ts-message", "Message");
            _summary = Text(bottom, "ts-summary", "FightSummary");

            var actions = Child(bottom, "ts-actions", "ActionsZone");
            _zones[Zone.Actions] = actions;
            // The label depends on whether training was entered from the main menu.
            _leave = new Button(Leave) { name = "LeaveHall", text = CombatTraining.FromMainMenu ? "Back to menu" : "Leave the hall" };
            _leave.AddToClassList("mm-button");
            actions.Add(_leave);
            // Back shows the Round1 pad glyph and has no keyboard label.
            _back = KeyedButton(actions, "Back", () => ShowStep(Step.Equipment), "BackStep", GamepadButtonHint.Round1, null);
            // The toggle exists only if UnlockAll is set when the panel is built; later code
            // checks _unfallen for null.
            if (CombatTraining.UnlockAll)
            {
                _unfallen = new Button(ToggleUnfallen) { name = "Unfallen" };
                _unfallen.AddToClassList("mm-button");
                actions.Add(_unfallen);
            }

            // Start shows the Start pad glyph and the F key, matching the pad START in
            // ConsumeCancel and the F key in Shortcuts.
            _start = KeyedButton(actions, "Start fight", StartFight, "StartFight", GamepadButtonHint.Start, "F");
            _start.AddToClassList("mm-button--primary");
            _start.AddToClassList("ts-start");

            // Labeled Tab on keyboard; Tab arrives in Navigate as a Next move and opens step two.
            _next = KeyedButton(actions, "Next", () => ShowStep(Step.Fight), "NextStep", GamepadButtonHint.Round2, "Tab");
            _next.AddToClassList("mm-button--primary");
            _next.AddToClassList("ts-start");
        }


        private void BuildHero(VisualElement panel)
        {
            Text(panel, "ts-section").text = "HERO";

            var level = Child(panel, "ts-level-row");
            Text(level, "ts-level-label").text = "Level";
            // The level buttons pass ±1 or ±10 to SetLevel, which clamps the result to 1..150.
            SmallButton(level, "−10", () => SetLevel(_level - 10), "LevelMinus10");
            SmallButton(level, "−", () => SetLevel(_level - 1), "LevelMinus");
            _levelValue = Text(level, "ts-level-value", "LevelValue");
            _levelValue.AddToClassList("no-loc");
            SmallButton(level, "+", () => SetLevel(_level + 1), "LevelPlus");
            SmallButton(level, "+10", () => SetLevel(_level + 10), "LevelPlus10");

            var points = Child(panel, "ts-points-row");
            _points = Text(points, "ts-points", "PointsLeft");
            SmallButton(points, "Reset points", ResetPoints, "ResetPoints");

            _attributes = Child(panel, "ts-attributes");
            // Builds one row for each CharacterAttribute value from 0 to 4, the same range
            // SetLevel searches.
            for (var i = 0; i < 5; i++)
            {
                var attribute = (CharacterAttribute)i;
                var row = Child(_attributes, "ts-attribute");
                Text(row, "ts-attribute-name").text = AttributeRules.DisplayName(attribute);
                // Buttons are named attribute + "Minus" or "Plus"; Default finds the VitalityPlus
                // button by that name.
                SmallButton(row, "−", () => ChangeAttribute(attribute, -1), attribute + "Minus");
                var value = Text(row, "ts-attribute-value");
                value.AddToClassList("no-loc"); // a stat reads the same in every language
                _attributeValues[attribute] = value;
                SmallButton(row, "+", () => ChangeAttribute(attribute, +1), attribute + "Plus");
            }

            // Both lines are written by RefreshHero and stay empty while no hero is active.
            _derived = Text(panel, "ts-derived", "Derived");
            _weapon = Text(panel, "ts-weapon", "WeaponDamage");
        }


        /// <summary>A button with its own key glyph; the glyph is set on every device refresh.</summary>
        private Button KeyedButton(VisualElement parent, string text, System.Action click, string name, GamepadButtonHint button, string key)
        {
            var element = new Button(click) { name = name };
            element.AddToClassList("mm-button");
            element.AddToClassList("ts-keyed");
            Text(element, "ts-keyed-text").text = text;

            var slot = Child(element, "ts-keyed-key");
            // The glyph slot starts empty; RefreshKeys fills it for the current device.
            _keys.Add((slot, button, key));
            // Set when the button is built so its text and slot let clicks through; RefreshKeys
            // does the same for glyphs it adds later.
            IgnorePicking(element);

            parent.Add(element);
            return element;
        }

    //================================================
    // The panel
    //================================================

        private void RefreshAll()
        {
            // Rebuilds every readout from the arena and hero state; ShowSetup calls it on each
            // opening.
            RefreshSlots();
            RefreshItems();
            RefreshHero();
            RefreshFoes();
            RefreshSummary();
        }


        private static string SlotName(Assets.Project.Items.Scripts.EquipmentSlot slot) => slot switch
        {
            Assets.Project.Items.Scripts.EquipmentSlot.RightPaw => "Right paw",
            Assets.Project.Items.Scripts.EquipmentSlot.LeftPaw => "Left paw",
            Assets.Project.Items.Scripts.EquipmentSlot.Head => "Head",
            Assets.Project.Items.Scripts.EquipmentSlot.Chest => "Chest",
            Assets.Project.Items.Scripts.EquipmentSlot.Legs => "Legs",
            Assets.Project.Items.Scripts.EquipmentSlot.Feet => "Feet",
            _ => slot.ToString(),
        };


        /// <summary>
        /// The left paw shows "Nothing", the right paw "Bare paws", and every other slot "No
        /// armor".
        /// </summary>
        private static string EmptyName(Assets.Project.Items.Scripts.EquipmentSlot slot) => slot switch
        {
            Assets.Project.Items.Scripts.EquipmentSlot.LeftPaw => "Nothing",
            Assets.Project.Items.Scripts.EquipmentSlot.RightPaw => "Bare paws",
            _ => "No armor",
        };


        private void SelectSlot(Assets.Project.Items.Scripts.EquipmentSlot slot)
        {
            // Choosing the current slot again keeps its search text and list as they are.
            if (_slot == slot) return;
            _slot = slot;
            // The search is cleared without firing its change callback, since the list is rebuilt
            // explicitly just below.
            _itemSearch.SetValueWithoutNotify("");
            RefreshSlots();
            RefreshItems();
        }


        /// <summary>
        /// Triggers step through the slots, and the cursor goes to the item the new slot holds.
        /// </summary>
        private void CycleSlot(int step)
        {
            var order = TrainingRoster.Slots;
            var index = System.Array.IndexOf(order, _slot);
            // Wraps at both ends: with six slots, step −1 from index 0 gives (0 − 1 + 6) % 6 = 5,
            // the last slot.
            SelectSlot(order[(index + step + order.Length) % order.Length]);
            Assets.Project.Core.Scripts.Audio.Sfx.Play2D("core:ui_item_pick", 1f);

            // Focus goes to the row marked as equipped, or else the first row; a list with no
            // rows, such as a blocked left paw, leaves focus alone.
            var rows = Rows(_items);
            var focus = rows.Find(r => r.ClassListContains("is-selected")) ?? (rows.Count > 0 ? rows[0] : null);
            if (focus != null || rows.Count > 0) FocusRow(focus ?? rows[0]);
        }


        private void RefreshSlots()
        {
            foreach (var kvp in _slotButtons)
            {
                // The arena's item in each slot; null shows the slot's empty text and clears the
                // icon.
                var data = CombatTrainingArena.Equipped(kvp.Key);
                var slot = kvp.Value;
                slot.EnableInClassList("is-selected", kvp.Key == _slot);
                slot.Q<Label>("Item").text = data != null ? data.itemName : EmptyName(kvp.Key);
                SetIcon(slot.Q<VisualElement>("Icon"), data != null ? data.icon : null);
            }

            // The right paw lists weapons, the left paw its own list, and every other slot armor.
            _itemsTitle.text = _slot == Assets.Project.Items.Scripts.EquipmentSlot.RightPaw ? "WEAPONS"
                : _slot == Assets.Project.Items.Scripts.EquipmentSlot.LeftPaw ? "LEFT PAW"
                : "ARMOR";
        }


        private void RefreshItems()
        {
            // The focused row's index is saved before the rows are destroyed, so focus can be put
            // back by position.
            var focused = FocusedRow(_items);

            _items.Clear();

            var weapon = CombatTrainingArena.Equipped(Assets.Project.Items.Scripts.EquipmentSlot.RightPaw);
            var current = CombatTrainingArena.Equipped(_slot);
            var query = _itemSearch.value;

            // With a two-handed weapon, the left paw list shows only a message and no rows.
            if (_slot == Assets.Project.Items.Scripts.EquipmentSlot.LeftPaw && weapon != null && weapon.RequiresBothHands)
            {
                Text(_items, "ts-empty").text = "Both paws are on the weapon.";
                RestoreRowFocus(_items, focused);
                return;
            }

            // The empty choice appears only when there is no search text. It is marked when
            // nothing is equipped, and picking it passes null to unequip the slot.
            if (string.IsNullOrWhiteSpace(query))
                Row(_items, null, EmptyName(_slot), null, current == null, () => Equip(_slot, null));

            var any = 0;

            foreach (var item in TrainingRoster.ForSlot(_slot, weapon))
            {
                if (!Matches(item.itemName, query)) continue;
                any++;
                // A row is marked as selected when its Id matches the item the arena has equipped
                // in this slot.
                Row(_items, item.icon, item.itemName, Detail(item), current != null && current.Id == item.Id,
                    () => Equip(_slot, item));
            }

            // The "nothing by that name" note appears only when a search is typed and no item
            // matches.
            if (any == 0 && !string.IsNullOrWhiteSpace(query))
                Text(_items, "ts-empty").text = "Nothing by that name.";

            RestoreRowFocus(_items, focused);
        }


        private static string Detail(ItemData data)
        {
            var lines = new List<string>();

            // A weapon lists its category, then Two-handed or Dual wield, damage when above zero,
            // and its scaling grades. A shield or other armor lists its armor value. Weight is
            // added when above zero, to one decimal, so 12 shows as "12" and 3.5 as "3.5".
            if (data.weaponCategory != WeaponCategory.None)
            {
                lines.Add(CategoryName(data.weaponCategory));
                if (data.RequiresBothHands) lines.Add("Two-handed");
                else if (data.dualWield) lines.Add("Dual wield");
                if (data.damage > 0) lines.Add("Damage " + data.damage);
                var scaling = WeaponScaling.GradeLine(data);
                lines.Add(string.IsNullOrEmpty(scaling) ? "No scaling" : scaling);
            }
            else if (data.IsShield || data.armor > 0)
            {
                lines.Add("Armor " + data.armor);
            }

            if (data.weight > 0f) lines.Add("Weight " + data.weight.ToString("0.#"));
            return string.Join("  ·  ", lines);
        }


        /// <summary>
        /// Two categories get spelled-out names; every other category shows its enum name.
        /// </summary>
        private static string CategoryName(WeaponCategory category) => category switch
        {
            WeaponCategory.GreatAxe => "Greataxe",
            WeaponCategory.HammerOneHand => "Hammer",
            _ => category.ToString(),
        };


        private void Equip(Assets.Project.Items.Scripts.EquipmentSlot slot, ItemData data)
        {
            var arena = CombatTrainingArena.Current;
            if (arena == null) return;

            // The arena checks the change; a non-null string is an error, which is shown with an
            // error sound while the lists stay unchanged.
            var error = arena.SetEquipment(slot, data);
            if (error != null)
            {
                Message(error);
                Assets.Project.Core.Scripts.Audio.Sfx.Play2D("core:ui_error", 1f);
                return;
            }

            Assets.Project.Core.Scripts.Audio.Sfx.Play2D("core:ui_item_pick", 1f);
            // On success, the slots, the selection mark and the hero readout (load and weapon
            // damage) are refreshed.
            RefreshSlots();
            RefreshItems();
            RefreshHero();
        }


        private void SetLevel(int level)
        {
            // Clamped to 1..150; an unchanged level does nothing at all.
            level = Mathf.Clamp(level, 1, MaxLevel);
            if (level == _level) return;

            _level = level;

            // The levels already spent keep their points and give new ones to spend.
            // Only lowering the level takes spent points back.
            while (Spent > Budget)
            {
                // take back the highest attribute first
                var highest = CharacterAttribute.Vitality;
                // Finds the highest attribute; on a tie, the one found first is kept. If one
                // attribute is at 14 and the next highest at 11, the first points taken back come
                // off the 14.
                for (var i = 1; i < 5; i++)
                    if (_build[(CharacterAttribute)i] > _build[highest]) highest = (CharacterAttribute)i;

                // Stops once the highest attribute is back at 10, since nothing is left above the
                // base.
                if (_build[highest] <= 10) break;
                _build[highest]--;
            }

            // Runs even when no points were taken, so the new level reaches the arena.
            ApplyBuild();
        }


        private void ChangeAttribute(CharacterAttribute attribute, int delta)
        {
            var value = _build[attribute] + delta;
            // Each attribute stays within 10..99; a step outside that range is ignored without a
            // message.
            if (value < 10 || value > 99) return;

            // Lowering never changes the level. Raising past the budget is refused at level 150;
            // below that, the level goes up by one.
            if (delta > 0 && Spent + delta > Budget)
            {
                if (_level >= MaxLevel)
                {
                    Message("No points left.");
                    return;
                }

                // As in the game, raising an attribute raises the level.
                _level = Mathf.Min(MaxLevel, _level + 1);
            }

            _build[attribute] = value;
            ApplyBuild();
        }


        private void ResetPoints()
        {
            // Sets every attribute back to 10 and keeps the level, which frees all of that level's
            // points.
            _build = AttributeValues.All(10);
            ApplyBuild();
        }


        private void ApplyBuild()
        {
            // Without an arena only the readout is refreshed.
            CombatTrainingArena.Current?.ApplyBuild(_level, _build);
            RefreshHero();
        }

    //================================================
    // Hero readout
    //================================================

        private void RefreshHero()
        {
            _levelValue.text = _level.ToString();

            var left = Budget - Spent;
            // Uses the singular for exactly one point left.
            _points.text = left == 1 ? "1 point left" : left + " points left";

            foreach (var kvp in _attributeValues)
                kvp.Value.text = _build[kvp.Key].ToString();


            // Health, stamina, mana and load are read from the live hero, so they show what the
            // arena applied.
            var hero = PlayerStats.Active;
            if (hero == null)
            {
                _derived.text = "";
                _weapon.text = "";
                return;
            }

            // Health, stamina and mana are rounded to whole numbers; load is shown as current/max
            // to one decimal.
            _derived.text = string.Join("  ·  ",
                "Health " + Mathf.RoundToInt(hero.MaxHealth),
                "Stamina " + Mathf.RoundToInt(hero.MaxStamina),
                "Mana " + Mathf.RoundToInt(hero.MaxMana),
                "Load " + hero.EquipLoadWeight.ToString("0.#") + "/" + hero.MaxEquipLoad.ToString("0.#"));

            _weapon.text = WeaponLine(hero);

            if (_unfallen != null)
            {
                var on = CombatTrainingArena.Current != null && CombatTrainingArena.Current.Unfallen;
                _unfallen.text = on ? "The hero can't fall: on" : "The hero can't fall: off";
                _unfallen.EnableInClassList("ts-toggle--on", on);
            }
        }


        private static string WeaponLine(PlayerStats hero)
        {
            // Reads the right paw from InventoryManager's equipment; anything WeaponForging does
            // not treat as a weapon is shown as bare paws.
            var equipment = InventoryManager.Instance?.Equipment;
            var weapon = equipment?.GetEquippedItem(Assets.Project.Items.Scripts.EquipmentSlot.RightPaw);

            if (!WeaponForging.IsWeapon(weapon)) return "Weapon damage: bare paws";

            // Base damage includes the off-hand weapon; the attribute bonus comes from the hero's
            // effective attributes. A base of 31.6 with a bonus of 7 shows as "Weapon damage 39
            // (+7 from attributes)".
            var damage = CombatController.WeaponDamage(weapon, equipment.OffHandWeapon);
            var bonus = WeaponScaling.BonusDamage(damage, weapon.data, hero.EffectiveAttributes);
            var total = Mathf.RoundToInt(damage) + bonus;

            var line = bonus > 0 ? $"Weapon damage {total} (+{bonus} from attributes)" : $"Weapon damage {total}";
            var scaling = WeaponScaling.GradeLine(weapon.data);

            return string.Join("\n", line, string.IsNullOrEmpty(scaling) ? "Doesn't scale with attributes" : "Scaling: " + scaling);
        }


        private void ToggleUnfallen()
        {
            var arena = CombatTrainingArena.Current;
            if (arena == null) return;

            // Flips the arena's flag, then rewrites the toggle's label and highlight.
            arena.Unfallen = !arena.Unfallen;
            RefreshHero();
        }

    //================================================
    // Opponent
    //================================================

        private void SetTab(FoeTab tab)
        {
            // Choosing the active tab again keeps its search and list as they are.
            if (_tab == tab) return;
            _tab = tab;
            // The search is cleared without firing its callback; the refreshes follow explicitly.
            _foeSearch.SetValueWithoutNotify("");
            RefreshFoes();
            RefreshSummary();
        }


        private void RefreshFoes()
        {
            foreach (var kvp in _tabButtons)
                kvp.Value.EnableInClassList("is-selected", kvp.Key == _tab);

            // The size row is shown only on the horde tab.
            _sizes.style.display = Horde ? DisplayStyle.Flex : DisplayStyle.None;
            foreach (var kvp in _sizeButtons)
                kvp.Value.EnableInClassList("is-selected", kvp.Key == _hordeSize);

            var focused = FocusedRow(_foes);
            _foes.Clear();

            var query = _foeSearch.value;
            var list = FoeList();

            // An empty roster shows a hint for that tab instead of rows and the search result
            // note.
            if (list.Count == 0)
            {
                Text(_foes, "ts-empty").text = Horde
                    ? "No monster answers yet. Defeat some out there and they will wait for you here."
                    : _tab == FoeTab.FloorBosses
                        ? "No floor boss answers yet. Defeat one in the catacomb and it will wait for you here."
                        : "No optional boss answers yet. Defeat one out there and it will wait for you here.";
                RestoreRowFocus(_foes, focused);
                return;
            }

            var selected = Selected(list);

            // The mixed entry, with id "@mixed", appears only on the horde tab, only when at least
            // two kinds are offered, and only if it matches the search.
            if (Horde && list.Count > 1 && Matches("Mixed horde", query))
                Row(_foes, null, "Mixed horde", "A bit of everything", selected == "@mixed", () => PickFoe("@mixed"));

            var any = 0;
            foreach (var foe in list)
            {
                if (!Matches(foe.Name, query)) continue;
                any++;
                Row(_foes, null, foe.Name, FoeDetail(foe), selected == foe.Id, () => PickFoe(foe.Id));
            }

            if (any == 0 && !string.IsNullOrWhiteSpace(query))
                Text(_foes, "ts-empty").text = "Nobody by that name.";

            RestoreRowFocus(_foes, focused);
        }


        private static string FoeDetail(TrainingRoster.Foe foe)
        {
            var parts = new List<string>();

            // The floor appears only when FloorOf gives a positive number; health appears only
            // when the foe has a definition.
            var floor = TrainingRoster.FloorOf(foe.Id);
            if (floor > 0) parts.Add("Floor " + floor);

            if (foe.Definition != null) parts.Add("Health " + Mathf.RoundToInt(foe.Definition.health.maxHealth));

            return string.Join("  ·  ", parts);
        }


        /// <summary>The remembered pick for this tab, or the first one the tab offers.</summary>
        private string Selected(List<TrainingRoster.Foe> list)
        {
            // wanted is null if nothing has been picked in this tab yet.
            _picked.TryGetValue(_tab, out var wanted);
            // "@mixed" is accepted only on the horde tab while at least two kinds are offered.
            if (Horde && wanted == "@mixed" && list.Count > 1) return wanted;
            // A remembered foe that is no longer offered falls back to the first in the list; an
            // empty list gives null.
            if (!string.IsNullOrEmpty(wanted) && list.Exists(f => f.Id == wanted)) return wanted;

            return list.Count > 0 ? list[0].Id : null;
        }


        private void PickFoe(string id)
        {
            // The pick is remembered per tab, so switching tabs and back keeps it.
            _picked[_tab] = id;
            RefreshFoes();
            RefreshSummary();
        }


        private TrainingFight ChosenFight()
        {
            var list = FoeList();
            var id = Selected(list);
            // Returns no fight when the tab offers nobody, which disables Start through
            // RefreshSummary.
            if (string.IsNullOrEmpty(id)) return null;

            if (!Horde)
            {
                var boss = list.Find(f => f.Id == id);
                // A boss fight is always one boss, named from the roster or by its id if it is not
                // found.
                return new TrainingFight { EnemyId = id, Count = 1, Boss = true, Name = boss?.Name ?? id };
            }

            if (id == "@mixed") return new TrainingFight { EnemyId = id, Count = _hordeSize, Name = "Mixed horde of " + _hordeSize };

            var foe = list.Find(f => f.Id == id);
            // A single-kind horde is named with the count and the localized name, for example "5 ×
            // " followed by the name.
            return new TrainingFight { EnemyId = id, Count = _hordeSize, Name = _hordeSize + " × " + Loc.T(foe?.Name ?? id) };
        }


        private void RefreshSummary()
        {
            var fight = ChosenFight();
            _summary.text = fight == null ? "Choose an opponent" : "Next fight: " + fight.Name;
            // Start is enabled only while a fight can be chosen.
            _start.SetEnabled(fight != null);
        }


        private void StartFight()
        {
            var arena = CombatTrainingArena.Current;
            var fight = ChosenFight();
            // Needs both an arena and a chosen fight; otherwise nothing happens.
            if (arena == null || fight == null) return;

            // Closes first, so the camera and other panels are handed back before the fight
            // begins.
            Hide();

            // If the arena refuses the fight, the setup reopens.
            if (!arena.BeginFight(fight)) ShowSetup();
        }


        private void Leave()
        {
            var arena = CombatTrainingArena.Current;
            Hide();

            // With no arena, or if the arena refuses to leave, the setup reopens.
            if (arena == null || !arena.LeaveHall()) ShowSetup();
        }

    //================================================
    // Camera
    //================================================

        private void UpdateSetup()
        {
            var typing = _root.panel?.focusController?.focusedElement is TextField;

            var turn = 0f;
            var key = Keyboard.current;
            // E turns one way and Q the other, and neither works while a search field has focus.
            if (!typing && key != null)
                turn += (key.eKey.isPressed ? 1f : 0f) - (key.qKey.isPressed ? 1f : 0f);

            var pad = Gamepad.current;
            // The right stick's x axis counts only beyond a 0.2 dead zone.
            var stick = pad != null ? pad.rightStick.ReadValue().x : 0f;

            // Unscaled time keeps the orbit moving when the time scale is zero. Holding E during a
            // 1/60 s frame adds about 1.83 degrees.
            _orbit += (turn * OrbitSpeedKeys + (Mathf.Abs(stick) > 0.2f ? stick * OrbitSpeedPad : 0f)) * Time.unscaledDeltaTime;

            AimCamera();
        }


        /// <summary>The eye moves around the hero and keeps looking at it.</summary>
        private void AimCamera()
        {
            var hero = PlayerStats.Active;
            var camera = Cutscene.Camera;
            // Does nothing without a hero or camera, or while a cutscene owns the camera.
            if (hero == null || camera == null || Cutscene.IsPlaying) return;

            var aim = hero.transform.position + Vector3.up * LookHeight;
            // With an orbit of zero, the offset lies along the hero's own forward direction, so
            // the eye sits in front of the hero and looks back at it.
            var angle = hero.transform.eulerAngles.y + _orbit;

            var offset = Quaternion.Euler(0f, angle, 0f) * Vector3.forward * CameraDistance;
            var position = hero.transform.position + offset + Vector3.up * CameraHeight;

            camera.Shot(position, Quaternion.LookRotation(aim - position), CameraFov);
            // Marked only after a real shot, so ReleaseCamera has something to release.
            _cameraTaken = true;
        }


        private void ReleaseCamera()
        {
            // Releases only once per take.
            if (!_cameraTaken) return;
            _cameraTaken = false;
            // During a cutscene the camera is left alone, since the cutscene is using it.
            if (!Cutscene.IsPlaying) Cutscene.Camera?.Release();
        }

    //================================================
    // Result
    //================================================

        private void BuildResult()
        {
            // The shade container is what Open shows and hides; the box inside holds the card.
            _result = Child(_root, "ts-result-shade", "TrainingResult");

            var box = Child(_result, "ts-result");
            // The decorative frame lets clicks through to the buttons beneath it.
            Child(box, "ts-result-frame").pickingMode = PickingMode.Ignore;
            _resultEyebrow = Text(box, "mm-eyebrow");
            _resultTitle = Text(box, "ts-result-title", "ResultTitle");
            _resultFight = Text(box, "ts-result-fight", "ResultFight");
            _resultText = Text(box, "ts-result-text", "ResultText");
            _resultStats = Text(box, "ts-result-stats", "ResultStats");

            var actions = Child(box, "ts-result-actions");
            _resultLeave = new Button(Leave) { name = "ResultLeave", text = CombatTraining.FromMainMenu ? "Back to menu" : "Leave the hall" };
            _resultLeave.AddToClassList("mm-button");
            actions.Add(_resultLeave);

            _resultSetup = new Button(OpenSetupFromResult) { name = "ResultSetup", text = "Choose another fight" };
            _resultSetup.AddToClassList("mm-button");
            actions.Add(_resultSetup);

            // Fight again shows the Start pad glyph and has no keyboard label; it also receives
            // focus when the card opens.
            _repeat = KeyedButton(actions, "Fight again", Repeat, "ResultRepeat", GamepadButtonHint.Start, null);
            _repeat.AddToClassList("mm-button--primary");
        }


        private void FillResult(TrainingResult result)
        {
            // Exactly one of the won or lost classes is set, so the card's style follows the
            // outcome.
            _result.EnableInClassList("ts-result--won", result.Won);
            _result.EnableInClassList("ts-result--lost", !result.Won);

            _resultEyebrow.text = "TRAINING HALL";
            _resultTitle.text = result.Won ? "VICTORY!" : "DEFEATED";
            _resultFight.text = result.Fight?.Name ?? "";
            // The record line needs both NewBest and more than one win, so a first win shows the
            // plain cheer even when NewBest is set.
            _resultText.text = result.Won
                ? (result.NewBest && result.Wins > 1 ? "Congratulations! A new record for this fight." : "Congratulations! The hall cheers for you.")
                : "Shake off the dust and try again. Every fall teaches something.";

            var rows = new List<string> { "Time " + CombatTrainingArena.FormatTime(result.Seconds) };

            // A win shows the hero's health fraction as a percentage (0.374 shows 37%). A loss
            // shows the foe's health when exactly one is left, and otherwise how many still stand.
            if (result.Won)
                rows.Add("Health left " + Mathf.RoundToInt(result.HeroHealthLeft * 100f) + "%");
            else
                rows.Add(result.FoesLeft == 1
                    ? "Enemy health left " + Mathf.RoundToInt(result.FoesHealthLeft * 100f) + "%"
                    : result.FoesLeft + " enemies standing");

            // The best time appears only on a win and only when a best above zero is recorded.
            if (result.Won && result.BestSeconds > 0f) rows.Add("Best " + CombatTrainingArena.FormatTime(result.BestSeconds));

            rows.Add($"Victories {result.Wins}, defeats {result.Losses}");
            _resultStats.text = string.Join("\n", rows);
        }


        private void Repeat()
        {
            var arena = CombatTrainingArena.Current;
            // Closes first; if there is no arena or the arena refuses to repeat, the setup
            // reopens.
            Hide();

            if (arena == null || !arena.Repeat()) ShowSetup();
        }


        private void OpenSetupFromResult()
        {
            var arena = CombatTrainingArena.Current;
            if (arena == null) return;
            // The setup is not shown here. The arena's OpenSetup handles that, and this flag makes
            // the next ShowSetup land on step two.
            _openOnFight = true;
            arena.OpenSetup();
        }

    //================================================
    // Gamepad focus
    //================================================

        /// <summary>
        /// The pad moves between rows and options. Rows answer while a list holds the cursor and let
        /// others through, so the attribute buttons beside them stay reachable.
        /// </summary>
        private void Navigate(NavigationMoveEvent e)
        {
            if (!IsVisible) return;

            var focused = _root.panel?.focusController?.focusedElement as VisualElement;

            var direction = e.direction;
            // Next and Previous are taken by the panel: in setup they switch steps, and on the
            // result card they do nothing.
            if (direction == NavigationMoveEvent.Direction.Next || direction == NavigationMoveEvent.Direction.Previous)
            {
                // It is always the focus's code that answers Tab, so the panel takes it for itself.
                e.StopPropagation();
                e.PreventDefault();
                if (_mode == Mode.Setup) ShowStep(direction == NavigationMoveEvent.Direction.Next ? Step.Fight : Step.Equipment);
                return;
            }

            var vertical = direction == NavigationMoveEvent.Direction.Down || direction == NavigationMoveEvent.Direction.Up;


            // In a search field, left and right stay with the text caret, while up and down leave
            // the field.
            if (focused is TextField && !vertical) return;


            // Every remaining move is stopped here, so only this method moves focus; a move with
            // no direction ends here.
            e.StopPropagation();
            e.PreventDefault();
            if (direction == NavigationMoveEvent.Direction.None) return;

            var area = _mode == Mode.Setup ? _setup : _result;

            // Up and down inside a list go to the neighbouring row by index; at either end they
            // fall through to the spatial and zone logic below.
            if (vertical && focused is Button row && row.ClassListContains("ts-row"))
            {
                var list = Rows(row.parent);
                var at = list.IndexOf(row) + (direction == NavigationMoveEvent.Direction.Down ? 1 : -1);
                if (at >= 0 && at < list.Count)
                {
                    FocusRow(list[at]);
                    return;
                }
            }

            // Focus outside the open card goes to the current zone's default, or to Fight again on
            // the result card.
            if (focused == null || !area.Contains(focused))
            {
                FocusAny(_mode == Mode.Setup ? Default(_zone) : _repeat);
                return;
            }

            // Up maps to Vector2Int.down because UI world coordinates grow downward.
            var by = direction == NavigationMoveEvent.Direction.Right ? Vector2Int.right
                   : direction == NavigationMoveEvent.Direction.Left ? Vector2Int.left
                   : direction == NavigationMoveEvent.Direction.Up ? Vector2Int.down : Vector2Int.up;

            // The result card has no zones, so moves search the whole card.
            if (_mode != Mode.Setup)
            {
                Spatial(area, focused, by);
                return;
            }

            var zone = ZoneOf(focused) ?? _zone;

            // Left and right move only between options that share a line with the focused one.
            // When no option lies that way, the edge rules below may change the zone.
            if (Spatial(_zones[zone], focused, by, sameLine: by.x != 0)) return;

            // Edges jump between areas, working from where they touch.
            if (direction == NavigationMoveEvent.Direction.Down && zone != Zone.Actions) GoZone(Zone.Actions);
            else if (direction == NavigationMoveEvent.Direction.Up && zone == Zone.Actions) GoZone(_beforeActions);
            else if (direction == NavigationMoveEvent.Direction.Right && zone == Zone.Hero) GoZone(Zone.Opponent);
            else if (direction == NavigationMoveEvent.Direction.Left && zone == Zone.Opponent) GoZone(Zone.Hero);
        }


        /// <summary>The nearest visible option lying that way.</summary>
        private bool Spatial(VisualElement area, VisualElement from, Vector2Int direction, bool sameLine = false)
        {
            var origin = from.worldBound;
            var candidates = new List<VisualElement>();
            var rects = new List<Rect>();

            area.Query<Button>().ForEach(b =>
            {
                // A candidate must be enabled, focusable, displayed and of real size, and must lie
                // near a scroll view's visible area.
                if (!b.enabledInHierarchy || !b.focusable || b.resolvedStyle.display == DisplayStyle.None) return;
                var r = b.worldBound;
                if (r.width <= 0 || r.height <= 0 || !VisibleInScroll(b)) return;
                // Keeps only buttons whose vertical span overlaps the origin's, with 2 px of
                // slack: for an origin spanning y 100..130, a button starting at y 128 is
                // rejected.
                if (sameLine && (r.yMax <= origin.yMin + 2f || r.yMin >= origin.yMax - 2f)) return;
                candidates.Add(b);
                rects.Add(r);
            });

            // The index refers to both candidates and rects, since the two lists are filled
            // together.
            var index = SpatialNavigation.FindNeighbor(from.worldBound, rects, direction);
            if (index < 0) return false;

            var target = candidates[index];
            // Entering a different group lands on its selected member, such as the active tab,
            // rather than the nearest one, provided that member sits directly in that group.
            if (from.parent != target.parent && !target.ClassListContains("is-selected"))
            {
                var chosen = target.parent.Q<Button>(null, "is-selected");
                if (chosen != null && chosen.parent == target.parent) target = chosen;
            }

            FocusAny(target);
            return true;
        }


        private void FocusAny(Focusable target)
        {
            if (target == null) return;
            // List rows go through FocusRow so they are also scrolled into view.
            if (target is Button row && row.ClassListContains("ts-row")) FocusRow(row);
            else target.Focus();
        }


        private Zone? ZoneOf(VisualElement element)
        {
            // Returns null for no element or one outside every zone; callers then use _zone.
            if (element == null) return null;
            foreach (var kvp in _zones)
                if (kvp.Value == element || kvp.Value.Contains(element)) return kvp.Key;
            return null;
        }


        private void GoZone(Zone zone)
        {
            // Zones exist only in setup.
            if (_mode != Mode.Setup) return;

            // Entering the action bar remembers where it came from, so Up returns there.
            if (zone == Zone.Actions && _zone != Zone.Actions) _beforeActions = _zone;

            _zone = zone;
            var last = _zoneFocus.TryGetValue(zone, out var focused) && Usable(zone, focused) ? focused : Default(zone);
            FocusAny(last);
        }


        private bool Usable(Zone zone, Focusable last)
        {
            // A remembered option counts only if it is still attached to a panel, lies in that
            // zone, is enabled and displayed, and, for a button, passes ShopNavigation.Available.
            if (last is VisualElement element && element.panel != null
                && _zones[zone].Contains(element) && element.enabledInHierarchy && element.resolvedStyle.display != DisplayStyle.None
                && (!(element is Button b) || ShopNavigation.Available(b))) return true;
            return false;
        }


        /// <summary>
        /// Equipment goes to the equipped item's row, or the first row, or else the current slot
        /// button. Hero goes to the first attribute's plus button. Opponent goes to the selected
        /// foe row, or else the active tab. Actions goes to Next on step one, or to Start, or Back
        /// when Start is disabled.
        /// </summary>
        private Focusable Default(Zone zone) => zone switch
        {
            Zone.Equipment => (Focusable)SelectedRow(_items) ?? _slotButtons[_slot],
            Zone.Hero => _attributes.Q<Button>(CharacterAttribute.Vitality + "Plus"),
            Zone.Opponent => (Focusable)SelectedRow(_foes) ?? _tabButtons[_tab],
            _ => _step == Step.Equipment ? _next : (Focusable)(_start.enabledSelf ? _start : _back),
        };


        private static Button SelectedRow(VisualElement list)
        {
            var rows = Rows(list);
            var chosen = rows.Find(r => r.ClassListContains("is-selected"));
            // Returns the marked row, the first row if none is marked, or null for an empty list.
            return chosen ?? (rows.Count > 0 ? rows[0] : null);
        }


        /// <summary>Moves on to the next opponent tab, wrapping round, and puts the cursor in it.</summary>
        private void StepFoeTab()
        {
            var tabs = new[] { FoeTab.FloorBosses, FoeTab.OptionalBosses, FoeTab.Horde };
            // Wraps from Horde back to FloorBosses.
            SetTab(tabs[(System.Array.IndexOf(tabs, _tab) + 1) % tabs.Length]);
            // The old focus belongs to the previous tab's rows, so it is dropped and GoZone picks
            // the new tab's default.
            _zoneFocus.Remove(Zone.Opponent);
            GoZone(Zone.Opponent);
        }

    //================================================

        private void PlaceCursor()
        {
            // Null until Awake has run.
            if (_cursor == null) return;

            var focused = _root.panel?.focusController?.focusedElement as VisualElement;
            var area = _mode == Mode.Setup ? _setup : _mode == Mode.Result ? _result : null;

            // The cursor is hidden when the panel is closed, nothing is focused, focus lies
            // outside the open card, or the focused element is not displayed.
            if (area == null || focused == null || !area.Contains(focused) || focused.resolvedStyle.display == DisplayStyle.None)
            {
                _cursor.style.display = DisplayStyle.None;
                return;
            }

            var bounds = focused.worldBound;
            // Inside a scroll view, the frame is clipped vertically to the viewport, so a partly
            // scrolled row is not framed outside its list.
            var clip = focused.GetFirstAncestorOfType<ScrollView>();
            if (clip != null)
            {
                var viewport = clip.contentViewport.worldBound;
                bounds = Rect.MinMaxRect(bounds.xMin, Mathf.Max(bounds.yMin, viewport.yMin), bounds.xMax, Mathf.Min(bounds.yMax, viewport.yMax));
            }

            // A row clipped to 2 px or less counts as scrolled out of view.
            if (bounds.width <= 2f || bounds.height <= 2f)
            {
                _cursor.style.display = DisplayStyle.None;
                return;
            }

            // The cursor is positioned inside the root, so the world bounds are converted to root
            // coordinates.
            var local = _root.WorldToLocal(bounds);

            _cursor.style.display = DisplayStyle.Flex;
            // The frame extends 4 px past each edge, adding 8 to the width and height.
            _cursor.style.left = local.xMin - 4f;
            _cursor.style.top = local.yMin - 4f;
            _cursor.style.width = local.width + 8f;
            _cursor.style.height = local.height + 8f;
            // Opacity pulses between 0.5 and 1.0, about once per second, and keeps pulsing when
            // the time scale is zero.
            _cursor.style.opacity = 0.75f + 0.25f * Mathf.Sin(Time.unscaledTime * 6f);
        }


        /// <summary>The hall's own key labels change with the device.</summary>
        private void RefreshKeys()
        {
            // Glyphs are used only when the tracker reports pad use and knows which pad it is.
            var gamepad = InputDeviceTracker.UsingGamepad && InputDeviceTracker.LastGamepad != null;
            var family = gamepad ? GamepadFamilies.Of(InputDeviceTracker.LastGamepad) : default;
            var signature = gamepad + "|" + family;
            // Rebuilds only when pad use or the pad family changes.
            if (signature == _keysSignature) return;
            _keysSignature = signature;

            foreach (var key in _keys)
            {
                var slot = key.Slot;
                slot.Clear();

                if (gamepad)
                {
                    // A pad always gets a glyph; on keyboard only entries with a key label get
                    // one, and an empty slot is hidden.
                    slot.Add(new GamepadGlyph(key.Button, family));
                }
                else if (!string.IsNullOrEmpty(key.Key))
                {
                    var label = Text(slot, "mm-key");
                    label.text = key.Key;
                    label.AddToClassList("no-loc");
                }

                slot.style.display = slot.childCount > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                // Newly added glyphs and labels also let clicks through to their button.
                IgnorePicking(slot);
            }
        }


        /// <summary>The rows a list holds.</summary>
        private static List<Button> Rows(VisualElement list) => list.Query<Button>(null, "ts-row").ToList();


        /// <summary>
        /// Focusing a row brings it into view, repeated once the layout has caught up: a row appears
        /// scrolled into place in more than one layout pass.
        /// </summary>
        private void FocusRow(Button row)
        {
            row.Focus();
            ShopNavigation.Reveal(row);
            // The second reveal runs on a later scheduler tick, once the layout has updated.
            row.schedule.Execute(() => ShopNavigation.Reveal(row)).ExecuteLater(1);
        }


        /// <summary>Which row holds focus, by its place, because a re-search replaces the rows.</summary>
        private int FocusedRow(VisualElement list)
        {
            // Returns −1 when focus is outside this list.
            var focused = _root.panel?.focusController?.focusedElement as Button;
            if (focused == null || !list.Contains(focused)) return -1;
            return Rows(list).IndexOf(focused);
        }


        private void RestoreRowFocus(VisualElement list, int index)
        {
            if (index < 0 || !IsVisible) return;
            var rows = Rows(list);
            // The index is clamped to the last row: if focus was on row 7 and the list shrinks to
            // 3 rows, row index 2 gets focus.
            if (rows.Count > 0) FocusRow(rows[Mathf.Min(index, rows.Count - 1)]);
        }


        /// <summary>
        /// Keeps the focus inside the open panel: when it strays, it goes back to the last focused
        /// button, or to the default option of the current group.
        /// </summary>
        private void KeepFocus()
        {
            var area = _mode == Mode.Setup ? _setup : _result;
            var focused = _root.panel?.focusController?.focusedElement as VisualElement;

            // While focus is inside the card, the last button is recorded, along with the zone
            // memory and the zone to return to from the action bar.
            if (focused != null && area.Contains(focused))
            {
                if (focused is Button engaged) _lastFocused = engaged;
                if (_mode == Mode.Setup && ZoneOf(focused) is { } kept)
                {
                    _zoneFocus[kept] = focused;
                    if (kept == Zone.Actions && _zone != Zone.Actions) _beforeActions = _zone;
                    _zone = kept;
                }
                return;
            }

            // For five frames after opening, and during a stage drag, a stray focus is left alone,
            // giving the deferred focus from Focus time to land.
            var opening = Time.frameCount - _openedFrame < 5;
            if (opening || _dragging) return;

            // Falls back to the last focused button if it is still in the card and available,
            // otherwise to the zone's default in setup, or to Fight again on the result card.
            var fallback = _lastFocused != null && area.Contains(_lastFocused) && ShopNavigation.Available(_lastFocused)
                ? _lastFocused
                : _mode == Mode.Setup ? (Default(_zone) as Button) : _repeat;
            fallback?.Focus();
        }
        private static bool VisibleInScroll(VisualElement element)
        {
            var scroll = element.GetFirstAncestorOfType<ScrollView>();
            // An element outside any scroll view always counts as visible.
            if (scroll == null) return true;

            var viewport = scroll.contentViewport.worldBound;
            var row = element.worldBound;
            // The viewport is widened by one and a half row heights each side, so rows just off
            // screen stay reachable. For a 40 px row and a viewport of 100..500, a row counts when
            // its bottom is above 40 and its top is below 560.
            return row.yMax > viewport.yMin - row.height * 1.5f && row.yMin < viewport.yMax + row.height * 1.5f;
        }


        private void Message(string text)
        {
            _message.text = text;
            // A new message restarts the 2.6 second timer instead of being cut short by the
            // previous one.
            _messageRequest?.Pause();
            _messageRequest = _message.schedule.Execute(() => _message.text = "");
            _messageRequest.ExecuteLater(2600);
        }


        private static bool Matches(string name, string query)
        {
            // An empty search matches everything; otherwise the trimmed text is looked for,
            // ignoring case, in the raw name and then in its localized form.
            if (string.IsNullOrWhiteSpace(query)) return true;
            query = query.Trim();
            if ((name ?? "").IndexOf(query, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return Loc.T(name ?? "").IndexOf(query, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }


        private static VisualElement Panel(VisualElement parent, string className)
        {
            // The side class sets the panel's place; the frame overlay lets clicks through.
            var panel = Child(parent, "ts-panel");
            panel.AddToClassList(className);
            Child(panel, "ts-panel-frame").pickingMode = PickingMode.Ignore;
            return panel;
        }


        private static TextField SearchField(VisualElement parent, string name, System.Action changed)
        {
            var box = Child(parent, "ts-search");

            // Search text is capped at 40 characters, and the placeholder is localized.
            var field = new TextField { name = name, maxLength = 40 };
            field.AddToClassList("mm-field");
            field.AddToClassList("ts-search-field");
            field.textEdition.placeholder = Loc.T("Search...");
            field.RegisterValueChangedCallback(_ => changed());

            box.Add(field);

            return field;
        }


        private static ScrollView ListView(VisualElement parent, string name)
        {
            var list = new ScrollView(ScrollViewMode.Vertical) { name = name };
            list.AddToClassList("ts-list");
            list.AddToClassList("inventory-scrollbar");
            parent.Add(list);

            // The scroll view is set up through ShopNavigation.
            ShopNavigation.ConfigureScroll(list);

            return list;
        }


        private static VisualElement List(VisualElement parent, string name) => ListView(parent, name).contentContainer;


        private static void Row(VisualElement list, Sprite icon, string title, string detail, bool selected, System.Action pick)
        {
            // Each row is a Button that picks its entry when clicked. Rows without an icon get a
            // class for the empty look, and the detail line is added only when it has text.
            var row = new Button(pick);
            row.AddToClassList("ts-row");
            row.EnableInClassList("is-selected", selected);

            var iconEl = Child(row, "ts-row-icon");
            if (icon != null) SetIcon(iconEl, icon);
            else iconEl.AddToClassList("ts-row-icon--none");

            var texts = Child(row, "ts-row-texts");
            Text(texts, "ts-row-title").text = title;
            if (!string.IsNullOrEmpty(detail)) Text(texts, "ts-row-detail").text = detail;

            IgnorePicking(row);
            list.Add(row);
        }


        private static void SetIcon(VisualElement element, Sprite icon)
        {
            // A null sprite clears the background image and adds the empty-icon class.
            element.style.backgroundImage = icon != null ? new StyleBackground(icon) : new StyleBackground(StyleKeyword.None);
            element.EnableInClassList("ts-icon--empty", icon == null);
        }


        private static Button SmallButton(VisualElement parent, string text, System.Action click, string name)
        {
            var button = new Button(click) { name = name, text = text };
            button.AddToClassList("mm-button");
            button.AddToClassList("mm-button--small");
            button.AddToClassList("ts-small");
            parent.Add(button);
            return button;
        }


        private static Button Tab(VisualElement parent, string text, System.Action click, string name)
        {
            var button = new Button(click) { name = name, text = text };
            // Tabs carry only ts-tab and none of the mm-button classes that the other buttons use.
            button.AddToClassList("ts-tab");
            parent.Add(button);
            return button;
        }


        /// <summary>
        /// Only the element itself takes the pointer; everything inside it lets the pointer through.
        /// </summary>
        private static void IgnorePicking(VisualElement root)
        {
            // The query also returns the root itself, which is skipped; the list is copied first
            // with ToList.
            foreach (var element in root.Query<VisualElement>().ToList())
                if (element != root) element.pickingMode = PickingMode.Ignore;
        }


        private static VisualElement Child(VisualElement parent, string className, string name = null)
        {
            var element = new VisualElement();
            element.AddToClassList(className);
            // Only named elements can be found with Q by name, as the slot buttons' Icon and Item
            // are.
            if (name != null) element.name = name;
            parent.Add(element);
            return element;
        }


        private static Label Text(VisualElement parent, string className, string name = null)
        {
            var label = new Label();
            label.AddToClassList(className);
            if (name != null) label.name = name;
            parent.Add(label);
            return label;
        }
    }
}
