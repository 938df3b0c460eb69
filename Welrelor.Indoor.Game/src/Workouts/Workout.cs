using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace Welrelor.Indoor.Game.Workouts
{
    /// <summary>One row of the workout list: an ERG block ready to pick.</summary>
    public sealed class WorkoutSummary
    {
        [JsonProperty("id")] public long Id;
        [JsonProperty("name")] public string Name;
        [JsonProperty("label")] public string Label;
        [JsonProperty("duration_min")] public int DurationMin;
        [JsonProperty("mine")] public bool Mine;
    }

    /// <summary>
    /// A block workout as the game sees it: named power steps. The segment logic below is a pure
    /// function of (workout, elapsed).
    /// </summary>
    public sealed class Workout
    {
        public struct Segment
        {
            [JsonProperty("s")] public int Seconds;
            [JsonProperty("w1")] public int From;
            [JsonProperty("w2")] public int To;
            [JsonProperty("z")] public string Zone;
        }

        [JsonProperty("id")] public long Id;
        [JsonProperty("name")] public string Name;
        [JsonProperty("segments")] public List<Segment> Segments = new List<Segment>();

        /// <summary>What the power strip shows:
        /// (set, time, next) e.g. ("3 / 6", "11:30", "5m @ 230-250 W"), and at the end
        /// (count, "0:00", "finish").</summary>
        public (string Set, string Time, string Next) Strip(float elapsed)
        {
            var (done, _, set, left) = At(elapsed);
            string Band(Segment s) => s.From == s.To ? $"{s.From} W" : $"{Math.Min(s.From, s.To)}-{Math.Max(s.From, s.To)} W";
            // Durations under 90 s show in seconds, longer ones in rounded minutes: 150 s shows as
            // "3m".
            string Dur(int sec) => sec < 90 ? $"{sec}s" : $"{(int)Math.Round(sec / 60.0, MidpointRounding.AwayFromZero)}m";
            // An empty workout also reads as finished.
            if (done || Segments.Count == 0) return ($"{Segments.Count} / {Segments.Count}", "0:00", "finish");
            var next = set + 1 < Segments.Count ? Dur(Segments[set + 1].Seconds) + " @ " + Band(Segments[set + 1]) : "finish";
            // left is rounded up, so the strip shows 0:01 until the segment ends.
            return ($"{set + 1} / {Segments.Count}", $"{left / 60}:{left % 60:00}", next);
        }

        public int TotalSeconds
        {
            get { var t = 0; foreach (var s in Segments) t += s.Seconds; return t; }
        }

        /// <summary>
        /// Where you are in the workout at an elapsed second: whether it's over, the
        /// target watts (ramps interpolate), the index of the current segment, and
        /// seconds left in it (rounded up).
        /// Elapsed past the end: done, 0 W, the index past the last segment, 0 left.
        /// </summary>
        public (bool Done, int Watts, int Set, int SecondsLeft) At(float elapsed)
        {
            var t = 0f;
            for (var i = 0; i < Segments.Count; i++)
            {
                var s = Segments[i];
                // The comparison is strict, so an elapsed value on a boundary belongs to the next
                // segment; zero-length segments are never current.
                if (elapsed < t + s.Seconds)
                {
                    // The zero guard is needed only if a segment has negative seconds.
                    var f = s.Seconds > 0 ? (elapsed - t) / s.Seconds : 0f;
                    return (false, Mathf.RoundToInt(Mathf.Lerp(s.From, s.To, f)), i, Mathf.CeilToInt(t + s.Seconds - elapsed));
                }
                t += s.Seconds;
            }
            return (true, 0, Segments.Count, 0);
        }
    }
}
