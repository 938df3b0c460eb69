/*
 * Builds aerial lift geometry along a polyline into a shared MeshAccumulator. It places a steel
 * mast at each sampled point that is on the ground and away from roads, strings two sagging cables
 * between consecutive masts, hangs cabins or chairs according to kind, and adds a station box
 * beyond each end mast. Masts are collected into a supports list first, because the spans,
 * vehicles and stations all read their positions from it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Welrelor.Indoor.Game.World.Scenery
{
    public static class Aerialways
    {
        /// <summary>
        /// Sampling spacing for masts. It also sets the longest span that still gets cables: 180 ×
        /// 2.6 = 468 m.
        /// </summary>
        public const float PylonM = 180f;
        public const float PylonH = 14f;
        /// <summary>
        /// Half the gap between the two cables, measured along each support's across vector.
        /// </summary>
        public const float Spread = 2.2f;
        /// <summary>
        /// Running count of masts placed by every Build call; nothing here resets it.
        /// </summary>
        public static int Masts;

        private static readonly Color32 Steel = new Color32(106, 109, 112, 255);
        private static readonly Color32 Cable = new Color32(44, 46, 48, 255);
        private static readonly Color32 Cabin = new Color32(194, 59, 59, 255);
        private static readonly Color32 Hanger = new Color32(76, 80, 84, 255);
        private static readonly Color32 Station = new Color32(185, 180, 171, 255);
        private static readonly Color32 StationRoof = new Color32(91, 94, 99, 255);

        private struct Support
        {
            public Vector3 Top;
            public Vector3 Across;
        }

        public static void Build(List<Vector2> line, string kind,
            Buildings.Context ctx, MeshAccumulator mesh)
        {
            if (line == null || line.Count < 2) return;
            var supports = new List<Support>();
            foreach (var (at, across) in PowerLines.Sample(line, PylonM))
            {
                // Samples off the ground or within 7.5 m of a road get no mast, which widens the
                // gap between the masts on either side.
                if (!ctx.Ground.Contains(at.x, at.y) || ctx.Road.Within(at.x, at.y, 7.5f)) continue;
                var surface = ctx.Ground.HeightAt(at.x, at.y);
                var acrossV = new Vector3(across.x, 0, across.y);
                var foot = new Vector3(at.x, surface, at.y);
                Solid.Box(mesh, Steel, foot + Vector3.up * (PylonH / 2f),
                    Vector3.up, 0.9f, 0.9f, PylonH, acrossV);
                // The 5 m crossarm lies along the across vector, so it reaches past both cables at
                // ±2.2 m.
                Solid.Box(mesh, Steel, foot + Vector3.up * PylonH, acrossV,
                    0.4f, 0.4f, 5f);
                supports.Add(new Support { Top = foot + Vector3.up * PylonH, Across = acrossV });
                Masts++;
            }
            // Needing two masts here also keeps supports[1] and supports[Count - 2] valid for the
            // stations below.
            if (supports.Count < 2) return;
            for (var i = 0; i + 1 < supports.Count; i++)
            {
                var a = supports[i];
                var b = supports[i + 1];
                var run = new Vector2(b.Top.x - a.Top.x, b.Top.z - a.Top.z).magnitude;
                // A gap over 468 m means samples in between were dropped, so no cable is strung
                // across it.
                if (run > PylonM * 2.6f) continue;
                var sag = run * 0.05f;
                // Adds a parabolic drop of 4·sag·t·(1−t), which is zero at both tops and equals
                // sag at midspan. A 180 m run gives sag 9 m, and at t = 0.25 the drop is 6.75 m.
                Vector3 At(float t, float side)
                {
                    return Vector3.Lerp(a.Top + a.Across * side, b.Top + b.Across * side, t)
                        + Vector3.down * (sag * 4f * t * (1 - t));
                }
                // Each cable is eight straight boxes between points on the sag curve.
                foreach (var side in new[] { -Spread, Spread })
                    for (var s = 0; s < 8; s++)
                    {
                        var from = At(s / 8f, side);
                        var to = At((s + 1f) / 8f, side);
                        Solid.Box(mesh, Cable, (from + to) / 2f, to - from,
                            0.07f, 0.07f, (to - from).magnitude);
                    }
                var along = b.Top - a.Top;
                along.y = 0;
                // Cabins hang at midspan under the −Spread cable on even i only. i also counts
                // spans skipped above.
                if ((kind == "cable_car" || kind == "gondola") && i % 2 == 0)
                {
                    var v = At(0.5f, -Spread);
                    Solid.Box(mesh, Hanger, v + Vector3.down * 0.8f, Vector3.up, 0.08f, 0.08f, 1.6f, a.Across);
                    Solid.Box(mesh, Cabin, v + Vector3.down * 2.6f, along, 1.8f, 2f, 2.6f, a.Across);
                }
                // Chair lifts get chairs at a third and two thirds of each span.
                if (kind == "chair_lift" || kind == "mixed_lift")
                    foreach (var f in new[] { 0.33f, 0.66f })
                    {
                        var v = At(f, -Spread);
                        Solid.Box(mesh, Hanger, v + Vector3.down * 0.65f, Vector3.up, 0.08f, 0.08f, 1.3f, a.Across);
                        Solid.Box(mesh, Cabin, v + Vector3.down * 1.35f, a.Across, 0.5f, 0.12f, 1.5f);
                    }
            }
            // The first mast is paired with the second and the last with the one before, so dir
            // points outward from the line.
            foreach (var (tower, neighbour) in new[] { (supports[0], supports[1]), (supports[supports.Count - 1], supports[supports.Count - 2]) })
            {
                var dir = tower.Top - neighbour.Top;
                dir.y = 0;
                dir.Normalize();
                var at = tower.Top + dir * 9f;
                at.y = ctx.Ground.HeightAt(at.x, at.z);
                // The station sits 9 m beyond the end mast, at ground height there, and is dropped
                // within 12.5 m of a road.
                if (ctx.Road.Within(at.x, at.z, 12.5f)) continue;
                Solid.Box(mesh, Station, at + Vector3.up * 2.5f, dir, 9.4f, 5f, 12f, tower.Across);
                Solid.Box(mesh, StationRoof, at + Vector3.up * 5.25f, dir, 10.4f, 0.5f, 13f, tower.Across);
            }
        }
    }
}
