using System;
using System.Collections.Generic;
using Welrelor.Indoor.Game.Route;
using UnityEngine;

namespace Welrelor.Indoor.Game.World
{
    /// <summary>
    /// The ground, as one field of heights — and the only place the game asks
    /// "how high is the land here".
    ///
    /// One field, sampled from the DEM where there is one and read off the track
    /// where there is not, gives every height in the scene the same value: the
    /// track sits on it, the vehicle clings to it, and a channel laid down the
    /// middle of a valley can be cut as a trench without any prop having to know.
    /// </summary>
    public sealed class TerrainField
    {
        /// <summary>Metres per cell.</summary>
        public const float CellM = 40f;

        /// <summary>Distance from the road inside which the ground is the roadbed.</summary>
        private const float FlattenInnerM = 7f;

        /// <summary>Distance from the road beyond which the ground is the raw land.</summary>
        private const float FlattenOuterM = 120f;

        /// <summary>
        /// The roadbed is cut this far below the line.
        /// </summary>
        private const float BelowRoadM = 0.4f;

        /// <summary>Padding around the course, so the view carries to the horizon.</summary>
        private const float MarginM = 3000f;

        public readonly int Nx;
        public readonly int Nz;
        public readonly UnityEngine.Vector2 Min;
        public readonly float[] Heights;

        private readonly RouteProximity road;

