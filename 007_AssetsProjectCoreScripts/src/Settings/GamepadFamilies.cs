/*
 * Sorts a gamepad into a family from its Unity type and its layout, manufacturer and product
 * strings. The family then picks the name shown for each abstract button position. GamepadGlyph
 * paints one such button, either as a coloured disc or as a text key, and GamepadHintBar lays out
 * a fixed row of glyph-plus-label slots under a pointer-transparent root. The owner of the bar
 * calls SetFamily when the device family changes, Set for each button's hint text, and Show or
 * Hide for the whole bar. ShortName also reads InputDeviceTracker.LastGamepad, so one label
 * depends on the most recently tracked pad rather than on its arguments.
 */
using Assets.Project.Core.Scripts.Localization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.DualShock;
using UnityEngine.UIElements;

namespace Assets.Project.Core.Scripts.Settings
{
    /// <summary>
    /// Which family a gamepad belongs to. Decides the GLYPH and the
    /// LABEL of a hint - the same button reads "Cross" on DualSense, "A" on an Xbox pad, and "B"
    /// on a Switch pad, where it is physically in the bottom position on all three.
    /// </summary>
    public static class GamepadFamilies
    {
        /// <summary>
        /// The order of the checks matters: PlayStation runs first, then Nintendo, then Xbox, so a
        /// description containing both "dualshock" and "xbox" counts as PlayStation. A null pad, or
        /// one that matches nothing, is Generic.
        /// </summary>
        public static GamepadFamily Of(Gamepad gamepad)
        {
            if (gamepad == null)
            {
                return GamepadFamily.Generic;
            }

            // DualSenseGamepadHID derives from DualShockGamepad, so this catches the
            // PlayStation pads Unity ships native support for.
            if (gamepad is DualShockGamepad)
            {
                return GamepadFamily.PlayStation;
            }

            // Layout, manufacturer and product are joined and lowercased so one substring test
            // covers all three. For example, a pad whose manufacturer mentions Nintendo matches
            // even when its product name does not.
            string layout = (gamepad.layout + " " + gamepad.description.manufacturer + " " +
                             gamepad.description.product).ToLowerInvariant();
            if (layout.Contains("dualsense") || layout.Contains("dualshock"))
            {
                return GamepadFamily.PlayStation;
            }

            if (layout.Contains("switch") || layout.Contains("nintendo"))
            {
                return GamepadFamily.Nintendo;
            }

            // Layouts derived from XInputController count as Xbox even when none of the name
            // strings mention it.
            if (InputSystem.IsFirstLayoutBasedOnSecond(gamepad.layout, "XInputController") ||
                layout.Contains("xbox") || layout.Contains("xinput"))
            {
                return GamepadFamily.Xbox;
            }

            return GamepadFamily.Generic;
        }

        /// <summary>
        /// Unlike Of, the DualSense/DualShock test here looks only at layout and product. A pad
        /// that is PlayStation by type but lacks both words in those strings falls through to the
        /// plain "PlayStation" label.
        /// </summary>
        public static string DeviceName(Gamepad gamepad)
        {
            if (gamepad == null)
            {
                return "Controller";
            }

            string layout = (gamepad.layout + " " + gamepad.description.product).ToLowerInvariant();
            if (layout.Contains("dualsense"))
            {
                return "PlayStation · DualSense";
            }

            if (layout.Contains("dualshock"))
            {
                return "PlayStation · DualShock 4";
            }

            switch (Of(gamepad))
            {
                case GamepadFamily.Xbox:
                    return "Xbox / XInput";
                case GamepadFamily.Nintendo:
                    return "Nintendo Switch";
                case GamepadFamily.PlayStation:
                    return "PlayStation";
                default:
                    // A Generic pad shows its own product name when it has one. Otherwise it shows
                    // a phrase saying buttons are named by position.
                    return string.IsNullOrEmpty(gamepad.description.product)
                        ? "Controller · buttons by position"
                        : gamepad.description.product;
            }
        }

