using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Welrelor.Indoor.Game.Route
{
    /// <summary>
    /// Climbs are computed from the loaded profile, not shipped as data. Two reasons. No server change,
    /// and every route gets it — the ride warns about the climb that is actually coming, wherever it came
    /// from. And it re-runs per chunk as a route extends, so the first climbs can be called while more
    /// of the route is still coming.
    ///
    /// Deliberately generous, because these are GPS-derived: a climb is a rise of at least <see cref="MinGainM"/>
    /// at no less than <see cref="MinGrade"/>, and a dip within <see cref="MaxDipM"/> of the top is
    /// tolerated — a corner cut that trimmed a metre off the top should not split one climb into two.
    ///
    /// Distances are route-local and start at 0.
    /// </summary>
    public static class Climbs
    {
        /// <summary>A climb worth calling out. Below this is a bump; nobody slows down for a bump.</summary>
        public const float MinGainM = 12f;
        /// <summary>Average elevation / distance over the climb.</summary>
        public const float MinGrade = 0.025f;
        /// <summary>How far past the top the profile may dip inside a climb before it ends.</summary>
        public const float MaxDipM = 140f;
        /// <summary>The dip has to be within this share of the climb's gain, or it is its own hill.</summary>
        public const float MaxGiveback = 0.35f;
        /// <summary>The HUD starts showing the next climb once it is this close.</summary>
        public const float WarnAheadM = 600f;

        /// <summary>
        /// One climb. <see cref="StartM"/>/<see cref="EndM"/> are route-local distances. Grades are fractions
        /// (0.06 == 6 %). <see cref="MaxGrade"/> is the steepest single span, which is what the HUD warns about.
        /// </summary>
        public sealed class Climb
        {
            public float StartM;
            public float EndM;
            public float LengthM;
            public float GainM;
            public float AvgGrade;
            public float MaxGrade;
        }

        /// <summary>
        /// Where the rider is in a climb. <see cref="Fraction"/> 0 is the bottom, 1 the top.
        /// </summary>
        public sealed class Progress
        {
            public Climb Climb;
            public int Number;
            public int Total;
            /// <summary>True if this climb is ahead of the rider, not underfoot.</summary>
            public bool Upcoming;
            public float DistanceToStartM;
            public float DoneM;
            public float RemainingM;
            public float Fraction;
            /// <summary>Grade over what is left of the climb.</summary>
            public float RemainingGrade;
            /// <summary>Metres of climbing already done / still to come.</summary>
            public int GainDoneM;
            public int GainLeftM;
        }

        /// <summary>
        /// Samples the path's height every <paramref name="stepM"/> metres and finds the climbs in that profile.
        /// </summary>
        public static List<Climb> Of(RoutePath path, float stepM = 25f)
        {
            // Between 2 and 4000 steps: a 300 km route at 25 m would need 12000 and is sampled
            // coarser instead.
            int steps = Mathf.Clamp(Mathf.RoundToInt(path.Length / stepM), 2, 4000);
            var d = new List<float>(steps + 1);
            var e = new List<float>(steps + 1);
            for (int i = 0; i <= steps; i++)
            {
                float s = i / (float)steps * path.Length;
                d.Add(s);
                // The last sample is read 1 cm short of the end, kept inside the path for PointAt.
                e.Add(path.PointAt(Mathf.Min(s, path.Length - 0.01f)).y);
            }
            return Detect(d, e);
        }

        /// <summary>
        /// <paramref name="lookaheadM"/> decides how far ahead an upcoming climb is already reported.
        /// </summary>
        public static Progress At(List<Climb> climbs, float distanceM, float lookaheadM = 0f)
        {
            if (climbs == null) return null;
            for (int i = 0; i < climbs.Count; i++)
            {
                var climb = climbs[i];
                // Upcoming needs the climb to start ahead and within lookaheadM; with the default
                // 0 only a climb underfoot is reported.
                bool upcoming = distanceM < climb.StartM && climb.StartM - distanceM <= lookaheadM;
                if (distanceM > climb.EndM) continue;
                // Climbs are in route order, so being before this climb and not looking ahead
                // means no later climb can match either.
                if (!upcoming && distanceM < climb.StartM) return null; // the gap between climbs
                float done = Mathf.Clamp(distanceM - climb.StartM, 0f, climb.LengthM);
                float left = Mathf.Max(0f, climb.LengthM - done);
                // A zero-length climb counts as done.
                float frac = climb.LengthM > 0 ? done / climb.LengthM : 1f;
                return new Progress
                {
                    Climb = climb, Number = i + 1, Total = climbs.Count,
                    Upcoming = upcoming,
                    DistanceToStartM = Mathf.Max(0f, climb.StartM - distanceM),
                    DoneM = done, RemainingM = left, Fraction = frac,
                    GainDoneM = Mathf.Max(0, Mathf.RoundToInt(climb.GainM * frac)),
                    GainLeftM = Mathf.Max(0, Mathf.RoundToInt(climb.GainM * (1f - frac))),
                    RemainingGrade = left > 0 ? climb.GainM * (1f - frac) / left : 0f,
                };
            }
            return null;
        }

        /// <summary>Metres, or kilometres once it is no longer a number anybody reads in metres.</summary>
        public static string FormatDistance(float m)
        {
            // 1234 m gives "1.2 km"; 345 m gives "350 m".
            if (m < 1000f) return $"{Mathf.Floor(m / 10f + 0.5f) * 10f:0} m";
            return $"{Mathf.Round(m / 100f) / 10f:0.#} km";
        }

        /// <summary>
        /// Finds sustained rises. Walks upward from a trough, lets the profile dip for up to MaxDipM past
        /// the top without ending the climb, and closes it as soon as the dip is more than MaxGiveback of
        /// the gain (or 2 m, whichever is more) — by then it is a different hill.
        /// </summary>
        public static List<Climb> Detect(IReadOnlyList<float> d, IReadOnlyList<float> e)
        {
            var climbs = new List<Climb>();
            int n = Mathf.Min(d.Count, e.Count);
            if (n < 3) return climbs;

            int i = 0;
            while (i < n - 1)
            {
                // Flat or falling steps are skipped; a climb starts only at a step that rises.
                if (e[i + 1] <= e[i]) { i++; continue; }
                // enter a rise
                int start = i;
                int peak = start + 1;
                float peakH = e[peak];
                int j = peak;
                while (j < n - 1)
                {
                    float eh = e[j + 1];
                    // A new high resets the dip measure, since dipDist counts from the latest
                    // peak.
                    if (eh > peakH) { peakH = eh; peak = j + 1; j++; continue; }
                    float dipDist = d[j + 1] - d[peak];
                    float dipH = peakH - eh;
                    float rise0 = peakH - e[start];
                    // The dip allowance grows with the rise so far: a 40 m rise tolerates 14 m,
                    // and any rise tolerates at least 2 m.
                    bool isDip = dipDist <= MaxDipM && dipH <= Mathf.Max(2f, rise0 * MaxGiveback);
                    if (!isDip) break;
                    j++;
                }

                float gain = peakH - e[start];
                float run = d[peak] - d[start];
                float grade = run > 0 ? gain / run : 0f;

                // run > 0 also guards against repeated distances that would make the grade
                // undefined.
                if (gain >= MinGainM && grade >= MinGrade && run > 0f)
                {
                    // steepest span inside the climb, for warning about the pitch at the top
                    float steepest = 0;
                    // Spans are measured only from start to the peak; the dip tolerated after the
                    // peak never sets MaxGrade.
                    for (int k = start; k < peak; k++)
                    {
                        float span = d[k + 1] - d[k];
                        if (span > 0) steepest = Mathf.Max(steepest, (e[k + 1] - e[k]) / span);
                    }
                    climbs.Add(new Climb
                    {
                        StartM = d[start], EndM = d[peak], LengthM = run,
                        GainM = gain, AvgGrade = grade, MaxGrade = steepest,
                    });
                    // After a climb the search resumes at its peak, so the tolerated dip after it
                    // can start the next climb.
                    i = peak;
                }
                else
                {
                    // Taking the larger of i + 1 and peak guarantees progress even when peak
                    // equals start + 1.
                    i = Mathf.Max(i + 1, peak);
                }
            }
            return climbs;
        }
    }

    /// <summary>
    /// The headline numbers for a route, for the ride-setup screen: the same
    /// profile, surface_mix and feature counts the Data Report shows, condensed to one line each.
    ///
    /// Pure, so it is testable without a device or a scene.
    /// </summary>
    public sealed class RouteBriefing
    {
        public string Name;
        /// <summary>km, two decimals below 10 km, one above.</summary>
        public string Distance;
        /// <summary>Distance at 2 % or steeper.</summary>
        public string ClimbingDistance;
        public string DescendingDistance;
        /// <summary>Whole metres.</summary>
        public int Ascent;
        public int MaxClimbPercent;
        public int MaxDescentPercent;
        /// <summary>Largest first: what the rider sees most of leads.</summary>
        public List<(string surface, float metres)> Surfaces = new List<(string, float)>();
        /// <summary>Most frequent first.</summary>
        public List<(string feature, int count)> Features = new List<(string, int)>();
        public int LoadedChunks;
        public int TotalChunks;

        /// <summary>The unit decides the precision, not the number: <c>10.00 km</c> and <c>10.0 km</c>
        /// are both true, and a screen that flips between them as a route streams in reads as a bug.</summary>
        public static string FormatDistance(float metres)
        {
            float km = metres / 1000f;
            return km < 10f ? $"{km:0.00} km" : $"{km:0.0} km";
        }

        /// <summary>Null for a route that has no id yet — the caller keeps whatever card it has.</summary>
        public static RouteBriefing Build(
            RouteData route,
            IDictionary<string, int> features = null,
            int loadedChunks = 0,
            int totalChunks = 0)
        {
            // A route with id 0 or below gives null.
            if (route == null || route.Id <= 0) return null;

            // NaN points are dropped and the rest sorted by distance, so an unsorted profile still
            // yields non-negative steps.
            var p = (route.Profile ?? new List<ProfilePoint>())
                .Where(q => !float.IsNaN(q.D) && !float.IsNaN(q.G))
                .OrderBy(q => q.D)
                .ToList();

            float climbing = 0, descending = 0, steepest = 0, steepestDrop = 0;
            for (int i = 0; i < p.Count; i++)
            {
                float g = p[i].G;
                steepest = Mathf.Max(steepest, g);
                steepestDrop = Mathf.Min(steepestDrop, g);
                // The first point sets the extremes but owns no distance.
                if (i == 0) continue;
                // gradient is a curve: the metres a point owns are the gap since the previous one
                float step = Mathf.Max(0f, p[i].D - p[i - 1].D);
                // Grades between -2 % and 2 % count towards neither climbing nor descending.
                if (g >= 0.02f) climbing += step;
                if (g <= -0.02f) descending += step;
            }

            var surfaces = (route.SurfaceMix ?? new Dictionary<string, float>())
                .Where(kv => kv.Value > 0)
                .OrderByDescending(kv => kv.Value)
                .Select(kv => (kv.Key, kv.Value))
                .ToList();

            return new RouteBriefing
            {
                Name = string.IsNullOrEmpty(route.Name) ? "Route" : route.Name,
                Distance = FormatDistance(route.DistanceM),
                Ascent = Mathf.RoundToInt(route.AscentM),
                MaxClimbPercent = Mathf.RoundToInt(steepest * 100f),
                MaxDescentPercent = Mathf.RoundToInt(Mathf.Abs(steepestDrop) * 100f),
                ClimbingDistance = FormatDistance(climbing),
                DescendingDistance = FormatDistance(descending),
                Surfaces = surfaces,
                Features = (features ?? new Dictionary<string, int>())
                    .Where(kv => kv.Value > 0)
                    .OrderByDescending(kv => kv.Value)
                    .Select(kv => (kv.Key, kv.Value))
                    .ToList(),
                LoadedChunks = loadedChunks,
                TotalChunks = Mathf.Max(0, totalChunks),
            };
        }

        /// <summary>The top surfaces: whole percentages when the mix reads as shares or percent, else metres.</summary>
        public string SurfaceLine(int top = 3)
        {
            if (Surfaces.Count == 0) return "—";
            float sum = Surfaces.Sum(s => s.metres);
            // a mix that adds up to about 100 is already in percent
            bool percent = sum > 90f && sum < 110f;
            return string.Join(" · ", Surfaces.Take(top)
                .Select(s => s.metres <= 1f && !percent
                    ? $"{s.surface} {Mathf.RoundToInt(s.metres * 100f)}%"
                    : percent
                        ? $"{s.surface} {Mathf.RoundToInt(s.metres)}%"
                        : $"{s.surface} {Mathf.RoundToInt(s.metres)}"));
        }

        /// <summary>"9/14 chunks · 3 hills · 1 forest".</summary>
        public string MapLine(int top = 5)
        {
            // An unknown total shows as "?" rather than 0.
            string chunks = $"{LoadedChunks}/{(TotalChunks > 0 ? TotalChunks.ToString() : "?")} chunks";
            if (Features.Count == 0) return chunks;
            return $"{chunks} · {string.Join(" · ", Features.Take(top).Select(f => $"{f.count} {f.feature}"))}";
        }
    }

    /// <summary>
    /// Cleanup of a route path before it becomes 3D geometry and before anything is projected onto it
    /// for the ride telemetry. Shared so the route page's height cache and the live ride agree on the
    /// polyline — otherwise where the bike is and what the profile says land on different ground.
    /// </summary>
    public static class RouteCleanup
    {
        // A point this close to the one before it in scene space that sends the path back the way it came
        // is a spike. 45 m per leg is generous against real GPS jitter.
        const float SpikeMaxLegM = 45f;
        const float SpikeReversalDot = -0.3f;
        public const float SpurMaxDetourM = 200f;
        public const float SpurRejoinM = 10f;
        public const float SpurMinDetourM = 25f;

        /// <summary>
        /// Removes GPS spikes: a point that sends the path immediately back the way it came. Those come
        /// from multipath off buildings and cliffs. Repeats until no spike remains, since
        /// collapsing one can expose the point beside it.
        /// </summary>
        public static List<Vector3> DropSpikes(List<Vector3> points)
        {
            var path = points;
            // At most eight passes, so a stubborn zigzag ends instead of looping.
            for (int pass = 0; pass < 8; pass++)
            {
                // The first and last points are always kept, so a path of two points passes
                // unchanged.
                var cleaned = new List<Vector3>(path.Count) { path[0] };
                for (int i = 1; i < path.Count - 1; i++)
                {
                    // The incoming leg is taken from the last kept point, so a spike just removed
                    // is not used as the previous point.
                    var prev = cleaned[cleaned.Count - 1];
                    var cur = path[i];
                    var nxt = path[i + 1];
                    var inLeg = new Vector2(cur.x - prev.x, cur.z - prev.z);
                    var outLeg = new Vector2(nxt.x - cur.x, nxt.z - cur.z);
                    float li = inLeg.magnitude;
                    float lo = outLeg.magnitude;
                    // A reversal sharper than about 107 degrees counts only if one leg is under 45
                    // m; a long real out-and-back turn is kept.
                    bool spike = li > 1e-3f && lo > 1e-3f
                        && Vector2.Dot(inLeg, outLeg) / (li * lo) < SpikeReversalDot
                        && (li < SpikeMaxLegM || lo < SpikeMaxLegM);
                    if (!spike) cleaned.Add(cur);
                }
                cleaned.Add(path[path.Count - 1]);

                // A pass that removes nothing ends the loop.
                bool done = cleaned.Count == path.Count;
                path = cleaned;
                if (done) break;
            }
            return path;
        }

        /// <summary>
        /// An out-and-back spur kept in the path is wrong in both views: the ribbon runs down the way you
        /// came and back, and projecting a point onto the path lands on whichever of the two passes is
        /// nearer, so the HUD can say you are off route when you are on the road.
        ///
        /// Drops the points between a spot and the last later one within <see cref="SpurRejoinM"/> of it,
        /// provided the bypassed detour is between <see cref="SpurMinDetourM"/> and
        /// <see cref="SpurMaxDetourM"/> long. Runs after DropSpikes.
        /// </summary>
        public static List<Vector3> RemoveOutAndBackSpurs(List<Vector3> points)
        {
            // Fewer than four points cannot hold a detour with distinct endpoints and are returned
            // as is.
            if (points.Count < 4) return points;

            float Gap(Vector3 a, Vector3 b)
            {
                float dx = a.x - b.x, dz = a.z - b.z;
                return Mathf.Sqrt(dx * dx + dz * dz);
            }

            var result = new List<Vector3>(points.Count);
            int i = 0;
            while (i < points.Count)
            {
                result.Add(points[i]);
                float detour = 0f;
                int rejoin = -1;
                for (int j = i + 1; j < points.Count; j++)
                {
                    detour += Gap(points[j - 1], points[j]);
                    if (detour > SpurMaxDetourM) break;
                    // The latest qualifying point within the 200 m window wins, so the longest
                    // spur is cut.
                    if (detour >= SpurMinDetourM && Gap(points[i], points[j]) <= SpurRejoinM) rejoin = j;
                }
                // Jumping past rejoin drops every point from i + 1 to rejoin; rejoin itself is
                // within 10 m of the kept point.
                i = rejoin > 0 ? rejoin + 1 : i + 1;
            }
            return result;
        }
    }
}
