// Flat polygon helpers on the world x/z plane: signed area, ring clean-up,
// point-in-polygon, convexity and ear-clipping triangulation, so any ring
// draws as a filled triangle set. Pure math, no scene objects.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Welrelor.Indoor.Game.World.Scenery
{
    /// <summary>
    /// Rings are open (last vertex not repeated) and x/y stands for world x/z throughout.
    /// </summary>
    public static class Polygons
    {
        /// Shoelace signed area (world x/z plane), + counter-clockwise.
        public static float SignedArea(IReadOnlyList<Vector2> ring)
        {
            float a = 0f;
            int n = ring.Count;
            // j trails i by one and starts at the last vertex, so the closing edge is included.
            for (int i = 0, j = n - 1; i < n; j = i++)
                a += ring[j].x * ring[i].y - ring[i].x * ring[j].y;
            return a / 2f;
        }

        public static float Area(IReadOnlyList<Vector2> ring) => Mathf.Abs(SignedArea(ring));

        /// Counter-clockwise ring with near-duplicate vertices dropped
        /// (zero-length edges break the triangulator); null if the rest is < 3
        /// or a vertex is not finite.
        public static List<Vector2> Normalize(IEnumerable<Vector2> ring, float minEdge)
        {
            var clean = new List<Vector2>();
            foreach (var v in ring)
            {
                // One non-finite vertex rejects the whole ring rather than leaving a hole in it.
                if (!float.IsFinite(v.x) || !float.IsFinite(v.y)) return null;
                // Each vertex is compared with the last kept one, so a run of tiny steps collapses
                // until the drift reaches minEdge.
                if (clean.Count == 0 || Vector2.Distance(v, clean[clean.Count - 1]) >= minEdge) clean.Add(v);
            }
            // Trims the end back toward the start so the closing edge is also at least minEdge.
            while (clean.Count > 2 && Vector2.Distance(clean[0], clean[clean.Count - 1]) < minEdge)
                clean.RemoveAt(clean.Count - 1);
            if (clean.Count < 3) return null;
            // Counter-clockwise order is what Triangulate expects: it treats clockwise turns as
            // reflex.
            if (SignedArea(clean) < 0) clean.Reverse();
            return clean;
        }

        /// Ray-cast point-in-polygon.
        public static bool Contains(IReadOnlyList<Vector2> ring, float x, float z)
        {
            bool inside = false;
            int n = ring.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                var a = ring[i]; var b = ring[j];
                // The straddle test also guarantees b.y differs from a.y, so the division is never
                // by zero.
                if ((a.y > z) != (b.y > z) && x < (b.x - a.x) * (z - a.y) / (b.y - a.y) + a.x) inside = !inside;
            }
            return inside;
        }

        /// True when every non-degenerate turn keeps one sign — the fast path
        /// for building fills.
        public static bool IsConvex(IReadOnlyList<Vector2> ring)
        {
            int sign = 0;
            int n = ring.Count;
            for (int i = 0; i < n; i++)
            {
                var a = ring[i]; var b = ring[(i + 1) % n]; var c = ring[(i + 2) % n];
                float z = (b.x - a.x) * (c.y - b.y) - (b.y - a.y) * (c.x - b.x);
                // Collinear steps carry no turn and are skipped; an all-collinear ring returns
                // false.
                if (Mathf.Abs(z) < 1e-9f) continue;
                int s = z > 0 ? 1 : -1;
                if (sign == 0) sign = s; else if (s != sign) return false;
            }
            return sign != 0;
        }

        /// Triangle indices for a simple polygon via ear clipping.
        /// Malformed input (self-intersections) can stall the loop — it then
        /// stops and emits what was clipped so far, so the worst case is a
        /// gap, never a hang; the iteration cap backs that up.
        public static List<int> Triangulate(IReadOnlyList<Vector2> ring)
        {
            var tris = new List<int>(Mathf.Max(3, (ring.Count - 2) * 3));
            var idx = new List<int>(ring.Count);
            for (int i = 0; i < ring.Count; i++) idx.Add(i);
            // Each pass removes at most one vertex, so n² passes is a ceiling the loop cannot
            // exceed on a well-formed ring.
            int guard = ring.Count * ring.Count;
            while (idx.Count > 3 && guard-- > 0)
            {
                bool clipped = false;
                for (int k = 0; k < idx.Count; k++)
                {
                    int ia = idx[(k + idx.Count - 1) % idx.Count];
                    int ib = idx[k];
                    int ic = idx[(k + 1) % idx.Count];
                    var a = ring[ia]; var b = ring[ib]; var c = ring[ic];
                    // Needs counter-clockwise input; on a clockwise ring no ear is found and
                    // nothing is emitted.
                    if ((b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x) <= 0) continue; // reflex or flat: no ear
                    bool ear = true;
                    foreach (int t in idx)
                    {
                        if (t == ia || t == ib || t == ic) continue;
                        if (InTriangle(ring[t], a, b, c)) { ear = false; break; }
                    }
                    if (!ear) continue;
                    // Indices go out as a, c, b, reversing the ring's winding, for the renderer's
                    // facing convention.
                    tris.Add(ia); tris.Add(ic); tris.Add(ib);
                    idx.RemoveAt(k);
                    clipped = true;
                    break;
                }
                if (!clipped) break;   // no ear found: malformed ring, stop cleanly
            }
            if (idx.Count == 3) { tris.Add(idx[0]); tris.Add(idx[2]); tris.Add(idx[1]); }
            return tris;
        }

        static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float d1 = Cross(p, a, b), d2 = Cross(p, b, c), d3 = Cross(p, c, a);
            // Points on an edge count as inside, so a vertex touching the candidate blocks the
            // ear.
            bool neg = d1 < 0 || d2 < 0 || d3 < 0, pos = d1 > 0 || d2 > 0 || d3 > 0;
            return !(neg && pos);
        }

        static float Cross(Vector2 p, Vector2 a, Vector2 b) =>
            (a.x - p.x) * (b.y - p.y) - (a.y - p.y) * (b.x - p.x);
    }
}
