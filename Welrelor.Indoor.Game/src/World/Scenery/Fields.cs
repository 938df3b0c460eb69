/*
 * Scatters scenery over land-use polygons: vine rows, fruit trees, headstones, and boats moored
 * along pontoons. Each planter takes the polygon's longest edge as its main axis and walks a lazy
 * grid of points aligned to that axis inside the polygon. It tests each point against the road,
 * surfaces, water and sea in the build context, then draws boxes and faces into the mesh or adds
 * trees to a list. Random choices come from Buildings.Random seeded by each point's coordinates.
 * The public counters are only added to here.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Welrelor.Indoor.Game.World.Scenery
{
    /// <summary>Vineyards, orchards, cemeteries and the marina.
    /// Each is a polygon; we plant within it on a grid.</summary>
    public static class Fields
    {
        public const int MaxStocks = 600;
        public const int MaxHeadstones = 110;
        /// <summary>
        /// Running totals added to by every call and never reset in this class.
        /// </summary>
        public static int VineRuns = 0;
        public static int FruitTrees = 0;
        public static int Headstones = 0;
        public static int Boats = 0;

        static readonly Color32 Vine = new Color32(78, 107, 57, 255);
        static readonly Color32 Stake = new Color32(107, 85, 62, 255);
        static readonly Color32 Stone = new Color32(198, 194, 182, 255);
        static readonly Color32 DarkStone = new Color32(168, 164, 152, 255);
        static readonly Color32 Pontoon = new Color32(154, 130, 96, 255);
        static readonly Color32 Hull = new Color32(232, 230, 223, 255);
        static readonly Color32 HullDark = new Color32(47, 69, 99, 255);
        static readonly Color32 Cabin = new Color32(53, 80, 107, 255);
        static readonly Color32 Mast = new Color32(216, 216, 212, 255);

        /// <summary>
        /// Picks the longest edge, including the closing edge from the last vertex back to the
        /// first, and returns its unit direction plus that direction turned a quarter turn
        /// anticlockwise. Squared lengths avoid square roots, and on a tie the first edge wins.
        /// </summary>
        static (Vector2 along, Vector2 across) Axes(List<Vector2> ring)
        {
            float longest = -1f;
            int at = 0;
            for (int i = 0; i < ring.Count; i++)
            {
                float side = (ring[(i + 1) % ring.Count] - ring[i]).sqrMagnitude;
                if (side > longest) { longest = side; at = i; }
            }
            Vector2 a = (ring[(at + 1) % ring.Count] - ring[at]).normalized;
            return (a, new Vector2(-a.y, a.x));
        }

        /// <summary>A rough grid inside the polygon at the polygon's own
        /// orientation, so vine rows run with its long axis.</summary>
        static IEnumerable<(Vector2 at, int row)> Grid(
            List<Vector2> ring, float rowGap, float step)
        {
            // Projects every vertex onto both axes relative to the first vertex, giving the
            // bounding box in the polygon's own rotated frame.
            var (along, across) = Axes(ring);
            float aMin = float.MaxValue, aMax = float.MinValue;
            float cMin = float.MaxValue, cMax = float.MinValue;
            Vector2 origin = ring[0];
            foreach (var p in ring)
            {
                float a = Vector2.Dot(p - origin, along);
                float c = Vector2.Dot(p - origin, across);
                aMin = Mathf.Min(aMin, a); aMax = Mathf.Max(aMax, a);
                cMin = Mathf.Min(cMin, c); cMax = Mathf.Max(cMax, c);
            }
            int row = 0;
            // Rows start half a gap in from the edge, so a box 10 wide with rowGap 2.4 gets rows
            // at 1.2, 3.6, 6.0 and 8.4. The row number advances even for a row that yields
            // nothing.
            for (float c = cMin + rowGap / 2f; c <= cMax; c += rowGap)
            {
                for (float a = aMin + step / 2f; a <= aMax; a += step)
                {
                    var p = origin + along * a + across * c;
                    // Only inside points are yielded, so concave notches leave gaps within a row
                    // that callers detect by distance.
                    if (Polygons.Contains(ring, p.x, p.y)) yield return (p, row);
                }
                row++;
            }
        }

        /// <summary>
        /// A point is usable only on ground, at least 4.5 plus margin from a road, not under a
        /// surface, and outside every water polygon and any sea.
        /// </summary>
        static bool Clear(Vector2 p, Buildings.Context ctx, float margin)
        {
            if (!ctx.Ground.Contains(p.x, p.y)) return false;
            if (ctx.Road.Within(p.x, p.y, 4.5f + margin)) return false;
            if (ctx.Surfaces.Covers(p.x, p.y, margin)) return false;
            foreach (var water in ctx.Water)
                if (Polygons.Contains(water, p.x, p.y)) return false;
            return ctx.Ground.Sea == null || !ctx.Ground.Sea.Covers(p.x, p.y);
        }

        /// <summary>Vine stock runs on posts and wires along every row.</summary>
        public static void Vineyard(
            List<Vector2> ring, Buildings.Context ctx, MeshAccumulator mesh)
        {
            if (ring == null || ring.Count < 3) return;
            var (along, _) = Axes(ring);
            Vector3 dir = new Vector3(along.x, 0, along.y);

            Vector2? runStart = null, last = null;
            int row = -1;
            int used = 0;
            foreach (var (at, r) in Grid(ring, rowGap: 2.4f, step: 1.4f))
            {
                if (used >= MaxStocks) break;
                bool clear = Clear(at, ctx, margin: 0.6f);
                // Cells are 1.4 apart, so the 2.1 limit joins neighbours but splits a run where
                // the polygon skipped a cell (2.8 apart).
                bool sameRow = last.HasValue && r == row &&
                               (at - last.Value).magnitude < 2.1f;
                if (!clear || !sameRow) CloseRun();
                // Clearing last makes the next clear cell start a fresh run.
                if (!clear) { last = null; continue; }
                runStart ??= at;
                last = at;
                row = r;
                used++;
            }
            // Draws the run still open when the grid ends or the stock cap stops the loop.
            CloseRun();

            void CloseRun()
            {
                if (runStart == null || last == null) return;
                // Each end is pushed out by 0.7, half the step, so three cells spanning 2.8 give a
                // run 4.2 long with stakes at 0 and 4.
                Vector2 a = runStart.Value - along * 0.7f;
                Vector2 b = last.Value + along * 0.7f;
                float span = (b - a).magnitude;
                Vector2 mid = (a + b) / 2f;
                float ya = ctx.Ground.HeightAt(a.x, a.y);
                float yb = ctx.Ground.HeightAt(b.x, b.y);

                // The vine's length is measured in 3D, so it reaches both end heights on a slope.
                Solid.Box(mesh, Vine,
                          new Vector3(mid.x, (ya + yb) / 2f + 1.05f, mid.y),
                          new Vector3(b.x - a.x, yb - ya, b.y - a.y),
                          0.36f, 0.7f, (new Vector3(b.x - a.x, yb - ya, b.y - a.y)).magnitude);
                for (float u = 0; u <= span; u += 4f)
                {
                    Vector2 p = a + along * u;
                    Solid.Box(mesh, Stake,
                              new Vector3(p.x, ctx.Ground.HeightAt(p.x, p.y) + 0.75f, p.y),
                              Vector3.up, 0.08f, 0.08f, 1.5f, across: dir);
                }
                VineRuns++;
                // Only runStart is cleared; the loop replaces or clears last itself.
                runStart = null;
            }
        }

        /// <summary>Fruit trees at orchard spacing.</summary>
        public static void Orchard(
            List<Vector2> ring, Buildings.Context ctx,
            List<PlantedTree> trees, int cap)
        {
            if (ring == null || ring.Count < 3) return;
            int used = 0;
            foreach (var (at, _) in Grid(ring, rowGap: 6f, step: 5f))
            {
                // Stops at 600 per polygon or when the shared list, counting trees already in it,
                // reaches cap.
                if (used >= MaxStocks || trees.Count >= cap) break;
                if (!Clear(at, ctx, margin: 1.5f)) continue;
                // One roll sets both size and heading: a roll of 0.5 gives scale 0.48 and yaw 180.
                float roll = Buildings.Random(at.x, -at.y)();
                trees.Add(new PlantedTree
                {
                    Position = new Vector3(at.x, ctx.Ground.HeightAt(at.x, at.y), at.y),
                    Scale = 0.42f + roll * 0.12f,
                    Yaw = roll * 360f,
                    Conifer = false,
                });
                used++;
            }
            FruitTrees += used;
        }

        /// <summary>Headstones on a loose grid.</summary>
        public static void Cemetery(
            List<Vector2> ring, Buildings.Context ctx, MeshAccumulator mesh)
        {
            if (ring == null || ring.Count < 3) return;
            var (along, across) = Axes(ring);
            Vector3 a = new Vector3(along.x, 0, along.y);
            Vector3 c = new Vector3(across.x, 0, across.y);

            int done = 0;
            foreach (var (at, _) in Grid(ring, rowGap: 3.2f, step: 1.9f))
            {
                if (done >= MaxHeadstones) break;
                // This cell's draws are taken in a fixed order (skip, colour, cross, height), so
                // moving a call changes which value feeds which choice.
                var rand = Buildings.Random(at.x, -at.y);
                if (rand() < 0.25f) continue;          // graves are not perfectly full
                if (!Clear(at, ctx, margin: 0.5f)) continue;

                float y = ctx.Ground.HeightAt(at.x, at.y);
                Color32 stone = rand() < 0.5f ? Stone : DarkStone;
                Vector3 p = new Vector3(at.x, y, at.y);
                // About one kept cell in eight gets a cross: an upright 1.3 tall with a 0.5 bar at
                // height 1.0.
                if (rand() < 0.12f)
                {
                    Solid.Box(mesh, stone, p + Vector3.up * 0.65f, Vector3.up, 0.12f, 0.12f, 1.3f, across: a);
                    Solid.Box(mesh, stone, p + Vector3.up * 1.0f, a, 0.12f, 0.12f, 0.5f, across: c);
                }
                else
                {
                    // The slab is centred at half its height so its base sits on the ground, and a
                    // low ledger lies 0.3 to one side.
                    float height = 0.75f + rand() * 0.3f;
                    Solid.Box(mesh, stone, p + Vector3.up * (height / 2f), Vector3.up,
                              0.55f, 0.12f, height, across: a);
                    Solid.Box(mesh, stone, p + Vector3.up * 0.06f - c * 0.3f, c,
                              0.7f, 0.12f, 0.5f, across: a);
                }
                done++;
            }
            Headstones += done;
        }

        /// <summary>Pontoon rows out across the water with a few hulls,
        /// kept clear of the road.</summary>
        public static void Marina(List<Vector2> ring, Buildings.Context ctx, MeshAccumulator mesh)
        {
            // Polygons under 200 square units get no marina.
            if (ring == null || ring.Count < 3 || Polygons.Area(ring) < 200f) return;
            float? sea = ctx.Ground.Sea?.Level;

            // Pontoons must not hang off the shore.
            var (along, across) = Axes(ring);
            Vector3 A = new Vector3(along.x, 0, along.y);
            Vector3 C = new Vector3(across.x, 0, across.y);
            // planted counts boats, not pontoons.
            int planted = 0;
            int row = -1;
            Vector2? rowStart = null;
            Vector2? rowEnd = null;
            float y = 0f;

            // Unlike Clear, this ignores ground and accepts sea or any water polygon.
            bool InWater(Vector2 p)
            {
                if (ctx.Ground.Sea != null && ctx.Ground.Sea.Covers(p.x, p.y)) return true;
                foreach (var water in ctx.Water)
                    if (Polygons.Contains(water, p.x, p.y)) return true;
                return false;
            }

            // The pontoon runs 4 longer than its first-to-last cell span, about two past each end,
            // using y as left by the run's last cell.
            void CloseRow()
            {
                if (rowStart == null || rowEnd == null) return;
                Vector2 a = rowStart.Value, b = rowEnd.Value;
                Vector2 mid = (a + b) / 2f;
                Solid.Box(mesh, Pontoon, new Vector3(mid.x, y + 0.35f, mid.y), A,
                          1.8f, 0.3f, (b - a).magnitude + 4f, across: C);
                rowStart = null;
            }

            foreach (var (at, r) in Grid(ring, rowGap: 18f, step: 4.2f))
            {
                // The cap is checked once per cell, and a cell can add two boats, so the total can
                // reach 81.
                if (planted >= 80) break;
                if (!InWater(at)) continue;
                if (ctx.Road.Within(at.x, at.y, 10.5f)) continue;
                // A new grid row, or a gap of skipped cells (land, road or the ring's edge) in
                // this one, closes the pontoon being built, so pontoons never bridge rows or gaps.
                if (r != row || (at - rowEnd.Value).magnitude > 4.3f) { CloseRow(); row = r; }
                // Set only after CloseRow, so a closed pontoon keeps its own run's height.
                y = sea ?? ctx.Ground.HeightAt(at.x, at.y);
                rowStart ??= at;
                rowEnd = at;

                var rand = Buildings.Random(at.x, -at.y);
                // Each side of the pontoon offers a berth, skipped on a low roll or when the hull
                // centre 5 out is not in water.
                foreach (float side in new[] { -1f, 1f })
                {
                    if (rand() < 0.2f) continue;
                    Vector3 hullAt = new Vector3(at.x, y, at.y) + C * side * 5f;
                    if (!InWater(new Vector2(hullAt.x, hullAt.z))) continue;
                    // The bow points back toward the pontoon, so boats lie bow-in.
                    Vector3 bow = -C * side;
                    float length = 6f + rand() * 4f;
                    bool black = rand() < 0.3f;

                    Solid.Box(mesh, black ? HullDark : Hull,
                              hullAt + Vector3.up * 0.3f, bow,
                              2.4f, 0.9f, length - 1.4f, across: A);

                    // The box stops 0.7 short of the full length; l0, l1 and tip close that gap
                    // with a pointed bow 2.4 wide at its base.
                    Vector3 l0 = hullAt + bow * ((length - 1.4f) / 2f) - A * 1.2f;
                    Vector3 l1 = hullAt + bow * ((length - 1.4f) / 2f) + A * 1.2f;
                    Vector3 tip = hullAt + bow * (length / 2f);
                    // Bow top and bottom, each triangle emitted in both windings so it shows from
                    // either side.
                    foreach (float lift in new[] { -0.15f, 0.75f })
                    {
                        Vector3 up = Vector3.up * lift;
                        mesh.Triangle(black ? HullDark : Hull, l0 + up, tip + up, l1 + up);
                        mesh.Triangle(black ? HullDark : Hull, l0 + up, l1 + up, tip + up);
                    }
                    foreach (var (p, q) in new[] { (l0, tip), (tip, l1) })
                    {
                        Vector3 pLo = p + Vector3.down * 0.15f, qLo = q + Vector3.down * 0.15f;
                        Vector3 qHi = q + Vector3.up * 0.75f, pHi = p + Vector3.up * 0.75f;
                        mesh.Quad(black ? HullDark : Hull, pLo, qLo, qHi, pHi);
                        mesh.Quad(black ? HullDark : Hull, pLo, pHi, qHi, qLo);
                    }
                    Solid.Box(mesh, Cabin, hullAt - bow * 0.6f + Vector3.up * 1.15f, bow,
                              1.6f, 0.8f, length * 0.35f, across: A);
                    // The mast is centred half its length above 0.75, so its foot stays at 0.75: a
                    // boat of length 8 gets a 9.6 mast centred at 5.55.
                    if (rand() < 0.33f)
                        Solid.Box(mesh, Mast, hullAt + bow * 0.8f + Vector3.up * (0.75f + length * 0.6f),
                                  Vector3.up, 0.12f, 0.12f, length * 1.2f, across: A);
                    Boats++;
                    planted++;
                }
            }
            // Draws the pontoon still open when the grid ends or the boat cap stops the loop.
            CloseRow();
        }
    }
}
