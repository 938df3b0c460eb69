using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace Welrelor.Indoor.Game.Route
{
    /// <summary>
    /// A route: the loop's shape plus a cumulative-distance → grade profile. Loadable from the
    /// maps service (JSON) or generated locally.
    /// </summary>
    public sealed class RouteData
    {
        // --- stable JSON shape (from the maps service) -----------------------------------
        [JsonProperty("id")]          public long Id;
        [JsonProperty("name")]        public string Name;
        [JsonProperty("distance_m")]  public float DistanceM;
        [JsonProperty("ascent_m")]    public float AscentM;
        [JsonProperty("surface_mix")] public Dictionary<string, float> SurfaceMix;
        [JsonProperty("base_alt_m")]  public float? BaseAltM;
        [JsonProperty("dem")]         public DemTile Dem;                      // the DEM window under the route (optional)
        [JsonProperty("grade_smoothing")] public GradeSmoothing Smoothing;     // how the server built "profile" (optional)

        // --- runtime-only (not part of the wire shape) -----------------------------------
        /// <summary>The route polyline as local points (Y up).</summary>
        [JsonIgnore] public List<Vector3> LocalLoop;
        /// <summary>Non-null for routes built on the device.</summary>
        [JsonIgnore] public string SynthType;
        [JsonIgnore] public uint SynthSeed;

        /// <summary>Cumulative metres (along the route) → grade.</summary>
        [JsonProperty("profile")] public List<ProfilePoint> Profile = new List<ProfilePoint>();

        /// <summary>The route as [lat, lon] pairs from the service.</summary>
        [JsonProperty("line")] public List<double[]> Line = new List<double[]>();

        public static RouteData FromJson(string json) => ServerJson.Read<RouteData>(json);

        /// <summary>A locally synthesized route (flat/hilly/mountain/mixed) built from the
        /// synthetic loop's points.</summary>
        public static RouteData Generated(string type, uint seed)
        {
            var pts = SyntheticLoop.Points(type, seed);
            // A null from SyntheticLoop passes straight through as a null route, so callers must
            // check for it.
            if (pts == null) return null;
            var loop = new List<Vector3>(pts.Count);
            // The Z axis is negated on the way in, so SyntheticLoop's points become local points
            // in this class's orientation.
            foreach (var p in pts) loop.Add(new Vector3((float)p.X, (float)p.Y, (float)-p.Z));   // Generated flips Z
            // An unknown type string is still named "Mixed", while SynthType keeps the original
            // string.
            string name = type switch
            {
                "flat" => "Flat",
                "hilly" => "Hilly",
                "mountain" => "Mountain",
                _ => "Mixed",
            };
            return new RouteData
            {
                Name = "Just ride · " + name,
                LocalLoop = loop,
                SynthType = type,
                SynthSeed = seed,
            };
        }
    }

    /// <summary>The smoother's dials, as the server wrote them (so the client rebuilds the same profile).</summary>
    public sealed class GradeSmoothing
    {
        /// <summary>metres of road over which each grade blends with its neighbours</summary>
        [JsonProperty("reach")] public float Reach = RouteGrades.SmoothingReach;
        /// <summary>the steepest climb the profile allows (fraction)</summary>
        [JsonProperty("max_grade")] public float MaxGrade = RouteGrades.MaxIncline;
        /// <summary>fastest the grade can change, per metre of road (0.0008 ≈ 8% per 100 m)</summary>
        [JsonProperty("max_change_per_metre")] public float MaxChangePerMetre = 0.0008f;
    }

    /// <summary>The DEM tile under the route: the lat/lon origin and spacing plus the heights,
    /// one row per latitude line.</summary>
    public sealed class DemTile
    {
        [JsonProperty("lat0")] public double Lat0;      // first row line
        [JsonProperty("lon0")] public double Lon0;      // first column line
        [JsonProperty("dlat")] public double DLat;
        [JsonProperty("dlon")] public double DLon;
        [JsonProperty("nx")] public int Nx;
        [JsonProperty("nz")] public int Nz;
        [JsonProperty("e")] public float[] E;           // Nx·Nz, elevation in metres
        /// <summary>Whether the tile is usable (a height grid big enough to snap against).</summary>
        [JsonIgnore] public bool IsValid => E != null && Nx >= 2 && Nz >= 2 && E.Length >= Nx * Nz && DLat != 0 && DLon != 0;
    }

    /// <summary>
    /// Makes a grade profile rideable: each grade is clamped to the allowed range, a short median
    /// removes single spikes, a distance-weighted average blends each point with its neighbours
    /// within the reach, and the change of grade per metre of road is limited in both directions.
    /// </summary>
    public static class RouteGrades
    {
        public const float SmoothingReach = 65f;     // metres of road over which a grade blends with its neighbours
        public const float MaxIncline = 0.20f;       // the steepest climb the profile allows
        public const float MaxDecline = 0.25f;       // the steepest descent the profile allows
        public const float GradeWindowM = 25f;

        /// <summary>
        /// Drops non-finite points, sorts by distance, takes the median of each point's five
        /// neighbouring (clamped) grades, then a weighted average over the horizon
        /// (<paramref name="s"/>.Reach; weight falls off linearly with the distance along the road),
        /// limits how fast the grade may change, and clamps the result to
        /// [-<see cref="MaxDecline"/>, <see cref="MaxIncline"/>].
        /// </summary>
        public static List<ProfilePoint> Smooth(IReadOnlyList<ProfilePoint> profile, GradeSmoothing s)
        {
            // Missing dials fall back to the defaults, which match RouteGrades' reach and incline
            // constants.
            s ??= new GradeSmoothing();
            float max = Mathf.Min(s.MaxGrade, MaxIncline);

            // Points with NaN or infinite distance or grade are dropped before sorting, so NaN
            // never reaches the comparisons below.
            var pts = profile.Where(p => float.IsFinite(p.D) && float.IsFinite(p.G)).OrderBy(p => p.D).ToList();
            int n = pts.Count;
            // With zero or one point there is nothing to blend, so the filtered list is returned
            // unclamped.
            if (n < 2) return pts;

            var medians = new float[n];
            var soft = new float[n];
            var local = new List<float>(5);

            for (int i = 0; i < n; i++)
            {
                local.Clear();
                // The window holds up to five points, fewer at the ends, and each grade is clamped
                // first so one wild value cannot shift the median.
                for (int j = Math.Max(0, i - 2); j < Math.Min(n, i + 3); j++) local.Add(Sane(pts[j].G));
                local.Sort();
                // Middle element for odd counts and the lower middle for even counts, e.g. index 1
                // of a four-point window.
                medians[i] = local[(local.Count - 1) >> 1];
            }
            // The incline cap is the smaller of the server's MaxGrade and MaxIncline, so the
            // server can lower the cap but cannot raise it; the decline cap always stays at
            // MaxDecline.
            float Sane(float g) => Math.Clamp(g, -MaxDecline, max);

            for (int i = 0; i < n; i++)
            {
                // distance-weighted average of the median-filtered grades within the reach
                float sum = 0, tot = 0;
                // Each side stops at the first point beyond the reach; the point itself has weight
                // 1, so tot is at least 1 and the fallback below is not reached while Reach is
                // positive.
                for (int j = i; j < n && pts[j].D - pts[i].D < s.Reach; j++)
                {
                    // Linear falloff: with a reach of 65 m, a point 13 m away weighs 0.8 and one
                    // 65 m away drops out.
                    float w = 1f - (pts[j].D - pts[i].D) / s.Reach;
                    sum += medians[j] * w; tot += w;
                }
                for (int j = i - 1; j >= 0 && pts[i].D - pts[j].D < s.Reach; j--)
                {
                    float w = 1f - (pts[i].D - pts[j].D) / s.Reach;
                    sum += medians[j] * w; tot += w;
                }
                soft[i] = tot > 0 ? sum / tot : medians[i];
            }

            // forward pass: no point may differ from the one before by more than the allowed
            // change over the metres between them
            for (int i = 1; i < n; i++)
            {
                // Sorting leaves distances non-decreasing, but two points at the same distance
                // give a zero step and force equal grades.
                float dist = Mathf.Max(0f, pts[i].D - pts[i - 1].D);
                // At 0.0008 per metre, points 10 m apart may differ by at most 0.008 in grade.
                float step = dist * s.MaxChangePerMetre;
                soft[i] = Math.Clamp(soft[i], soft[i - 1] - step, soft[i - 1] + step);
            }
            // and back the other way
            for (int i = n - 2; i >= 0; i--)
            {
                float dist = Mathf.Max(0f, pts[i + 1].D - pts[i].D);
                float step = dist * s.MaxChangePerMetre;
                soft[i] = Math.Clamp(soft[i], soft[i + 1] - step, soft[i + 1] + step);
            }

            // A final clamp, because blending and the rate limit can move a grade away from its
            // clamped median.
            return pts.Select((p, i) => new ProfilePoint { D = p.D, G = Sane(soft[i]) }).ToList();
        }

        /// <summary>
        /// The height at every distance in <paramref name="cumulativeM"/>: the profile's grade is
        /// integrated along its distances, the cumulative distances are mapped proportionally onto
        /// the profile's span, and the height is interpolated linearly. Empty → empty; fewer than
        /// two profile points → zeros.
        /// </summary>
        public static float[] HeightsAlong(IReadOnlyList<float> cumulativeM, IReadOnlyList<ProfilePoint> smoothed)
        {
            var heights = new float[cumulativeM.Count];
            if (smoothed.Count < 2 || cumulativeM.Count == 0) return heights;

            var grow = new float[smoothed.Count];
            for (int i = 1; i < smoothed.Count; i++)
            {
                // Trapezoid rule: grades 0.04 and 0.06 over 50 m add (0.05)·50 = 2.5 m of height;
                // a backwards step counts as zero length.
                grow[i] = grow[i - 1] + ((smoothed[i - 1].G + smoothed[i].G) * 0.5f) * Mathf.Max(0f, smoothed[i].D - smoothed[i - 1].D);
            }
            float totalM = cumulativeM[cumulativeM.Count - 1];
            // With a last distance of zero or below, every targetDist would divide by zero; 1
            // keeps the mapping finite.
            if (totalM <= 0f) totalM = 1f;      // guard against degenerate data
            float dist0 = smoothed[0].D;
            float distSpan = smoothed[smoothed.Count - 1].D - dist0;
            int oi = 1;
            for (int i = 0; i < cumulativeM.Count; i++)
            {
                // Proportional mapping: with totalM 1000, a span from 0 to 2000 and cumulativeM[i]
                // 250, targetDist is 500, so a length mismatch stretches the profile rather than
                // cutting it short.
                float targetDist = dist0 + (cumulativeM[i] / totalM) * distSpan;
                while (oi < smoothed.Count - 1 && smoothed[oi].D < targetDist) oi++;
                var s0 = smoothed[oi - 1];
                float span = smoothed[oi].D - s0.D;
                float t = span > 0f ? Math.Clamp((targetDist - s0.D) / span, 0f, 1f) : 0f;
                heights[i] = grow[oi - 1] + (grow[oi] - grow[oi - 1]) * t;
            }
            return heights;
        }
    }
}
