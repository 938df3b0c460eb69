using System.Collections.Generic;
using UnityEngine;

namespace Welrelor.Indoor.Game.World.Scenery
{
    /// Land-use ground: farmland, parks, pitches, industrial lots and
    /// the rest. Each polygon is triangulated, subdivided where its
    /// edges are long and draped over the terrain, so the ground
    /// follows the relief instead of flattening it.
    public static class Land
    {
        /// The longest edge a triangle may keep after subdivision, in metres.
        private const float MaxEdgeM = 20f;

        /// The most triangles subdivision may produce for one polygon.
        private const int MaxTriangles = 4096;

        // A little above the terrain, so the patch does not fight it.
        private const float LiftM = 0.05f;

        // Base colour per land kind; a kind that is not listed is not drawn.
        public static readonly Dictionary<string, uint> Colours = new Dictionary<string, uint>
        {
            { "farmland", 15001283 }, { "meadow", 12772002 }, { "grass", 11983502 },
            { "grassland", 12903068 }, { "farmyard", 15519656 }, { "orchard", 10802840 },
            { "vineyard", 11131036 }, { "allotments", 12375984 }, { "village_green", 13363115 },
            { "greenfield", 14473912 }, { "plant_nursery", 10671762 }, { "greenhouse_horticulture", 13163698 },
            { "recreation_ground", 13300430 }, { "park", 12251838 }, { "garden", 10934422 },
            { "pitch", 10278588 }, { "golf_course", 11065512 }, { "nature_reserve", 13032626 },
            { "common", 12509080 }, { "playground", 14086098 }, { "sports_centre", 13299406 },
            { "stadium", 12572351 }, { "track", 12246962 }, { "dog_park", 13691568 },
            { "cemetery", 10403747 }, { "residential", 13947859 }, { "industrial", 14535898 },
            { "commercial", 14994378 }, { "retail", 15910850 }, { "brownfield", 12171686 },
            { "construction", 12631976 }, { "landfill", 11052932 }, { "military", 15121596 },
            { "railway", 13419212 }, { "garages", 13750208 }, { "religious", 12631996 },
            { "quarry", 12039605 }, { "scrub", 12241309 }, { "heath", 13159313 },
            { "moor", 13157778 }, { "fell", 13356722 }, { "wetland", 12572358 },
            { "sand", 15260857 }, { "beach", 15918253 }, { "shingle", 14735307 },
            { "mud", 13880250 }, { "bare_rock", 13354427 }, { "rock", 13815752 },
            { "scree", 14669000 }, { "glacier", 13688799 }, { "basin", 10406100 },
            { "salt_pond", 13358035 }, { "peat_cutting", 13418139 }, { "aerodrome", 14081220 }
        };

        // Two patches of the same kind should not be one colour, so each
        // gets its base colour nudged a little in hue, saturation and
        // lightness.
        public static bool Patch(List<Vector2> ring, string kind, TerrainField ground, ColouredMesh mesh, System.Random random)
        {
            // A ring that is null, a null kind or a kind missing from Colours draws nothing and
            // returns false, so callers can skip the polygon.
            if (ring == null || kind == null || !Colours.TryGetValue(kind, out var rgb)) return false;
            var colour = Jitter(rgb, random);

            // Triangulate gives indices into the ring, three per triangle; they are turned into
            // points here because subdivision makes new corners the ring does not have.
            var corners = Polygons.Triangulate(ring);
            var triangles = new List<Vector2>(corners.Count);
            foreach (var i in corners) triangles.Add(ring[i]);
            triangles = Subdivide(triangles, MaxEdgeM, MaxTriangles);
            var shared = new Dictionary<(int, int), int>();

            // A corner shared by neighbouring triangles is one vertex, so
            // the drape opens no seam along their edges.
            int Weld(Vector2 p)
            {
                // Corners are matched on a centimetre grid, so midpoints reached from two
                // triangles by slightly different float sums still land on one vertex. Two points
                // closer than about half a centimetre merge.
                var key = (Mathf.RoundToInt(p.x * 100f), Mathf.RoundToInt(p.y * 100f));
                if (!shared.TryGetValue(key, out var index))
                    shared[key] = index = mesh.Vertex(At(p, ground), colour);
                return index;
            }

            // Any leftover one or two points after the last full triangle are ignored.
            for (var i = 0; i + 2 < triangles.Count; i += 3)
                mesh.Triangle(Weld(triangles[i]), Weld(triangles[i + 1]), Weld(triangles[i + 2]));
            return true;
        }

