/*
 * Replaces a button's text with a row holding a glyph element and a label, and keeps the glyph
 * matched to the current input device. Refresh reads the device tracker, returns early when the
 * gamepad flag and gamepad family match the last draw, and otherwise rebuilds the glyph. It runs
 * at construction and again each time the button joins a panel; later device switches are only
 * picked up when a caller invokes Refresh.
 */
namespace Assets.Project.UI.Scripts.Windows.Common;

using Assets.Project.Core.Scripts.Localization;
using Assets.Project.Core.Scripts.Settings;
using UnityEngine.UIElements;

/// <summary>A one-button prompt inside a button: a gamepad glyph, shown only while a gamepad is in use, before its label.</summary>
public sealed class ButtonInputHint
{
    private readonly VisualElement glyph;

    private readonly Label label;

    private readonly GamepadButtonHint button;

    private bool rendered;

    private bool pad;

    private GamepadFamily family;

    public ButtonInputHint(Button target, GamepadButtonHint button, string text)
    {
        this.button = button;

        // The button's own text is emptied so only the row's label shows text; later changes must
        // go through SetText.
        target.text = "";

        VisualElement row = new() { pickingMode = PickingMode.Ignore };
        row.AddToClassList("button-input-row");

        glyph = new VisualElement { pickingMode = PickingMode.Ignore };
        glyph.AddToClassList("button-input-glyph");

        label = new Label(text) { pickingMode = PickingMode.Ignore };
        label.AddToClassList("button-input-label");

        row.Add(glyph);
        row.Add(label);
        target.Add(row);

        // Catches a device switch made while the button was off a panel; the cached state makes
        // this a no-op otherwise.
        target.RegisterCallback<AttachToPanelEvent>(_ => Refresh());

        Refresh();
    }

    public void SetText(string text) => label.text = text;

    public void Refresh()
    {
        bool usePad = InputDeviceTracker.UsingGamepad && InputDeviceTracker.LastGamepad != null;
        GamepadFamily currentFamily = usePad ? GamepadFamilies.Of(InputDeviceTracker.LastGamepad) : GamepadFamily.Unknown;

        // The rendered flag forces the first call to draw even if the default cached values happen
        // to match.
        if (rendered && usePad == pad && currentFamily == family)
        {
            return;
        }

        rendered = true;
        pad = usePad;
        family = currentFamily;

        glyph.Clear();
        // Without a gamepad the glyph is hidden, leaving only the label.
        glyph.style.display = pad ? DisplayStyle.Flex : DisplayStyle.None;

        if (!pad)
        {
            return;
        }

        // Stick presses, the left trigger and the west button are drawn as text caps.
        if (button == GamepadButtonHint.LeftStick || button == GamepadButtonHint.RightStick ||
            button == GamepadButtonHint.LeftTrigger || button == GamepadButtonHint.West)
        {
            // Only the left stick gets "L"; the right stick gets "R", and for the trigger and the
            // west button the value goes unused.
            string side = button == GamepadButtonHint.LeftStick ? "L" : "R";

            // For example, the right stick shows "R3" on a PlayStation pad and "RS" elsewhere; the
            // left trigger shows "L2", "ZL" or "LT".
            string shown = button == GamepadButtonHint.West
                ? GamepadFamilies.ShortName(button, family)
                : button == GamepadButtonHint.LeftTrigger
                    ? (family == GamepadFamily.PlayStation ? "L2" : family == GamepadFamily.Switch ? "ZL" : "LT")
                    : (family == GamepadFamily.PlayStation ? $"{side}3" : $"{side}S");

            Label cap = new(shown) { pickingMode = PickingMode.Ignore };
            cap.AddToClassList("mm-key");
            cap.AddToClassList("no-loc");
            glyph.Add(cap);

            return;
        }

        // Every other button is drawn by GamepadGlyph for the current family.
        glyph.Add(new GamepadGlyph(button, family) { pickingMode = PickingMode.Ignore });
    }
}
