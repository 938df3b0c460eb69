using System.Collections.Generic;
using Welrelor.Indoor.Game.Route;
using UnityEngine;

namespace Welrelor.Indoor.Game.World.Scenery
{
    /// <summary>
    /// Petrol forecourts and piers built from boxes.
    ///
    /// A station is laid out from the nearest road. It has a canopy slab on four
    /// posts with a brand-coloured fascia, one or two pump islands under it, and
    /// usually a small shop beside it. A lot that is off the ground, on a
    /// hand-laid surface or on water, or that has a real slope, gets no station.
    /// </summary>
    public static class Forecourts
    {
        public static int Stations;

        const float CanopyW = 16f, CanopyD = 9.5f, CanopyH = 5f;
        const float SlabT = 0.34f;
        const float FasciaH = 0.85f, FasciaT = 0.18f;
        const float ColumnW = 0.44f;
        const float GlassT = 0.12f;
        const float IslandW = 1.5f, IslandH = 0.2f;
        const float PumpH = 1.8f;
        const float Setback = 1.5f;
        const float ShopW = 9f, ShopD = 6.5f, ShopH = 3.4f;
        const float KerbM = 1.3f;
        const float ReachM = 200f;

        /// <summary>Fascia colours; one is picked per station.</summary>
        static readonly uint[] Brands = { 0xC4362F, 0x1F6FB2, 0x2F8F4E, 0xE0A326, 0x2B3A8C, 0xC85A1E };
        static readonly Color32 Concrete = Hex(0xB9B6AE);
        static readonly Color32 Metal = Hex(0xDCDCD8);
        static readonly Color32 Pump = Hex(0x4A4F56);
        static readonly Color32 ShopWall = Hex(0xD8D5CD);
        static readonly Color32 Glass = Hex(0x2F3A44);

        public static bool GasStation(MapBuilding s, Buildings.Context ctx, MeshAccumulator mesh)
        {
            if (s?.Centre == null || s.Centre.Length < 2)
            {
                return false;
            }
            var centre = ctx.Project(s.Centre[0], s.Centre[1]);
            var hit = ctx.Road.NearestPoint(centre.x, centre.y, ReachM);
            if (hit == null)
            {
                return false;
            }
            var (onRoad, axis) = hit.Value;
            var outward = centre - onRoad;
            outward = outward.sqrMagnitude > 1e-4f ? outward.normalized : new Vector2(axis.y, -axis.x);
            var side = new Vector2(-outward.y, outward.x);
            // The lot's area decides the station's SCALE: a large lot gets the
            // extra island.
            bool wide = (s.W > 0 ? s.W : 24f) * (s.D > 0 ? s.D : CanopyW) >= 700f;
            float width = wide ? CanopyW + 4f : CanopyW;
            var origin = onRoad + outward * 7.3f;
            // nine probes: across the lot and outward from the road
            float span = CanopyD + 3f;
            float low = float.MaxValue, high = float.MinValue;
            foreach (float t in new[] { -0.5f, 0f, 0.5f })
            {
                foreach (float u in new[] { 0f, 0.5f, 1f })
                {
                    var probe = origin + side * (t * (width + 3f)) + outward * (u * span);
                    if (!ctx.Ground.Contains(probe.x, probe.y) || ctx.Surfaces.Covers(probe.x, probe.y, 0))
                    {
                        return false;
                    }
                    foreach (var pool in ctx.Water)
                    {
                        if (Polygons.Contains(pool, probe.x, probe.y))
                        {
                            return false;
                        }
                    }
                    float h = ctx.Ground.HeightAt(probe.x, probe.y);
                    low = Mathf.Min(low, h);
                    high = Mathf.Max(high, h);
                }
            }
            // A lot with a real slope gets no station — it would float or sink on
            // one side.
            if (high - low > Mathf.Max(0.75f, width * 0.06f))
            {
                return false;
            }
            float baseY = high + 0.03f;
            float roll = Buildings.Random(Mathf.Round(centre.x), Mathf.Round(-centre.y))();
            var colour = Hex(Brands[(int)(roll * Brands.Length) % Brands.Length]);
            void Put(Color32 c, float ox, float oy, float oz, float sx, float sy, float sz)
            {
                Solid.Box(mesh, c, new Vector3(origin.x, baseY, origin.y) + new Vector3(side.x, 0, side.y) * ox + Vector3.up * oy
                    + new Vector3(outward.x, 0, outward.y) * oz,
                    new Vector3(outward.x, 0, outward.y), sx, sy, sz, new Vector3(side.x, 0, side.y));
            }
            float slab = span * 0.5f; // local z measured outward from the origin
            // apron first
            Put(Concrete, 0, -0.09f, span * 0.5f, width + 3f, 0.42f, span);
            Put(Metal, 0, CanopyH + 0.17f, slab, width, SlabT, CanopyD);
            Put(colour, 0, CanopyH + 0.17f + SlabT * 0.5f - FasciaH * 0.5f, slab + CanopyD * 0.5f,
                width, FasciaH, FasciaT);
            Put(colour, 0, CanopyH + 0.17f + SlabT * 0.5f - FasciaH * 0.5f, slab - CanopyD * 0.5f,
                width, FasciaH, FasciaT);
            Put(colour, width * 0.5f, CanopyH + 0.17f + SlabT * 0.5f - FasciaH * 0.5f, slab,
                FasciaT, FasciaH, CanopyD);
            Put(colour, -width * 0.5f, CanopyH + 0.17f + SlabT * 0.5f - FasciaH * 0.5f, slab,
                FasciaT, FasciaH, CanopyD);
            // four posts under the canopy corners
            foreach (float x in new[] { -width * 0.5f + 1.4f, width * 0.5f - 1.4f })
            {
                foreach (float z in new[] { slab - CanopyD * 0.5f + 1.4f, slab + CanopyD * 0.5f - 1.4f })
                {
                    Put(Metal, x, CanopyH * 0.5f, z, ColumnW, CanopyH, ColumnW);
                }
            }
            // pump islands: one under the canopy centre, or two across a wide slab
            foreach (float x in wide ? new[] { -width * 0.22f, width * 0.22f } : new[] { 0f })
            {
                Put(Concrete, x, 0.22f, slab, IslandW, IslandH, CanopyD * 0.62f);
                foreach (float z in new[] { slab - 1.52f, slab + 1.52f })
                {
                    Put(Pump, x, 0.22f + IslandH * 0.5f + PumpH * 0.5f, z, 0.55f, PumpH, 1.05f);
                    Put(Glass, x, 1.796f, z, 0.58f, 0.42f, 0.5f);
                }
            }
            // the shop stands beside the canopy — most stations only
            if ((int)(roll * 1000f) % 5 != 0)
            {
                float shopX = -(width * 0.5f + ShopW * 0.5f + 1.2f);
                Put(ShopWall, shopX, ShopH * 0.5f, slab, ShopW, ShopH, ShopD);
                Put(colour, shopX, ShopH + SlabT * 0.5f, slab, CanopyD, SlabT, 7f);
                Put(Glass, shopX + ShopW * 0.5f - 0.05f, ShopH * 0.55f, slab,
                    GlassT, ShopH * 0.62f, ShopD * 0.78f);
            }
            Stations++;
            return true;
        }

