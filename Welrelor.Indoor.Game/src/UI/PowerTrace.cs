/*
 * Keeps a rolling window of power and heart-rate readings and draws both as lines across the
 * element with Painter2D. Push clamps and queues a reading, drops the oldest readings beyond
 * WindowS and asks for a repaint. Draw then fits each series to its own padded vertical range. It
 * strokes power in runs coloured by ZoneOf for the current Ftp, and heart rate in a single colour
 * with breaks wherever a reading is zero or less.
 */
using System.Collections.Generic;
using Welrelor.Indoor.Game.Workouts;
using UnityEngine;
using UnityEngine.UIElements;

namespace Welrelor.Indoor.Game.UI
{
    /// <summary>
    /// Line-trace of the power and the heart rate over the last ten minutes,
    /// drawn with Painter2D. The power line's colour is the zone colour of that
    /// moment (OnTargetMeter.ZoneColour), so a bad bit of the ride is visible on
    /// the graph as well as in the meter.
    /// </summary>
    public sealed class PowerTrace : VisualElement
    {
        public const int WindowS = 600;

        readonly Queue<(float Watts, float BeatsPerMinute)> samples = new Queue<(float Watts, float BeatsPerMinute)>();

        /// <summary>The rider's threshold, for the zone colours.</summary>
        public int Ftp = 250;

        public PowerTrace()
        {
            AddToClassList("power-trace");
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        public void Push(float watts, float heartRate)
        {
            // Negative watts are stored as 0. Heart rate is stored as given, and Draw later treats
            // zero or less as no reading.
            samples.Enqueue((Mathf.Max(0, watts), heartRate));
            while (samples.Count > WindowS) samples.Dequeue();
            MarkDirtyRepaint();
        }

        public int Count => samples.Count;

        /// <summary>The zone a reading falls in, Z1..Z6.</summary>
        public static string ZoneOf(float watts, int ftp)
        {
            // The ftp is floored at 1 to avoid dividing by zero. For example, at ftp 250, 250 W is
            // 1.0 (z4) and 300 W is 1.2 (z6).
            float portion = watts / Mathf.Max(1, ftp);
            return portion < 0.55f ? "z1"
                : portion < 0.75f ? "z2"
                : portion < 0.9f ? "z3"
                : portion < 1.05f ? "z4"
                : portion < 1.2f ? "z5" : "z6";
        }

        void Draw(MeshGenerationContext context)
        {
            var r = contentRect;
            if (r.width <= 0 || r.height <= 0 || samples.Count < 2) return;
            var s = samples.ToArray();
            // A threshold of zero or less falls back to 250 for the zone colours and the empty
            // range.
            int ftp = Ftp > 0 ? Ftp : 250;
            float wLo = float.MaxValue, wHi = 0;
            // Spacing is over WindowS − 1 steps, so a short history fills only the left part of
            // the box, and a full 600 samples reach the right edge.
            float X(int n) => n / (float)(WindowS - 1) * r.width;
            // Values map into the height with a 3 px margin top and bottom, clamped so that
            // outliers stay in the box.
            float Y(float v) => r.height - 3 - Mathf.Clamp01((v - wLo) / (wHi - wLo)) * (r.height - 6);
            float hLo = float.MaxValue, hHi = 0;
            foreach (var smp in s)
            {
                if (smp.Watts > 0)
                {
                    wLo = Mathf.Min(wLo, smp.Watts);
                    wHi = Mathf.Max(wHi, smp.Watts);
                }
                if (smp.BeatsPerMinute > 0)
                {
                    hLo = Mathf.Min(hLo, smp.BeatsPerMinute);
                    hHi = Mathf.Max(hHi, smp.BeatsPerMinute);
                }
            }
            // With no positive power at all, the range is 0 to ftp.
            if (wHi <= 0) { wLo = 0; wHi = ftp; }
            // The span is at least 0.6 × ftp and is widened to 1.6 × span about the midpoint,
            // floored at 0. For example, ftp 250 and 200–220 W give a span of 150, so the range is
            // 90–330 W.
            float wSpan = Mathf.Max(wHi - wLo, ftp * 0.6f);
            wLo = Mathf.Max(0, (wLo + wHi) / 2 - wSpan * 0.8f);
            wHi = wLo + wSpan * 1.6f;
            // The same padding with a span of at least 35 bpm: 140–150 bpm gives 117–173. The
            // range only matters when some reading is positive.
            float hSpan = Mathf.Max(hHi - hLo, 35);
            hLo = (hLo + hHi) / 2 - hSpan * 0.8f;
            hHi = hLo + hSpan * 1.6f;

            // Power in the zone colours.
            var painter = context.painter2D;
            painter.lineJoin = LineJoin.Round;
            painter.lineCap = LineCap.Round;
            painter.lineWidth = 2;
            string open = null;
            for (int n = 1; n < s.Length; n++)
            {
                string zone = ZoneOf(s[n].Watts, ftp);
                // A segment's zone comes from its end sample. On a change, the new path starts at
                // the previous sample so the line stays joined.
                if (zone != open)
                {
                    if (open != null) painter.Stroke();
                    open = zone;
                    painter.strokeColor = OnTargetMeter.ZoneColour(zone);
                    painter.BeginPath();
                    painter.MoveTo(new Vector2(X(n - 1), Y(s[n - 1].Watts)));
                }
                painter.LineTo(new Vector2(X(n), Y(s[n].Watts)));
            }
            if (open != null) painter.Stroke();

            // Heart rate: same window, its own range.
            bool pen = false;
            painter.strokeColor = new Color32(255, 77, 94, 255);
            painter.lineWidth = 1.6f;
            for (int n = 0; n < s.Length; n++)
            {
                // A missing reading ends the current heart-rate path, so gaps show as breaks
                // rather than drops to zero.
                if (s[n].BeatsPerMinute <= 0)
                {
                    if (pen) painter.Stroke();
                    pen = false;
                    continue;
                }
                float hy = r.height - 3 - Mathf.Clamp01((s[n].BeatsPerMinute - hLo) / (hHi - hLo)) * (r.height - 6);
                if (!pen) { painter.BeginPath(); painter.MoveTo(new Vector2(X(n), hy)); pen = true; }
                else painter.LineTo(new Vector2(X(n), hy));
            }
            if (pen) painter.Stroke();
        }
    }
}
