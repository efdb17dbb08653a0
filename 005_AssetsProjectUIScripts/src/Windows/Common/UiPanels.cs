namespace Assets.Project.UI.Scripts.Windows.Common;

using UnityEngine;
using UnityEngine.UIElements;

/// <summary>Locating the game's own UI document.</summary>
public static class UiPanels
{
    /// <summary>
    /// The game's screen panel settings, preferring the inventory's - null when no screen panel is loaded.
    /// </summary>
    public static PanelSettings Screen()
    {
        // The inventory's document is tried first, so the choice does not hang on search order
        // when several screen panels exist.
        PanelSettings inventory = Object.FindAnyObjectByType<Assets.Project.UI.Scripts.Windows.Inventory.InventoryUI>()?.GetComponent<UIDocument>()?.panelSettings;

        if (IsScreen(inventory))
        {
            return inventory;
        }

        // The search is unsorted, so with several screen panels any of them may be returned.
        foreach (UIDocument document in Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
        {
            if (IsScreen(document.panelSettings))
            {
                return document.panelSettings;
            }
        }

        return null;
    }

    /// <summary>A screen panel renders as a screen-space overlay; a world panel does not.</summary>
    private static bool IsScreen(PanelSettings panel)
    {
        // World-space documents are never returned.
        return panel != null && panel.renderMode == PanelRenderMode.ScreenSpaceOverlay;
    }
}