        static Color32 Hex(uint v) => new Color32((byte)(v >> 16), (byte)(v >> 8), (byte)v, 255);

        /// <summary>Pier segments laid so far.</summary>
        public static int PierSegments;

        public const float PierSegmentM = 3f, PierHalfW = 1.6f;
        static readonly Color32 Deck = Hex(0x8A7355);
        static readonly Color32 Post = Hex(0x5F4D38);

        /// <summary>A jetty along a shore line: deck at the waterline, posts
        /// reaching down below it.</summary>
        public static void Pier(List<Vector2> line, Buildings.Context ctx, MeshAccumulator mesh)
        {
            if (line == null || line.Count < 2)
            {
                return;
            }
            // sea level where there is a sea, else the ground under the first node
            var waterline = ctx.Ground.Sea?.Level ?? ctx.Ground.HeightAt(line[0].x, line[0].y);
            float level = waterline + 0.5f;
            var nodes = Shore.Resample(line, PierSegmentM);
            for (int i = 0; i + 1 < nodes.Count; i++)
            {
                var a = nodes[i];
                var b = nodes[i + 1];
                if (!ctx.Ground.Contains(a.x, a.y))
                {
                    continue;
                }
                var along = b - a;
                float len = along.magnitude;
                if (len < 0.2f)
                {
                    continue;
                }
                along /= len;
                var across = new Vector3(along.y, 0, -along.x);
                var mid = (a + b) / 2f;
                Solid.Box(mesh, Deck, new Vector3(mid.x, level, mid.y), new Vector3(along.x, 0, along.y),
                    PierHalfW * 2, 0.18f, len + 0.05f, across);
                foreach (var lateral in new[] { 1f, -1f })
                {
                    var pos = new Vector3(a.x, 0, a.y) + across * PierHalfW * lateral;
                    float floorY = ctx.Ground.Sea != null ? waterline - 6f : ctx.Ground.HeightAt(pos.x, pos.z);
                    float height = Mathf.Max(0.6f, level - floorY);
                    Solid.Box(mesh, Post, pos + Vector3.up * (level - height * 0.5f),
                        Vector3.up, 0.2f, 0.2f, height, across);
                }
                PierSegments++;
            }
        }
    }
}