        /// <summary>
        /// Each ternary tries PlayStation, then Nintendo, then Generic, and the last value goes to
        /// Xbox. Switch swaps the letters on the bottom and right buttons (South reads B, East
        /// reads A), and Generic names buttons by position rather than by letter.
        /// </summary>
        public static string ShortName(GamepadButtonHint button, GamepadFamily family)
        {
            bool isPs = family == GamepadFamily.PlayStation;
            bool isSwitch = family == GamepadFamily.Nintendo;
            bool isGeneric = family == GamepadFamily.Generic;

            switch (button)
            {
                case GamepadButtonHint.South:
                    return isPs ? "Cross" : isSwitch ? "B" : isGeneric ? "Bottom" : "A";
                case GamepadButtonHint.East:
                    return isPs ? "Circle" : isSwitch ? "A" : isGeneric ? "Right" : "B";
                case GamepadButtonHint.West:
                    return isPs ? "Square" : isSwitch ? "Y" : isGeneric ? "Left" : "X";
                case GamepadButtonHint.North:
                    return isPs ? "Triangle" : isSwitch ? "X" : isGeneric ? "Top" : "Y";
                case GamepadButtonHint.Shoulders:
                    return isPs ? "L1/R1" : isSwitch ? "L/R" : isGeneric ? "Bumpers" : "LB/RB";
                case GamepadButtonHint.LeftShoulder:
                    return isPs ? "L1" : isSwitch ? "L" : isGeneric ? "L Bumper" : "LB";
                case GamepadButtonHint.RightShoulder:
                    return isPs ? "R1" : isSwitch ? "R" : isGeneric ? "R Bumper" : "RB";
                case GamepadButtonHint.LeftTrigger:
                    return isPs ? "L2" : isSwitch ? "ZL" : isGeneric ? "L Trigger" : "LT";
                case GamepadButtonHint.RightTrigger:
                    return isPs ? "R2" : isSwitch ? "ZR" : isGeneric ? "R Trigger" : "RT";
                // Only PlayStation renames the stick clicks; every other family uses the same
                // words.
                case GamepadButtonHint.LeftStick:
                    return isPs ? "L3" : "L Stick";
                case GamepadButtonHint.RightStick:
                    return isPs ? "R3" : "R Stick";
                case GamepadButtonHint.Select:
                    // The choice reads InputDeviceTracker.LastGamepad rather than a parameter, so
                    // it follows the most recently tracked pad. With no tracked pad it falls back
                    // to Share.
                    if (isPs)
                    {
                        // The back button is the Create button on DualSense, Share on DualShock.
                        return InputDeviceTracker.LastGamepad != null &&
                               InputDeviceTracker.LastGamepad.layout.ToLowerInvariant().Contains("dualsense")
                            ? "Create"
                            : "Share";
                    }

                    return isSwitch ? "−" : isGeneric ? "Select" : "View";
                case GamepadButtonHint.Start:
                    return isPs ? "Options" : isSwitch ? "+" : isGeneric ? "Start" : "Menu";
                default:
                    // Any other hint value yields an empty name, which leaves a glyph label blank.
                    return string.Empty;
            }
        }
    }

    /// <summary>
    /// A controller button drawn with the vector painter rather than a glyph font: face buttons
    /// are painted as discs (with the PlayStation symbols drawn in), other buttons show a label.
    /// </summary>
    public class GamepadGlyph : VisualElement
    {
        /// <summary>
        /// USS class names: every glyph carries the base class plus one of FaceClass or KeyClass,
        /// toggled in Set.
        /// </summary>
        public const string UssClass = "gamepad-glyph";
        public const string FaceClass = "gamepad-glyph--face";
        public const string KeyClass = "gamepad-glyph--key";

        /// <summary>
        /// Ink fills PlayStation discs and colours letters on coloured discs. Cream colours every
        /// other label and tints the default rim.
        /// </summary>
        private static readonly Color Ink = new Color32(18, 13, 9, 255);
        private static readonly Color Cream = new Color32(245, 230, 196, 255);
        private readonly Label _label;
        private GamepadButtonHint _button;
        private GamepadFamily _family;

        /// <summary>The button this glyph currently depicts.</summary>
        public GamepadButtonHint ReplayButton => _button;

        /// <summary>The family this glyph currently draws for.</summary>
        public GamepadFamily ReplayFamily => _family;

        /// <summary>
        /// Picking is ignored on both the element and its label, so the glyph never takes pointer
        /// input. Draw is registered before Set, so the repaint Set requests already paints the
        /// chosen button.
        /// </summary>
        public GamepadGlyph(GamepadButtonHint button, GamepadFamily family)
        {
            AddToClassList(UssClass);
            pickingMode = PickingMode.Ignore;
            _label = new Label {pickingMode = PickingMode.Ignore};
            _label.AddToClassList("gamepad-glyph__label");
            Add(_label);
            generateVisualContent += Draw;
            Set(button, family);
        }

        public void Set(GamepadButtonHint button, GamepadFamily family)
        {
            _button = button;
            _family = family;
            // Face styling needs both a face button and a known family. Generic face buttons
            // render as keys with their positional word, such as "Bottom".
            bool face = IsFace(button) && family != GamepadFamily.Generic;
            EnableInClassList(FaceClass, face);
            EnableInClassList(KeyClass, !face);
            // PlayStation face buttons get no text because DrawSymbol paints the symbol. Xbox and
            // Nintendo faces show their letter in Ink on the coloured disc, and keys show their
            // short name in Cream.
            _label.text = face ? (family == GamepadFamily.PlayStation ? string.Empty : GamepadFamilies.ShortName(button, family)) :
                GamepadFamilies.ShortName(button, family);
            _label.style.color = face && family != GamepadFamily.PlayStation ? Ink : Cream;
            // Queues a new generateVisualContent pass so Draw picks up the new button and family.
            MarkDirtyRepaint();
        }

