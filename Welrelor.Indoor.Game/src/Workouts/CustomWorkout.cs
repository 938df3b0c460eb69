using System;
using System.Collections.Generic;
using UnityEngine;

namespace Welrelor.Indoor.Game.Workouts
{
    /// <summary>
    /// The custom ride builder: an intensity shown in one of three units, a block length and
    /// warm-up and cool-down, and the workout they make.
    /// </summary>
    public sealed class CustomWorkout
    {
        public enum Unit { Watts = 0, PercentFtp = 1, WattsPerKg = 2 }
        public struct Zone { public string Key; public string Name; public float Frac; public float Hi; }

        /// <summary>The intensity chips, each with its key, name, fraction of FTP and upper bound;
        /// anything harder than the last is Anaerobic.</summary>
        public static readonly Zone[] Zones =
        {
            new Zone { Key = "z1", Name = "Recovery", Frac = .50f, Hi = .55f },
            new Zone { Key = "z2", Name = "Endurance", Frac = .68f, Hi = .75f },
            new Zone { Key = "z3", Name = "Tempo", Frac = .82f, Hi = .87f },
            new Zone { Key = "z3", Name = "Sweet spot", Frac = .90f, Hi = .94f },
            new Zone { Key = "z4", Name = "Threshold", Frac = 1.00f, Hi = 1.05f },
            new Zone { Key = "z5", Name = "VO₂ max", Frac = 1.12f, Hi = 1.20f },
        };
        /// <summary>The block-length chips: 30 / 45 / 60 / 90 / 120 min (minutes).</summary>
        public static readonly int[] BlockChips = { 30, 45, 60, 90, 120 };
        /// <summary>The easing chips: none / 5 / 10 / 15 min (minutes).</summary>
        public static readonly int[] EaseChips = { 0, 5, 10, 15 };

        public static Zone ZoneFor(float frac)
        {
            // Zones are checked in order by upper bound, so the list must stay sorted by Hi; both
            // z3 chips share a key and therefore a colour.
            foreach (var z in Zones) if (frac <= z.Hi) return z;
            return new Zone { Key = "z6", Name = "Anaerobic", Frac = frac, Hi = 99 };
        }

        public float Frac = .68f;
        public int Minutes = 50;
        public int WarmMin = 5;
        public int CoolMin = 5;
        public Unit Shown = Unit.Watts;
        public int Ftp = 250;
        public float WeightKg = 75f;

        // The main figure in the shown unit and the other two.
        public string Big => Shown switch
        {
            Unit.PercentFtp => $"{Mathf.RoundToInt(Frac * 100)}%",
            Unit.WattsPerKg => $"{Watts / WeightKg:0.00} W/kg",
            _ => $"{Watts} W",
        };
        public string Others => Shown switch
        {
            Unit.PercentFtp => $"{Watts} W · {Watts / WeightKg:0.00} W/kg",
            Unit.WattsPerKg => $"{Watts} W · {Mathf.RoundToInt(Frac * 100)}% FTP",
            _ => $"{Mathf.RoundToInt(Frac * 100)}% FTP · {Watts / WeightKg:0.00} W/kg",
        };

        /// <summary>The slider in the shown unit: min, max, step and current value.</summary>
        public (float Min, float Max, float Step, float Value) Slider()
        {
            switch (Shown)
            {
                case Unit.PercentFtp: return (40f, 150f, 1f, Mathf.Round(Frac * 100f));
                // The slider value is rounded to two places to match its 0.05 step.
                case Unit.WattsPerKg: return (.8f, 6f, .05f, (float)Math.Round(Frac * Ftp / WeightKg, 2));
                default:
                    // The watts maximum is 1.5 × FTP rounded to 5 W, but never under 400; at FTP
                    // 250 that is 375, so 400 is used.
                    var ceil = Mathf.Max(400f, Mathf.Round(Ftp * 1.5f / 5f) * 5f);
                    return (60f, ceil, 5f, Mathf.Round(Frac * Ftp / 5f) * 5f);
            }
        }

        /// <summary>Moving the slider sets the intensity in the shown unit (the target is one
        /// number underneath; only its unit changes).</summary>
        public void SetFromSlider(float v) => Frac = Shown switch
        {
            Unit.PercentFtp => v / 100f,
            Unit.WattsPerKg => v * WeightKg / Ftp,
            _ => v / Ftp,
        };

        public int Watts => Mathf.RoundToInt(Frac * Ftp);

        /// <summary>The block's profile: warm-up then the main effort then cool-down, each step as
        /// (minutes, From, To) fractions of FTP.</summary>
        public List<(int Min, float From, float To)> Profile()
        {
            var s = new List<(int, float, float)>();
            // The warm-up ramps from 50% to the target, held between 55% and 75% of FTP.
            if (WarmMin > 0) s.Add((WarmMin, .5f, Mathf.Min(Mathf.Max(Frac, .55f), .75f)));
            s.Add((Minutes, Frac, Frac));
            // The cool-down starts at the target or 65%, whichever is lower, and ends at 40%.
            if (CoolMin > 0) s.Add((CoolMin, Mathf.Min(Frac, .65f), .4f));
            return s;
        }
        public int TotalMinutes { get { var t = 0; foreach (var (m, _, _) in Profile()) t += m; return t; } }
        public int Tss
        {
            get
            {
                float sum = 0;
                // TSS is minutes × 60 × IF² / 36 with each step's midpoint as IF; an hour at FTP
                // gives 3600 / 36 = 100.
                foreach (var (m, a, b) in Profile()) { float mid = (a + b) / 2; sum += m * 60f * mid * mid; }
                return Mathf.RoundToInt(sum / 36f);
            }
        }
        /// <summary>
        /// 75 minutes reads as "1 h 15 min".
        /// </summary>
        public static string Duration(int min) => min < 60 ? $"{min} min" : $"{min / 60} h {min % 60:00} min";
        public string Summary => $"{Duration(TotalMinutes)} total · {Tss} TSS · {Watts} W in ERG";

        /// <summary>The same ride as a workout, one segment per step of the profile.</summary>
        public Workout ToWorkout()
        {
            var w = new Workout { Id = 0, Name = $"Custom · {Duration(Minutes)} @ {Watts} W" };
            foreach (var (m, a, b) in Profile())
                w.Segments.Add(new Workout.Segment
                {
                    Seconds = m * 60,
                    From = Mathf.RoundToInt(a * Ftp),
                    To = Mathf.RoundToInt(b * Ftp),
                    Zone = ZoneFor(Mathf.Max(a, b)).Key
                });
            return w;
        }
    }
}
