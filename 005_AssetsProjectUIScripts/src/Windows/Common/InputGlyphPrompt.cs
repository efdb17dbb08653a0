/*
 * Translates a source string and splits it at its first "{0}", adding a label before and after a
 * glyph built by the supplied factory. The content is rebuilt on construction, on each attach to a
 * panel, on a language change, on a device change, and when action bindings change. Detaching
 * removes all three subscriptions, so a removed prompt stops rebuilding.
 */
namespace Assets.Project.UI.Scripts.Windows.Common;

using Assets.Project.Core.Scripts.Localization;
using Assets.Project.Core.Scripts.Settings;
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>A translated prompt with one glyph in place of its {0} token.</summary>
public sealed class InputGlyphPrompt : VisualElement
{
    private readonly string source;

    private readonly Func<VisualElement> glyph;

    public InputGlyphPrompt(string source, Func<VisualElement> glyph)
    {
        this.source = source;
        this.glyph = glyph;

        pickingMode = PickingMode.Ignore;
        AddToClassList("input-glyph-prompt");

        RegisterCallback<AttachToPanelEvent>(_ =>
        {
            InputDeviceTracker.Changed += OnDevice;
            Loc.Changed += Refresh;
            InputSystem.onActionChange += OnAction;
            Refresh();
        });
        RegisterCallback<DetachFromPanelEvent>(_ =>
        {
            InputDeviceTracker.Changed -= OnDevice;
            Loc.Changed -= Refresh;
            InputSystem.onActionChange -= OnAction;
        });

        Refresh();
    }

    private void OnDevice(bool _) => Refresh();

    private void OnAction(object _, InputActionChange change)
    {
        if (change == InputActionChange.BoundControlsChanged)
        {
            Refresh();
        }
    }

    public void Refresh()
    {
        // Each rebuild drops all children and calls the factory again, so it must return a new
        // element every time.
        Clear();

        string text = Loc.T(source);
        // Only the first token is replaced; any later "{0}" stays as literal text.
        int index = text.IndexOf("{0}", StringComparison.Ordinal);

        if (index < 0)
        {
            AddText(text);
            return;
        }

        // For "Press {0} to jump": "Press ", the glyph, then " to jump", since index + 3 skips the
        // token.
        AddText(text.Substring(0, index));
        Add(glyph());
        AddText(text.Substring(index + 3));
    }

    private void AddText(string text)
    {
        // A token at the very start or end would otherwise add an empty label.
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        Label label = new(text) { pickingMode = PickingMode.Ignore };
        label.AddToClassList("no-loc");
        Add(label);
    }
}
