using System;
using System.Collections.Generic;
using System.Linq;
using Welrelor.Indoor.Game.Route;
using Xunit;

namespace Welrelor.Indoor.Tests.Route
{
    public sealed class SyntheticMapTests
    {
        /// <summary>One chunk of a straight 6 km road heading +z through one biome, with no villages.</summary>
        static Game.World.Scenery.MapChunk Straight(string biome, uint seed)
        {
            var stations = Enumerable.Range(0, 200)
                .Select(k => new SyntheticMap.Station { X = 0, Z = k * 30, Tx = 0, Tz = 1, F = k / 200.0 }).ToList();
            var world = new SyntheticMap.World
            {
                Seed = seed, Type = "flat", LoopKm = 6, N = 1, Villages = new List<SyntheticMap.Village>(),
                Biomes = Enumerable.Repeat(biome, 6).ToList(),
            };
            return SyntheticMap.Chunk(0, world, stations);
        }

        [Fact]
        public void EachBiomeGrowsItsOwnLandAndLotsStandBackFromTheRoad()
        {
            // A seed whose loop has a coast: its beach is 400 m along the road and 60 m deep, 70 m out.
            uint seed = 1;
            while (SyntheticMap.CoastPlan(seed, "flat") == null) seed++;
            var chunk = Straight("heath", seed);

            Assert.Contains(chunk.Land, l => l.Kind == "heath" || l.Kind == "scrub");
            var beach = chunk.Land.Single(l => l.Kind == "beach").Ring.Select(p => p[1] * 111320.0).ToList();
            Assert.True(beach.All(x => x > 0) || beach.All(x => x < 0));
            Assert.Equal(60, beach.Max(Math.Abs) - beach.Min(Math.Abs), 1);
        }
    }
}
