/*
 * Turns Input System bindings into the text or glyph elements shown in menus and prompts.
 * IsGamepad and MatchesDevice sort binding paths into gamepad or keyboard/mouse. Text picks a
 * readable name: first gamepad button hints, stick and d-pad names and the last gamepad's control
 * names, then mouse and keyboard names, and finally the Input System's own display string. Glyph
 * wraps that as a GamepadGlyph or a styled label. ActionGlyph chooses which of an action's
 * bindings to show for the active device. Gamepad naming depends on InputDeviceTracker.LastGamepad
 * at the moment of the call.
 */
using System.Collections.Generic;
using Assets.Project.Core.Scripts.Settings;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.Windows.Common
{
    public static class BindingPresentation
    {
        /// <summary>
        /// Keys are the control names after "&lt;Keyboard&gt;/" and match case-insensitively. Text
        /// only reaches this table after its explicit switch has not matched.
        /// </summary>
        private static readonly Dictionary<string, string> KeyboardNames = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["anyKey"] = "Any Key", ["escape"] = "Esc", ["space"] = "Space", ["enter"] = "Enter key", ["tab"] = "Tab",
            ["backquote"] = "`", ["quote"] = "'", ["semicolon"] = ";", ["comma"] = ",", ["period"] = ".", ["slash"] = "/",
            ["backslash"] = "\\", ["leftBracket"] = "[", ["rightBracket"] = "]", ["minus"] = "-", ["equals"] = "=",
            ["leftShift"] = "Left Shift", ["rightShift"] = "Right Shift", ["shift"] = "Shift", ["leftAlt"] = "Left Alt",
            ["rightAlt"] = "Right Alt", ["alt"] = "Alt", ["leftCtrl"] = "Ctrl", ["rightCtrl"] = "Ctrl", ["ctrl"] = "Ctrl",
            ["leftMeta"] = "Left System", ["rightMeta"] = "Right System", ["contextMenu"] = "Context Menu",
            ["backspace"] = "Backspace", ["pageDown"] = "Page Down", ["pageUp"] = "Page Up", ["home"] = "Home key",
            ["end"] = "End", ["insert"] = "Insert", ["delete"] = "Delete", ["capsLock"] = "Caps Lock",
            ["numLock"] = "Num Lock", ["printScreen"] = "Print Screen", ["scrollLock"] = "Scroll Lock",
            ["pause"] = "Pause/Break", ["numpadEnter"] = "Numpad Enter", ["numpadDivide"] = "Numpad /",
            ["numpadMultiply"] = "Numpad *", ["numpadPlus"] = "Numpad +", ["numpadMinus"] = "Numpad -",
            ["numpadPeriod"] = "Numpad .", ["numpadEquals"] = "Numpad =", ["numpad0"] = "Numpad 0",
            ["numpad1"] = "Numpad 1", ["numpad2"] = "Numpad 2", ["numpad3"] = "Numpad 3", ["numpad4"] = "Numpad 4",
            ["numpad5"] = "Numpad 5", ["numpad6"] = "Numpad 6", ["numpad7"] = "Numpad 7", ["numpad8"] = "Numpad 8",
            ["numpad9"] = "Numpad 9", ["mediaPlayPause"] = "MediaPlayPause", ["mediaRewind"] = "MediaRewind",
            ["mediaForward"] = "MediaForward"
        };

        public static bool IsGamepad(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            var layout = InputControlPath.TryGetDeviceLayout(path);
            // A path counts as gamepad when its device layout is Joystick or derives from Gamepad.
            // A path with no readable device layout is never a gamepad.
            return !string.IsNullOrEmpty(layout) && (layout == "Joystick" ||
                                                     InputSystem.IsFirstLayoutBasedOnSecond(layout, "Gamepad"));
        }

        public static bool MatchesDevice(InputBinding binding, bool gamepad)
        {
            var p = binding.effectivePath;
            if (string.IsNullOrEmpty(p)) return false;
            if (gamepad) return IsGamepad(p);
            // For keyboard/mouse mode only the Keyboard, Mouse and Pointer prefixes count, checked
            // case-insensitively. Any other device returns false.
            return p.StartsWith("<Keyboard>", System.StringComparison.OrdinalIgnoreCase) ||
                   p.StartsWith("<Mouse>", System.StringComparison.OrdinalIgnoreCase) ||
                   p.StartsWith("<Pointer>", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses effectivePath, so a rebinding override is named rather than the default path.
        /// </summary>
        public static string Text(InputAction action, int index)
        {
            var p = action.bindings[index].effectivePath;
            if (IsGamepad(p))
            {
                var gamepad = InputDeviceTracker.LastGamepad;
                if (TryButton(p, out var button))
                {
                    // A DualSense select button is named "Create" whenever the last gamepad's
                    // layout name contains "dualsense", in any case.
                    if (button == GamepadButtonHint.Select && gamepad != null &&
                        gamepad.layout.ToLowerInvariant().Contains("dualsense")) return "Create";
                    return GamepadFamilies.ShortName(button, GamepadFamilies.Of(gamepad));
                }
                // This strips everything up to the last '>' and any leading '/', so
                // "<Gamepad>/dpad/up" becomes "dpad/up".
                switch (p.Substring(p.LastIndexOf('>') + 1).TrimStart('/'))
                {
                    case "leftStick": return "Left stick";
                    case "rightStick": return "Right stick";
                    case "dpad/up": return "D-pad up";
                    case "dpad/down": return "D-pad down";
                    case "dpad/left": return "D-pad left";
                    case "dpad/right": return "D-pad right";
                }
                // This only resolves against the last used gamepad. If nothing is found, the path
                // falls through to the mouse and keyboard checks and finally to the binding
                // display string.
                var control = gamepad == null ? null : InputControlPath.TryFindControl(gamepad, p);
                if (control != null) return control.displayName;
            }
            if (p == "<Mouse>/leftButton") return "Left click";
            if (p == "<Mouse>/rightButton") return "Right click";
            if (p == "<Mouse>/middleButton") return "Middle button";
            if (p == "<Mouse>/delta") return "Move mouse";
            switch (p)
            {
                case "<Keyboard>/upArrow": return "Up arrow";
                case "<Keyboard>/downArrow": return "Down arrow";
                case "<Keyboard>/leftArrow": return "Left arrow";
                case "<Keyboard>/rightArrow": return "Right arrow";
                case "<Keyboard>/space": return "Space";
                case "<Keyboard>/home": return "Home key";
                case "<Keyboard>/rightCtrl":
                case "<Keyboard>/ctrl":
                case "<Keyboard>/leftCtrl": return "Ctrl";
                case "<Keyboard>/escape": return "Esc";
            }
            if (p != null && p.StartsWith("<Keyboard>/", System.StringComparison.OrdinalIgnoreCase) &&
                KeyboardNames.TryGetValue(p.Substring("<Keyboard>/".Length), out var name)) return name;
            // This is the final fallback. An empty display string shows as "Unbound".
            var display = action.GetBindingDisplayString(index);
            return string.IsNullOrEmpty(display) ? "Unbound" : display;
        }

        public static VisualElement Glyph(InputAction action, int index)
        {
            var binding = action.bindings[index];
            // Recognised gamepad buttons get a GamepadGlyph styled for the last gamepad's family.
            // Everything else becomes a text label.
            if (IsGamepad(binding.effectivePath) && TryButton(binding.effectivePath, out var button))
                return new GamepadGlyph(button, GamepadFamilies.Of(InputDeviceTracker.LastGamepad));
            var text = Text(action, index);
            // Only the glyph shows "Mouse 1" and "Mouse 2". Text still returns "Left click" and
            // "Right click" for these paths.
            if (binding.effectivePath == "<Mouse>/leftButton") text = "Mouse 1";
            if (binding.effectivePath == "<Mouse>/rightButton") text = "Mouse 2";
            var label = new Label(text) { pickingMode = PickingMode.Ignore };
            Common.KeyText.Bind(label, text);
            label.AddToClassList("mm-key");
            return label;
        }

        /// <summary>
        /// Falls back to a null action, which shows "Unbound", when there is no SettingsService or
        /// no action by that name. The false argument stops FindAction from throwing.
        /// </summary>
        public static VisualElement ActionGlyph(string actionName)
        {
            return ActionGlyph(SettingsService.Instance != null
                ? SettingsService.Instance.InputActions?.FindAction(actionName, false)
                : null, InputDeviceTracker.UsingGamepad);
        }

        /// <summary>
        /// Returns a box holding the first composite or plain binding that matches the device, in
        /// binding order. If nothing matches, the box holds an "Unbound" label.
        /// </summary>
        public static VisualElement ActionGlyph(InputAction action, bool gamepad)
        {
            var box = new VisualElement { pickingMode = PickingMode.Ignore };
            box.AddToClassList("binding-command");
            if (action != null)
            {
                for (var i = 0; i < action.bindings.Count; i++)
                {
                    var binding = action.bindings[i];
                    if (binding.isComposite)
                    {
                        // Composite parts directly follow their composite entry, so partEnd is the
                        // index just past the last part.
                        var partEnd = i + 1;
                        while (partEnd < action.bindings.Count && action.bindings[partEnd].isPartOfComposite)
                            partEnd++;
                        var ownsMatch = false;
                        // The composite is shown if any of its parts matches the device, even if
                        // other parts are for another device.
                        for (var part = i + 1; part < partEnd; part++) ownsMatch |= MatchesDevice(action.bindings[part], gamepad);
                        if (ownsMatch)
                        {
                            var vector = binding.path.StartsWith("2DVector", System.StringComparison.OrdinalIgnoreCase);
                            var labels = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                            var parts = new List<int>();
                            for (var part = i + 1; part < partEnd; part++)
                            {
                                var child = action.bindings[part];
                                if (!MatchesDevice(child, gamepad)) continue;
                                // In a 2D vector, only the first matching binding for each
                                // direction name is kept, so a duplicate direction is skipped.
                                if (vector && !labels.Add(child.name)) continue;
                                parts.Add(part);
                            }
                            if (vector)
                            {
                                // Directions are ordered up, left, down, right. A part name not in
                                // this list gets index -1 and sorts first.
                                var order = new[] { "up", "left", "down", "right" };
                                parts.Sort((a, b) => System.Array.IndexOf(order, action.bindings[a].name.ToLowerInvariant())
                                    .CompareTo(System.Array.IndexOf(order, action.bindings[b].name.ToLowerInvariant())));
                            }
                            foreach (var part in parts)
                            {
                                // Non-vector composites, such as a modifier plus a key, are joined
                                // with "+" labels, and the first part has none before it.
                                if (box.childCount > 0 && !vector) box.Add(new Label("+"));
                                box.Add(Glyph(action, part));
                            }
                            return box;
                        }
                        // This jumps past the composite's parts. The loop's i++ then lands on the
                        // first binding after them.
                        i = partEnd - 1;
                        continue;
                    }
                    // Lone parts are skipped here because they are only shown through their
                    // composite.
                    if (binding.isPartOfComposite || !MatchesDevice(binding, gamepad)) continue;
                    box.Add(Glyph(action, i));
                    return box;
                }
            }
            box.Add(new Label("Unbound"));
            return box;
        }

        /// <summary>
        /// Only the segment after the last '/' is compared, so the device prefix does not affect
        /// the match.
        /// </summary>
        private static bool TryButton(string path, out GamepadButtonHint button)
        {
            switch (path.Substring(path.LastIndexOf('/') + 1))
            {
                case "buttonSouth": button = GamepadButtonHint.Cross; return true;
                case "buttonEast": button = GamepadButtonHint.Circle; return true;
                case "buttonWest": button = GamepadButtonHint.Square; return true;
                case "buttonNorth": button = GamepadButtonHint.Triangle; return true;
                case "leftShoulder": button = GamepadButtonHint.Left1; return true;
                case "rightShoulder": button = GamepadButtonHint.Right1; return true;
                case "leftTrigger": button = GamepadButtonHint.Left2; return true;
                case "rightTrigger": button = GamepadButtonHint.Right2; return true;
                case "leftStickPress": button = GamepadButtonHint.Left3; return true;
                case "rightStickPress": button = GamepadButtonHint.Right3; return true;
                case "start": button = GamepadButtonHint.Options; return true;
                case "select": button = GamepadButtonHint.Select; return true;
                default: button = default; return false;
            }
        }
    }
}
