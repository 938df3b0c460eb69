/*
 * Plots a workout's target watts against time as one trapezoid per segment, drawn by UI Toolkit's
 * Painter2D. The constructor fixes the time span and the top wattage once. Every later draw scales
 * by these values. SetElapsed stores the rider's progress and asks for a repaint only when the
 * change would show. Draw lays each segment out in the dimmed colour, overdraws the finished part
 * in the done colour, then strokes a white line at the elapsed time.
 */
using Welrelor.Indoor.Game.Workouts;
using UnityEngine;
using UnityEngine.UIElements;

namespace Welrelor.Indoor.Game.UI
{
    /// <summary>
    /// What a workout asks for, drawn as watts over time, with what is done filled in
    /// and a line where the rider is.
    /// </summary>
    public sealed class WorkoutGraph : VisualElement
    {
        private readonly Workout workout;
        /// <summary>
        /// Both are floored at 1 so the X and Y mappings never divide by zero.
        /// </summary>
        private readonly float total, peak;

        private static readonly Color Ahead = new Color(1, 1, 1, 0.28f);
        private static readonly Color Done = new Color32(0x7B, 0x5C, 0xFF, 0xFF);

        private float elapsed;

        public WorkoutGraph(Workout workout)
        {
            this.workout = workout;
            AddToClassList("workout-graph");
            total = Mathf.Max(1f, workout.TotalSeconds);
            foreach (var segment in workout.Segments)
                peak = Mathf.Max(peak, Mathf.Max(segment.From, segment.To));
            peak = Mathf.Max(peak, 1f);
            generateVisualContent += Draw;
        }

        public void SetElapsed(float seconds)
        {
            // The threshold is one six-hundredth of the workout: for a 3600-second workout,
            // changes under 6 seconds are ignored.
            if (Mathf.Abs(seconds - elapsed) < total / 600f) return; // under a pixel
            elapsed = seconds;
            MarkDirtyRepaint();
        }

        private void Draw(MeshGenerationContext context)
        {
            var r = contentRect;
            float X(float t) => t / total * r.width;
            // 0 W sits on the bottom edge and the peak at 92% of the height: with height 100 and
            // peak 300, 150 W lands at y 54.
            float Y(float w) => r.height - w / peak * r.height * 0.92f;
            // Nothing is drawn while the element has no size yet.
            if (r.width <= 0 || r.height <= 0) return;

            var painter = context.painter2D;

            // What was asked, filled, and what is still asked.
            var x = 0f;
            foreach (var segment in workout.Segments)
            {
                var next = x + segment.Seconds;
                Fill(painter, X(x), X(next), Y(segment.From), Y(segment.To), r.height, Ahead);
                if (elapsed > x)
                {
                    var done = Mathf.Min(next, elapsed);
                    // The wattage at the done point follows the ramp: a 60-second segment from 100
                    // W to 200 W, 30 seconds in, gives 150 W. A zero-length segment uses From.
                    var doneW = Mathf.Lerp(segment.From, segment.To,
                        segment.Seconds > 0 ? (done - x) / segment.Seconds : 0f);
                    Fill(painter, X(x), X(done), Y(segment.From), Y(doneW), r.height, Done);
                }
                x = next;
            }

            // Where the rider is.
            painter.strokeColor = Color.white;
            painter.lineWidth = 2f;
            painter.BeginPath();
            painter.MoveTo(new Vector2(X(elapsed), 0f));
            painter.LineTo(new Vector2(X(elapsed), r.height));
            painter.Stroke();
        }

        private static void Fill(Painter2D painter, float x0, float x1, float y0, float y1, float bottom, Color colour)
        {
            // Slivers under 0.2 px are skipped, and so is a reversed or empty range.
            if (x1 - x0 < 0.2f) return;
            painter.fillColor = colour;
            painter.BeginPath();
            painter.MoveTo(new Vector2(x0, bottom));
            painter.LineTo(new Vector2(x0, y0));
            painter.LineTo(new Vector2(x1, y1));
            painter.LineTo(new Vector2(x1, bottom));
            painter.ClosePath();
            painter.Fill();
        }
    }
}
