/*
 * Draws a small non-interactive glyph for one attack with Painter2D. The constructor stores the
 * attack and registers Draw as the element's repaint callback. Radial, shockwave, Whirlwind or
 * Cyclone attacks get two nested arcs, while any other attack, or a null one, gets three parallel
 * diagonal strokes; a filled centre dot is drawn in both cases.
 */
using Assets.Project.Core.Scripts.Combat;
using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.Windows.Inventory
{
    /// <summary>
    /// Small primitive motion glyph for a combo link.
    /// </summary>
    internal sealed class ComboDiagram : VisualElement
    {
        private readonly AttackData attack;

        public ComboDiagram(AttackData data)
        {
            attack = data;
            AddToClassList("combo-diagram");
            // Ignoring picking lets pointer events reach the elements underneath.
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        private void Draw(MeshGenerationContext context)
        {
            var painter = context.painter2D;
            var center = contentRect.center;
            var radius = Mathf.Min(contentRect.width, contentRect.height) * 0.35f;
            // Radius is 35% of the shorter content side, so an unsized element gets 0 and draws
            // nothing, not even the dot.
            if (radius <= 0f) return;
            painter.strokeColor = new Color32(230, 182, 89, 255);
            painter.lineWidth = 3f;
            painter.lineCap = LineCap.Round;
            if (attack != null && (attack.radial || attack.finalShockwave ||
                                   attack.effect == AttackEffect.Whirlwind ||
                                   attack.effect == AttackEffect.Cyclone))
            {
                for (var i = 0; i < 2; i++)
                {
                    painter.BeginPath();
                    // For example, i=0 draws the full radius from -120° to 170°, and i=1 draws
                    // 0.65 of the radius from -80° to 210°.
                    painter.Arc(center, radius * (1f - i * 0.35f),
                        Angle.Degrees(-120 + i * 40), Angle.Degrees(170 + i * 40));
                    painter.Stroke();
                }
            }
            else
            {
                for (var i = 0; i < 3; i++)
                {
                    // The strokes start at the left edge with y offsets of 0.65r, 0.15r and
                    // -0.35r, and each rises by r over 1.6r.
                    var start = center + new Vector2(-radius, radius * (0.65f - i * 0.5f));
                    painter.BeginPath();
                    painter.MoveTo(start);
                    painter.LineTo(start + new Vector2(radius * 1.6f, -radius));
                    painter.Stroke();
                }
            }

            painter.fillColor = new Color32(245, 230, 196, 255);
            painter.BeginPath();
            painter.Arc(center, 3f, Angle.Degrees(0), Angle.Degrees(360));
            painter.ClosePath();
            painter.Fill();
        }
    }
}
