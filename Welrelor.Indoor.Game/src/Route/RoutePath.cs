using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Welrelor.Indoor.Game.Route
{
    /// <summary>
    /// The course as geometry: the route's polyline in the local frame (x east, z north, y the
    /// height above <see cref="BaseAltM"/>), measured along its horizontal length, and the riding
    /// line the rider follows across the road. Built only from the route, so two paths of one
    /// route agree point for point.
    /// </summary>
    public sealed class RoutePath
    {
        /// <summary>The same metres per degree SyntheticMap places its scenery with.</summary>
        private const double MetresPerDegree = 111320.0;
        /// <summary>Reach either side of a point for its tangent, so a vertex does not snap it.</summary>
        private const float TangentReachM = 2f;
        /// <summary>Spacing of the riding line's offsets along the road.</summary>
        private const float LineStepM = 2f;
        private const float MaxLeanDeg = 45f;

        private readonly Vector3[] points;
        private readonly float[] along;
        private readonly double metresPerLonDegree;
        private float lineStep;
        private float[] lineAhead;
        private float[] lineBack;

        /// <summary>Horizontal length in metres.</summary>
        public float Length { get; }
        /// <summary>Synthetic loops come back to their start; a server route runs from end to end.</summary>
        public bool Closed { get; }
        /// <summary>Altitude of y = 0, when the route gives one.</summary>
        public float? BaseAltM { get; }
        /// <summary>Where the local frame's origin lies in <see cref="Project"/>'s frame.</summary>
        public double OriginX { get; }
        public double OriginZ { get; }
        public LineSettings Line { get; private set; }

        public RoutePath(RouteData route)
        {
            BaseAltM = route.BaseAltM;
            List<Vector3> pts;
            if (route.LocalLoop != null)
            {
                // Synthetic loops are already local, and their map came out of SyntheticMap.ToGeo
                // with no origin and no shrinking of longitude.
                Closed = true;
                metresPerLonDegree = MetresPerDegree;
                pts = new List<Vector3>(route.LocalLoop);
            }
            else
            {
                // An equirectangular projection about the first point: cheap, and within a
                // fraction of a percent over the few kilometres a DEM window spans.
                var line = route.Line ?? new List<double[]>();
                double lat0 = line.Count > 0 ? line[0][0] : 0;
                metresPerLonDegree = MetresPerDegree * Math.Cos(lat0 * Math.PI / 180.0);
                if (line.Count > 0) (OriginX, OriginZ) = Project(line[0][0], line[0][1]);
                pts = new List<Vector3>(line.Count);
                foreach (var ll in line)
                {
                    var (x, z) = Project(ll[0], ll[1]);
                    pts.Add(new Vector3((float)(x - OriginX), 0f, (float)(z - OriginZ)));
                }
                if (pts.Count >= 2) pts = RouteCleanup.RemoveOutAndBackSpurs(RouteCleanup.DropSpikes(pts));
            }
            if (pts.Count == 0) pts.Add(Vector3.zero);
            // A loop ends on its first point, so the closing stretch is measured like any other.
            if (Closed && pts.Count > 1 && Flat(pts[pts.Count - 1] - pts[0]) > 0.01f) pts.Add(pts[0]);

            points = pts.ToArray();
            along = new float[points.Length];
            for (int i = 1; i < points.Length; i++) along[i] = along[i - 1] + Flat(points[i] - points[i - 1]);
            Length = along[along.Length - 1];

            if (route.LocalLoop == null)
            {
                // Server heights come from its grade profile, rebuilt with the server's own dials.
                var heights = RouteGrades.HeightsAlong(along, RouteGrades.Smooth(route.Profile ?? new List<ProfilePoint>(), route.Smoothing));
                for (int i = 0; i < points.Length; i++) points[i].y = heights[i];
            }
            SetLine(LineSettings.Default);
        }

        /// <summary>Distance on the path: wrapped round a loop, held to the ends of an open route.</summary>
        public float WrapDistance(float d)
        {
            if (!Closed || Length <= 0f) return Mathf.Clamp(d, 0f, Length);
            d %= Length;
            return d < 0f ? d + Length : d;
        }

        public Vector3 PointAt(float d)
        {
            d = WrapDistance(d);
            int hi = Array.BinarySearch(along, d);
            if (hi >= 0) return points[hi];
            hi = Math.Min(~hi, points.Length - 1);
            int lo = Math.Max(0, hi - 1);
            float span = along[hi] - along[lo];
            return Vector3.Lerp(points[lo], points[hi], span > 0f ? (d - along[lo]) / span : 0f);
        }

        /// <summary>Unit direction of travel, climbing or falling with the road.</summary>
        public Vector3 TangentAt(float d)
        {
            var t = (PointAt(d + TangentReachM) - PointAt(d - TangentReachM)).normalized;
            return t == Vector3.zero ? Vector3.forward : t;
        }

        /// <summary>Unit direction of travel on the ground plane.</summary>
        public Vector3 HeadingAt(float d) => Level(TangentAt(d));

        /// <summary>Grade in percent over <see cref="RouteGrades.GradeWindowM"/> centred on d
        /// (cut short at the ends of an open route).</summary>
        public float GradePercentAt(float d)
        {
            float half = RouteGrades.GradeWindowM / 2f;
            float from = d - half, to = d + half;
            if (!Closed)
            {
                from = Mathf.Clamp(from, 0f, Length);
                to = Mathf.Clamp(to, 0f, Length);
            }
            return to > from ? (PointAt(to).y - PointAt(from).y) / (to - from) * 100f : 0f;
        }

        /// <summary>Points from d = 0, exactly <paramref name="stepM"/> apart; a loop stops short of its seam.</summary>
        public IEnumerable<Vector3> Samples(float stepM)
        {
            for (int k = 0; ; k++)
            {
                float d = k * stepM;
                if (Closed ? d >= Length : d > Length) yield break;
                yield return PointAt(d);
            }
        }

        /// <summary>Latitude/longitude into the frame of <see cref="OriginX"/>/<see cref="OriginZ"/>:
        /// x with longitude, z with latitude.</summary>
        public (double x, double z) Project(double lat, double lon) => (lon * metresPerLonDegree, lat * MetresPerDegree);

        /// <summary>
        /// How the rider takes the road. On a straight the line keeps LaneM right of the centre; in
        /// a bend it cuts towards the inside by Aggression times how far the road, averaged over ±
        /// WindowM, lies off its centre, held between MinM (left) and MaxM (right), then eased over ±
        /// EaseM. Variety makes some bends cut up to twice as hard and lets the lane wander.
        /// </summary>
        public struct LineSettings : IEquatable<LineSettings>
        {
            public float LaneM;
            public float Aggression;
            public float WindowM;
            public float EaseM;
            public float MinM;
            public float MaxM;
            public float Variety;

            public static LineSettings Default => new LineSettings
            {
                LaneM = 1.5f, Aggression = 1f, WindowM = 15f, EaseM = 6f, MinM = -1.5f, MaxM = 3.5f, Variety = 0.3f,
            };

            public bool Equals(LineSettings o) => LaneM == o.LaneM && Aggression == o.Aggression && WindowM == o.WindowM
                && EaseM == o.EaseM && MinM == o.MinM && MaxM == o.MaxM && Variety == o.Variety;
            public override bool Equals(object other) => other is LineSettings s && Equals(s);
            public override int GetHashCode() => HashCode.Combine(LaneM, Aggression, WindowM, EaseM, MinM, MaxM, Variety);
            public override string ToString() => string.Format(CultureInfo.InvariantCulture,
                "lane {0:0.0} m, cut {1:0.00}x, look ahead {2:0} m, ease {3:0} m, left {4:0.0} m, right {5:0.0} m, variety {6:0.00}",
                LaneM, Aggression, WindowM, EaseM, MinM, MaxM, Variety);
        }

        /// <summary>Lays the riding line out again with new settings, both ways along the road.</summary>
        public void SetLine(LineSettings settings)
        {
            Line = settings;
            int spans = Mathf.Max(1, Mathf.CeilToInt(Length / LineStepM));
            lineStep = Length / spans;
            int n = Closed ? spans : spans + 1;
            var centre = new Vector3[n];
            var right = new Vector3[n];
            for (int k = 0; k < n; k++)
            {
                centre[k] = PointAt(k * lineStep);
                right[k] = Right(HeadingAt(k * lineStep));
            }
            // The road averaged over the look-ahead window: where it bends, the average lies
            // towards the inside.
            int window = lineStep > 0f ? Mathf.RoundToInt(settings.WindowM / lineStep) : 0;
            var xs = Average(Array.ConvertAll(centre, c => c.x), window);
            var zs = Average(Array.ConvertAll(centre, c => c.z), window);
            int ease = lineStep > 0f ? Mathf.RoundToInt(settings.EaseM / lineStep) : 0;
            lineAhead = Offsets(settings, centre, right, xs, zs, 1f, ease);
            lineBack = Offsets(settings, centre, right, xs, zs, -1f, ease);
        }

        private float[] Offsets(LineSettings s, Vector3[] centre, Vector3[] right, float[] xs, float[] zs, float side, int ease)
        {
            var offsets = new float[centre.Length];
            for (int k = 0; k < centre.Length; k++)
            {
                float d = k * lineStep;
                float cut = ((xs[k] - centre[k].x) * right[k].x + (zs[k] - centre[k].z) * right[k].z) * side;
                float bend = 1f + s.Variety * Noise(d, 160f, 11);
                float wander = s.Variety * (Noise(d, 300f, 23) - 0.5f);
                offsets[k] = Mathf.Clamp(s.LaneM + wander + s.Aggression * bend * cut, s.MinM, s.MaxM);
            }
            return Average(offsets, ease);
        }

        /// <summary>Each value averaged with its neighbours within ± reach samples: round the seam
        /// of a loop, held at the ends of an open route.</summary>
        private float[] Average(float[] values, int reach)
        {
            int n = values.Length;
            if (reach <= 0 || n < 2) return values;
            var result = new float[n];
            for (int k = 0; k < n; k++)
            {
                float sum = 0f;
                for (int j = k - reach; j <= k + reach; j++)
                    sum += values[Closed ? (j % n + n) % n : Mathf.Clamp(j, 0, n - 1)];
                result[k] = sum / (2 * reach + 1);
            }
            return result;
        }

        /// <summary>Smooth value noise in 0..1 along the road, a whole number of waves round a loop
        /// so it meets itself at the seam.</summary>
        private float Noise(float d, float wavelengthM, uint seed)
        {
            int waves = Mathf.Max(1, Mathf.RoundToInt(Length / wavelengthM));
            float u = Length > 0f ? d / Length * waves : 0f;
            int i = Mathf.FloorToInt(u);
            float t = u - i;
            t = t * t * (3f - 2f * t);
            return Mathf.Lerp(Hash(i, seed), Hash(Closed && i + 1 >= waves ? 0 : i + 1, seed), t);
        }

        private static float Hash(int i, uint seed)
        {
            uint h = (uint)i * 374761393u + seed * 668265263u;
            h = (h ^ (h >> 13)) * 1274126177u;
            return (h ^ (h >> 16)) / 4294967296f;
        }

        /// <summary>The riding line at d: right of the road's centre in the direction of travel.</summary>
        public Vector3 LinePointAt(float d, bool reverse = false)
        {
            d = WrapDistance(d);
            var offsets = reverse ? lineBack : lineAhead;
            float u = lineStep > 0f ? d / lineStep : 0f;
            int k = Mathf.Min(Mathf.FloorToInt(u), offsets.Length - 1);
            int next = k + 1 < offsets.Length ? k + 1 : Closed ? 0 : k;
            float offset = Mathf.Lerp(offsets[k], offsets[next], u - k);
            return PointAt(d) + Right(HeadingAt(d)) * (reverse ? -offset : offset);
        }

        /// <summary>Unit direction along the riding line, facing the way the rider travels.</summary>
        public Vector3 LineHeadingAt(float d, bool reverse = false)
        {
            float ahead = reverse ? -TangentReachM : TangentReachM;
            var t = (LinePointAt(d + ahead, reverse) - LinePointAt(d - ahead, reverse)).normalized;
            return t == Vector3.zero ? (reverse ? -HeadingAt(d) : HeadingAt(d)) : t;
        }

        /// <summary>Curvature of the riding line in 1/m, positive where it turns left.</summary>
        public float LineCurvatureAt(float d)
        {
            float reach = 2f * TangentReachM;
            var a = Level(LineHeadingAt(d - reach));
            var b = Level(LineHeadingAt(d + reach));
            float turn = Mathf.Atan2(a.x * b.z - a.z * b.x, a.x * b.x + a.z * b.z);
            return turn / (2f * reach);
        }

        /// <summary>The lean that balances a turn at this speed, in degrees (positive leans left);
        /// never past <see cref="MaxLeanDeg"/>.</summary>
        public static float LeanDegrees(float speedMs, float curvature)
            => Mathf.Clamp(Mathf.Atan(speedMs * speedMs * curvature / Ride.RidePhysics.G) * Mathf.Rad2Deg, -MaxLeanDeg, MaxLeanDeg);

        private static Vector3 Right(Vector3 heading) => new Vector3(heading.z, 0f, -heading.x);

        private static Vector3 Level(Vector3 v)
        {
            var flat = new Vector3(v.x, 0f, v.z).normalized;
            return flat == Vector3.zero ? Vector3.forward : flat;
        }

        private static float Flat(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);
    }
}