        private static bool IsFace(GamepadButtonHint button)
        {
            return button == GamepadButtonHint.South || button == GamepadButtonHint.East ||
                   button == GamepadButtonHint.West || button == GamepadButtonHint.North;
        }

        /// <summary>
        /// Only face buttons of non-Generic families reach this method, and the default branch
        /// covers North. Nintendo shares the Xbox colours because it falls through to the second
        /// switch.
        /// </summary>
        private static Color FaceColor(GamepadButtonHint button, GamepadFamily family)
        {
            // PlayStation face buttons are the colour itself (cross blue etc.); Xbox letters are
            // green/red/blue/yellow.
            if (family == GamepadFamily.PlayStation)
            {
                switch (button)
                {
                    case GamepadButtonHint.South: return new Color32(132, 160, 230, 255); // cross blue
                    case GamepadButtonHint.East: return new Color32(232, 104, 98, 255);   // circle red
                    case GamepadButtonHint.West: return new Color32(222, 140, 200, 255);  // square pink
                    default: return new Color32(96, 200, 164, 255);                       // triangle green
                }
            }

            switch (button)
            {
                case GamepadButtonHint.South: return new Color32(122, 184, 72, 255);  // A green
                case GamepadButtonHint.East: return new Color32(214, 84, 66, 255);    // B red
                case GamepadButtonHint.West: return new Color32(74, 136, 214, 255);   // X blue
                default: return new Color32(236, 190, 52, 255);                       // Y yellow
            }
        }

        private void Draw(MeshGenerationContext context)
        {
            // This mirrors the face test in Set, so a disc is drawn exactly when the face class is
            // on.
            if (!IsFace(_button) || _family == GamepadFamily.Generic)
            {
                return; // Label-only: bumpers, triggers, sticks, Select, Start
            }

            Rect r = contentRect;
            // The disc fits the shorter side. A 24×20 content rect gives d = 20 and radius 9,
            // leaving a pixel of margin for the 1.5-wide rim.
            float d = Mathf.Min(r.width, r.height);
            if (d <= 0f)
            {
                return; // Not laid out yet
            }

            Vector2 c = r.center;
            float radius = d * 0.5f - 1f;
            Painter2D p = context.painter2D;
            // PlayStation discs are dark with a coloured symbol on top. Other families fill the
            // disc with the button colour and show the letter through the label.
            p.fillColor = _family == GamepadFamily.PlayStation ? Ink : FaceColor(_button, _family);
            p.BeginPath();
            p.Arc(c, radius, Angle.Degrees(0f), Angle.Degrees(360f));
            p.ClosePath();
            p.Fill();
            p.lineWidth = 1.5f;
            // A rim, so a button the same colour as the panel still reads as a button.
            p.strokeColor = _family == GamepadFamily.Nintendo
                ? new Color(0f, 0f, 0f, 0.35f)
                : new Color(Cream.r, Cream.g, Cream.b, 0.55f);
            p.BeginPath();
            p.Arc(c, radius, Angle.Degrees(0f), Angle.Degrees(360f));
            p.ClosePath();
            p.Stroke();

            if (_family == GamepadFamily.PlayStation)
            {
                // The symbol's half-size is just under half the disc radius: radius 9 gives about
                // 4.3.
                DrawSymbol(p, c, radius * 0.48f);
            }
        }

        /// The four PlayStation face symbols, drawn in the button's own colour:
        /// ✕ cross, ○ circle, □ square, △ triangle.
        private void DrawSymbol(Painter2D painter, Vector2 c, float r)
        {
            // The stroke uses the same colour FaceColor gives this button, with round caps and
            // joins.
            painter.strokeColor = FaceColor(_button, _family);
            painter.lineWidth = 2f;
            painter.lineCap = LineCap.Round;
            painter.lineJoin = LineJoin.Round;
            painter.BeginPath();
            switch (_button)
            {
                case GamepadButtonHint.South: // Cross
                    // Both strokes of the cross are subpaths of one path, split by MoveTo and
                    // stroked together at the end.
                    painter.MoveTo(c + new Vector2(-r, -r));
                    painter.LineTo(c + new Vector2(r, r));
                    painter.MoveTo(c + new Vector2(r, -r));
                    painter.LineTo(c + new Vector2(-r, r));
                    break;
                case GamepadButtonHint.East: // Circle
                    painter.Arc(c, r, Angle.Degrees(0f), Angle.Degrees(360f));
                    painter.ClosePath();
                    break;
                case GamepadButtonHint.West: // Square
                    painter.MoveTo(c + new Vector2(-r, -r));
                    painter.LineTo(c + new Vector2(r, -r));
                    painter.LineTo(c + new Vector2(r, r));
                    painter.LineTo(c + new Vector2(-r, r));
                    painter.ClosePath();
                    break;
                default: // Triangle
                    // Element space grows downward in y, so the negative offset puts the apex on
                    // top and the base sits below the centre.
                    painter.MoveTo(c + new Vector2(0f, -r * 1.05f));
                    painter.LineTo(c + new Vector2(r * 1.1f, r * 0.85f));
                    painter.LineTo(c + new Vector2(-r * 1.1f, r * 0.85f));
                    painter.ClosePath();
                    break;
            }

            painter.Stroke();
        }
    }

