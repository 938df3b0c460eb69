/*
 * Keeps coast polylines in the x–z plane, derives one water level from heights sampled along them,
 * and marks 40 m ground cells as water. Each Add indexes the new segments into 80 m buckets and
 * recomputes the level; once a level exists, it reclassifies every cell and raises Changed with
 * the wet area. Side finds the nearest coast segment and tells which side of it a point lies on.
 * Classify, Covers, Shape and Surface all build on Side and on the shared wet set and Level. Shape
 * lowers ground under the water and blends a bank beside it, and Surface turns the wet cells, plus
 * finer patches along the shore, into a flat mesh at the level.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Welrelor.Indoor.Game.World
{
    /// <summary>
    /// The sea and its surface.
    /// Sets the water level from the coast lines, splits cells into water and land, shapes the
    /// ground to the shore and builds the water surface mesh.
    /// </summary>
    public sealed class Sea
    {
        /// <summary>
        /// CellM is the side of a wet cell. NearM, four cells wide, is the coarse block size in
        /// Classify, the bucket indexing margin, the range of local Side lookups and the margin
        /// around Area.
        /// </summary>
        public const float CellM = 40f;
        public const float NearM = 160f;
        public const float ReachM = 3000f;
        public const float DepthM = 6f;
        private const float ShoreDropM = 0.8f;
        private const float TrustRadiusM = 260f;
        private const float TrustMaxRiseM = 12f;
        private const float DryRouteM = 30f;
        private const float FloodAboveM = 6f;
        private const float BankM = 24f;
        /// <summary>
        /// Segments are indexed in square buckets of this size.
        /// </summary>
        private const float BucketM = 80f;

        private readonly TerrainField ground;
        private readonly RouteProximity road;
        /// <summary>
        /// Coast polylines, where a point's y holds the world z coordinate.
        /// </summary>
        private readonly List<List<Vector2>> lines = new List<List<Vector2>>();
        /// <summary>
        /// Maps a bucket index to the (line, segment) pairs whose bounding box, grown by NearM on
        /// each side, overlaps that bucket.
        /// </summary>
        private readonly Dictionary<(int, int), List<(int, int)>> buckets = new Dictionary<(int, int), List<(int, int)>>();
        /// <summary>
        /// Indices of wet cells, where cell (gx, gz) spans gx·CellM to (gx+1)·CellM on each axis.
        /// </summary>
        private readonly HashSet<(int, int)> wet = new HashSet<(int, int)>();

        /// <summary>
        /// Stays null until at least four sampled coast points fall on the ground field.
        /// </summary>
        public float? Level { get; private set; }
        /// <summary>
        /// Once this is true, only a new trusted median can replace Level.
        /// </summary>
        public bool Trusted { get; private set; }
        /// <summary>
        /// Bounds of the wet cells grown by NearM on each side, or Rect.zero when no cell is wet.
        /// Covers and Shape return early outside it.
        /// </summary>
        public Rect Area { get; private set; }
        public int WetCells => this.wet.Count;

        /// <summary>
        /// Raised with Area after an Add that yields a level and reclassifies. It is not raised
        /// when no usable line was added or the level is still unknown.
        /// </summary>
        public event Action<Rect> Changed;

        public Sea(TerrainField ground, RouteProximity road)
        {
            this.ground = ground;
            this.road = road;
        }

        /// <summary>
        /// Takes coast line pieces and puts them in the grid index, then measures the level again and
        /// splits the cells.
        /// </summary>
        public void Add(List<List<Vector2>> coast)
        {
            bool any = false;
            foreach (var line in coast)
            {
                // Lines that are null or have fewer than two points are skipped and not stored, so
                // every stored line has at least one segment.
                if (line == null || line.Count < 2) continue;
                // The index the new line will have in lines, recorded in each of its segments'
                // bucket entries.
                var li = this.lines.Count;
                this.lines.Add(line);
                any = true;
                for (int i = 0; i + 1 < line.Count; i++)
                {
                    var a = line[i];
                    var b = line[i + 1];
                    // Example: a segment from (0,0) to (100,0) spans x buckets floor(-160/80)=-2
                    // to floor(260/80)=3 and z buckets -2 to 2, so it is listed in 30 buckets. Any
                    // point within NearM of the segment then finds it in the point's own bucket.
                    int x0 = Mathf.FloorToInt((Mathf.Min(a.x, b.x) - NearM) / BucketM);
                    int x1 = Mathf.FloorToInt((Mathf.Max(a.x, b.x) + NearM) / BucketM);
                    int z0 = Mathf.FloorToInt((Mathf.Min(a.y, b.y) - NearM) / BucketM);
                    int z1 = Mathf.FloorToInt((Mathf.Max(a.y, b.y) + NearM) / BucketM);
                    for (int bx = x0; bx <= x1; bx++)
                    {
                        for (int bz = z0; bz <= z1; bz++)
                        {
                            if (!this.buckets.TryGetValue((bx, bz), out var s))
                            {
                                this.buckets[(bx, bz)] = s = new List<(int, int)>();
                            }
                            s.Add((li, i));
                        }
                    }
                }
            }
            // The level and the cells are recomputed only when this call stored a line.
            if (!any) return;
            MeasureLevel();
            if (this.Level == null) return;
            Classify();
            Changed?.Invoke(this.Area);
        }

        /// <summary>
        /// Sets the water level from the ground height at sampled coast points. Where the height of a
        /// nearby road is available, that is trusted instead.
        /// </summary>
        private void MeasureLevel()
        {
            var trusted = new List<float>();
            var any = new List<float>();
            var total = 0;
            foreach (var line in this.lines) total += line.Count;
            // Reads every step-th point, so roughly 480 points at most are sampled. For 1000
            // points step is 3, so points 0, 3, 6 … are read. The counter n runs across all lines,
            // not per line.
            var step = Mathf.Max(1, Mathf.CeilToInt(total / 480f));

            var n = 0;
            foreach (var line in this.lines)
            {
                foreach (var p in line)
                {
                    if (n++ % step != 0) continue;
                    // Points off the ground field give no height and are dropped.
                    if (!this.ground.Contains(p.x, p.y)) continue;
                    var groundY = this.ground.RawAt(p.x, p.y);
                    any.Add(groundY);
                    if (this.road == null) continue;
                    // d is compared with TrustRadiusM and l with the ground height. A sample is
                    // trusted only when d is within 260 m and l is no more than 12 m above the
                    // ground; then l itself is used.
                    var (d, l) = this.road.Nearest(p.x, p.y, TrustRadiusM);
                    if (d > TrustRadiusM) continue;
                    if (l - groundY > TrustMaxRiseM) continue;
                    trusted.Add(l);
                }
            }

            // Four or more trusted samples take priority and mark the level as trusted. The
            // surface is set ShoreDropM below their median.
            if (trusted.Count >= 4)
            {
                this.Level = Median(trusted) - ShoreDropM;
                this.Trusted = true;
                return;
            }
            // Ground samples set the level only while it has never been trusted. With fewer than
            // four samples of either kind, Level keeps its previous value, which may be null.
            if (!this.Trusted && any.Count >= 4)
            {
                this.Level = Median(any) - ShoreDropM;
            }
        }

        private static float Median(List<float> v)
        {
            // Sorts the caller's list in place. For an even count the two middle values are
            // averaged, so 1,2,3,4 gives 2.5. Callers pass at least four values, so the list is
            // never empty.
            v.Sort();
            var m = v.Count / 2;
            return v.Count % 2 == 1 ? v[m] : (v[m - 1] + v[m]) / 2f;
        }

        /// <summary>
        /// Splits the cells into land and water. Only cells on the water side of the coast, whose
        /// ground is not far above the level and which are away from the road, are water.
        /// </summary>
        private void Classify()
        {
            this.wet.Clear();
            float minx = float.MaxValue, minz = float.MaxValue, maxx = float.MinValue, maxz = float.MinValue;
            foreach (var line in this.lines)
            {
                foreach (var p in line)
                {
                    minx = Mathf.Min(minx, p.x);
                    minz = Mathf.Min(minz, p.y);
                    maxx = Mathf.Max(maxx, p.x);
                    maxz = Mathf.Max(maxz, p.y);
                }
            }
            // Far corner of the ground grid, used to keep the scan inside the ground field.
            var end = this.ground.Min + new Vector2((this.ground.Nx - 1) * TerrainField.CellM, (this.ground.Nz - 1) * TerrainField.CellM);
            const float KeepM = 120f;
            // The scan covers the coast's bounding box grown by ReachM, clamped to the ground
            // grid.
            minx = Mathf.Max(minx - ReachM, this.ground.Min.x);
            minz = Mathf.Max(minz - ReachM, this.ground.Min.y);
            maxx = Mathf.Min(maxx + ReachM, end.x);
            maxz = Mathf.Min(maxz + ReachM, end.y);

            var wetMinX = float.MaxValue; var wetMinZ = float.MaxValue;
            var wetMaxX = float.MinValue; var wetMaxZ = float.MinValue;
            // Scans NearM blocks aligned to multiples of 160 m, each holding 4×4 wet cells, so gx
            // = cx0·4 + i matches the indexing in Wet.
            for (int cx0 = Mathf.FloorToInt(minx / NearM); cx0 <= Mathf.FloorToInt(maxx / NearM); cx0++)
            {
                for (int cz0 = Mathf.FloorToInt(minz / NearM); cz0 <= Mathf.FloorToInt(maxz / NearM); cz0++)
                {
                    // A full search over all segments, so cd is the true distance from the block
                    // centre to the nearest line.
                    var cs = this.Side((cx0 + .5f) * NearM, (cz0 + .5f) * NearM, float.MaxValue, out var cd);
                    // Blocks more than ReachM + KeepM from every line are never wet.
                    if (cd > ReachM + KeepM) continue;
                    // A block whose centre is more than KeepM away has no coast point inside it,
                    // since its half-diagonal is about 113 m. Such a block takes the centre's side
                    // for all its cells and is dropped at once when that side is land. Nearer
                    // blocks test each cell's own centre.
                    var refine = cd > KeepM;
                    if (refine && cs <= 0f) continue;
                    for (int i = 0; i < 4; i++)
                    {
                        for (int j = 0; j < 4; j++)
                        {
                            var gx = cx0 * 4 + i; var gz = cz0 * 4 + j;
                            var px = (gx + .5f) * CellM;
                            var pz = (gz + .5f) * CellM;
                            if (!refine && this.Side(px, pz, float.MaxValue, out var _) <= 0f) continue;
                            // A cell stays dry when its raw ground is more than FloodAboveM above
                            // the level, or when a road lies within DryRouteM.
                            if (this.ground.RawAt(px, pz) > this.Level.Value + FloodAboveM) continue;
                            if (this.road != null && this.road.Within(px, pz, DryRouteM)) continue;
                            this.wet.Add((gx, gz));
                            wetMinX = Mathf.Min(wetMinX, gx * CellM); wetMinZ = Mathf.Min(wetMinZ, gz * CellM);
                            wetMaxX = Mathf.Max(wetMaxX, (gx + 1) * CellM);
                            wetMaxZ = Mathf.Max(wetMaxZ, (gz + 1) * CellM);
                        }
                    }
                }
            }
            this.Area = this.wet.Count == 0 ? Rect.zero : Rect.MinMaxRect(wetMinX - NearM, wetMinZ - NearM, wetMaxX + NearM, wetMaxZ + NearM);
        }

        /// <summary>
        /// Which side of the coast a point is on: 1 on the water side, -1 on the land side, and 0 when
        /// no coast line is within range. Also gives the distance to the nearest coast line.
        /// </summary>
        private float Side(float x, float z, float range, out float distance)
        {
            distance = float.MaxValue;
            var p = new Vector2(x, z);
            var best = float.MaxValue;
            var bestLine = -1;
            var bestSeg = -1;
            var bestT = 0f;

            // Projects p onto segment s of line li with t clamped to 0..1, and keeps the closest
            // segment by squared distance. Segments shorter than about 0.001 m are ignored.
            void Test(int li, int s)
            {
                var line = this.lines[li];
                var a = line[s];
                var d = line[s + 1] - a;
                var lengthSq = d.sqrMagnitude;
                if (lengthSq < 1e-6f) return;
                var t = Mathf.Clamp01(Vector2.Dot(p - a, d) / lengthSq);
                var dist = (p - (a + d * t)).sqrMagnitude;
                if (dist >= best) return;
                best = dist;
                bestLine = li;
                bestSeg = s;
                bestT = t;
            }

            // For ranges up to NearM, the point's own bucket already lists every segment that
            // could be within range, because segments were indexed with a NearM margin. Larger
            // ranges scan every segment.
            if (range <= NearM)
            {
                var key = (Mathf.FloorToInt(x / BucketM), Mathf.FloorToInt(z / BucketM));
                // No bucket means no segment is nearby, so this returns side 0 with distance left
                // at float.MaxValue.
                if (!this.buckets.TryGetValue(key, out var segs)) return 0f;
                foreach (var (li, s) in segs) Test(li, s);
            }
            else
            {
                for (int li = 0; li < this.lines.Count; li++)
                    for (int s = 0; s + 1 < this.lines[li].Count; s++) Test(li, s);
            }

            if (bestLine < 0) return 0f;
            distance = Mathf.Sqrt(best);
            // distance is still reported when it exceeds range, even though the side returned is
            // 0.
            if (distance > range) return 0f;

            var curve = this.lines[bestLine];
            var dir = (curve[bestSeg + 1] - curve[bestSeg]).normalized;
            Vector2 anchor;
            // When the nearest point is a shared vertex, the two adjacent unit directions are
            // summed. The side is then judged against the bisector of the corner rather than
            // against one segment.
            if (bestT <= 0f && bestSeg > 0)
            {
                dir += (curve[bestSeg] - curve[bestSeg - 1]).normalized;
                anchor = curve[bestSeg];
            }
            else if (bestT >= 1f && bestSeg + 2 < curve.Count)
            {
                dir += (curve[bestSeg + 2] - curve[bestSeg + 1]).normalized;
                anchor = curve[bestSeg + 1];
            }
            else
            {
                anchor = curve[bestSeg];
            }
            // Water is where this cross product is negative. For dir (1,0) and a point 5 m toward
            // negative z, cross is −5, so the point is water. A point exactly on the line gives
            // −1, land.
            var cross = dir.x * (z - anchor.y) - dir.y * (x - anchor.x);
            return cross < 0 ? 1f : -1f;
        }

        /// <summary>
        /// Whether a coast line passes near this area.
        /// </summary>
        public bool NearShore(Rect area)
        {
            // This test is broad: it is true when any bucket touching the area holds a segment.
            // Because segments are listed up to NearM beyond their box, a line somewhat farther
            // than NearM away can still count.
            var x0 = Mathf.FloorToInt(area.xMin / BucketM);
            var x1 = Mathf.FloorToInt(area.xMax / BucketM);
            var z0 = Mathf.FloorToInt(area.yMin / BucketM);
            var z1 = Mathf.FloorToInt(area.yMax / BucketM);
            for (int bx = x0; bx <= x1; bx++)
                for (int bz = z0; bz <= z1; bz++)
                    if (this.buckets.ContainsKey((bx, bz))) return true;
            return false;
        }

        /// <summary>
        /// Whether this spot is water.
        /// </summary>
        public bool Covers(float x, float z)
        {
            if (this.Level == null || this.wet.Count == 0 || !this.Area.Contains(new Vector2(x, z))) return false;

            var level = this.Level.Value;
            // Within NearM of a line, the side and the raw ground height decide, and the cell grid
            // and roads are not consulted. Farther out, only the cells marked wet by Classify
            // count.
            var side = this.Side(x, z, NearM, out var distance);
            if (side == 0f) return this.Wet(x, z);
            if (side > 0f) return this.ground.RawAt(x, z) <= level + FloodAboveM;
            return false;
        }

        public bool Wet(float x, float z)
        {
            // FloorToInt keeps negative coordinates in the right cell: x = −1 falls in cell −1,
            // not 0.
            return this.wet.Contains((Mathf.FloorToInt(x / CellM), Mathf.FloorToInt(z / CellM)));
        }

        /// <summary>
        /// Shapes the ground height at this spot to the water. The water side is cut down to the bed,
        /// and the land-side bank is raised gently above the surface.
        /// </summary>
        public float Shape(float x, float z, float h)
        {
            const float ShoreDepthM = 1.6f;
            if (this.Level == null || this.wet.Count == 0 || !this.Area.Contains(new Vector2(x, z))) return h;
            var level = this.Level.Value;
            var side = this.Side(x, z, NearM, out var distance);
            // Far from the coast, a wet cell is cut DepthM below the level and dry ground is
            // left alone.
            if (side == 0f) return this.Wet(x, z) ? Mathf.Min(h, level - DepthM) : h;
            // Near the coast, ground within a quarter of DryRouteM (7.5 m) of a road is left
            // unchanged.
            if (this.road != null && this.road.Within(x, z, DryRouteM * 0.25f)) return h;
            if (side > 0f)
            {
                // The flood test uses the raw ground, not the passed-in h.
                if (this.ground.RawAt(x, z) > level + FloodAboveM) return h;
                // Depth grows from ShoreDepthM at the coast by 0.08 m per metre and caps at
                // DepthM. At 10 m out the depth is 2.4 m, and from 55 m on the bed is 6 m below
                // the level. Min leaves ground that is already lower as it is.
                return Mathf.Min(h, level - Mathf.Min(DepthM, ShoreDepthM + distance * 0.08f));
            }
            // Land-side ground more than BankM from the coast is untouched.
            if (distance > BankM) return h;
            // The edge rises from 0.10 m above the level at the coast to 1.06 m at 24 m. The
            // result never drops below the edge, and at the coast it equals the edge even on high
            // ground. At 12 m with h 10 m above the level, smoothstep gives 0.5 and the result is
            // about 5.3 m above the level.
            var edge = level + 0.10f + distance * 0.040f;
            return Mathf.Max(edge, Mathf.Lerp(edge, h, Mathf.SmoothStep(0f, 1f, distance / BankM)));
        }

        /// <summary>
        /// Builds the water surface mesh. Each wet cell is laid as one quad, and the cells just outside
        /// the shore are filled with 5 m patches.
        /// </summary>
        public Mesh Surface()
        {
            // Returns null when there is no level or no wet cell, so callers get no mesh rather
            // than an empty one.
            if (this.Level == null || this.wet.Count == 0) return null;
            var y = this.Level.Value;
            var v = new List<Vector3>();
            var t = new List<int>();

            // Appends a flat square of side s at the water height. Its vertices run clockwise seen
            // from above, which Unity treats as the front face, so the quad faces up.
            void Quad(float x0, float z0, float s)
            {
                var i = v.Count;
                v.Add(new Vector3(x0, y, z0));
                v.Add(new Vector3(x0, y, z0 + s));
                v.Add(new Vector3(x0 + s, y, z0 + s));
                v.Add(new Vector3(x0 + s, y, z0));
                t.Add(i); t.Add(i + 1); t.Add(i + 2);
                t.Add(i); t.Add(i + 2); t.Add(i + 3);
            }

            // Dry neighbours of wet cells, each stored once even when several wet cells share it.
            var shore = new HashSet<(int, int)>();
            foreach (var (cx, cz) in this.wet)
            {
                var border = false;
                // A wet cell is on the border when any of its eight neighbours is dry. The inner
                // break and the outer !border test end the search early.
                for (int dx = -1; dx <= 1 && !border; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                        if (!this.wet.Contains((cx + dx, cz + dz))) { border = true; break; }

                if (!border)
                {
                    Quad(cx * CellM, cz * CellM, CellM);
                    continue;
                }
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                        if (!this.wet.Contains((cx + dx, cz + dz))) shore.Add((cx + dx, cz + dz));
                // Border cells get the same full quad as interior cells. The only difference is
                // that their dry neighbours are queued for patches.
                Quad(cx * CellM, cz * CellM, CellM);
            }

            foreach (var (cx, cz) in shore)
            {
                // Eight 5 m patches per side cover one 40 m cell exactly, and each patch is tested
                // at its centre.
                for (int i = 0; i < 8; i++)
                {
                    for (int j = 0; j < 8; j++)
                    {
                        var x0 = cx * CellM + i * 5f;
                        var z0 = cz * CellM + j * 5f;
                        var mx = x0 + 2.5f; var mz = z0 + 2.5f;
                        // Patches whose centre is within 8.5 m of a road are left out.
                        if (this.road != null && this.road.Within(mx, mz, 8.5f)) continue;
                        var side = this.Side(mx, mz, NearM, out var dist);
                        // Patches with no line within NearM are dropped. Land-side patches are
                        // kept only within 5 m of the coast, so the surface extends up to 5 m past
                        // the line on the land side.
                        if (side == 0f || side < 0f && dist >= 5f) continue;
                        if (this.ground.RawAt(mx, mz) > y + FloodAboveM) continue;
                        Quad(x0, z0, 5f);
                    }
                }
            }

            var mesh = new Mesh { name = "Sea" };
            // 16-bit indices can address at most 65535 vertices, so larger meshes switch to 32-bit
            // indices.
            mesh.indexFormat = v.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(v);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
