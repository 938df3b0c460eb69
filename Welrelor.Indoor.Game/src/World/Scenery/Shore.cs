/*
 * Builds a strip of shoreline mesh along a coastline polyline and scatters rocks on it. Build
 * resamples the line every 6 m and picks a material for each sample from Zones. A sample that is a
 * marina, has no Character, sits below high ground, lies off the ground or is near a road ends the
 * current strip. Each kept sample appends four vertices, from a submerged toe to a dry back edge,
 * and Flush stitches neighbouring samples into upward-facing triangles. MaterialOf turns a kind
 * and an optional surface tag into the material names these tables use.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Welrelor.Indoor.Game.World.Scenery
{
    public static class Shore
    {
        /// <summary>
        /// SampleM is the resampling step in metres and SeawardM how far out to sea the toe vertex
        /// sits. ToeDropM is how far below sea level that toe sits, and WaterlineLiftM how far
        /// above it the waterline vertex sits.
        /// </summary>
        public const float SampleM = 6f, SeawardM = 4f, ToeDropM = 1.4f, WaterlineLiftM = 0.18f;

        /// <summary>
        /// Running totals of beach samples emitted and rocks placed; nothing here resets them.
        /// </summary>
        public static int Sections, Rocks;

        /// <summary>
        /// Width is the default landward width in metres, used when no zone ring gives one; Wet
        /// colours the toe and waterline vertices and Dry the two landward ones.
        /// </summary>
        public sealed class Character
        {
            public float Width;
            public Color32 Dry, Wet;
        }

        public static readonly Dictionary<string, Character> Characters = new Dictionary<string, Character>
        {
            ["sand"] = new Character { Width = 12f, Dry = Hex(0xE8D5A8), Wet = Hex(0xCBB489) },
            ["pebble"] = new Character { Width = 7f, Dry = Hex(0xC3B9A4), Wet = Hex(0x9F9683) },
            ["shingle"] = new Character { Width = 6f, Dry = Hex(0xB7ADA0), Wet = Hex(0x938A7E) },
            ["gravel"] = new Character { Width = 6f, Dry = Hex(0xB2A897), Wet = Hex(0x8F8677) },
            ["rock"] = new Character { Width = 4.5f, Dry = Hex(0x9D978B), Wet = Hex(0x817C72) },
            ["concrete"] = new Character { Width = 5f, Dry = Hex(0xBDB9B2), Wet = Hex(0x99958F) },
            ["mud"] = new Character { Width = 9f, Dry = Hex(0xA89A80), Wet = Hex(0x877B66) },
        };

        /// <summary>
        /// The kind gives the base material, and a recognised surface tag, matched in lower case,
        /// overrides it. A null or unknown kind returns null even when the surface is known.
        /// Example: "beach" with surface "Sand" gives "sand", and with an unlisted surface gives
        /// "pebble".
        /// </summary>
        public static string MaterialOf(string kind, string surface)
        {
            if (kind == null || !KindMaterial.TryGetValue(kind, out var m)) return null;
            return surface != null && SurfaceMaterial.TryGetValue(surface.ToLowerInvariant(), out var by) ? by : m;
        }

        public sealed class Zones
        {
            public readonly List<(List<Vector2> Ring, string Material)> Materials = new List<(List<Vector2>, string)>();
            public readonly List<List<Vector2>> Marinas = new List<List<Vector2>>();

            /// <summary>
            /// Marina rings win over material rings, and among material rings the first listed that
            /// contains the point wins. ring is set only on a material match, so Build can measure
            /// width inside it; outside every ring the result is "pebble" with a null ring.
            /// </summary>
            public string MaterialAt(float x, float z, out List<Vector2> ring)
            {
                ring = null;
                foreach (var m in Marinas) if (Polygons.Contains(m, x, z)) return "marina";
                foreach (var (r, material) in Materials)
                    if (Polygons.Contains(r, x, z))
                    {
                        ring = r;
                        return material;
                    }
                return "pebble";
            }
        }

        public static void Build(List<Vector2> line, Sea sea, Buildings.Context ctx, Zones zones,
            ColouredMesh mesh, MeshAccumulator rocks)
        {
            if (line == null || line.Count < 2 || sea == null || sea.Level == null) return;
            var b = (float)sea.Level;
            var pts = Resample(line, SampleM);
            var run = new List<int>();

            // For each neighbouring pair of samples it joins vertices k and k+1 of both, for k
            // from 0 to 2, giving three quads per gap. A one-sample run yields nothing, and
            // clearing the run keeps the next strip from joining across a gap.
            void Flush()
            {
                for (var i = 0; i + 1 < run.Count; i++)
                    for (var k = 0; k < 3; k++)
                    {
                        int O = run[i] + k, D = run[i + 1] + k;
                        Up(mesh, O, D, D + 1);
                        Up(mesh, O, D + 1, O + 1);
                    }
                run.Clear();
            }

            // Metres walked since the last rock in this strip; MaxValue marks a fresh strip, so
            // its first kept sample counts as SampleM.
            var fromRock = float.MaxValue;
            Character bed;
            for (var i = 0; i < pts.Count; i++)
            {
                var p = pts[i];
                // Neighbours are clamped at the ends, so the first and last samples take their
                // direction from a one-sided difference.
                var fwdP = pts[Mathf.Min(pts.Count - 1, i + 1)];
                var back = pts[Mathf.Max(0, i - 1)];
                var dir = (fwdP - back).normalized;
                // The right-hand perpendicular of the line direction. It points toward the seaward
                // vertex, and the beach extends along its negation.
                var toSea = new Vector2(dir.y, -dir.x);
                var material = zones.MaterialAt(p.x, p.y, out var ring);

                // A break in the strip: marinas, materials with no Character, and ground more than
                // 6 m above sea level 10 m landward, the side the beach extends to.
                if ((material == "marina" || !Characters.TryGetValue(material, out bed))
                    || ctx.Ground.RawAt(p.x - toSea.x * 10f, p.y - toSea.y * 10f) > b + 6f)
                {
                    Flush();
                    fromRock = float.MaxValue;
                    continue;
                }
                // The road clearance grows with the material's default width, e.g. 4.5 + 12 + 1 =
                // 17.5 m for sand.
                if (!ctx.Ground.Contains(p.x, p.y) || ctx.Road.Within(p.x, p.y, 4.5f + bed.Width + 1f))
                {
                    Flush();
                    fromRock = float.MaxValue;
                    continue;
                }

                // roll is a repeatable value from the position, so a rebuild gives the same widths
                // and rocks.
                var roll = Roll(p.x, p.y);
                // Inside a zone ring the width is how far inland the ring reaches, clamped to 2.5
                // to 40 m; otherwise the Character width is used. Either way it is then scaled by
                // 0.85 to about 1.15 from roll.
                var inside = ring != null ? WidthIn(ring, p, -toSea) : 0f;
                var width = inside > 0f ? Mathf.Clamp(inside, 2.5f, 40f) : bed.Width;
                width *= 0.85f + roll * 0.3f;

                // Flush addresses this sample's vertices as at to at+3, ordered toe, waterline,
                // middle, back edge; its k loop depends on that order.
                var at = mesh.VertexCount;
                var seaward = p + toSea * SeawardM;
                var inner = p - toSea * width * 0.5f;
                var back2 = p - toSea * width;

                mesh.Vertex(new Vector3(seaward.x, b - ToeDropM, seaward.y), bed.Wet);
                mesh.Vertex(new Vector3(p.x, b + WaterlineLiftM, p.y), bed.Wet);
                var innerH = ctx.Ground.HeightAt(inner.x, inner.y);
                // The middle vertex follows the ground but is held between 0.45 and 1.6 m above
                // sea level, and never less than 0.12 m over the ground. With sea level 0, ground
                // 3 gives max(1.6, 3.12) = 3.12, and ground 0.2 gives max(0.45, 0.32) = 0.45.
                mesh.Vertex(new Vector3(inner.x, Mathf.Max(Mathf.Clamp(innerH, b + 0.45f, b + 1.6f), innerH + 0.12f), inner.y), bed.Dry);
                mesh.Vertex(
                    new Vector3(back2.x, Mathf.Max(b + 0.3f, ctx.Ground.HeightAt(back2.x, back2.y)) + 0.12f, back2.y),
                    bed.Dry);
                run.Add(at);
                Sections++;

                // With rock spacing 22 m and every sample kept, fromRock reads 6, 12, 18, 24, so
                // the fourth sample is the first eligible one. If roll is 0.35 or less there, the
                // count keeps rising until a later sample passes.
                fromRock = fromRock == float.MaxValue ? SampleM : fromRock + SampleM;
                if (RockSpacing.TryGetValue(material, out var spacing) && fromRock >= spacing && roll > 0.35f)
                {
                    var spot = p + toSea * (1.5f + roll * 3f);
                    Rock(rocks, new Vector3(spot.x, b - 0.6f, spot.y), 0.6f + roll * 1.1f, roll);
                    fromRock = 0f;
                }
            }
            Flush();
        }

        /// <summary>
        /// Steps inland 1.5 m at a time up to 40 m and returns the last distance still inside the
        /// ring, or 0 if the first probe is already outside. Example: a ring reaching 10 m inland
        /// passes the probes up to 9 and fails at 10.5, so 9 is returned.
        /// </summary>
        private static float WidthIn(List<Vector2> ring, Vector2 p, Vector2 inland)
        {
            var last = 0f;
            for (var w = 1.5f; w <= 40f; w += 1.5f)
            {
                var probe = p + inland * w;
                if (!Polygons.Contains(ring, probe.x, probe.y)) break;
                last = w;
            }
            return last;
        }

        private static readonly Color32 Stone = Hex(0x8A8479);

        /// <summary>
        /// Eight triangles join a crest above and a foot below to four points around the centre.
        /// Every point is turned about the vertical by a yaw taken from roll and scaled by size
        /// times 0.85 to 1.15.
        /// </summary>
        private static void Rock(MeshAccumulator mesh, Vector3 c, float size, float roll)
        {
            var yaw = roll * Mathf.PI * 2f;

            Vector3 P(float x, float y, float z, float j)
            {
                var cs = Mathf.Cos(yaw);
                var sn = Mathf.Sin(yaw);
                return c + new Vector3(x * cs - z * sn, y, x * sn + z * cs) * size * (0.85f + j * 0.3f);
            }

            var crest = P(0.1f, 0.9f, 0f, roll);
            var foot = P(0f, -0.6f, 0f, 0.5f);
            var round = new[]
            {
                P(1f, 0f, 0f, roll),
                P(0f, 0.1f, 0.8f, 1f - roll),
                P(-0.9f, 0f, 0f, roll * 0.5f),
                P(0f, -0.1f, -1f, 0.7f),
            };
            for (var i = 0; i < 4; i++)
            {
                var a = round[i];
                var d = round[(i + 1) % 4];
                Outward(mesh, c, crest, a, d);
                Outward(mesh, c, foot, d, a);
            }
            Rocks++;
        }

        /// <summary>
        /// The winding is chosen so the normal points away from the rock centre, judged at the
        /// triangle's centroid.
        /// </summary>
        private static void Outward(MeshAccumulator mesh, Vector3 centre, Vector3 a, Vector3 b, Vector3 d)
        {
            var centroid = (a + b + d) / 3f;
            if (Vector3.Dot(Vector3.Cross(b - a, d - a), centroid - centre) >= 0f)
                mesh.Triangle(Stone, a, b, d);
            else mesh.Triangle(Stone, a, d, b);
        }

        /// <summary>
        /// Orders the triangle so its normal has a non-negative y, keeping the beach facing upward
        /// whichever way the coastline runs.
        /// </summary>
        private static void Up(ColouredMesh mesh, int a, int b, int c)
        {
            var A = mesh.Position(a);
            var B = mesh.Position(b);
            var C = mesh.Position(c);
            if (Vector3.Cross(B - A, C - A).y >= 0f) mesh.Triangle(a, b, c);
            else mesh.Triangle(a, c, b);
        }

        /// <summary>
        /// Emits a point every spacing metres of arc length, carrying leftover distance across
        /// vertices, then appends the real end if it lies more than a quarter spacing past the last
        /// point. With spacing 6 on a straight 14 m line the points are 0, 6, 12 and 14; on a 13 m
        /// line the last 1 m is dropped. The line needs at least one point.
        /// </summary>
        public static List<Vector2> Resample(List<Vector2> line, float spacing)
        {
            var output = new List<Vector2> { line[0] };
            var carried = 0f;
            for (var i = 1; i < line.Count; i++)
            {
                var a = line[i - 1];
                var b = line[i];
                var leg = (b - a).magnitude;
                // The leg > 1e-4 test stops zero-length legs from dividing by zero.
                while (carried + leg >= spacing && leg > 1e-4f)
                {
                    a += (b - a) * ((spacing - carried) / leg);
                    output.Add(a);
                    leg = (b - a).magnitude;
                    carried = 0f;
                }
                carried += leg;
            }
            if ((line[line.Count - 1] - output[output.Count - 1]).magnitude > spacing * 0.25f)
                output.Add(line[line.Count - 1]);
            return output;
        }

        /// <summary>
        /// Rounds both coordinates to 1/17 m, mixes them into an unsigned hash and keeps three
        /// digits, giving 0.000 to 0.999.
        /// </summary>
        private static float Roll(float x, float z)
        {
            var h = unchecked((uint)(Mathf.RoundToInt(x * 17f) * 73856093 ^ Mathf.RoundToInt(z * 17f) * 19349663));
            return (h % 1000u) / 1000f;
        }

        private static Color32 Hex(uint v) => new Color32((byte)(v >> 16), (byte)(v >> 8), (byte)v, 255);

        public static readonly Dictionary<string, string> KindMaterial = new Dictionary<string, string>
        {
            ["beach"] = "pebble",
            ["sand"] = "sand",
            ["shingle"] = "shingle",
            ["mud"] = "mud",
            ["bare_rock"] = "rock",
            ["rock"] = "rock",
            ["scree"] = "rock",
            ["cliff"] = "rock",
        };

        public static readonly Dictionary<string, string> SurfaceMaterial = new Dictionary<string, string>
        {
            ["sand"] = "sand",
            ["fine_gravel"] = "gravel",
            ["gravel"] = "gravel",
            ["pebblestone"] = "pebble",
            ["pebbles"] = "pebble",
            ["shingle"] = "shingle",
            ["rock"] = "rock",
            ["bare_rock"] = "rock",
            ["stone"] = "rock",
            ["concrete"] = "concrete",
            ["paved"] = "concrete",
            ["asphalt"] = "concrete",
            ["mud"] = "mud",
            ["earth"] = "mud",
            ["ground"] = "gravel",
            ["dirt"] = "gravel",
        };

        /// <summary>
        /// Values are the minimum metres between rocks; any material not listed, such as sand, mud
        /// or concrete, never gets rocks.
        /// </summary>
        private static readonly Dictionary<string, float> RockSpacing = new Dictionary<string, float>
        { ["rock"] = 22f, ["shingle"] = 55f, ["pebble"] = 65f, ["gravel"] = 70f };
    }
}
