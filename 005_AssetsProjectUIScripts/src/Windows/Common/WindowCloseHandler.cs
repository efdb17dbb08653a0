namespace Assets.Project.UI.Scripts.Windows.Common;

using UnityEngine;
using UnityEngine.UIElements;
using Assets.Project.Items.Scripts;
using Assets.Project.UI.Scripts.Windows.Inventory;

/// <summary>
/// Closes a window: its container or panel, the inventory when no container is left open, and notifies UIManager.
/// </summary>
public class WindowCloseHandler : MonoBehaviour
{
    [SerializeField]
    private bool closeInventoryUIWhenNoContainers = true;

    private VisualElement windowPanel;

    public void CloseWindow()
    {
        // For container panels, close the container via InventoryManager
        ContainerPanel containerPanel = GetComponent<ContainerPanel>();

        // A ContainerPanel with no Container falls through to hiding the window panel.
        if (containerPanel != null && containerPanel.Container != null)
        {
            InventoryManager.Instance?.CloseContainer(containerPanel.Container);
        }
        else if (windowPanel != null)
        {
            // For other windows (npcs, shops, etc.), just hide the panel
            windowPanel.style.display = DisplayStyle.None;
        }

        // Also close the main inventory display if there are no more active containers
        if (closeInventoryUIWhenNoContainers && InventoryManager.Instance?.ActiveContainer == null)
        {
            // ActiveContainer is read after the close above, so closing the last container hides
            // the inventory; with no InventoryManager the check also passes.
            InventoryUI inventoryUI = Object.FindAnyObjectByType<InventoryUI>();
            if (inventoryUI != null)
            {
                inventoryUI.Hide();
            }
        }

        if (UIManager.Instance != null)
        {
            // Notified on every call, even when nothing was closed.
            UIManager.Instance.OnWindowClosed();
        }

        Debug.Log($"{gameObject.name}: Window closed, notified UIManager");
    }

    public void SetWindowPanel(VisualElement panel)
    {
        // Without a panel set, a non-container window only hides the inventory and notifies
        // UIManager.
        this.windowPanel = panel;
    }
}
