using System.Collections.Generic;
using UnityEngine;

namespace Welrelor.Indoor.Game.World.Scenery
{
    /// <summary>
    /// Barriers - the OSM `barrier=*` ways: retaining walls, city walls,
    /// hedges, fences, guard rails, dams and weirs, drawn as low-poly
    /// boxes along the way every ~3.5 m.
    ///
    /// Walls, dams and weirs register their line as a keep-out once
    /// placed, so nothing later is laid through them.
    /// </summary>
    public static class Barriers
    {
        /// <summary>fence posts and segments</summary>
        public const float SegmentM = 3.5f;
        /// <summary>
        /// Running totals over every call; nothing here ever resets them.
        /// </summary>
        public static int Placed, Skipped;

        static Color32 Hex(int rgb) => new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);

        public struct Profile
        {
            public float Height, Thickness, RailTopM, SinkM;
            public Color32 Colour;
            public bool KeepOut;
            /// <summary>
            /// a rail is a band of "Height" whose top is "RailTopM" above
            /// the ground, with a post under it, instead of a solid box
            /// </summary>
            public bool Rail;
            /// <summary>may stand in water, sunk "SinkM" below the ground</summary>
            public bool Wet;
        }

        /// <summary>
        /// Any kind not listed, null included, gets a generic low wall that still keeps others out.
        /// </summary>
        public static Profile Of(string kind)
        {
            switch (kind)
            {
                case "retaining_wall": return new Profile { Height = 2.4f, Thickness = 0.5f, Colour = Hex(0x9a978f) , KeepOut = true};
                case "city_wall": return new Profile { Height = 4.5f, Thickness = 0.9f, Colour = Hex(0xa79f8d) , KeepOut = true};
                case "hedge": return new Profile { Height = 1.2f, Thickness = 0.7f, Colour = Hex(0x5c7d43) };
                case "fence": return new Profile { Height = 1.0f, Thickness = 0.1f, Colour = Hex(0x6b5f52) };
                case "guard_rail": return new Profile { Height = 0.32f, Thickness = 0.12f, Colour = Hex(0xa8adb2), Rail = true, RailTopM = 0.75f };
                case "dam": return new Profile { Height = 6.0f, Thickness = 4.0f, Colour = Hex(0xa8a49c), KeepOut = true, Wet = true, SinkM = 2.5f};
                case "weir": return new Profile { Height = 1.4f, Thickness = 2.2f, Colour = Hex(0xa8a49c), KeepOut = true, Wet = true, SinkM = 1.0f};
                default: return new Profile { Height = 0.95f, Thickness = 0.4f, Colour = Hex(0xb8b2a4), KeepOut = true};
            }
        }

        public struct Spot
        {
            public Vector2 At, Dir;
            public float Length;
        }

        /// <summary>The segment boxes along a way.</summary>
        public static List<Spot> Walk(List<Vector2> line, float spacing)
        {
            var spots = new List<Spot>();
            if (line == null || line.Count < 2 || spacing <= 0) return spots;
            for (int i = 1; i < line.Count; i++)
            {
                Vector2 p = line[i - 1], q = line[i];
                float len = Vector2.Distance(p, q);
                // Repeated points would give a zero direction, so segments under 1 mm are skipped.
                if (len < 1e-3f) continue;
                Vector2 d = (q - p) / len;
                // Each segment is split into a whole number of equal pieces close to the spacing,
                // at least one: 10 m at 3.5 m gives 3 pieces of 3.33 m; pieces never cross a
                // vertex.
                int n = Mathf.Max(1, Mathf.RoundToInt(len / spacing));
                float step = len / n;
                for (int j = 0; j < n; j++) spots.Add(new Spot { At = p + d * ((j + 0.5f) * step), Dir = d, Length = step });
            }
            return spots;
        }

        /// <summary>
        /// Place one barrier way.
        /// </summary>
        public static void Place(List<Vector2> line, string kind, Buildings.Context ctx, MeshAccumulator mesh)
        {
            var profile = Of(kind);
            var any = false;
            foreach (var spot in Walk(line, SegmentM))
            {
                float x = spot.At.x, z = spot.At.y;
                if (!ctx.Ground.Contains(x, z)) { Skipped++; continue; }
                // Nothing on or right beside the road, nor on a surface
                // already claimed
                if (ctx.Road.Within(x, z, 5.8f + profile.Thickness * 0.5f) ||
                    ctx.Surfaces.Covers(x, z, profile.Thickness * 0.5f)) { Skipped++; continue; }
                // Only dams and weirs stand in water
                if (!profile.Wet && InWater(x, z, ctx)) { Skipped++; continue; }

                // Placed and Skipped count pieces, not whole ways.
                Placed++;
                float y = ctx.Ground.HeightAt(x, z);
                if (profile.Rail)
                {
                    // the rail band up to RailTopM, and a post 10 cm
                    // square under it
                    Box(mesh, profile.Colour, spot.At, spot.Dir, profile.Thickness, spot.Length + 0.06f,
                        y + profile.RailTopM - profile.Height, y + profile.RailTopM);
                    Box(mesh, PostColour, spot.At, spot.Dir, 0.1f, 0.1f, y, y + profile.RailTopM);
                }
                else Box(mesh, profile.Colour, spot.At, spot.Dir, profile.Thickness, spot.Length + 0.06f,
                         y - profile.SinkM, y + profile.Height - profile.SinkM);
                any = true;
            }
            // registered after the segments are placed, so later
            // surfaces cannot run through the barrier
            if (any && profile.KeepOut) ctx.Surfaces.AddLine(line, profile.Thickness * 0.5f + 0.3f);
        }

        static readonly Color32 PostColour = Hex(0x7d8288);

        public static void Box(MeshAccumulator mesh, Color32 colour, Vector2 centre, Vector2 dir,
                               float width, float length, float baseY, float topY)
        {
            var along = dir * (length / 2);
            // Right-hand normal of dir; dir must have unit length, or the width and length scale
            // with it.
            var across = new Vector2(dir.y, -dir.x) * (width / 2);
            var ring = new List<Vector2> { centre - along - across, centre + along - across, centre + along + across, centre - along + across };
            // The sides want a counter-clockwise ring - Walls follows its order
            if (Polygons.SignedArea(ring) < 0) ring.Reverse();
            Buildings.Walls(mesh, colour, ring, baseY, topY);
            Buildings.FlatTop(mesh, colour, ring, topY);
        }

        static bool InWater(float x, float z, Buildings.Context ctx)
        {
            foreach (var ring in ctx.Water)
                if (Polygons.Contains(ring, x, z)) return true;
            return false;
        }
    }
}
