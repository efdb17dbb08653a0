/*
 * Draws a round progress medallion from the element's smaller side, repainting only when the
 * clamped progress changes. Draw derives three radii from that side and ringWidth, nesting outward
 * to inward: the outer plate, the track circle that carries the arc, and the inner disc. It paints
 * back to front: the plates, the dim full track, the bright progress arc, then three bezel rings
 * on top. For example, a 100x80 rect with ringWidth 6 gives outer 38, track 31.5 and inner 26.5.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Assets.Project.UI.Scripts.Menus;

namespace Assets.Project.UI.Scripts.HUD
{
    // An ornamental medallion readout: a bronze ring whose brass arc sweeps
    // with the progress value.
    [UxmlElement]
    public partial class LevelMedallion : VisualElement
    {
        /// <summary>
        /// Only the setter writes this field, so it stays within 0..1 from its default of 0.
        /// </summary>
        float _progress;

        [UxmlAttribute]
        public float progress
        {
            get => _progress;
            set
            {
                var clamped = Mathf.Clamp01(value);
                // If the clamped value already matches, nothing repaints; setting 1.4 while
                // already at 1 is a no-op.
                if (Mathf.Approximately(clamped, _progress))
                    return;
                _progress = clamped;
                MarkDirtyRepaint();
            }
        }

        /// <summary>
        /// This value is the stroke width of the track and arc, and it also sets how far the track
        /// and inner radii sit inside the outer plate.
        /// </summary>
        [UxmlAttribute]
        public float ringWidth = 6f;

        public LevelMedallion()
        {
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        void Draw(MeshGenerationContext context)
        {
            var rect = contentRect;
            if (rect.width <= 0 || rect.height <= 0)
                return;

            var painter = context.painter2D;
            var center = rect.center;
            // 2 pixels are held back from the half-size, and the bezel shadow at outer + 0.75
            // still fits inside that margin.
            var outer = Mathf.Min(rect.width, rect.height) * 0.5f - 2f;
            var track = outer - 3.5f - ringWidth * 0.5f;
            var inner = track - ringWidth * 0.5f - 2f;
            var brass = MenuPalette.Gold;

            // Dark faceplate and inner medallion.
            painter.fillColor = new Color(0.06f, 0.04f, 0.03f, 0.97f);
            painter.BeginPath();
            painter.Arc(center, outer, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
            painter.Fill();

            painter.fillColor = new Color(0.19f, 0.12f, 0.07f, 1f);
            painter.BeginPath();
            // The inner disc stops 1 pixel short of the inner radius, so the inner rule drawn at
            // that radius sits on its edge.
            painter.Arc(center, inner - 1f, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
            painter.Fill();

            // Track + progress (sweeping from 12 o'clock, clockwise).
            painter.lineWidth = ringWidth;
            painter.lineCap = LineCap.Butt;
            painter.strokeColor = new Color(1f, 0.9f, 0.7f, 0.14f);
            painter.BeginPath();
            painter.Arc(center, track, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
            painter.Stroke();

            // Progress of 0.2% or less draws no arc, so a near-zero value shows an empty track
            // rather than a capped stub.
            if (_progress > 0.002f)
            {
                painter.strokeColor = MenuPalette.GoldLight;
                // Round caps reach past the arc ends by half the stroke width, so once the arc is
                // almost a full circle, butt caps keep the two ends from overlapping at the top.
                painter.lineCap = _progress < 0.995f ? LineCap.Round : LineCap.Butt;
                painter.BeginPath();
                painter.Arc(
                    center,
                    track,
                    Angle.Degrees(-90f),
                    Angle.Degrees(-90f + 360f * _progress),
                    ArcDirection.Clockwise);
                painter.Stroke();
            }

            // Beveled metal bezel: dark outer shadow, bright edge, inner rule.
            painter.lineCap = LineCap.Butt;
            painter.lineWidth = 1.5f;
            painter.strokeColor = new Color(0.1f, 0.05f, 0.02f, 0.9f);
            painter.BeginPath();
            painter.Arc(center, outer + 0.75f, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
            painter.Stroke();

            painter.lineWidth = 3f;
            painter.strokeColor = brass;
            painter.BeginPath();
            painter.Arc(center, outer - 1f, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
            painter.Stroke();

            painter.lineWidth = 1.5f;
            painter.strokeColor = new Color(brass.r, brass.g, brass.b, 0.75f);
            painter.BeginPath();
            painter.Arc(center, inner, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
            painter.Stroke();
        }
    }
}
