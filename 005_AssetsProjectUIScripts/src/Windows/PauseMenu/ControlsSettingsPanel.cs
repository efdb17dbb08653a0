/*
 * Lists each non-composite binding of one action map that matches the current device kind, gamepad
 * or keyboard and mouse, as a row with a rebind button, and runs the Input System's interactive
 * rebinding when one is clicked. When a rebind completes or is cancelled, all binding overrides
 * are saved as JSON into Draft and NotifyChanged is raised; Reset removes overrides for the shown
 * device kind in every map. While visible, the panel rebuilds the list when InputDeviceTracker
 * reports a device change and restores focus by element name. Only one rebind runs at a time, and
 * BlocksCancel with CancelBusy let the host keep Esc from closing the panel during one.
 */
using System.Collections.Generic;
using Assets.Project.Core.Scripts.Settings;
using Assets.Project.UI.Scripts.Windows.Common;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.Windows.PauseMenu
{
    /// <summary>
    /// Per-action rebinding with device tabs: when a gamepad is in use it shows the actions
    /// with pad buttons; otherwise keyboard and mouse. Selecting a button runs an
    /// interactive rebind (Esc cancels).
    /// </summary>
    public class ControlsSettingsPanel : SettingsSectionPanel
    {
        public override string Title => "Controls";

        /// <summary>
        /// True during a rebind and for the rest of the frame in which one ended, so the Esc that
        /// cancelled a rebind is not also taken as closing the panel.
        /// </summary>
        public override bool BlocksCancel =>
            rebindOperation != null || Time.frameCount == rebindEndedFrame;

        /// <summary>
        /// Esc while a rebind is in progress cancels the rebind instead of closing the panel
        /// (some devices deliver the keyboard's Escape event while the pad steals the rebind).
        /// </summary>
        public override void CancelBusy()
        {
            CancelActiveRebind();
        }

        public VisualTreeAsset RowTemplate { get; set; }

        /// <summary>
        /// Null when SettingsService has no instance; RebuildBindingList shows a hint and
        /// ResetBindings returns early in that case.
        /// </summary>
        private InputActionAsset Actions =>
            SettingsService.Instance != null ? SettingsService.Instance.InputActions : null;

        /// <summary>
        /// Only this map is listed, although ResetBindings walks every map in the asset.
        /// </summary>
        [SerializeField] private string actionMapName = "Player";

        /// <summary>
        /// Display names keyed by action name; actions missing here show their raw name.
        /// </summary>
        private static readonly Dictionary<string, string> ActionLabels = new Dictionary<string, string>
        {
            { "Move", "Walk" },
            { "Look", "Look" },
            { "Jump", "Jump" },
            { "Sprint", "Run" },
            { "Crouch", "Crouch" },
            { "Roll", "Roll" },
            { "Attack", "Attack" },
            { "HeavyAttack", "Heavy attack" },
            { "Block", "Guard" },
            { "Interact", "Interact" },
            { "Open Inventory", "Inventory" },
            { "LockIn", "Lock on" },
            { "SwitchLeft", "Switch target (left)" },
            { "SwitchRight", "Switch target (right)" },
            { "Cancel Action", "Pause / Cancel" },
            { "Use Item", "Drink potion" },
            { "SpellLight", "Change light attack spell" },
            { "SpellHeavy", "Change heavy attack spell" },
            { "SwapWeapon", "Swap weapon" },
        };

        /// <summary>
        /// Display names for composite part names such as a 2D vector's up/down/left/right; unknown
        /// parts show their raw name.
        /// </summary>
        private static readonly Dictionary<string, string> PartLabels = new Dictionary<string, string>
        {
            { "up", "forward" },
            { "down", "back" },
            { "left", "left" },
            { "right", "right" },
            { "modifier", "key" },
            { "binding", "button" },
        };

        private const string WaitingClass = "rebind-button--waiting";

        private VisualElement bindingList;
        private Button resetBindingsButton;
        private Label hintLabel;
        private Label activeDeviceLabel;
        private VisualElement vibrationRow;
        /// <summary>
        /// Lets device-change rebuilds, including callbacks already scheduled, do nothing once the
        /// panel is hidden.
        /// </summary>
        private bool visible;
        private Toggle vibrationToggle;
        /// <summary>
        /// Refilled on every rebuild; used to disable rows during a rebind and as the fallback
        /// focus target.
        /// </summary>
        private readonly List<Button> bindingButtons = new List<Button>();
        private InputActionRebindingExtensions.RebindingOperation rebindOperation;
        /// <summary>
        /// Frame of the last finished rebind; -1 means none yet, so BlocksCancel starts false.
        /// </summary>
        private int rebindEndedFrame = -1;

        protected override void BuildUI()
        {
            bindingList = Require<VisualElement>("BindingList");
            activeDeviceLabel = Require<Label>("ActiveDeviceLabel");
            vibrationRow = Require<VisualElement>("VibrationRow");
            resetBindingsButton = Require<Button>("ResetBindingsButton");
            hintLabel = Require<Label>("ControlsHint");

            if (resetBindingsButton != null)
            {
                resetBindingsButton.clicked += ResetBindings;
            }

            vibrationToggle = Require<Toggle>("VibrationToggle");
            ArrowStepper.Bind(vibrationToggle);
            if (vibrationToggle != null)
            {
                vibrationToggle.RegisterValueChangedCallback(evt =>
                {
                    Draft.vibration = evt.newValue;
                    NotifyChanged();
                });
            }
        }

        protected override void LoadFromDraft()
        {
            // SetValueWithoutNotify keeps loading from raising NotifyChanged.
            vibrationToggle?.SetValueWithoutNotify(Draft.vibration);
            RebuildBindingList();
        }

        public override void Show()
        {
            base.Show();
            visible = true;
            // Removing first keeps repeated Show calls from subscribing the handler twice.
            InputDeviceTracker.Changed -= DeviceChanged;
            InputDeviceTracker.Changed += DeviceChanged;
            RebuildBindingList();
        }

        public override void Hide()
        {
            visible = false;
            InputDeviceTracker.Changed -= DeviceChanged;
            // A rebind left running would keep listening for input after the panel closes.
            CancelActiveRebind();
            base.Hide();
        }

        private void OnDestroy()
        {
            InputDeviceTracker.Changed -= DeviceChanged;
        }

        private void DeviceChanged(bool _)
        {
            // Rebuilding during a rebind would destroy the button that shows the waiting state.
            if (!visible || rebindOperation != null)
            {
                return;
            }

            // Let the current input event finish (it may be the button press that triggered the
            // switch) before tearing the buttons down.
            panelElement.schedule.Execute(RebuildKeepingFocus);
        }

        private void RebuildKeepingFocus()
        {
            if (!visible || rebindOperation != null)
            {
                return;
            }

            // Rebuilding replaces every button, so only the focused element's name is kept; rows
            // are named from action name and binding index, so the same binding's new button can
            // be found.
            var focused = (panelElement.focusController?.focusedElement as VisualElement)?.name;
            RebuildBindingList();

            // Focus is restored in a callback 30 ms later; if no button has the old name, for
            // example after switching device kind, the first binding button or else Reset takes
            // focus.
            panelElement.schedule.Execute(() =>
            {
                if (!visible)
                {
                    return;
                }

                var target = !string.IsNullOrEmpty(focused) ? panelElement.Q<Button>(focused) : null;
                if (target == null)
                {
                    target = bindingButtons.Count > 0 ? bindingButtons[0] : resetBindingsButton;
                }

                target?.Focus();
            }).ExecuteLater(30L);
        }

        private void OnDisable()
        {
            CancelActiveRebind();
        }

        public override void DiscardPreview()
        {
            CancelActiveRebind();
            // Cancelling first stops a rebind from writing new overrides after SettingsService
            // reapplies its bindings.
            SettingsService.Instance?.ApplyBindings();
        }

        private void RebuildBindingList()
        {
            if (bindingList == null)
            {
                return;
            }

            if (activeDeviceLabel != null)
            {
                activeDeviceLabel.text = InputDeviceTracker.UsingGamepad
                    ? GamepadFamilies.DeviceName(InputDeviceTracker.LastGamepad)
                    : "KEYBOARD AND MOUSE";
            }

            if (vibrationRow != null)
            {
                // The motors mean nothing without a pad, so it only appears then.
                vibrationRow.style.display = InputDeviceTracker.UsingGamepad
                    ? DisplayStyle.Flex
                    : DisplayStyle.None;
            }

            // Both are cleared before the availability checks, so an error hint never sits beside
            // stale rows.
            bindingList.Clear();
            bindingButtons.Clear();

            var asset = Actions;
            if (asset == null)
            {
                ShowHint("Controls are unavailable: no input actions are configured.");
                return;
            }

            var actionMap = asset.FindActionMap(actionMapName);
            if (actionMap == null)
            {
                ShowHint($"Controls are unavailable: action map \"{actionMapName}\" was not found.");
                return;
            }

            foreach (var action in actionMap.actions)
            {
                for (var i = 0; i < action.bindings.Count; i++)
                {
                    var binding = action.bindings[i];
                    // Composite headers are skipped; their parts are separate bindings and get
                    // their own rows, labelled through PartLabels.
                    if (binding.isComposite || !BindingPresentation.MatchesDevice(binding, InputDeviceTracker.UsingGamepad))
                    {
                        continue;
                    }

                    bindingList.Add(CreateBindingRow(action, i, binding));
                }
            }

            ShowHint(InputDeviceTracker.UsingGamepad
                ? "Select a button to rebind. Esc or the pause button cancels."
                : "Click a key to rebind. Esc cancels.");
        }

        private VisualElement CreateBindingRow(InputAction action, int bindingIndex, InputBinding binding)
        {
            VisualElement row;
            Label actionLabel;
            Button rebindButton;

            if (RowTemplate != null)
            {
                row = RowTemplate.CloneTree();
                actionLabel = row.Q<Label>("BindingActionLabel");
                rebindButton = row.Q<Button>("BindingButton");
            }
            else
            {
                row = new VisualElement();
                row.AddToClassList("settings-row");
                actionLabel = new Label();
                actionLabel.AddToClassList("settings-label");
                rebindButton = new Button();
                rebindButton.AddToClassList("rebind-button");
                row.Add(actionLabel);
                row.Add(rebindButton);
            }

            if (actionLabel != null)
            {
                actionLabel.text = GetBindingDisplayName(action, binding);
            }

            if (rebindButton != null)
            {
                // This name is what RebuildKeepingFocus searches for after a rebuild.
                rebindButton.name = $"binding-{action.name}-{bindingIndex}";
                SetBindingButton(rebindButton, action, bindingIndex);
                rebindButton.clicked += () => StartRebind(action, bindingIndex, rebindButton);
                bindingButtons.Add(rebindButton);
            }

            return row;
        }

        private void StartRebind(InputAction action, int bindingIndex, Button button)
        {
            // A second click while a rebind runs is ignored, so at most one operation exists.
            if (rebindOperation != null)
            {
                return;
            }

            // The prompt follows the binding's current path, so a gamepad row asks for a button
            // and others for a key.
            var gamepad = BindingPresentation.IsGamepad(action.bindings[bindingIndex].effectivePath);
            button.Clear();
            button.text = gamepad ? "Press a button..." : "Press a key...";
            button.AddToClassList(WaitingClass);
            // Every row is disabled, then this one re-enabled, so only the waiting button stays
            // active.
            SetButtonsEnabled(false);
            button.SetEnabled(true);

            var wasEnabled = action.enabled;
            // The action stays disabled while rebinding; FinishRebind re-enables it only if it was
            // enabled before.
            action.Disable();

            // Mouse position, delta and scroll are excluded so moving the mouse cannot become a
            // binding; after a match the operation waits 0.1 s for another candidate, and both
            // completion and cancel go through FinishRebind.
            var operation = action
                .PerformInteractiveRebinding(bindingIndex)
                .WithControlsExcluding("<Mouse>/position")
                .WithControlsExcluding("<Mouse>/delta")
                .WithControlsExcluding("<Mouse>/scroll")
                // Esc is the UI-wide cancel; binding anything to it would make the button
                // impossible to escape back out of the panel.
                .WithCancelingThrough("<Keyboard>/escape")
                .OnMatchWaitForAnother(0.1f)
                .OnComplete(_ => FinishRebind(action, bindingIndex, button, wasEnabled))
                .OnCancel(_ => FinishRebind(action, bindingIndex, button, wasEnabled));

            if (gamepad)
            {
                // The Start button opens this menu and must keep working to close it.
                operation.WithControlsHavingToMatchPath("<Gamepad>")
                    .WithControlsExcluding("<Gamepad>/start");
            }
            else
            {
                // Keyboard tab also covers the mouse: attacks and block live on mouse buttons.
                operation.WithControlsHavingToMatchPath("<Keyboard>")
                    .WithControlsHavingToMatchPath("<Mouse>");
            }

            // Storing the started operation is what BlocksCancel, DeviceChanged and StartRebind
            // check for an active rebind.
            rebindOperation = operation.Start();
        }

        private void FinishRebind(InputAction action, int bindingIndex, Button button, bool wasEnabled)
        {
            // Runs from both OnComplete and OnCancel; clearing the field here lets
            // CancelActiveRebind see that Cancel already finished the operation.
            rebindOperation?.Dispose();
            rebindOperation = null;
            // Recording the frame keeps BlocksCancel true for the rest of this frame.
            rebindEndedFrame = Time.frameCount;

            if (wasEnabled)
            {
                action.Enable();
            }

            button.RemoveFromClassList(WaitingClass);
            SetBindingButton(button, action, bindingIndex);
            SetButtonsEnabled(true);

            var asset = Actions;
            if (asset != null)
            {
                // Overrides for the whole asset are saved, not just this binding, so Draft holds
                // the complete set; a cancelled rebind saves the unchanged set.
                Draft.inputBindingOverridesJson = asset.SaveBindingOverridesAsJson();
            }

            NotifyChanged();
        }

        private void CancelActiveRebind()
        {
            if (rebindOperation == null)
            {
                return;
            }

            // Cancel raises OnCancel, which normally runs FinishRebind and clears the field; the
            // check disposes the operation if it is still set.
            rebindOperation.Cancel();
            if (rebindOperation != null)
            {
                rebindOperation.Dispose();
                rebindOperation = null;
            }

            // Rows are re-enabled here as well, covering the case where FinishRebind did not run.
            SetButtonsEnabled(true);
        }

        private void ResetBindings()
        {
            CancelActiveRebind();

            var asset = Actions;
            if (asset == null)
            {
                return;
            }

            // Reset the bindings for the device tab being shown (e.g. a pad's controls
            // restore the standard layout without disturbing the keyboard setup).
            foreach (var map in asset.actionMaps)
            {
                foreach (var action in map.actions)
                {
                    for (var i = 0; i < action.bindings.Count; i++)
                    {
                        // Only bindings of the shown device kind lose their overrides, across
                        // every map rather than just actionMapName.
                        if (BindingPresentation.MatchesDevice(action.bindings[i], InputDeviceTracker.UsingGamepad))
                        {
                            action.RemoveBindingOverride(i);
                        }
                    }
                }
            }

            // The asset's remaining overrides replace the Draft JSON, so the other device kind's
            // custom bindings are kept.
            Draft.inputBindingOverridesJson = asset.SaveBindingOverridesAsJson();
            RebuildBindingList();
            NotifyChanged();
        }

        private static string GetBindingDisplayName(InputAction action, InputBinding binding)
        {
            // For example "Sprint" displays as "Run", and the "up" part of "Move" as "Walk —
            // forward".
            var actionName = ActionLabels.TryGetValue(action.name, out var mapped) ? mapped : action.name;

            if (binding.isPartOfComposite && !string.IsNullOrEmpty(binding.name))
            {
                var partName = PartLabels.TryGetValue(binding.name, out var mappedPart)
                    ? mappedPart
                    : binding.name;
                return actionName + " — " + partName;
            }

            return actionName;
        }

        private static void SetBindingButton(Button button, InputAction action, int index)
        {
            // Text and child elements are both cleared because StartRebind writes a prompt into
            // the text and this method adds a glyph element.
            button.text = "";
            button.Clear();
            button.tooltip = BindingPresentation.Text(action, index);
            button.Add(BindingPresentation.Glyph(action, index));
        }

        private void SetButtonsEnabled(bool enabled)
        {
            foreach (var button in bindingButtons)
            {
                button.SetEnabled(enabled);
            }

            resetBindingsButton?.SetEnabled(enabled);
        }

        private void ShowHint(string message)
        {
            if (hintLabel != null)
            {
                hintLabel.text = message;
            }
        }
    }
}