    /// <summary>
    /// The bottom-corner gamepad action prompt, pointer-transparent. Whoever owns the focus -
    /// a dialog, a menu, or nothing - supplies the hint text.
    /// </summary>
    public class GamepadHintBar
    {
        /// <summary>Slot order of the hints.</summary>
        private static readonly GamepadButtonHint[] Order = new[]
        {
            GamepadButtonHint.South, GamepadButtonHint.West, GamepadButtonHint.North,
            GamepadButtonHint.RightTrigger, GamepadButtonHint.Shoulders,
            GamepadButtonHint.LeftTrigger, GamepadButtonHint.LeftStick,
            GamepadButtonHint.RightStick, GamepadButtonHint.East
        };

        /// <summary>
        /// This starts at the enum's default value and only SetFamily changes it.
        /// </summary>
        private GamepadFamily _family;

        /// <summary>The element to add to whatever owns the screen.</summary>
        public VisualElement Root { get; }

        /// <summary>
        /// Holds one slot per entry of Order, keyed by button. Each slot keeps its row element,
        /// glyph and label so Set and SetFamily can update them directly.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<GamepadButtonHint,
            (VisualElement entry, GamepadGlyph glyph, Label label)> _entries = new();

        public GamepadHintBar()
        {
            // The root and every slot start hidden. Nothing shows until Show is called, and a slot
            // stays hidden until Set gives it non-empty text.
            Root = new VisualElement {name = "GamepadHints", pickingMode = PickingMode.Ignore};
            Root.AddToClassList("gamepad-hints");
            Root.style.display = DisplayStyle.None;
            var bar = new VisualElement {pickingMode = PickingMode.Ignore};
            bar.AddToClassList("gamepad-hints__bar");
            Root.Add(bar);
            foreach (GamepadButtonHint button in Order)
            {
                var entry = new VisualElement {pickingMode = PickingMode.Ignore};
                entry.AddToClassList("gamepad-hint");
                // Glyphs are built with _family's initial value, and SetFamily later redraws them
                // for another family.
                var glyph = new GamepadGlyph(button, _family);
                entry.Add(glyph);
                var label = new Label {pickingMode = PickingMode.Ignore};
                label.AddToClassList("gamepad-hint__label");
                entry.Add(label);
                entry.style.display = DisplayStyle.None;
                bar.Add(entry);
                _entries[button] = (entry, glyph, label);
            }
        }

        /// <summary>Re-family every glyph (call when the device family changes).</summary>
        public void SetFamily(GamepadFamily family)
        {
            // A call with the current family does nothing, so passing the family on every device
            // event costs no redraws.
            if (family == _family)
            {
                return; 
            }

            _family = family;
            foreach (var pair in _entries)
            {
                pair.Value.glyph.Set(pair.Key, family);
            }
        }

        /// <summary>Set one slot's label. Empty hides its slot.</summary>
        public void Set(GamepadButtonHint button, string text)
        {
            // Buttons missing from Order, such as Start or Select, have no slot and are ignored.
            if (!_entries.TryGetValue(button, out var view))
            {
                return; // No slot for this button
            }

            // The emptiness test below runs on Loc.T's result, not on the raw text passed in.
            text = Loc.T(text);
            bool empty = string.IsNullOrEmpty(text);
            // On empty text the old label stays and only the slot is hidden. Otherwise text and
            // display are written only when they differ from the current values.
            if (!empty && view.label.text != text)
            {
                view.label.text = text;
            }

            DisplayStyle display = empty ? DisplayStyle.None : DisplayStyle.Flex;
            if (view.entry.style.display != display)
            {
                view.entry.style.display = display;
            }
        }

        public void Show()
        {
            // Only the root's display changes, so each slot keeps its own shown or hidden state
            // across Hide and Show.
            Root.style.display = DisplayStyle.Flex;
        }

        public void Hide()
        {
            Root.style.display = DisplayStyle.None;
        }
    }
}
