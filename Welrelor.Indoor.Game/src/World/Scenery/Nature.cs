using System.Collections.Generic;
using UnityEngine;

namespace Welrelor.Indoor.Game.World.Scenery
{
    /// <summary>Trees planted one at a time: in woods, in rows, along banks, standing alone.</summary>
    public static class Nature
    {
        /// <summary>Trees keep further off the road than foliage does, as their crowns are wider.</summary>
        private const float RoadKeepOutM = 6.5f;
        private const float SurfaceKeepOutM = 1.5f;
        /// <summary>The share of conifers where the leaf type is not mapped.</summary>
        private const float MixedConifers = 0.3f;

        /// <summary>
        /// Plants one tree at <paramref name="at"/> unless the spot is off the ground, on the road,
        /// on a claimed surface, in water or inside a keep-out circle. <paramref name="leaf"/> is the
        /// mapped leaf type: "needleleaved" (or "n") for a conifer, "broadleaved" (or "b") for a
        /// broadleaf, anything else a mixed stand.
        /// </summary>
        public static bool Single(Vector2 at, string leaf, Buildings.Context ctx, List<(Vector2 At, float Radius)> keepOut,
            List<PlantedTree> trees, System.Random random)
        {
            if (!ctx.Ground.Contains(at.x, at.y) || ctx.Road.Within(at.x, at.y, RoadKeepOutM)
                || ctx.Surfaces.Covers(at.x, at.y, SurfaceKeepOutM)) return false;
            foreach (var water in ctx.Water)
                if (Polygons.Contains(water, at.x, at.y)) return false;
            if (ctx.Ground.Sea != null && ctx.Ground.Sea.Covers(at.x, at.y)) return false;
            foreach (var (centre, radius) in keepOut)
                if ((centre - at).sqrMagnitude < radius * radius) return false;

            // The draws come in a fixed order, so one seed plants the same stand every time.
            double kind = random.NextDouble();
            bool conifer = leaf == "needleleaved" || leaf == "n" ? true
                : leaf == "broadleaved" || leaf == "b" ? false
                : kind < MixedConifers;
            trees.Add(new PlantedTree
            {
                Position = new Vector3(at.x, ctx.Ground.HeightAt(at.x, at.y), at.y),
                Scale = 0.8f + (float)random.NextDouble() * 0.5f,
                Yaw = (float)random.NextDouble() * 360f,
                Conifer = conifer,
            });
            return true;
        }
    }
}
