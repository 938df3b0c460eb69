using System.Collections.Generic;
using UnityEngine;

namespace Welrelor.Indoor.Game.Workouts
{
    /// <summary>
    /// How far the rider's recent power sits from the held target, as a position on the on-target
    /// meter (50 when on target, clamped to 4–96) read off the last ten samples, and whether it is
    /// within the "on" band.
    /// </summary>
    public static class OnTargetMeter
    {
        public static readonly Color32 On = new Color32(0x43, 0xD1, 0x7F, 0xFF);   // the meter's "on" colour, #43d17f
        public static readonly Color32 Off = new Color32(0xF5, 0xB5, 0x44, 0xFF); // the meter's "off" colour, #F5B544

        /// <summary>Each zone key's solid colour, shared by the zone chips and the segment timeline.</summary>
        public static readonly Dictionary<string, Color32> ZoneColours = new Dictionary<string, Color32>
        {
            ["z1"] = new Color32(0x37, 0xC8, 0xC3, 0xFF), ["z2"] = new Color32(0x4B, 0xD0, 0x7B, 0xFF),
            ["z3"] = new Color32(0xE9, 0xC0, 0x5A, 0xFF), ["z4"] = new Color32(0xF2, 0x92, 0x4A, 0xFF),
            ["z5"] = new Color32(0xEF, 0x5F, 0x6B, 0xFF), ["z6"] = new Color32(0xB4, 0x6B, 0xFF, 0xFF),
        };
        /// <summary>A zone key's solid colour, the accent colour for a key outside the six.</summary>
        public static Color32 ZoneColour(string z) => z != null && ZoneColours.TryGetValue(z, out var c) ? c : new Color32(0x7B, 0x5C, 0xFF, 0xFF);

        /// <summary>The pointer's position and whether the target is met: (percent offset from 50 over ±50; on).</summary>
        public static (float OffsetPercent, bool On) Read(IReadOnlyList<int> watts, float target)
        {
            // Null or empty history yields an error of minus the target, so the pointer reads low
            // and not on.
            int n = Mathf.Min(10, watts?.Count ?? 0);   // the last ten samples, or however many exist
            float sum = 0;
            for (var i = 0; i < n; i++) sum += watts[watts.Count - 1 - i];
            var err = (n > 0 ? sum / n : 0f) - target;
            // At 300 W the band is ±15 W; below 240 W the 12 W floor applies.
            var tol = Mathf.Max(12f, target * .05f);    // ±12 W or ±5% of target, whichever is larger — the "on" band
            // The offset is relative to target, floored at 1 W; 10% over reads 60, and the clamp
            // keeps the pointer on the meter.
            return (Mathf.Clamp(50f + err / Mathf.Max(target, 1f) * 100f, 4f, 96f), Mathf.Abs(err) <= tol);
        }
    }
}
