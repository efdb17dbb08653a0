using UnityEngine;

namespace Assets.Project.Core.Scripts.Feedback
{
    /// <summary>The look of a floating text; the view maps each to its style class.</summary>
    public enum FloatingTextStyle
    {
        Damage,
        Crit,
        Counter,
        Xp,
        Level,
        Loot,
        Heal,
        Info,
        Parry,
        Danger,
        Lore,
        Poison,
        Posture,
        Frost,
        Pet,
        Block,
        Fatigue,
        GuardBreak,
        Grant,
        Magic,
        Notice,
        Passive,
        Telegraph,
        TimerWarning,
        Warning,

        Critical = Crit,
        Experience = Xp,
        Healing = Heal,
        Ailment = Poison,
        PostureBreak = Posture
    }

    /// <summary>The HUD that draws floating numbers and texts; see FloatingText.View.</summary>
    public interface IFloatingTextView
    {
        void ShowDamage(int amount, Vector3 worldPos, bool isCrit = false);
        void ShowText(string text, Vector3 worldPos, FloatingTextStyle style);
    }
}
