using UnityEngine;
using UnityEngine.UIElements;

namespace Welrelor.Indoor.Game.UI
{
    /// <summary>
    /// The road around the rider as an elevation profile: a fifth of the window
    /// behind, the rest ahead, each stretch coloured by its grade and the part
    /// already ridden dimmed. It can be dragged sideways to look along the
    /// route, and eases back to the rider a while after letting go.
    /// </summary>
    public sealed class ElevationProfile : VisualElement
    {
        /// <summary>
        /// Must be one of AheadSteps for Zoom to step from it. Any other value starts Zoom from
        /// index -1 + step, so Zoom(0) clamps to 1 km.
        /// </summary>
        public float AheadM = 10_000f;
        /// <summary>The zoom steps for the road shown ahead, in metres.</summary>
        public static readonly float[] AheadSteps = { 1000, 2000, 3000, 5000, 8000, 10000, 14000, 20000 };

        /// <summary>Share of the window shown behind your marker: 20%.</summary>
        public const float BehindShare = 0.2f;
        /// <summary>The least elevation range the window is scaled to, so a gentle road doesn't read as steep.</summary>
        public const float FullScaleM = 140f;

        private readonly System.Func<float, float> elevationAt;
        private float progress;
        private readonly Label zoomValue;

        private float offsetM;
        /// <summary>How far the view is panned aside, in metres; zero is "live at your marker".</summary>
        public float OffsetM => offsetM;

        private readonly Label elevLabel;
        private readonly Label aheadLabel;
        public Label GradeLabel { get; }
        /// <summary>Height of the head band in pixels, kept clear of the plot.</summary>
        public const float HeadH = 18f;

        /// <summary>After a look, the view eases back once the pointer has been off it this long.</summary>
        private const float SnapBackAfterS = 4f;

        /// <summary>
        /// The route length panning is held within; 0, or a closed loop, leaves
        /// the pan free.
        /// </summary>
        private readonly float lengthM;
        private readonly bool closed;

        // === Pan state ===
        private float releasedAt;
        private bool dragging;
        private float dragX;
        private int dragPointer = -1;

        // === Live stats ===
        // Recomputed only every 15 m of progress, not every frame.
        private float statsAt = float.NaN;

        /// <summary>Metres of route the whole window spans: the road ahead is 80% of it.</summary>
        private float SpanM => AheadM / 0.8f;

        /// <summary>
        /// Metres the view moves for a drag of so many pixels across a plot that
        /// wide; dragging right looks back along the route.
        /// </summary>
        public static float PanFor(float pixels, float plotWidthPx, float spanM)
        {
            // Also catches NaN and a zero width before layout, which would otherwise divide by
            // zero.
            if (!(plotWidthPx > 0f)) return 0f;
            // Negative so a rightward drag pans back: 100 px on a 500 px plot spanning 12.5 km
            // moves -2.5 km.
            return -pixels / plotWidthPx * spanM;
        }

        /// <summary>Holds the pan within the route, unless it is a loop or has no length.</summary>
        public static float ClampOffset(float offset, float progress, float lengthM, bool closed)
        {
            if (closed || lengthM <= 0f) return offset;
            // Keeps the viewed point within 0..lengthM. At progress 300 m an offset of -1000 m
            // becomes -300 m.
            return Mathf.Clamp(progress + offset, 0f, lengthM) - progress;
        }

        public ElevationProfile(System.Func<float, float> elevation, float lengthM = 0f, bool closed = true)
        {
            elevationAt = elevation;
            this.lengthM = lengthM;
            this.closed = closed;
            this.AddToClassList("profile");

            // Head band: grade, elevation here, and climbing ahead.
            var head = Ui.Box("profile-head");
            head.pickingMode = PickingMode.Ignore;
            head.Add(GradeLabel = Ui.Text("", "profile-stat"));
            head.Add(elevLabel = Ui.Text("", "profile-stat"));
            head.Add(aheadLabel = Ui.Text("", "profile-stat"));
            aheadLabel.AddToClassList("profile-stat-ahead");
            Add(head);

            // Window zoom, just under the head band.
            var zoom = Ui.Box("profile-zoom");
            zoom.Add(Ui.Action("−", () => Zoom(+1), "profile-zoom-btn"));
            zoom.Add(zoomValue = Ui.Text("", "profile-zoom-value"));
            zoom.Add(Ui.Action("+", () => Zoom(-1), "profile-zoom-btn"));
            Add(zoom);
            // Zoom(0) fills the zoom label and snaps AheadM onto a step.
            Zoom(0);

            generateVisualContent += Draw;
            RegisterCallback<PointerDownEvent>(OnDown);
            RegisterCallback<PointerMoveEvent>(OnMove);
            RegisterCallback<PointerUpEvent>(OnUp);
            // Treat losing the pointer capture as releasing it.
            RegisterCallback<PointerCaptureOutEvent>(_ => { dragging = false; releasedAt = Time.unscaledTime; });
            // Ease back once released, checked about 30 times a second.
            schedule.Execute(EaseBack).Every(33);
        }

