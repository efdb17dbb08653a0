/*
 * Shows a death screen for a place name, with respawn and menu callbacks returning bool.
 */
using System;

namespace Assets.Project.Player.Scripts.Stats
{
    public interface IDeathScreen
    {
        void Show(string place, Func<bool> onRespawn, Func<bool> onMenu);
    }
}
