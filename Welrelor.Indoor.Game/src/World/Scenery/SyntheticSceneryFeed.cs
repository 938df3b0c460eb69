/*
 * Serves map chunks for a route, generated procedurally from the route's seed and type. The
 * constructor sizes the world from the path length and samples the loop road into a point grid.
 * ChunkAsync builds each chunk once, from the world and a set of path stations, caches it and
 * returns an already completed task.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Welrelor.Indoor.Game.Route;

namespace Welrelor.Indoor.Game.World.Scenery
{
    public sealed class SyntheticSceneryFeed : ISceneryFeed
    {
        private readonly RoutePath path;
        private readonly SyntheticMap.World world;
        private readonly Dictionary<int, MapChunk> cache = new Dictionary<int, MapChunk>();

        public SyntheticSceneryFeed(RouteData route)
        {
            path = new RoutePath(route);
            var km = path.Length / 1000.0;
            world = new SyntheticMap.World
            {
                Seed = route.SynthSeed,
                Type = route.SynthType ?? "mixed",
                LoopKm = km,
                N = SyntheticMap.ChunkCount(km),
                Villages = SyntheticMap.VillagePlan(route.SynthSeed, km),
                Biomes = SyntheticMap.BiomePlan(route.SynthSeed, 6),
                LoopRoad = new SyntheticMap.PointGrid(),
            };
            // At least 64 points, otherwise one per 40 m of path.
            var steps = Mathf.Max(64, Mathf.RoundToInt(path.Length / 40f));
            for (var i = 0; i < steps; i++)
            {
                var p = path.PointAt(i / (float)steps * path.Length);
                // z is negated here and in Stations, so the map's z has the opposite sign to the
                // path's.
                world.LoopRoad.Add(p.x, -p.z);
            }
        }

        public Task<int> ChunkCountAsync() => Task.FromResult(world.N);

        public Task<MapChunk> ChunkAsync(int i)
        {
            if (!cache.TryGetValue(i, out var chunk)) cache[i] = chunk = SyntheticMap.Chunk(i, world, Stations(i));
            return Task.FromResult(chunk);
        }

        /// <summary>
        /// Chunk i covers the fraction i/N to (i+1)/N of the loop, with at least 8 stations about
        /// 30 m apart. Pads on each side extend about 500 m beyond, capped at the inside count.
        /// Example: a 1200 m span gives 40 stations and 17 pads per side, 75 in all.
        /// </summary>
        private List<SyntheticMap.Station> Stations(int i)
        {
            var from = i / (double)world.N;
            var to = (i + 1) / (double)world.N;
            var span = (to - from) * path.Length;
            var inside = Mathf.Max(8, (int)Math.Round(span / 30d));
            var pads = Math.Min(inside, (int)Math.Round(500d / Math.Max(1d, span / inside)));

            var list = new List<SyntheticMap.Station>();
            for (var k = -pads; k <= inside + pads; k++)
            {
                // The double modulo wraps negative and past-the-end fractions into 0 to 1, so pads
                // continue across the loop's start.
                var u = ((from + (double)k / inside * (to - from)) % 1d + 1d) % 1d;
                var d = (float)(u * path.Length);
                var p = path.PointAt(d);
                var tan = path.TangentAt(d);
                var horiz = Mathf.Sqrt(tan.x * tan.x + tan.z * tan.z);
                // A vertical or zero tangent would give a zero divisor, so it is replaced by 1.
                if (horiz <= 0f) horiz = 1f;
                list.Add(new SyntheticMap.Station
                {
                    X = p.x,
                    Z = -p.z,
                    Tx = tan.x / horiz,
                    Tz = -tan.z / horiz,
                    F = u,
                    Pad = k < 0 || k > inside,
                });
            }
            return list;
        }
    }
}