        // === Drag handlers ===

        private void OnDown(PointerDownEvent e)
        {
            // Presses on the zoom buttons go to the button rather than starting a pan.
            if (e.target is Button || (e.target as VisualElement)?.GetFirstAncestorOfType<Button>() != null) return;
            dragging       = true;
            dragX          = e.position.x;
            dragPointer    = e.pointerId;
            // Capture so the drag keeps coming even if the pointer leaves the panel.
            this.CapturePointer(e.pointerId);
            e.StopPropagation();
        }

        private void OnMove(PointerMoveEvent e)
        {
            // Only the pointer that started the drag pans, so a second touch is ignored.
            if (!dragging || e.pointerId != dragPointer) return;
            // Dragging right shows what's behind you.
            // Horizontal padding shared with Draw.
            const float Pad = 7f;
            var plotWidth = contentRect.width - 2 * Pad;
            // Pixel deltas are applied each move and dragX re-anchored, so the pan accumulates in
            // metres.
            offsetM = ClampOffset(offsetM + PanFor(e.position.x - dragX, plotWidth, SpanM), progress, lengthM, closed);
            dragX = e.position.x;
            MarkDirtyRepaint();
        }

        private void OnUp(PointerUpEvent e)
        {
            if (e.pointerId != dragPointer) return;
            dragging    = false;
            releasedAt  = Time.unscaledTime;
            if (this.HasPointerCapture(e.pointerId))
                this.ReleasePointer(e.pointerId);
        }

        // === Easing back ===

        private void EaseBack()
        {
            if (dragging || offsetM == 0f) return;
            if (Time.unscaledTime - releasedAt < SnapBackAfterS) return;

            // Once it's close to zero snap straight home so the window doesn't
            // drag a fraction forever.
            offsetM = Mathf.Abs(offsetM) < 5f ? 0f : offsetM * 0.82f;
            MarkDirtyRepaint();
        }

        private void Zoom(int step)
        {
            var i = System.Array.IndexOf(AheadSteps, AheadM) + step;
            i = Mathf.Clamp(i, 0, AheadSteps.Length - 1);
            // The `i < 0` branch cannot fire after the clamp; the clamp alone keeps the index in
            // range.
            AheadM = AheadSteps[i < 0 ? 5 : i];
            // NaN forces the next SetProgress to recompute the ahead stats for the new window.
            statsAt = float.NaN;
            var u = Ride.Units.Current;
            // Rounded to a tenth in the user's units: 5000 m at 0.621 per km gives 3.1. Whole
            // values drop the decimal.
            var window = Mathf.Round(AheadM / 1000f * u.PerKm * 10f) / 10f;
            zoomValue.text = window % 1f != 0 ? $"{window:0.0} {u.Dist}" : $"{window:0} {u.Dist}";
            MarkDirtyRepaint();
        }

        public void SetProgress(float distanceM)
        {
            progress = distanceM;
            // Keep the pan within the route as the rider moves.
            offsetM = ClampOffset(offsetM, progress, lengthM, closed);
            MarkDirtyRepaint();

            // Refresh the live stats only every 15 m; the first call always lands.
            if (float.IsNaN(statsAt) || Mathf.Abs(progress - statsAt) >= 15f)
            {
                statsAt = progress;
                RefreshStats();
            }
        }

        // === Live stats ===

        private void RefreshStats()
        {
            var u = Ride.Units.Current;
            {
                var here = elevationAt(progress);
                elevLabel.text = $"{Mathf.Round(here * u.PerM):0}<size=70%><color=#9aa0b4> {u.Elev}</color></size>";
                float gain = 0f;
                var prev = here;
                // Sums only rises, sampled every 60 m over the ahead window. Dips between samples
                // are missed, and descents never subtract.
                for (var d = 60f; d <= AheadM; d += 60f)
                {
                    var e = elevationAt(progress + d);
                    if (e > prev) gain += e - prev;
                    prev = e;
                }
                aheadLabel.text = $"+{Mathf.Round(gain * u.PerM):0}<size=70%><color=#9aa0b4> {u.Elev} ahead</color></size>";
            }
        }

        // === Colour ===

