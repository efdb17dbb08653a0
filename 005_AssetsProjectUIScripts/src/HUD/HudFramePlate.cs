/*
 * Draws a slanted brass-framed plate onto the element's own mesh whenever the element repaints.
 * Draw finds the content rect, and the local Shape function builds the parallelogram path for a
 * given inset. The layers are painted in order, each on top of the last: the dark fill, a faint
 * bevel band along the top, a 2-pixel brass outline, and a dimmer 1-pixel rule further inside.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Assets.Project.UI.Scripts.Menus;

namespace Assets.Project.UI.Scripts.HUD
{
    // The pause-menu plate language in one reusable shape: a slanted dark
    // panel with a beveled highlight, a brass frame and a faint inner rule.
    [UxmlElement]
    public partial class HudFramePlate : VisualElement
    {
        /// <summary>
        /// Horizontal distance, in pixels, by which the bottom-right corner sits left of the
        /// top-right corner across the full rect height.
        /// </summary>
        [UxmlAttribute]
        public float slant = 30f;

        public HudFramePlate()
        {
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        void Draw(MeshGenerationContext context)
        {
            var rect = contentRect;
            // The plate must be wider than the slant, or the slanted edge would cross the left
            // edge.
            if (rect.width <= slant || rect.height <= 0)
                return;

            var painter = context.painter2D;

            // A parallelogram inset from the element bounds by `inset`.
            void Shape(float inset)
            {
                var top = rect.yMin + inset;
                var bottom = rect.yMax - inset;
                var left = rect.xMin + inset;
                // The right side is pulled in 1.5 times the inset, against 1 times on the other
                // three sides.
                var right = rect.xMax - inset * 1.5f;
                // The drop is scaled by the inset height so inner and outer shapes share one
                // slope; for example, height 60, slant 30 and inset 4.5 give 30 * 51 / 60 = 25.5.
                var drop = slant * (bottom - top) / rect.height;

                painter.BeginPath();
                painter.MoveTo(new Vector2(left, top));
                painter.LineTo(new Vector2(right, top));
                painter.LineTo(new Vector2(right - drop, bottom));
                painter.LineTo(new Vector2(left, bottom));
                painter.ClosePath();
            }

            var brass = MenuPalette.Gold;
            painter.lineJoin = LineJoin.Miter;

            // Dark fill with a beveled top sheen.
            painter.fillColor = new Color(0.07f, 0.05f, 0.035f, 0.88f);
            // Shape only builds the path, so Fill must follow it; the same inset of 1 is used
            // again for the brass outline.
            Shape(1f);
            painter.Fill();

            painter.fillColor = new Color(1f, 0.85f, 0.6f, 0.05f);
            painter.BeginPath();
            // The bevel covers the top 32% of the height, and its right end moves in by slant *
            // 0.32 to follow the slanted edge down to that depth.
            var bevel = rect.yMin + rect.height * 0.32f;
            painter.MoveTo(new Vector2(rect.xMin + 2f, rect.yMin + 2f));
            painter.LineTo(new Vector2(rect.xMax - 3f, rect.yMin + 2f));
            painter.LineTo(new Vector2(rect.xMax - 3f - slant * 0.32f, bevel));
            painter.LineTo(new Vector2(rect.xMin + 2f, bevel));
            painter.ClosePath();
            painter.Fill();

            painter.lineWidth = 2f;
            painter.strokeColor = brass;
            // The path is rebuilt here because the bevel path replaced the current one.
            Shape(1f);
            painter.Stroke();

            painter.lineWidth = 1f;
            painter.strokeColor = new Color(brass.r, brass.g, brass.b, 0.3f);
            // The faint inner rule is drawn at inset 4.5, inside the 2-pixel outline.
            Shape(4.5f);
            painter.Stroke();
        }
    }
}
