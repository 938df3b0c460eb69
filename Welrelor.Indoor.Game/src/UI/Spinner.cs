/*
 * Draws a busy indicator: a faint full ring with a purple arc a quarter-turn long on top. A
 * scheduled callback advances the arc's angle and asks for a repaint, and Draw reads that angle on
 * the next repaint.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Welrelor.Indoor.Game.UI
{
    // Connection feedback: a purple arc that turns over a faint white ring.
    public sealed class Spinner : VisualElement
    {
        static readonly Color Track = new Color(1f, 1f, 1f, 0.14f);
        static readonly Color Accent = new Color32(123, 92, 255, 255);

        float angle;

        public Spinner()
        {
            AddToClassList("spinner");
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
            // The angle grows by 7.2° every 16 ms, so a full turn takes 50 ticks, about 800 ms.
            schedule.Execute(() => { angle = (angle + 7.2f) % 360f; MarkDirtyRepaint(); }).Every(16);
        }

        void Draw(MeshGenerationContext context)
        {
            // Sized by the element's own box.
            var rect = contentRect;
            // Subtracting 2 (half the 4-pixel line width) keeps the stroke inside the box.
            float r = Mathf.Min(rect.width, rect.height) / 2f - 2f;
            if (r <= 0f) return;
            Vector2 c = rect.center;
            var p = context.painter2D;
            p.lineWidth = 4f;
            p.lineCap = LineCap.Butt;
            p.strokeColor = Track;
            p.BeginPath();
            p.Arc(c, r, Angle.Degrees(0f), Angle.Degrees(360f));
            p.Stroke();
            p.strokeColor = Accent;
            p.BeginPath();
            // The arc spans 90°, from angle − 135° to angle − 45°.
            p.Arc(c, r, Angle.Degrees(angle - 135f), Angle.Degrees(angle - 45f));
            p.Stroke();
        }
    }
}