        /// <summary>
        /// Turns a road grade into a readable colour: grey when flat or
        /// downhill, then green → yellow → amber → orange → red as it steepens.
        /// </summary>
        public static Color GradeColour(float grade)
        {
            // Negative grades clamp to zero, so every descent reads as the flat grey.
            var g = Mathf.Max(0, grade);
            var hex = g >= 0.12f ? 0xe0483fu
                    : g >= 0.09f ? 0xef6a3cu
                    : g >= 0.06f ? 0xeda13cu
                    : g >= 0.035f ? 0xe3d150u
                    : g >= 0.015f ? 0x8fcf55u
                                  : 0x9aa3b2u;
            return new Color32((byte)(hex >> 16), (byte)(hex >> 8), (byte)hex, 255);
        }

        private void Draw(MeshGenerationContext context)
        {
            var r = contentRect;
            if (r.width <= 0 || r.height <= 0) return;
            var span  = SpanM;
            // The window follows the rider, shifted by however far it is panned.
            var fromM = progress + offsetM;

            // About one sample per 90 m, held between 60 and 220: a 12.5 km window gives 139
            // samples.
            var n = Mathf.Clamp(Mathf.RoundToInt(span / 90f), 60, 220);
            // Padding shared with OnMove.
            const float Pad = 7f;

            var elevations = new float[n + 1];
            var lowest     = float.MaxValue;
            var highest    = float.MinValue;
            for (var i = 0; i <= n; i++)
            {
                elevations[i] = elevationAt(fromM - span * BehindShare + span * i / n);
                lowest  = Mathf.Min(lowest, elevations[i]);
                highest = Mathf.Max(highest, elevations[i]);
            }
            // The window spans at least FullScaleM of elevation, centred on the
            // road, so a small rise doesn't fill the plot.
            var range = Mathf.Max(highest - lowest, FullScaleM);
            // The extra range is split evenly above and below. A road varying 40 m gets 50 m of
            // margin each side, so it fills 40/140 of the height.
            var bottom = lowest - (range - (highest - lowest)) / 2f;

            var plotW  = r.width  - 2 * Pad;
            // HeadH is also removed so the plot stays clear of the head band.
            var plotH  = r.height - 2 * Pad - HeadH;
            var xScale = span / n;  // metres per horizontal step

            float X(int i) => Pad + plotW * i / n;
            float Y(float e) => r.height - Pad - (e - bottom) / range * plotH;

            // Where the rider's marker sits, as a share of the plot width.
            var nowShare = BehindShare - offsetM / span;
            var nowX  = Pad + plotW * nowShare;
            var p = context.painter2D;
            // The area under the whole profile, in faint violet.
            p.fillColor = new Color32(123, 92, 255, 70);
            p.BeginPath();
            p.MoveTo(new Vector2(X(0), r.height - Pad));
            for (var i = 0; i <= n; i++)
                p.LineTo(new Vector2(X(i), Y(elevations[i])));
            p.LineTo(new Vector2(X(n), r.height - Pad));
            p.ClosePath();
            p.Fill();
            // Then a dark scrim over the part already ridden.
            var traveled = Mathf.Clamp(Mathf.RoundToInt(n * nowShare), 0, n);
            p.fillColor = new Color(0.04f, 0.045f, 0.06f, 0.45f);
            p.BeginPath();
            p.MoveTo(new Vector2(X(0), r.height - Pad));
            for (var i = 0; i <= traveled; i++)
                p.LineTo(new Vector2(X(i), Y(elevations[i])));
            p.LineTo(new Vector2(X(traveled), r.height - Pad));
            p.ClosePath();
            p.Fill();
            p.lineWidth = 2f;
            p.lineCap = LineCap.Round;
            // Each segment of the line keeps its own grade colour; the part
            // behind the marker is drawn fainter.
            for (var i = 0; i < n; i++)
            {
                // Grade is rise over run per step, so it stays right at any zoom.
                var color = GradeColour((elevations[i + 1] - elevations[i]) / xScale);
                if (X(i) < nowX) color.a = 0.45f;
                p.strokeColor = color;
                p.BeginPath();
                p.MoveTo(new Vector2(X(i), Y(elevations[i])));
                p.LineTo(new Vector2(X(i + 1), Y(elevations[i + 1])));
                p.Stroke();
            }

            // The marker line is skipped when panned so far that the rider is off the window.
            if (nowShare >= 0f && nowShare <= 1f)
            {
                p.strokeColor = new Color(1, 1, 1, 0.85f);
                p.lineWidth = 1.4f;
                p.BeginPath();
                p.MoveTo(new Vector2(nowX, 25));
                p.LineTo(new Vector2(nowX, r.height - Pad));
                p.Stroke();
            }
        }
    }
}