        private static Vector3 At(Vector2 p, TerrainField ground) =>
            new Vector3(p.x, ground.HeightAt(p.x, p.y) + LiftM, p.y);

        /// Four for one, again, until no edge is longer than the limit or
        /// another round would go over the triangle budget.
        public static List<Vector2> Subdivide(List<Vector2> triangles, float maxEdge, int maxTriangles)
        {
            // Input is a flat list of three points per triangle; fewer than three points means
            // nothing to split.
            var count = triangles.Count / 3;
            if (count == 0) return triangles;

            var longest = 0f;
            for (var i = 0; i < triangles.Count; i += 3)
                longest = Mathf.Max(longest, Mathf.Max(Vector2.Distance(triangles[i], triangles[i + 1]),
                    Mathf.Max(Vector2.Distance(triangles[i + 1], triangles[i + 2]), Vector2.Distance(triangles[i + 2], triangles[i]))));
            if (longest <= maxEdge) return triangles;

            // Each round halves every edge, so the rounds needed are log2 of the overshoot,
            // rounded up. Example: a 100 m edge with a 20 m limit gives log2(5) ≈ 2.32, so 3
            // rounds.
            var rounds = Mathf.CeilToInt(Mathf.Log(longest / maxEdge, 2f));
            while (rounds > 0 && count * Mathf.Pow(4f, rounds) > maxTriangles) rounds--;
            var grown = triangles;
            for (var round = 0; round < rounds; round++)
            {
                var next = new List<Vector2>(grown.Count * 4);
                for (var i = 0; i < grown.Count; i += 3)
                {
                    var a = grown[i]; var b = grown[i + 1]; var c = grown[i + 2];
                    var ab = (a + b) / 2; var bc = (b + c) / 2; var ca = (c + a) / 2;
                    // Three corner triangles keep the winding of the parent.
                    next.Add(a); next.Add(ab); next.Add(ca);
                    next.Add(ab); next.Add(b); next.Add(bc);
                    next.Add(ca); next.Add(bc); next.Add(c);
                    // The middle triangle joins the three midpoints; with the corner triangles it
                    // covers the parent exactly.
                    next.Add(ab); next.Add(bc); next.Add(ca);
                }
                grown = next;
            }
            return grown;
        }

        private static Color32 Jitter(uint rgb, System.Random random)
        {
            // The colour is packed as 0xRRGGBB in the low 24 bits.
            ToHsl(new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f), out var h, out var s, out var l);
            // Hue wraps around the colour wheel instead of clamping, and moves by at most ±0.025
            // of a turn.
            h = Mathf.Repeat(h + ((float)random.NextDouble() - 0.5f) * 0.05f, 1f);
            // Saturation moves by at most ±0.08 and lightness by at most ±0.055, both kept within
            // 0 to 1.
            s = Mathf.Clamp01(s + ((float)random.NextDouble() - 0.5f) * 0.16f);
            l = Mathf.Clamp01(l + ((float)random.NextDouble() - 0.5f) * 0.11f);
            return FromHsl(h, s, l);
        }

        private static void ToHsl(Color c, out float h, out float s, out float l)
        {
            float max = Mathf.Max(c.r, Mathf.Max(c.g, c.b)), min = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
            l = (max + min) / 2;
            // A grey has no hue; hue and saturation are set to zero.
            if (max == min) { h = 0; s = 0; return; }
            var d = max - min;
            s = l > 0.5f ? d / (2 - max - min) : d / (max + min);
            // Hue is worked out in sixths of the wheel, then scaled to 0–1. The +6 keeps the red
            // sector from going negative.
            if (max == c.r) h = (c.g - c.b) / d + (c.g < c.b ? 6 : 0);
            else if (max == c.g) h = (c.b - c.r) / d + 2;
            else h = (c.r - c.g) / d + 4;
            h /= 6;
        }

        private static Color32 FromHsl(float h, float s, float l)
        {
            // Zero saturation is a pure grey at the given lightness.
            if (s == 0) return new Color(l, l, l);
            var q = l < 0.5f ? l * (1 + s) : l + s - l * s;
            var p = 2 * l - q;
            float Hue(float t)
            {
                t = Mathf.Repeat(t, 1f);
                return t < 1f / 6f ? p + (q - p) * 6 * t
                    : t < 1f / 2f ? q
                    : t < 2f / 3f ? p + (q - p) * (2f / 3f - t) * 6
                    : p;
            }
            // Red, green and blue sample the same hue curve a third of a turn apart.
            return new Color(Hue(h + 1f / 3f), Hue(h), Hue(h - 1f / 3f));
        }

    }
}
