using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Welrelor.Indoor.Game.World.Scenery
{
    // Turning one map chunk into the world, continued from SceneryStreamer.cs.
    public partial class SceneryStreamer
    {
        /// <summary>The trees one chunk plants at most: woods, rows, orchards and banks together.</summary>
        const int TreeCap = 12000;
        const float WoodSpacingM = 9f;
        const float TreeRowSpacingM = 8f;
        /// <summary>Foliage is scattered a stretch of route at a time, so the budget is checked between them.</summary>
        const float FoliageStretchM = 250f;
        /// <summary>A crossing this close to a bridge already standing gets no second one.</summary>
        const float BridgeGapM = 12f;
        const uint WoodColour = 0x4F7A3A;

        /// <summary>
        /// What each chunk added to the shared spot lists. A chunk built again, or any chunk once
        /// its own has been released, gives its spots back first, so scenery coming round again on a
        /// loop is not refused as a duplicate of what has gone.
        /// </summary>
        private readonly Dictionary<int, (List<Vector2> Zebras, List<Vector2> Signs, List<Vector2> Rounds, List<Vector3> Bridges)> spotsOf =
            new Dictionary<int, (List<Vector2>, List<Vector2>, List<Vector2>, List<Vector3>)>();

        // Runs the chunk's work a piece at a time, and gives the frame back whenever a piece asks
        // for it or the frame's budget is spent; a chunk released meanwhile is left unfinished.
        IEnumerator Build(MapChunk data, Chunk chunk, int index)
        {
            var watch = Stopwatch.StartNew();
            foreach (bool pause in Work(data, chunk, index))
            {
                if (!pause && watch.ElapsedMilliseconds < FrameBudgetMs) continue;
                yield return null;
                if (chunk.Released) yield break;
                watch.Restart();
            }
        }

        // Each yield is a point where the frame may be given back; true asks for it outright.
        IEnumerable<bool> Work(MapChunk data, Chunk chunk, int index)
        {
            // Water, walls and claimed ground are kept per chunk, so a chunk built again on a loop
            // does not stack its own lines on the last copy.
            var ctx = new Buildings.Context { Project = context.Project, Ground = context.Ground, Road = context.Road };
            var ground = ctx.Ground;
            var random = new System.Random(index * 7919 + 17);
            var spots = ClaimSpots(index);
            var trees = new List<PlantedTree>();
            var keepOut = new List<(Vector2 At, float Radius)>();
            var land = new ColouredMesh();
            var ways = new ColouredMesh();
            MeshAccumulator water = new MeshAccumulator(), rounds = new MeshAccumulator(), details = new MeshAccumulator(),
                structures = new MeshAccumulator(), landmarks = new MeshAccumulator();
            var blocks = new Dictionary<(int, int), (MeshAccumulator Body, MeshAccumulator Facades)>();
            float fromM = index * path.Length / chunkCount, toM = (index + 1) * path.Length / chunkCount;

            Stage = "Filling the lakes and the sea";
            foreach (var w in data.Water)
            {
                var ring = Ring(w.Ring);
                if (ring == null) continue;
                ctx.Water.Add(ring);
                MiniMapShapes?.AddWater(ring);
                // The surface lies at the lowest ground on its shore, so it never floats over a bank.
                float low = float.MaxValue;
                foreach (var p in ring) low = Mathf.Min(low, ground.HeightAt(p.x, p.y));
                Buildings.FlatTop(water, Waterways.WaterColour, ring, low + 0.05f);
                Count("lakes", 1);
            }
            var zones = new Shore.Zones();
            foreach (var m in data.Marinas)
            {
                var ring = Ring(m.Ring);
                if (ring == null) continue;
                ctx.Water.Add(ring);
                zones.Marinas.Add(ring);
                MiniMapShapes?.AddWater(ring);
            }
            var lands = new List<(List<Vector2> Ring, MapLand Land)>();
            foreach (var l in data.Land)
            {
                var ring = Ring(l.Ring);
                if (ring == null) continue;
                lands.Add((ring, l));
                var material = Shore.MaterialOf(l.Kind, l.Surface);
                if (material != null) zones.Materials.Add((ring, material));
            }
            Coast(data);
            foreach (var c in data.Coastlines) Shore.Build(Line(c.Line), ground.Sea, ctx, zones, land, details);
            Count("coastlines", data.Coastlines.Count);
            yield return false;

            // Every way claims its ground before anything is built, so no house stands on a lane.
            Stage = "Laying the roads";
            Ways.Draw(data, ctx, ways);
            foreach (var (way, highway, ridden) in AllWays(data))
            {
                var line = Line(way.Line);
                if (line == null) continue;
                float half = highway ? (way.Class == "motorway" ? 8.5f : 6.4f) : Ways.HalfWidth(way.Class, way.Surface, way.Width);
                ctx.Surfaces.AddLine(line, half);
                var bridge = Tag(way.Bridge);
                MiniMapShapes?.AddRoad(line, bridge != null);
                if (!way.Roundabout) Count("roads", 1);
                if (bridge != null && !Bridged(line[line.Count / 2], Bridges.BayM))
                {
                    var deck = Bridges.Tagged(line, bridge, half, ridden, ctx, structures);
                    if (deck != null) { bridgeSpots.AddRange(deck); spots.Bridges.AddRange(deck); Count("bridges", 1); }
                }
                var tunnel = Tag(way.Tunnel);
                if (tunnel != null) { Tunnels.Build(line, tunnel, half, ridden, ctx, structures); Count("tunnels", 1); }
            }
            foreach (var r in data.Rails)
                if (Line(r.Line) is { } line) { Waterways.Rail(line, ctx, ways); ctx.Surfaces.AddLine(line, 1.7f); Count("railways", 1); }
            foreach (var p in data.Paths)
                if (Line(p.Line) is { } line) { Waterways.Path(line, p.Class, ctx, ways); ctx.Surfaces.AddLine(line, Waterways.PathHalfWidth(p.Class)); Count("paths", 1); }
            foreach (var a in data.Aeroways)
                if (Line(a.Line) is { } line) { Airfields.Runway(line, a, ctx, ways); ctx.Surfaces.AddLine(line, Airfields.Width(a) / 2f); Count("runways", 1); }
            foreach (var p in data.Pistes)
                if (Line(p.Line) is { } line) { Airfields.Piste(line, ctx, ways); Count("pistes", 1); }
            foreach (var p in data.Platforms)
                if (Line(p.Line) is { } line) { Airfields.Platform(line, ctx, details); ctx.Surfaces.AddLine(line, Airfields.PlatformHalfW); Count("platforms", 1); }
            foreach (var r in data.Roundabouts) if (Roundabout(r, data, ctx, rounds, spots.Rounds)) Count("roundabouts", 1);
            yield return false;

            Stage = "Following the rivers";
            foreach (var r in data.Rivers)
            {
                var line = Line(r.Line);
                if (line == null) continue;
                float half = Waterways.RiverWidth(r.Waterway, r.Width ?? 0f) / 2f;
                // The channel is cut into the ground and the water stands half a metre under its banks.
                float depth = TerrainField.ChannelDepth(half);
                ground.AddCarve(line, half, depth, spareRoad: true);
                Waterways.River(line, half, ground, water, ctx, trees, random, Mathf.Max(0f, depth - 0.5f));
                ctx.Surfaces.AddLine(line, half);
                // Where the route crosses the river it gets a bridge of its own.
                for (int i = 0; i + 1 < line.Count; i++)
                    foreach (float along in ctx.Road.Crossings(line[i], line[i + 1]))
                    {
                        var at = path.PointAt(along);
                        if (Bridged(new Vector2(at.x, at.z), BridgeGapM)) continue;
                        Bridges.Build(path, along, half * 2f + BridgeGapM, structures, ground);
                        bridgeSpots.Add(at);
                        spots.Bridges.Add(at);
                        Count("bridges", 1);
                    }
                Count("rivers", 1);
            }
            yield return false;

            // Walls and dams claim their line as they go, so they come before the buildings.
            Stage = "Putting up walls and fences";
            foreach (var b in data.Barriers)
                if (Line(b.Line) is { } line) { Barriers.Place(line, b.Kind, ctx, details); Count("barriers", 1); }
            yield return false;

            Stage = "Raising the buildings";
            int raised = 0;
            foreach (var b in Concat(data.Buildings, data.ObjectBatches))
            {
                if (b.Centre == null || b.Centre.Length < 2) continue;
                var at = ctx.Project(b.Centre[0], b.Centre[1]);
                // Buildings are gathered per block, so each block is one mesh culled on its own.
                var key = (Mathf.FloorToInt(at.x / StructureCellM), Mathf.FloorToInt(at.y / StructureCellM));
                if (!blocks.TryGetValue(key, out var block)) blocks[key] = block = (new MeshAccumulator(), new MeshAccumulator());
                ctx.Facades = block.Facades;
                if (Buildings.Extrude(b, ctx, block.Body, out var footing))
                {
                    KeepOut(footing.Ring, keepOut);
                    MiniMapShapes?.AddBuilding(footing.Ring);
                    Count("buildings", 1);
                }
                yield return ++raised % BuildingsPerFrame == 0;
            }
            // Landmarks keep their openings in their own mesh.
            ctx.Facades = null;
            foreach (var (list, place, label) in new (List<MapBuilding>, System.Func<MapBuilding, Buildings.Context, MeshAccumulator, bool>, string)[]
            {
                (data.Churches, Landmarks.Church, "churches"), (data.Castles, Landmarks.Castle, "castles"),
                (data.Farms, Landmarks.Farm, "farm buildings"), (data.GasStations, Forecourts.GasStation, "fuel stations"),
            })
                foreach (var b in list)
                {
                    if (!place(b, ctx, landmarks)) continue;
                    var ring = Buildings.FootprintRing(b, ctx);
                    KeepOut(ring, keepOut);
                    MiniMapShapes?.AddBuilding(ring);
                    Count(label, 1);
                    yield return false;
                }
            foreach (var c in data.Courts) if (Courts.Place(c, ctx, details)) Count("courts", 1);
            yield return false;

            Stage = "Furnishing the streets";
            foreach (var p in data.Props)
                if (p.Centre != null && p.Centre.Length >= 2 && Props.Place(p.Kind, ctx.Project(p.Centre[0], p.Centre[1]), ctx, details)) Count("props", 1);
            foreach (var s in data.BusStops)
                if (s.Centre != null && s.Centre.Length >= 2 && Props.BusStop(ctx.Project(s.Centre[0], s.Centre[1]), ctx, details)) Count("bus stops", 1);
            foreach (var s in data.Signals)
            {
                if (s.Centre == null || s.Centre.Length < 2) continue;
                int had = zebraSpots.Count;
                Signals.Place(ctx.Project(s.Centre[0], s.Centre[1]), s.Kind, s.Crossing, ctx, details, zebraSpots);
                spots.Zebras.AddRange(zebraSpots.GetRange(had, zebraSpots.Count - had));
                Count("signals", 1);
            }
            foreach (var p in data.Places)
            {
                int had = signSpots.Count;
                var sign = p.Kind == "mountain_pass"
                    ? PlaceSigns.Pass(p, ctx, SignFont, chunk.Root.transform, details)
                    : PlaceSigns.Build(p, ctx, SignFont, chunk.Root.transform, signSpots, details);
                spots.Signs.AddRange(signSpots.GetRange(had, signSpots.Count - had));
                if (sign != null) Count("place signs", 1);
            }
            var urban = lands.FindAll(l => Sidewalks.IsUrban(l.Land.Kind)).ConvertAll(l => l.Ring);
            foreach (var run in Sidewalks.Runs(path, fromM, toM, urban))
            {
                Sidewalks.Build(run.Samples, run.TaperStart, run.TaperEnd, details);
                Count("sidewalks", 1);
            }
            yield return false;

            Stage = "Stringing the lines";
            foreach (var p in data.PowerLines)
                if (Line(p.Line) is { } line) { PowerLines.Build(line, p.Kind, ctx, structures); Count("power lines", 1); }
            foreach (var a in data.Aerialways)
                if (Line(a.Line) is { } line) { Aerialways.Build(line, a.Kind, ctx, structures); Count("aerialways", 1); }
            foreach (var c in data.Cliffs)
                if (Line(c.Line) is { } line) { Cliffs.Build(line, ctx, structures); Count("cliffs", 1); }
            foreach (var p in data.Piers)
                if (Line(p.Line) is { } line) { Forecourts.Pier(line, ctx, details); Count("piers", 1); }
            foreach (var m in zones.Marinas) { Fields.Marina(m, ctx, details); Count("marinas", 1); }
            yield return false;

            Stage = "Laying out the land";
            foreach (var (ring, l) in lands)
            {
                if (!Land.Patch(ring, l.Kind, ground, land, random)) continue;
                MiniMapShapes?.AddLand(ring, Land.Colours[l.Kind]);
                Count("land patches", 1);
                if (l.Kind == "vineyard") Fields.Vineyard(ring, ctx, details);
                else if (l.Kind == "orchard") Fields.Orchard(ring, ctx, trees, TreeCap);
                else if (l.Kind == "cemetery") Fields.Cemetery(ring, ctx, details);
                yield return false;
            }

            Stage = "Placing trees";
            foreach (var t in data.Trees)
            {
                if (t == null || t.Count < 2 || trees.Count >= TreeCap) continue;
                var leaf = t.Count > 2 && t[2].Type == JTokenType.String ? (string)t[2] : null;
                Nature.Single(ctx.Project((double)t[0], (double)t[1]), leaf, ctx, keepOut, trees, random);
            }
            foreach (var row in data.TreeRows)
                if (Line(row.Line) is { } line)
                    foreach (var p in Shore.Resample(line, TreeRowSpacingM))
                        if (trees.Count < TreeCap) Nature.Single(p, "broadleaved", ctx, keepOut, trees, random);
            int woods = 0;
            foreach (var w in data.Woods)
            {
                var ring = Ring(w.Ring);
                if (ring == null) continue;
                MiniMapShapes?.AddLand(ring, WoodColour);
                Wood(ring, w.Leaf, ctx, keepOut, trees, random);
                Count("woods", 1);
                yield return ++woods % WoodsPerFrame == 0;
            }

            Stage = "Growing the verges";
            for (float m = fromM; m < toM; m += FoliageStretchM)
            {
                Foliage.Scatter(path, m, Mathf.Min(toM, m + FoliageStretchM), ctx, keepOut, chunk.Foliage);
                yield return false;
            }

            // Everything is put in place at once, so a chunk never shows half built.
            Ground(chunk, land.Build($"Land {index}"), landMaterial);
            Ground(chunk, ways.Build($"Ways {index}"), wayMaterial);
            foreach (var block in blocks)
            {
                Keep(chunk.Casters, Emit(chunk, block.Value.Body, $"Buildings {block.Key.Item1},{block.Key.Item2}"));
                Keep(chunk.Facades, Emit(chunk, block.Value.Facades, $"Facades {block.Key.Item1},{block.Key.Item2}"));
            }
            Keep(chunk.Far, Emit(chunk, landmarks, $"Landmarks {index}"));
            Keep(chunk.Far, Emit(chunk, structures, $"Structures {index}"));
            Keep(chunk.Details, Emit(chunk, details, $"Details {index}"));
            Emit(chunk, water, $"Water {index}");
            Emit(chunk, rounds, $"Roundabouts {index}");
            Batch(trees, false, broadleafMeshes.Length, chunk.Broadleaf);
            Batch(trees, true, coniferMeshes.Length, chunk.Conifer);
            TreeCount += trees.Count;
            Count("trees", trees.Count);
            foreach (var b in chunk.Foliage) Count("plants", b.Matrices.Length);
            chunk.Tags = ObjectTags.From(data, ctx.Project, (x, z) => ground.HeightAt(x, z));
            doneChunks.Add(index);
            BuiltChunks = doneChunks.Count;
        }

        static IEnumerable<(MapWay Way, bool Highway, bool Ridden)> AllWays(MapChunk data)
        {
            foreach (var w in data.Rideable) yield return (w, false, true);
            foreach (var w in data.Roads) yield return (w, false, false);
            foreach (var w in data.Highways) yield return (w, true, false);
        }

        static IEnumerable<MapBuilding> Concat(List<MapBuilding> a, List<MapBuilding> b)
        {
            foreach (var x in a) yield return x;
            foreach (var x in b) yield return x;
        }

        // The circulatory lane where no chunk has built this one yet, its width from its own way
        // and a mouth wherever another way meets it.
        bool Roundabout(MapRoundabout r, MapChunk data, Buildings.Context ctx, MeshAccumulator mesh, List<Vector2> mine)
        {
            if (r.Centre == null || r.Centre.Length < 2 || r.Radius <= 0f) return false;
            var centre = ctx.Project(r.Centre[0], r.Centre[1]);
            if (!ctx.Ground.Contains(centre.x, centre.y)
                || roundaboutSpots.Exists(s => (s - centre).sqrMagnitude < r.Radius * r.Radius)) return false;
            float halfWidth = Roundabouts.HalfWidthFor(null);
            var mouths = new List<(float arrive, float halfWidth)>();
            foreach (var (way, _, _) in AllWays(data))
            {
                if (way.Roundabout) { if (way.Id == r.Id) halfWidth = Roundabouts.HalfWidthFor(way.Class); continue; }
                Roundabouts.Mouths(Line(way.Line), centre, r.Radius, Roundabouts.HalfWidthFor(way.Class), mouths);
            }
            // On the route it lies at the road's height, elsewhere just over the ground.
            var (distance, roadY) = ctx.Road.Nearest(centre.x, centre.y, r.Radius + 10f);
            float y = distance < r.Radius + 10f ? roadY + 0.02f : ctx.Ground.HeightAt(centre.x, centre.y) + 0.05f;
            Roundabouts.Build(centre, r.Radius, Line(r.Ring), halfWidth, y, mouths, mesh);
            roundaboutSpots.Add(centre);
            mine.Add(centre);
            return true;
        }

        // A wood planted on a jittered grid, as far as the chunk's tree budget goes.
        static void Wood(List<Vector2> ring, string leaf, Buildings.Context ctx, List<(Vector2 At, float Radius)> keepOut,
            List<PlantedTree> trees, System.Random random)
        {
            var min = ring[0];
            var max = ring[0];
            foreach (var p in ring) { min = Vector2.Min(min, p); max = Vector2.Max(max, p); }
            for (float x = min.x + WoodSpacingM / 2f; x < max.x; x += WoodSpacingM)
                for (float z = min.y + WoodSpacingM / 2f; z < max.y; z += WoodSpacingM)
                {
                    if (trees.Count >= TreeCap) return;
                    var p = new Vector2(x + ((float)random.NextDouble() - 0.5f) * WoodSpacingM * 0.8f,
                        z + ((float)random.NextDouble() - 0.5f) * WoodSpacingM * 0.8f);
                    if (Polygons.Contains(ring, p.x, p.y)) Nature.Single(p, leaf, ctx, keepOut, trees, random);
                }
        }

        // A placed footprint as a circle trees and plants keep out of.
        static void KeepOut(List<Vector2> ring, List<(Vector2 At, float Radius)> keepOut)
        {
            if (ring == null || ring.Count == 0) return;
            var centre = Vector2.zero;
            foreach (var p in ring) centre += p;
            centre /= ring.Count;
            float radius = 0f;
            foreach (var p in ring) radius = Mathf.Max(radius, (p - centre).magnitude);
            keepOut.Add((centre, radius));
        }

        bool Bridged(Vector2 at, float within) =>
            bridgeSpots.Exists(s => (new Vector2(s.x, s.z) - at).sqrMagnitude < within * within);

        // Gives back the spots of this chunk's last build and of every chunk no longer loaded.
        (List<Vector2> Zebras, List<Vector2> Signs, List<Vector2> Rounds, List<Vector3> Bridges) ClaimSpots(int index)
        {
            foreach (int i in new List<int>(spotsOf.Keys))
            {
                if (i != index && chunks.ContainsKey(i)) continue;
                var old = spotsOf[i];
                foreach (var s in old.Zebras) zebraSpots.Remove(s);
                foreach (var s in old.Signs) signSpots.Remove(s);
                foreach (var s in old.Rounds) roundaboutSpots.Remove(s);
                foreach (var s in old.Bridges) bridgeSpots.Remove(s);
                spotsOf.Remove(i);
            }
            return spotsOf[index] = (new List<Vector2>(), new List<Vector2>(), new List<Vector2>(), new List<Vector3>());
        }

        // Ground-level meshes (land, ways) cut into cells that cull on their own, in their material or
        // in the vertex colour one when that is missing.
        void Ground(Chunk chunk, Mesh whole, Material material)
        {
            if (whole == null) return;
            foreach (var part in ColouredMesh.SplitByCell(whole, LandCellM))
                if (Emit(chunk, part, material != null ? material : VertexColourMaterial) == null) Destroy(part);
            Destroy(whole);
        }

        static void Keep(List<MeshRenderer> into, MeshRenderer renderer)
        {
            if (renderer != null) into.Add(renderer);
        }
    }
}
