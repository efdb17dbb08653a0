namespace Assets.Project.UI.Scripts.Windows.Common;

using Assets.Project.Core.Scripts.Localization;
using Assets.Project.Core.Scripts.Settings;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// One hint entry: a gamepad glyph or cap and a keyboard cap, each with the label shown beside it.
/// </summary>
public readonly struct InputHint
{
    /// <summary>Null when the hint has no gamepad button glyph.</summary>
    public readonly GamepadButtonHint? Button;

    /// <summary>A cap shown for the gamepad when there is no button glyph.</summary>
    public readonly string PadKey;

    /// <summary>The label beside the gamepad glyph or cap.</summary>
    public readonly string PadText;

    /// <summary>The keyboard cap, e.g. Enter.</summary>
    public readonly string Key;

    /// <summary>The label beside the keyboard cap.</summary>
    public readonly string KeyText;

    private InputHint(GamepadButtonHint? button, string padKey, string padText, string key, string keyText)
    {
        this.Button = button;
        this.PadKey = padKey;
        this.PadText = padText;
        this.Key = key;
        this.KeyText = keyText;
    }

    /// <summary>
    /// The keyboard label defaults to the gamepad label, so one text serves both devices.
    /// </summary>
    public static InputHint Both(GamepadButtonHint button, string padText, string key, string keyText = null) => new(button, null, padText, key, keyText ?? padText);

    public static InputHint PadOnly(GamepadButtonHint button, string text) => new(button, null, text, null, null);

    public static InputHint KeyOnly(string key, string text) => new(null, null, null, key, text);

    /// <summary>
    /// Caps has no glyph: on a gamepad the PadKey string is drawn as a key cap instead.
    /// </summary>
    public static InputHint Caps(string padKey, string padText, string key, string keyText = null) => new(null, padKey, padText, key, keyText ?? padText);
}

/// <summary>Shows the gamepad glyph while the last input came from one, else the key cap; redraws on a switch.</summary>
public sealed class InputHintRow
{
    public VisualElement Root { get; }

    private readonly List<InputHint> hints = new();

    private bool renderedPad;

    private GamepadFamily renderedFamily;

    private bool rendered;

    public InputHintRow(VisualElement root = null)
    {
        Root = root ?? new VisualElement { name = "InputHints" };
        Root.pickingMode = PickingMode.Ignore;
        Root.AddToClassList("mm-hints");
        Root.AddToClassList("input-hints");

        // The row listens only while on a panel, so a row taken off screen stops redrawing on
        // device switches.
        Root.RegisterCallback<AttachToPanelEvent>(_ => InputDeviceTracker.Changed += OnDeviceChanged);
        Root.RegisterCallback<DetachFromPanelEvent>(_ => InputDeviceTracker.Changed -= OnDeviceChanged);

        // A root already on a panel gets no attach event for the callback registered above, so it
        // subscribes here.
        if (Root.panel != null)
        {
            InputDeviceTracker.Changed += OnDeviceChanged;
        }
    }

    /// <summary>The ordered entries the row draws; replaces what it shows.</summary>
    public void Show(params InputHint[] entries)
    {
        this.hints.Clear();

        if (entries != null)
        {
            this.hints.AddRange(entries);
        }

        Render(force: true);
    }

    public void Refresh() => Render(force: false);

    private void OnDeviceChanged(bool gamepad) => Render(force: false);

    private void Render(bool force)
    {
        // A gamepad counts only with a LastGamepad, since the glyph family is read from it.
        bool pad = InputDeviceTracker.UsingGamepad && InputDeviceTracker.LastGamepad != null;
        GamepadFamily family = pad ? GamepadFamilies.Of(InputDeviceTracker.LastGamepad) : GamepadFamily.Unknown;

        // A device event redraws only when the device kind or family changed; Show forces a redraw
        // because its entries changed.
        if (!force && rendered && pad == renderedPad && family == renderedFamily)
        {
            return;
        }

        rendered = true;
        renderedPad = pad;
        renderedFamily = family;

        Root.Clear();

        foreach (InputHint entry in hints)
        {
            // An entry with nothing for the current device is dropped: PadOnly hints vanish on
            // keyboard, KeyOnly hints on a gamepad.
            if (pad)
            {
                if (entry.Button != null)
                {
                    Add(new GamepadGlyph(entry.Button.Value, family), entry.PadText);
                }
                else if (!string.IsNullOrEmpty(entry.PadKey))
                {
                    Add(Cap(entry.PadKey), entry.PadText);
                }
            }
            else if (!string.IsNullOrEmpty(entry.Key))
            {
                Add(Cap(entry.Key), entry.KeyText);
            }
        }
    }

    private void Add(VisualElement glyph, string text)
    {
        VisualElement entry = new() { pickingMode = PickingMode.Ignore };
        entry.AddToClassList("input-hint");

        // Every part ignores picking, so hints never catch pointer events.
        glyph.pickingMode = PickingMode.Ignore;
        entry.Add(glyph);

        Label label = new(text) { pickingMode = PickingMode.Ignore };
        label.AddToClassList("mm-hint-label");
        entry.Add(label);

        Root.Add(entry);
    }

    private static Label Cap(string key)
    {
        Label cap = new(key) { pickingMode = PickingMode.Ignore };
        KeyText.Bind(cap, key);
        cap.AddToClassList("mm-key");

        return cap;
    }
}
