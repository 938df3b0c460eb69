using System.Collections.Generic;
using UnityEngine;
using Welrelor.Indoor.Game.Route;

namespace Welrelor.Indoor.Game.World
{
    /// <summary>
    /// How a bike relates to the route.
    /// 
    /// Proximity is measured to the SAMPLED path rather than to each authored
    /// surface section, so it needs nothing from RouteSurface and draws
    /// nothing, which is what lets a network build read it.
    /// 
    /// The path is sampled every 5 m and its segments are filed in a grid of
    /// cells, so a lookup reads only the cells within its reach.
    /// </summary>
    public sealed class RouteProximity
    {
        // Grid cell size and sample spacing; the lowest y over the whole route.
        private const float CellM = 30f, SampleM = 5f;
        /// <summary>
        /// Starts at float.MaxValue and stays there for an empty path.
        /// </summary>
        public float LowestY { get; } = float.MaxValue;
        private readonly List<Vector3> points = new List<Vector3>();
        private readonly Dictionary<(int, int), List<int>> cells = new Dictionary<(int, int), List<int>>();

        public RouteProximity(RoutePath path)
        {
            points.AddRange(path.Samples(SampleM));
            // A closed path's last sample lands one spacing from the seam, so the gap across it is part of the road too.
            if (path.Closed && points.Count > 0) points.Add(points[0]);
            for (int i = 0; i < points.Count; i++)
            {
                // Runs before the break, so the last point counts towards LowestY.
                LowestY = Mathf.Min(LowestY, points[i].y);
                if (i + 1 >= points.Count) break;
                File(Key(points[i].x, points[i].z), i);
                var b = Key(points[i + 1].x, points[i + 1].z);
                var a = Key(points[i].x, points[i].z);
                // Filed in both end cells, but only those two; a segment crossing a third cell
                // diagonally is not filed there.
                if (b.Item1 != a.Item1 || b.Item2 != a.Item2) File(b, i);
            }
        }

        private void File((int, int) key, int segment)
        {
            if (!cells.TryGetValue(key, out var list)) cells[key] = list = new List<int>();
            list.Add(segment);
        }

        private static (int, int) Key(float x, float z) => (Mathf.FloorToInt(x / CellM), Mathf.FloorToInt(z / CellM));

        /// <summary>Road distance, and the height of the nearest piece of the
        /// route.</summary>
        public (float distanceM, float surfaceY) Nearest(float x, float z, float reachM)
        {
            var (cx, cz) = Key(x, z);
            // Cells searched each way, e.g. a 40 m reach reads 2 cells each way, a 5×5 block.
            int reach = Mathf.CeilToInt(reachM / CellM);
            float best = float.MaxValue, surfaceY = 0f;
            for (int dx = -reach; dx <= reach; dx++)
            for (int dz = -reach; dz <= reach; dz++)
            {
                if (!cells.TryGetValue((cx + dx, cz + dz), out var list)) continue;
                foreach (int i in list)
                {
                    var a = points[i]; var b = points[i + 1];
                    float vx = b.x - a.x, vz = b.z - a.z;
                    float len2 = vx * vx + vz * vz;
                    float t = len2 > 0f ? Mathf.Clamp01(((x - a.x) * vx + (z - a.z) * vz) / len2) : 0f;
                    float ex = a.x + vx * t - x, ez = a.z + vz * t - z;
                    float d2 = ex * ex + ez * ez;
                    if (d2 < best)
                    {
                        best = d2;
                        // Height interpolated at the closest point along the segment.
                        surfaceY = a.y + (b.y - a.y) * t;
                    }
                }
            }
            // Nothing within the searched cells gives MaxValue and a height of 0.
            return best == float.MaxValue ? (float.MaxValue, 0f) : (Mathf.Sqrt(best), surfaceY);
        }

        /// <summary>
        /// Strictly less than, so a point exactly at the distance is outside.
        /// </summary>
        public bool Within(float x, float z, float metres) => Nearest(x, z, metres).distanceM < metres;

        /// <summary>Where segment a–b crosses the route, as distance along it
        /// in metres. Exact rather than sampled, so a crossing between sample
        /// points is not missed.</summary>
        public List<float> Crossings(Vector2 a, Vector2 b)
        {
            var hits = new List<float>();
            // A segment may be filed twice (see File), so a crossing inside two buckets would otherwise be reported twice.
            var seen = new HashSet<int>();
            // Only cells in the bounding box of a–b are read.
            var (x0, z0) = Key(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y));
            var (x1, z1) = Key(Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
            for (int cx = x0; cx <= x1; cx++)
            for (int cz = z0; cz <= z1; cz++)
            {
                if (!cells.TryGetValue((cx, cz), out var bucket)) continue;
                foreach (int i in bucket)
                {
                    if (!seen.Add(i)) continue;
                    var p = new Vector2(points[i].x, points[i].z);
                    var q = new Vector2(points[i + 1].x, points[i + 1].z);
                    // Index plus fraction times the 5 m spacing gives metres, e.g. segment 12 at t
                    // = 0.4 is 62 m.
                    if (Intersect(a, b, p, q, out float t)) hits.Add((i + t) * SampleM);
                }
            }
            return hits;
        }

        private static bool Intersect(Vector2 a, Vector2 b, Vector2 p, Vector2 q, out float t)
        {
            t = 0f;
            var r = b - a; var s = q - p;
            float denom = r.x * s.y - r.y * s.x;
            // Parallel segments never report a crossing, even when they overlap.
            if (Mathf.Abs(denom) < 1e-9f) return false;          // parallel or collinear
            var w = p - a;
            // u is the fraction along a–b, t along the route segment; both must be in 0..1 for a
            // hit.
            float u = (w.x * s.y - w.y * s.x) / denom;
            t = (w.x * r.y - w.y * r.x) / denom;
            return u >= 0f && u <= 1f && t >= 0f && t <= 1f;
        }

        /// <summary>The closest point on the route to a world position, and the
        /// unit vector of the route's travel direction there; null when nothing
        /// lies within reach.</summary>
        public (Vector2 point, Vector2 tangent)? NearestPoint(float x, float z, float reachM)
        {
            var (cx, cz) = Key(x, z);
            int reach = Mathf.CeilToInt(reachM / CellM);
            float best = float.MaxValue;
            Vector2 bestPoint = default, bestTangent = default;
            for (int dx = -reach; dx <= reach; dx++)
            for (int dz = -reach; dz <= reach; dz++)
            {
                if (!cells.TryGetValue((cx + dx, cz + dz), out var list)) continue;
                foreach (int i in list)
                {
                    var a = points[i]; var b = points[i + 1];
                    float vx = b.x - a.x, vz = b.z - a.z;
                    float len2 = vx * vx + vz * vz;
                    float t = len2 > 0f ? Mathf.Clamp01(((x - a.x) * vx + (z - a.z) * vz) / len2) : 0f;
                    var p = new Vector2(a.x + vx * t, a.z + vz * t);
                    float d = (p - new Vector2(x, z)).sqrMagnitude;
                    // Zero-length segments are skipped, since they have no direction for a
                    // tangent.
                    if (d < best && len2 > 0f) { best = d; bestPoint = p; bestTangent = new Vector2(vx, vz).normalized; }
                }
            }
            // Written with ! so a best still at MaxValue, or any NaN, returns null.
            if (!(best <= reachM * reachM)) return null;
            return (bestPoint, bestTangent);
        }
    }
}
