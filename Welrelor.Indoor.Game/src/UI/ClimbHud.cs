/*
 * Shows a panel for a climb, either before its foot or while it is being ridden. The constructor
 * builds a header, a progress bar and three value-and-caption pairs, then hides the panel. Each
 * Show call reads one Climbs.Progress and writes both the text and the bar width. A null progress
 * hides the panel.
 */
using Welrelor.Indoor.Game.Route;
using UnityEngine.UIElements;

namespace Welrelor.Indoor.Game.UI
{
    /// <summary>
    /// A recognised climb being worked: distance in before the foot (counting
    /// down) and climbed with left to go once on it.
    /// </summary>
    public sealed class ClimbHud : VisualElement
    {
        /// <summary>
        /// Both modes reuse these labels, so Show must set every value and caption on each call.
        /// </summary>
        private readonly Label title;
        private readonly Label sub;
        private readonly Label done;
        private readonly Label left;
        private readonly Label grade;
        private readonly Label doneCap;
        private readonly Label leftCap;
        private readonly Label gradeCap;
        /// <summary>
        /// This is the fill inside the climb-bar track, and Show sets its width as a percentage.
        /// </summary>
        private readonly VisualElement bar;

        public ClimbHud()
        {
            this.AddToClassList("climb");

            var head = Ui.Box("climb-head");
            head.Add(Ui.Icon("mountain", "climb-icon"));
            head.Add(title = Ui.Text("Climb", "climb-title"));
            head.Add(sub = Ui.Text("", "climb-sub"));
            Add(head);

            var track = Ui.Box("climb-bar");
            track.Add(bar = Ui.Box("climb-bar-fill"));
            Add(track);

            var stats = Ui.Box("climb-stats");
            (Label, Label) Stat()
            {
                // Each call appends one value-and-caption box to stats, so the three calls below
                // set the left-to-right order.
                var box = Ui.Box("climb-stat");
                var value = Ui.Text("", "climb-value");
                var caption = Ui.Text("", "climb-caption");
                box.Add(value);
                box.Add(caption);
                stats.Add(box);
                return (value, caption);
            }
            (done, doneCap) = Stat();
            (left, leftCap) = Stat();
            (grade, gradeCap) = Stat();
            Add(stats);

            // The panel stays hidden until Show gets a non-null progress.
            style.display = DisplayStyle.None;
        }

        /// <summary>Shows the climb being worked, or nothing on the flat.</summary>
        public void Show(Climbs.Progress at)
        {
            // It returns before touching any label, so a hidden panel keeps its old text.
            style.display = at == null ? DisplayStyle.None : DisplayStyle.Flex;
            if (at == null) return;
            var climb = at.Climb;
            // The "upcoming" class lets the stylesheet tell the two modes apart.
            EnableInClassList("upcoming", at.Upcoming);

            if (at.Upcoming)
            {
                // Before the foot: how far it is to it, how long the climb is,
                // how much it gains and how steep it is on average.
                title.text = $"Climb {at.Number}/{at.Total} ahead";
                sub.text = Climbs.FormatDistance(at.DistanceToStartM) + " to the foot";
                // This rounds metres to one decimal of a kilometre. For example, 2345 m becomes
                // 23.45, rounds to 23, and shows as 2.3 km.
                done.text = $"{UnityEngine.Mathf.Round(climb.LengthM / 100f) / 10f:0.#} km";
                doneCap.text = "LONG";
                left.text = $"{UnityEngine.Mathf.RoundToInt(climb.GainM)} m";
                leftCap.text = "GAIN";
                grade.text = $"{climb.AvgGrade * 100f:0.0}%";
                gradeCap.text = "AVG";
            }
            else
            {
                title.text = $"Climb {at.Number}/{at.Total}";
                sub.text = $"{UnityEngine.Mathf.RoundToInt(at.Fraction * 100f)}% done · {climb.AvgGrade * 100f:0.0}% avg";
                done.text = $"{at.GainDoneM} m";
                doneCap.text = "CLIMBED";
                left.text = $"{at.GainLeftM} m";
                leftCap.text = "TO TOP";
                grade.text = Climbs.FormatDistance(at.RemainingM);
                gradeCap.text = "TO GO";
            }
            // The bar stays empty before the foot. Once on the climb it is at least 2% wide, so
            // 0.5% done still draws a sliver.
            bar.style.width = Length.Percent(at.Upcoming ? 0f : UnityEngine.Mathf.Max(2f, at.Fraction * 100f));
        }
    }
}
