using System;
using System.Collections.Generic;
using System.Linq;

namespace Welrelor.Indoor.Game.Admin
{
    /// <summary>
    /// Previews the ride as a class of device: its viewport and touch, and this scene's frame
    /// rate, draw calls, triangles and graphics level against that device's budgets.
    /// </summary>
    public static class DeviceLab
    {
        public sealed class Preset
        {
            public string Id;
            public string Name;
            public string Note;
            /// <summary>The viewport in CSS pixels, landscape.</summary>
            public int W;
            public int H;
            public bool Touch;
            public int Fps;
            public long DrawCalls;
            public long Triangles;
            /// <summary>The highest GraphicsQuality level the device keeps up with.</summary>
            public string Quality;
        }

        public sealed class Row
        {
            public string Label;
            public string Value;
            public string Budget;
            public string Note;
            /// <summary>true within budget, false over, null when it can't be judged.</summary>
            public bool? Ok;
        }

        static readonly Preset[] Presets =
        {
            new Preset { Id = "phone", Name = "Phone", Note = "A mid-range phone held landscape: a mobile GPU, thermally limited.",
                W = 844, H = 390, Touch = true, Fps = 30, DrawCalls = 150, Triangles = 300_000, Quality = "low" },
            new Preset { Id = "tablet", Name = "Tablet", Note = "A recent tablet held landscape: a better mobile GPU on a larger screen.",
                W = 1180, H = 820, Touch = true, Fps = 30, DrawCalls = 250, Triangles = 600_000, Quality = "medium" },
            new Preset { Id = "laptop", Name = "Laptop", Note = "A thin laptop on integrated graphics, often in a browser.",
                W = 1440, H = 900, Touch = false, Fps = 60, DrawCalls = 500, Triangles = 1_000_000, Quality = "medium" },
            new Preset { Id = "desktop", Name = "Desktop", Note = "A desktop with a discrete graphics card.",
                W = 1920, H = 1080, Touch = false, Fps = 60, DrawCalls = 1500, Triangles = 3_000_000, Quality = "high" },
        };

        public static Preset ById(string id) => Array.Find(Presets, p => p.Id == id);

        public static string Label(string id)
        {
            var p = ById(id);
            return p == null ? "off" : $"{p.Name} {p.W}×{p.H}";
        }

        /// <summary>The preset after this one; after the last, none (null), and then the first.</summary>
        public static string Next(string id)
        {
            int i = Array.FindIndex(Presets, p => p.Id == id);
            return i + 1 < Presets.Length ? Presets[i + 1].Id : null;
        }

        /// <summary>This scene's figures against the preset's budgets. A negative count is one
        /// the renderer doesn't report (release builds), so it can't be judged.</summary>
        public static List<Row> Rows(Preset preset, float fps, long drawCalls, long triangles, string quality, string breakdown)
        {
            int rank = Array.IndexOf(GraphicsQuality.Profiles, quality);
            return new List<Row>
            {
                new Row
                {
                    Label = "Frame rate", Value = $"{fps:0} fps", Budget = $"≥ {preset.Fps}",
                    Note = "This machine's frame rate at the device's viewport, not the device's own.",
                    Ok = fps > 0 ? fps >= preset.Fps : null,
                },
                new Row
                {
                    Label = "Draw calls", Value = drawCalls < 0 ? "n/a" : $"{drawCalls}", Budget = $"≤ {preset.DrawCalls}",
                    Note = "Draw calls in the last frame, shadows included.",
                    Ok = drawCalls < 0 ? null : drawCalls <= preset.DrawCalls,
                },
                new Row
                {
                    Label = "Triangles", Value = triangles < 0 ? "n/a" : $"{triangles / 1000}k", Budget = $"≤ {preset.Triangles / 1000}k",
                    Note = breakdown,
                    Ok = triangles < 0 ? null : triangles <= preset.Triangles,
                },
                new Row
                {
                    Label = "Graphics", Value = quality ?? "n/a", Budget = $"≤ {preset.Quality}",
                    Note = "The graphics level in force against the highest the device keeps up with.",
                    Ok = rank < 0 ? null : rank <= Array.IndexOf(GraphicsQuality.Profiles, preset.Quality),
                },
            };
        }

        /// <summary>"fail" when any row is over budget, else "unknown" when any can't be judged,
        /// else "pass"; with a headline naming the rows that decided it.</summary>
        public static (string state, string headline) Verdict(List<Row> rows)
        {
            var over = rows.Where(r => r.Ok == false).Select(r => r.Label).ToList();
            if (over.Count > 0) return ("fail", "Over budget: " + string.Join(", ", over));
            var unknown = rows.Where(r => r.Ok == null).Select(r => r.Label).ToList();
            if (unknown.Count > 0) return ("unknown", "Can't judge: " + string.Join(", ", unknown));
            return ("pass", "Within budget");
        }
    }
}