        public bool NearRoad(UnityEngine.Rect area)
        {
            // Band cells are 120 m and indexed from the world origin, not from Min. An area
            // touching any band cell counts as near, even if the road itself is further off.
            int x0 = UnityEngine.Mathf.FloorToInt(area.xMin / BandCellM);
            int x1 = UnityEngine.Mathf.FloorToInt(area.xMax / BandCellM);
            int z0 = UnityEngine.Mathf.FloorToInt(area.yMin / BandCellM);
            int z1 = UnityEngine.Mathf.FloorToInt(area.yMax / BandCellM);
            for (int x = x0; x <= x1; x++)
            {
                for (int z = z0; z <= z1; z++)
                {
                    if (band.Contains((x, z)))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private float? lowest;

        private readonly HashSet<(int, int)> band = new HashSet<(int, int)>();
        private readonly List<Carve> carves = new List<Carve>();
        private readonly Dictionary<(int, int), List<int>> carveCells = new Dictionary<(int, int), List<int>>();
        private readonly List<Tunnel> tunnels = new List<Tunnel>();
        private readonly Dictionary<(int, int), List<int>> tunnelCells = new Dictionary<(int, int), List<int>>();

        /// <summary>
        /// Builds the field over the course and its surroundings. Over a DEM the
        /// heights are its elevations relative to the course's base altitude;
        /// without one the land is estimated from the track itself.
        /// </summary>
        public TerrainField(RoutePath path, DemTile dem, RouteProximity road)
        {
            this.road = road;
            Vector2 max;
            Bounds(path, dem, out Min, out max);
            // At least two columns and two rows, so interpolation always has one whole quad, even
            // when the bounds collapse.
            Nx = Mathf.Max(2, Mathf.CeilToInt((max.x - Min.x) / CellM) + 1);
            Nz = Mathf.Max(2, Mathf.CeilToInt((max.y - Min.y) / CellM) + 1);
            Heights = new float[Nx * Nz];

            // With no base altitude the DEM elevations are used as they are.
            double originY = path.BaseAltM ?? 0;
            bool hasDem = dem != null && dem.IsValid;
            // Without a DEM the estimated land is built once and then queried per cell. With a DEM
            // it is never built.
            System.Func<float, float, float> land = hasDem ? null : LandFromRoad(path, road);

            for (int z = 0; z < Nz; z++)
            {
                for (int x = 0; x < Nx; x++)
                {
                    float wx = Min.x + x * CellM;
                    float wz = Min.y + z * CellM;
                    // Heights are stored row by row: index z * Nx + x.
                    Heights[z * Nx + x] = hasDem
                        ? SampleDem(path, dem, wx, wz) - (float)originY
                        : land(wx, wz);
                }
            }
            // A band of whole 120 m cells around the course, so that ground
            // nowhere near the road never asks the road distance fields at all.
            foreach (Vector3 v in path.Samples(20f))
            {
                int cx = Mathf.FloorToInt(v.x / BandCellM);
                int cz = Mathf.FloorToInt(v.z / BandCellM);
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        band.Add((cx + dx, cz + dz));
                    }
            }
        }

        /// <summary>
        /// A field with no DEM beneath it — the land is read off the track itself:
        /// the track's heights averaged on a coarse grid, and the cells it does not
        /// cross smoothed out towards a ground below its lowest point.
        /// </summary>
        private System.Func<float, float, float> LandFromRoad(RoutePath path, RouteProximity road)
        {
            // Smooth the terrain out in 200 m cells to look more natural
            int nx = Mathf.CeilToInt((Nx - 1) * CellM / 200f) + 1;
            int nz = Mathf.CeilToInt((Nz - 1) * CellM / 200f) + 1;
            var sumH = new float[nx * nz];
            var cnt = new int[nx * nz];
            // The track is sampled every 25 m. Each sample falls into the nearest coarse cell, and
            // points outside the grid are clamped into the edge cells.
            foreach (Vector3 v in path.Samples(25f))
            {
                int x = Mathf.Clamp(Mathf.RoundToInt((v.x - Min.x) / 200f), 0, nx - 1);
                int z = Mathf.Clamp(Mathf.RoundToInt((v.z - Min.y) / 200f), 0, nz - 1);
                sumH[z * nx + x] += v.y;
                cnt[z * nx + x]++;
            }
            var land = new float[nx * nz];
            var hasRoad = new bool[nx * nz];
            // Cells the track never crosses start two metres below its lowest point, so land away
            // from the road settles below it rather than above it.
            float ground = road.LowestY - 2f;
            for (int i = 0; i < land.Length; i++)
            {
                hasRoad[i] = cnt[i] > 0;
                // Track cells sit one metre below the mean track height there, so the averaged
                // land stays just under the road.
                land[i] = hasRoad[i] ? sumH[i] / cnt[i] - 1f : ground;
            }
            // Each of the 40 passes replaces every cell the track does not cross with the mean of
            // its 2 to 4 neighbours, read from the previous pass. Track cells stay fixed, so the
            // land relaxes from the track's heights down towards the low ground. More passes let
            // that slope reach further out.
            for (int it = 0; it < 40; it++)
            {
                var next = (float[])land.Clone();
                for (int z = 0; z < nz; z++)
                {
                    for (int x = 0; x < nx; x++)
                    {
                        int i = z * nx + x;
                        if (hasRoad[i])
                        {
                            continue;
                        }
                        float s = 0;
                        int c = 0;
                        if (x > 0)
                        {
                            s += land[i - 1];
                            c++;
                        }
                        if (x < nx - 1)
                        {
                            s += land[i + 1];
                            c++;
                        }
                        if (z > 0)
                        {
                            s += land[i - nx];
                            c++;
                        }
                        if (z < nz - 1)
                        {
                            s += land[i + nx];
                            c++;
                        }
                        next[i] = s / c;
                    }
                }
                land = next;
            }
            Vector2 min = Min;
            return (float x, float z) =>
            {
                // Clamping to n - 1.001 keeps x0 + 1 inside the coarse grid. The same holds for z0
                // + 1, so a query beyond the field reads the edge value and never indexes out of
                // range.
                float fx = Mathf.Clamp((x - min.x) / 200f, 0f, nx - 1.001f);
                float fz = Mathf.Clamp((z - min.y) / 200f, 0f, nz - 1.001f);
                int x0 = (int)fx;
                int z0 = (int)fz;
                float tx = fx - x0;
                float tz = fz - z0;
                return Mathf.Lerp(
                    Mathf.Lerp(land[z0 * nx + x0], land[z0 * nx + x0 + 1], tx),
                    Mathf.Lerp(land[(z0 + 1) * nx + x0], land[(z0 + 1) * nx + x0 + 1], tx),
                    tz);
            };
        }

        /// <summary>Lowest land in the field — where the sea comes to.</summary>
        public float LowestM
        {
            get
            {
                // The minimum is computed once, on first read, and then reused.
                if (lowest == null)
                {
                    float v = float.MaxValue;
                    foreach (float h in Heights)
                    {
                        v = Mathf.Min(v, h);
                    }
                    lowest = v;
                }
                return lowest.Value;
            }
        }

        public bool Contains(float x, float z)
        {
            return x >= Min.x && z >= Min.y
                && x <= Min.x + (Nx - 1) * CellM
                && z <= Min.y + (Nz - 1) * CellM;
        }

        /// <summary>
        /// A place the ground has been changed and whatever was standing on it
        /// must be told it is wrong — the terrain meshes there are rebuilt for
        /// the trench wall; the vehicle, the walker and the track all ask the
        /// field anew on every use, and need nothing.
        /// </summary>
        public event System.Action<UnityEngine.Rect> Carved;

        /// <summary>
        /// The depth a cut of half-width <paramref name="widthM"/> is dug to — a
        /// flume for a stream, a gully for a river, a trench for a commissioned
        /// channel. One place, because everything that reads the ground (the mesh,
        /// the collider, the wall that keeps the road out of it) must agree.
        /// </summary>
        public static float ChannelDepth(float widthM)
        {
            // Depth grows 6 cm per metre of half-width and stays between 1 and 2.6 m. Width 10
            // gives 1.5. Width 0 gives 0.9, clamped up to 1. Width 30 gives 2.7, clamped down to
            // 2.6.
            return UnityEngine.Mathf.Clamp(0.9f + widthM * 0.06f, 1f, 2.6f);
        }

        /// <summary>
        /// Digs a channel down a centreline: a trench <paramref name="depth"/>
        /// metres deep, full width across <paramref name="halfWidth"/> from the
        /// line, with its banks rising back to the land over a bank of at least
        /// three metres.
        ///
        /// When <paramref name="spareRoad"/> is set and a channel and a road share
        /// a corridor, it is the road that keeps the ground: the cut leaves the
        /// ground near the road as it is, so the road never ends up in a hole.
        /// </summary>
        public void AddCarve(System.Collections.Generic.List<UnityEngine.Vector2> line,
            float halfWidth, float depth, bool spareRoad)
        {
            if (line == null || line.Count < 2)
            {
                return;
            }
            // Banks are 80% of the half-width, but never under three metres. For example,
            // halfWidth 5 gives bank 4 and reach 9.
            float bank = UnityEngine.Mathf.Max(3f, halfWidth * 0.8f);
            float reach = halfWidth + bank;
            // The area starts inverted, so the first segment's bounds replace it and later ones
            // only widen it.
            UnityEngine.Rect area = UnityEngine.Rect.MinMaxRect(
                float.MaxValue, float.MaxValue, float.MinValue, float.MinValue);
            for (int i = 0; i + 1 < line.Count; i++)
            {
                UnityEngine.Vector2 a = line[i];
                UnityEngine.Vector2 b = line[i + 1];
                int idx = carves.Count;
                carves.Add(new Carve { A = a, B = b, Half = halfWidth, Bank = bank, Depth = depth, SpareRoad = spareRoad });
                // Each segment is listed in every 50 m cell its padded bounding box overlaps. The
                // lists can hold cells the segment never actually reaches, which CarveDepth then
                // rejects by distance.
                int cx0 = UnityEngine.Mathf.FloorToInt((UnityEngine.Mathf.Min(a.x, b.x) - reach) / CarveCellM);
                int cx1 = UnityEngine.Mathf.FloorToInt((UnityEngine.Mathf.Max(a.x, b.x) + reach) / CarveCellM);
                int cz0 = UnityEngine.Mathf.FloorToInt((UnityEngine.Mathf.Min(a.y, b.y) - reach) / CarveCellM);
                int cz1 = UnityEngine.Mathf.FloorToInt((UnityEngine.Mathf.Max(a.y, b.y) + reach) / CarveCellM);
                for (int cx = cx0; cx <= cx1; cx++)
                    for (int cz = cz0; cz <= cz1; cz++)
                    {
                        if (!carveCells.TryGetValue((cx, cz), out List<int> list))
                        {
                            carveCells[(cx, cz)] = list = new System.Collections.Generic.List<int>();
                        }
                        list.Add(idx);
                    }
                area.xMin = UnityEngine.Mathf.Min(area.xMin, UnityEngine.Mathf.Min(a.x, b.x) - reach);
                area.xMax = UnityEngine.Mathf.Max(area.xMax, UnityEngine.Mathf.Max(a.x, b.x) + reach);
                area.yMin = UnityEngine.Mathf.Min(area.yMin, UnityEngine.Mathf.Min(a.y, b.y) - reach);
                area.yMax = UnityEngine.Mathf.Max(area.yMax, UnityEngine.Mathf.Max(a.y, b.y) + reach);
            }
            // One notification covers the whole line, raised after every segment is registered, so
            // listeners reading the field see the finished cut.
            Carved?.Invoke(area);
        }

        /// <summary>
        /// Whether any carve touches the area — the mesh is rebuilt per tile, so
        /// the rest of the world keeps its cheap cached mesh.
        /// </summary>
        public bool HasCarvesIn(UnityEngine.Rect area)
        {
            // This test is cell-granular. It reports true for any registered 50 m cell in the
            // area, even where the cut itself falls short of the area.
            int x0 = UnityEngine.Mathf.FloorToInt(area.xMin / CarveCellM);
            int x1 = UnityEngine.Mathf.FloorToInt(area.xMax / CarveCellM);
            int z0 = UnityEngine.Mathf.FloorToInt(area.yMin / CarveCellM);
            int z1 = UnityEngine.Mathf.FloorToInt(area.yMax / CarveCellM);
            for (int x = x0; x <= x1; x++)
            {
                for (int z = z0; z <= z1; z++)
                    if (carveCells.ContainsKey((x, z)))
                    {
                        return true;
                    }
            }
            return false;
        }

        /// <summary>How far the ground drops at (x, z) by every channel and trench near it.</summary>
        private float CarveDepth(float x, float z)
        {
            if (carves.Count == 0)
            {
                return 0;
            }
            int cx = UnityEngine.Mathf.FloorToInt(x / CarveCellM);
            int cz = UnityEngine.Mathf.FloorToInt(z / CarveCellM);
            // Only the 50 m cell holding the point is checked. Every segment is registered in all
            // cells its reach can touch, so no carve that affects the point is missed.
            if (!carveCells.TryGetValue((cx, cz), out List<int> list))
            {
                return 0;
            }
            var p = new UnityEngine.Vector2(x, z);
            float d = 0;
            bool? nearRoad = null;
            foreach (int idx in list)
            {
                Carve c = carves[idx];
                UnityEngine.Vector2 ab = c.B - c.A;
                float len2 = ab.sqrMagnitude;
                // A zero-length segment measures distance to its start point alone.
                float t = len2 > 0 ? UnityEngine.Mathf.Clamp01(UnityEngine.Vector2.Dot(p - c.A, ab) / len2) : 0;
                float dist = (p - (c.A + ab * t)).magnitude;
                float reach = c.Half + c.Bank;
                if (dist >= reach)
                {
                    continue;
                }
                // Full depth out to the half-width, then eased to zero across the bank.
                float fall = dist <= c.Half ? 1f : UnityEngine.Mathf.SmoothStep(1f, 0f, (dist - c.Half) / c.Bank);
                if (c.SpareRoad)
                {
                    // The road test is made at most once per point, and only if a carve that
                    // spares the road actually reaches it. Near a road (within 7.5 m), every
                    // sparing carve is skipped.
                    if (nearRoad == null)
                    {
                        nearRoad = road != null && road.Within(x, z, 7.5f);
                    }
                    if (nearRoad == true)
                    {
                        continue;
                    }
                }
                // Overlapping cuts take the deepest value, not the sum, so where two channels meet
                // the ground does not drop twice.
                d = UnityEngine.Mathf.Max(d, c.Depth * fall);
            }
            return d;
        }

        /// <summary>
        /// The ground at (x, z): the roadbed where the track passes, the raw land
        /// everywhere else, and a channel cut wherever one runs, shaped by the sea
        /// where there is one — one answer for the height of the ground anywhere.
        /// </summary>
        public float HeightAt(float x, float z)
        {
            // Channels are cut after flattening and tunnels, then the sea shapes the result. A
            // trench can therefore sink below the roadbed, except where it spares the road.
            float h = GridHeightAt(x, z) - CarveDepth(x, z);
            return Sea == null ? h : Sea.Shape(x, z, h);
        }

        /// <summary>The sea, where a course has one — null where it does not, and everything behaves as on land.</summary>
        public Sea Sea { get; private set; }

        /// <summary>A place whose water has changed — the water is drawn there again.</summary>
        public event System.Action<UnityEngine.Rect> Resurfaced;

        /// <summary>
        /// Creates the sea on first use and passes every change to its water on
        /// as <see cref="Resurfaced"/>.
        /// </summary>
        public Sea EnsureSea()
        {
            if (Sea != null)
            {
                return Sea;
            }
            // The sea is created once. The handler is attached only here, so each change is passed
            // on as Resurfaced exactly once.
            Sea = new Sea(this, road);
            Sea.Changed += area => Resurfaced?.Invoke(area);
            return Sea;
        }

        /// <summary>
        /// What the vehicle, the trench and the water sit on: the roadbed where one
        /// passes, raised over any tunnel, and the raw land everywhere else —
        /// without the channels cut into it.
        /// </summary>
        public float GridHeightAt(float x, float z)
        {
            float raw = RawAt(x, z);
            // Points outside the band skip the road query entirely. Any point within 120 m of a 20
            // m track sample is in the band, because the band holds each sample's cell and its
            // eight neighbours.
            if (road == null || !band.Contains((UnityEngine.Mathf.FloorToInt(x / BandCellM),
                UnityEngine.Mathf.FloorToInt(z / BandCellM))))
            {
                return raw;
            }
            (float dist, float ry) = road.Nearest(x, z, BandCellM);
            // Nearest searches only out to one band cell, so beyond 120 m the raw land is returned
            // unchanged.
            if (dist >= BandCellM)
            {
                return raw;
            }
            // Blend weight w runs from 0 at 7 m from the road to 1 at 120 m, eased at both ends.
            // At 7 m or closer the ground is the roadbed, 0.4 m under the road. At 63.5 m it is
            // halfway between roadbed and raw land.
            float w = UnityEngine.Mathf.SmoothStep(0f, 1f,
                UnityEngine.Mathf.InverseLerp(FlattenInnerM, FlattenOuterM, dist));
            float bed = UnityEngine.Mathf.Lerp(ry - BelowRoadM, raw, w);
            // Tunnels raise the flattened bed, not the raw land, so ground over a tunnel is
            // measured from the road's own height.
            return tunnels.Count == 0 ? bed
                : OverTunnel(x, z, ry, bed);
        }

        /// <summary>
        /// A tunnel: the ground along <paramref name="line"/> is raised to
        /// <paramref name="rise"/> metres above the road, fully across
        /// <paramref name="halfWidth"/> and blending back to the land over
        /// <see cref="TunnelBlendM"/>. The ground is never lowered by it.
        /// </summary>
        public void AddTunnel(System.Collections.Generic.List<UnityEngine.Vector2> line,
            float halfWidth, float rise)
        {
            if (line == null || line.Count < 2)
            {
                return;
            }
            // A tunnel's registration reach is its half-width plus the 25 m blend, matching the
            // distance at which OverTunnel stops raising ground.
            float reach = halfWidth + TunnelBlendM;
            UnityEngine.Rect area = UnityEngine.Rect.MinMaxRect(float.MaxValue, float.MaxValue,
                float.MinValue, float.MinValue);
            for (int i = 0; i + 1 < line.Count; i++)
            {
                UnityEngine.Vector2 a = line[i];
                UnityEngine.Vector2 b = line[i + 1];
                int idx = tunnels.Count;
                tunnels.Add(new Tunnel { A = a, B = b, Half = halfWidth, Rise = rise,
                    First = i == 0, Last = i + 2 == line.Count });
                int cx0 = UnityEngine.Mathf.FloorToInt((UnityEngine.Mathf.Min(a.x, b.x) - reach) / CarveCellM);
                int cx1 = UnityEngine.Mathf.FloorToInt((UnityEngine.Mathf.Max(a.x, b.x) + reach) / CarveCellM);
                int cz0 = UnityEngine.Mathf.FloorToInt((UnityEngine.Mathf.Min(a.y, b.y) - reach) / CarveCellM);
                int cz1 = UnityEngine.Mathf.FloorToInt((UnityEngine.Mathf.Max(a.y, b.y) + reach) / CarveCellM);
                for (int cx = cx0; cx <= cx1; cx++)
                    for (int cz = cz0; cz <= cz1; cz++)
                    {
                        if (!tunnelCells.TryGetValue((cx, cz), out List<int> list))
                        {
                            tunnelCells[(cx, cz)] = list = new System.Collections.Generic.List<int>();
                        }
                        list.Add(idx);
                    }
                area.xMin = UnityEngine.Mathf.Min(area.xMin, UnityEngine.Mathf.Min(a.x, b.x) - reach);
                area.xMax = UnityEngine.Mathf.Max(area.xMax, UnityEngine.Mathf.Max(a.x, b.x) + reach);
                area.yMin = UnityEngine.Mathf.Min(area.yMin, UnityEngine.Mathf.Min(a.y, b.y) - reach);
                area.yMax = UnityEngine.Mathf.Max(area.yMax, UnityEngine.Mathf.Max(a.y, b.y) + reach);
            }
            Carved?.Invoke(area);
        }

        /// <summary>
        /// Whether (x, z) is at the very mouth of a tunnel: within its width, and no
        /// more than <see cref="TunnelPortalM"/> metres in from its first or last end.
        /// </summary>
        public bool InTunnelPortal(float x, float z)
        {
            if (!NearestTunnel(x, z, out Tunnel t, out float dist, out float raw, out float len))
            {
                return false;
            }
            // Half a metre of slack past the half-width still counts as the mouth.
            if (dist > t.Half + 0.5f)
            {
                return false;
            }
            // raw times the length gives metres from the segment's start. For example, raw 0.1 on
            // an 80 m segment is 8 m in, exactly at the portal limit.
            float fromStartM = raw * len;
            if (t.First && raw >= 0f && fromStartM <= TunnelPortalM)
            {
                return true;
            }
            return t.Last && raw <= 1f && (1f - raw) * len <= TunnelPortalM;
        }

        /// <summary>Whether a tunnel has a portal in the area to its road — for the stage, which must put the frame there.</summary>
        public bool HasTunnelIn(UnityEngine.Rect area)
        {
            foreach (Tunnel t in tunnels)
            {
                // Only end segments can hold a portal. Their box is padded by the half-width only,
                // not the blend.
                if (!t.First && !t.Last)
                {
                    continue;
                }
                var rect = UnityEngine.Rect.MinMaxRect(
                    UnityEngine.Mathf.Min(t.A.x, t.B.x) - t.Half,
                    UnityEngine.Mathf.Min(t.A.y, t.B.y) - t.Half,
                    UnityEngine.Mathf.Max(t.A.x, t.B.x) + t.Half,
                    UnityEngine.Mathf.Max(t.A.y, t.B.y) + t.Half);
                if (area.Overlaps(rect))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The tunnel segment nearest (x, z): its distance, the unclamped position
        /// along it (0 at its start, 1 at its end) and its length.
        /// </summary>
        private bool NearestTunnel(float x, float z, out Tunnel best, out float bestD,
            out float bestRaw, out float bestLen)
        {
            best = null;
            bestD = float.MaxValue;
            bestRaw = 0;
            bestLen = 0;
            int cx = UnityEngine.Mathf.FloorToInt(x / CarveCellM);
            int cz = UnityEngine.Mathf.FloorToInt(z / CarveCellM);
            // Only the point's own 50 m cell is consulted, so a point beyond every tunnel's reach
            // returns false.
            if (!tunnelCells.TryGetValue((cx, cz), out List<int> list))
            {
                return false;
            }
            var p = new UnityEngine.Vector2(x, z);
            foreach (int idx in list)
            {
                Tunnel t = tunnels[idx];
                UnityEngine.Vector2 ab = t.B - t.A;
                float len2 = ab.sqrMagnitude;
                // raw is left unclamped so callers can tell a point lying before the start or past
                // the end. Distance uses the clamped projection.
                float raw = len2 > 0 ? UnityEngine.Vector2.Dot(p - t.A, ab) / len2 : 0;
                float clamped = UnityEngine.Mathf.Clamp01(raw);
                float dist = (p - (t.A + ab * clamped)).magnitude;
                if (dist < bestD)
                {
                    bestD = dist;
                    best = t;
                    bestRaw = raw;
                    bestLen = UnityEngine.Mathf.Sqrt(len2);
                }
            }
            return best != null;
        }

        /// <summary>
        /// Ground over a tunnel: raised towards the road height plus the tunnel's
        /// rise, never lowered, and left as it is beyond the tunnel's open ends.
        /// </summary>
        private float OverTunnel(float x, float z, float roadY, float h)
        {
            if (!NearestTunnel(x, z, out Tunnel t, out float dist, out float raw, out _))
            {
                return h;
            }
            if (dist >= t.Half + TunnelBlendM)
            {
                return h;
            }
            // Past an open end (before the first segment's start or after the last segment's end)
            // the ground is left untouched, so the portal stays open. Inner joints are not cut
            // off, so the raised ground runs on across them.
            if ((t.First && raw < 0f) || (t.Last && raw > 1f))
            {
                return h;
            }
            float w = dist <= t.Half ? 1f : UnityEngine.Mathf.SmoothStep(1f, 0f, (dist - t.Half) / TunnelBlendM);
            // Max keeps the ground from ever being lowered. Where the land already stands above
            // road height plus rise, it stays as it is.
            return UnityEngine.Mathf.Max(h, UnityEngine.Mathf.Lerp(h, roadY + t.Rise, w));
        }

        /// <summary>Sample of the raw field. World coordinates in, metres out.</summary>
        public float RawAt(float x, float z)
        {
            float fx = UnityEngine.Mathf.Clamp((x - Min.x) / CellM, 0f, Nx - 1.001f);
            float fz = UnityEngine.Mathf.Clamp((z - Min.y) / CellM, 0f, Nz - 1.001f);
            int cx = (int)fx;
            int cz = (int)fz;
            float tx = fx - cx;
            float tz = fz - cz;
            float h00 = Heights[cz * Nx + cx];
            float h10 = Heights[cz * Nx + cx + 1];
            float h01 = Heights[(cz + 1) * Nx + cx];
            float h11 = Heights[(cz + 1) * Nx + cx + 1];
            // The quad is split along its diagonal into two flat triangles, so the
            // surface is continuous across the seam and does not bend one way or
            // the other inside a single quad.
            return tx < tz
                ? h00 + (h11 - h01) * tx + (h01 - h00) * tz
                : h00 + (h10 - h00) * tx + (h11 - h10) * tz;
        }

        private const float BandCellM = 120f;          // a cell is 40m, so a whole cell sits inside it or not at all
        private const float CarveCellM = 50f;          // the grid the dug ground is registered in, independent of the field's
        private const float TunnelBlendM = 25f;        // how far out a tunnel's ring reaches
        public const float TunnelPortalM = 8f;

        /// <summary>
        /// The field's bounds: the whole course, padded so the view from a seat or
        /// a summit carries to the horizon without running off the field's edge.
        /// </summary>
        private static void Bounds(RoutePath path, DemTile dem, out Vector2 min, out Vector2 max)
        {
            min = new Vector2(float.MaxValue, float.MaxValue);
            max = new Vector2(float.MinValue, float.MinValue);
            foreach (Vector3 p in path.Samples(50f))
            {
                min = Vector2.Min(min, new Vector2(p.x, p.z));
                max = Vector2.Max(max, new Vector2(p.x, p.z));
            }
            // Padding is applied before clipping to the DEM, so over a DEM the field can end
            // nearer than 3 km from the course.
            min -= Vector2.one * MarginM;
            max += Vector2.one * MarginM;

            if (dem == null || !dem.IsValid)
            {
                return;
            }
            // The field is clipped to the DEM's extent, from its first corner to
            // its last, projected into the course's frame, so nothing outside it is
            // sampled against the tile's clamped edge.
            (double swx, double swz) = path.Project(dem.Lat0, dem.Lon0);
            (double nwx, double nwz) = path.Project(
                dem.Lat0 + dem.DLat * (dem.Nz - 1),
                dem.Lon0 + dem.DLon * (dem.Nx - 1));
            // The projected corners are taken as a box, by min and max. The field then keeps only
            // the part of the padded course bounds that lies over the DEM.
            min = Vector2.Max(min, new Vector2((float)(Math.Min(swx, nwx) - path.OriginX), (float)(Math.Min(swz, nwz) - path.OriginZ)));
            max = Vector2.Min(max, new Vector2((float)(Math.Max(swx, nwx) - path.OriginX), (float)(Math.Max(swz, nwz) - path.OriginZ)));
        }

        /// <summary>Bilinear sample of the DEM at a world position, clamped to its tile.</summary>
        private static float SampleDem(RoutePath path, DemTile dem, float x, float z)
        {
            (double swx, double swz) = path.Project(dem.Lat0, dem.Lon0);
            (double nex, double nez) = path.Project(dem.Lat0 + dem.DLat, dem.Lon0 + dem.DLon);
            // Grid spacing comes from projecting one step of latitude and longitude from the
            // tile's first corner, so every DEM cell is taken to be that same size in world
            // metres. The index is clamped to n - 1.001 so cx + 1 and cz + 1 always stay inside
            // the tile.
            double fx = Math.Clamp((x + path.OriginX - swx) / (nex - swx), 0, dem.Nx - 1.001);
            double fz = Math.Clamp((z + path.OriginZ - swz) / (nez - swz), 0, dem.Nz - 1.001);
            int cx = (int)fx;
            int cz = (int)fz;
            float tx = (float)(fx - cx);
            float tz = (float)(fz - cz);
            float e(int a, int b) => dem.E[b * dem.Nx + a];
            return Mathf.Lerp(
                Mathf.Lerp(e(cx, cz), e(cx + 1, cz), tx),
                Mathf.Lerp(e(cx, cz + 1), e(cx + 1, cz + 1), tx),
                tz);
        }
        private sealed class Carve
        {
            public UnityEngine.Vector2 A;
            public UnityEngine.Vector2 B;
            public float Half;
            public float Bank;
            public float Depth;
            public bool SpareRoad;
        }
        private sealed class Tunnel
        {
            public UnityEngine.Vector2 A;
            public UnityEngine.Vector2 B;
            public float Half;
            public float Rise;
            public bool First;
            public bool Last;
        }
    }
}
