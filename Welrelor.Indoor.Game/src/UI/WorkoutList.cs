/*
 * Lists a workout's segments as rows under its name, inside a vertical scroll view with a hidden
 * scrollbar. The rows and bars lists are filled in segment order, so index i in both is segment i.
 * Show is called with the current step and how far through it the rider is. It updates every row's
 * classes and fill width, and scrolls only when the step is new.
 */
using System.Collections.Generic;
using Welrelor.Indoor.Game.Workouts;
using UnityEngine;
using UnityEngine.UIElements;

namespace Welrelor.Indoor.Game.UI
{
    /// <summary>
    /// The whole workout, listed, with the step in effect marked and filling as it
    /// goes.
    /// </summary>
    public sealed class WorkoutList : VisualElement
    {
        private readonly ScrollView body;
        private readonly List<VisualElement> rows = new List<VisualElement>();
        private readonly List<VisualElement> bars = new List<VisualElement>();
        /// <summary>
        /// The step last scrolled to; -1 means none, so the first valid step always scrolls.
        /// </summary>
        private int shown = -1;

        public WorkoutList(Workout workout)
        {
            // Under 90 seconds shows seconds, else rounded minutes: 45 gives "45s", 90 gives "2m",
            // and 150 also gives "2m" because Mathf.RoundToInt rounds halves to even.
            string Duration(int s) => s < 90 ? $"{s}s" : $"{Mathf.RoundToInt(s / 60f)}m";

            AddToClassList("wolist");
            pickingMode = PickingMode.Ignore;
            Add(Ui.Text(workout.Name ?? "Workout", "wolist-hd"));

            body = new ScrollView(ScrollViewMode.Vertical) { verticalScrollerVisibility = ScrollerVisibility.Hidden };
            body.AddToClassList("wolist-body");
            Add(body);

            foreach (var segment in workout.Segments)
            {
                var row = Ui.Box("wr");

                var bar = Ui.Box("wr-bar");
                row.Add(bar);

                var dot = Ui.Box("wr-dot");
                dot.style.backgroundColor = (Color)OnTargetMeter.ZoneColour(segment.Zone);
                row.Add(dot);
                row.Add(Ui.Text(Duration(segment.Seconds), "wr-dur"));
                // A ramp reads low to high whichever way it goes: 250 down to 150 shows "150-250".
                row.Add(Ui.Text(segment.From == segment.To ? $"{segment.From}" :
                    $"{Mathf.Min(segment.From, segment.To)}-{Mathf.Max(segment.From, segment.To)}", "wr-wt"));
                row.Add(Ui.Text("W", "wr-unit"));
                body.Add(row);
                rows.Add(row);
                bars.Add(bar);
            }
        }

        public void Show(int step, float fraction)
        {
            for (var i = 0; i < rows.Count; i++)
            {
                // A step of -1 marks no row; a step past the last marks every row done and full.
                rows[i].EnableInClassList("now", i == step);
                rows[i].EnableInClassList("done", i < step);
                // Steps done are full; the current one fills by its fraction.
                bars[i].style.width = Length.Percent(i < step ? 100 : i == step ? Mathf.Clamp01(fraction) * 100 : 0);
            }
            // Scrolls only on a new step that is in range, so the user's own scrolling is not
            // undone every call.
            if (step != shown && step >= 0 && step < rows.Count)
            {
                shown = step;
                body.ScrollTo(rows[step]);
            }
        }
    }
}
