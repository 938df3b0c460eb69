using System.Collections.Generic;
using UnityEngine;

namespace Welrelor.Indoor.Game.World.Scenery
{
    /// <summary>
    /// The asphalt ribbons — roads, rideable carriageways, the motorways. Each re-samples its
    /// centreline, is left out where it mostly runs along the route (see <see cref="RouteProximity"/>),
    /// and ramps its height towards the route where it comes close so it stays under it.
    /// </summary>
    public static class Ways
    {
        /// <summary>How close to the route a way has to pass before its height is drawn towards it.</summary>
        public const float RampM = 24f;
        /// <summary>
        /// RoadGapM keeps a way tucked under the route surface so it never z-fights with or pokes
        /// through it.
        /// </summary>
        const float RoadGapM = 0.12f;           // any way under the route sits at least this far below it
        const float BaseDy = 0.05f;             // the road's own height above the ground
        const float RedrawReachM = 15f;
        const float NearRouteStepM = 4f;
        const float FarStepM = 8f;

        static readonly Color32 RoadColour = Hex(0x5C626B);
        static readonly Color32 RideableEdge = Hex(0xD8D3BF);
        static readonly Color32 RideableSurface = Hex(0x555960);
        static readonly Color32 HighwayEdge = Hex(0xA9ADB1);
        static readonly Color32 HighwaySurface = Hex(0x30353D);

        /// <summary>
        /// Half a carriageway, by class. A gravel way uses half its tagged <paramref name="width"/>
        /// when it has one, and is narrowed otherwise.
        /// </summary>
        public static float HalfWidth(string cls, string surface, float? width)
        {
            float byClass = cls switch
            {
                "motorway" or "trunk" or "primary" or "motorway_link" or "trunk_link" or "primary_link" => 4.4f,
                "secondary" or "secondary_link" => 3.7f,
                "cycleway" => 2.2f,
                "track" or "service" or "road" => 2.4f,
                _ => 3f
            };
            if (surface != "gravel") return byClass;
            // A tagged gravel width is halved and clamped to 1.1–4 m; an untagged gravel way is
            // narrowed to at most 1.8 m.
            if (width is > 0f) return Mathf.Clamp(width.Value / 2f, 1.1f, 4f);
            return Mathf.Min(byClass, 1.8f);
        }

        public static bool RedrawsRoute(List<Vector2> line, RouteProximity road)
        {
            int covered = 0;
            foreach (var point in line) if (road.Within(point.x, point.y, RedrawReachM)) covered++;
            // More than 55% of the points within 15 m of the route counts as redrawing it; with a
            // 10-point line, 6 points are needed.
            return covered > line.Count * 0.55f;
        }

        /// <summary>The height of a way near the route: its own ground height beyond <see cref="RampM"/>,
        /// within it a blend towards a toe just under the route, and never above that toe.</summary>
        public static float RampY(float terrainY, float dy, float routeY, float distance)
        {
            var plain = terrainY + dy;
            if (distance >= RampM) return plain;
            // The toe shifts with the ribbon's own lift relative to BaseDy, so the edge and
            // surface layers keep their order under the route.
            var toe = routeY + BaseDy - RoadGapM + (dy - BaseDy);
            // Weight is 1 at the route and 0 at RampM; at 12 m it is 0.5, giving halfway between
            // ground and toe.
            var weight = 1f - Mathf.Max(0f, distance) / RampM;
            return Mathf.Min(plain * (1f - weight) + toe * weight, toe);
        }

        /// <summary>Every road a chunk draws: the rideable carriageways, then the other roads (skipping
        /// those already drawn as rideable and those carried on a bridge), then the highways.</summary>
        public static void Draw(MapChunk data, Buildings.Context ctx, ColouredMesh mesh)
        {
            var rideableIds = new HashSet<long>();
            foreach (var way in data.Rideable)
            {
                var line = Line(way, ctx);
                // Ids are recorded only for rideable ways actually drawn, so a skipped one may
                // still be drawn as a road.
                if (line == null || way.Roundabout || RedrawsRoute(line, ctx.Road)) continue;
                // Ids drawn here are skipped among the roads.
                if (way.Id.HasValue) rideableIds.Add(way.Id.Value);
                var half = HalfWidth(way.Class, way.Surface, way.Width);
                Ribbon(line, half, 0.035f, RideableEdge, ctx, mesh);
                // The surface is 0.9 m narrower but no less than 1.2 m, so the edge colour shows
                // as a border on each side.
                Ribbon(line, Mathf.Max(1.2f, half - 0.9f), 0.06f, RideableSurface, ctx, mesh);
            }
            foreach (var way in data.Roads)
            {
                if (way.Roundabout || (way.Id.HasValue && rideableIds.Contains(way.Id.Value))) continue;
                var line = Line(way, ctx);
                // Bridged roads are skipped whatever the tag value; only a non-null result counts.
                if (line == null || SceneryStreamer.Tag(way.Bridge) != null || RedrawsRoute(line, ctx.Road)) continue;
                Ribbon(line, HalfWidth(way.Class, way.Surface, way.Width), BaseDy, RoadColour, ctx, mesh);
            }
            foreach (var way in data.Highways)
            {
                var line = Line(way, ctx);
                if (line == null || way.Roundabout || SceneryStreamer.Tag(way.Bridge) != null || RedrawsRoute(line, ctx.Road)) continue;
                var half = way.Class == "motorway" ? 8.5f : 6.4f;
                Ribbon(line, half, 0.035f, HighwayEdge, ctx, mesh);
                Ribbon(line, half - 0.9f, 0.06f, HighwaySurface, ctx, mesh);
            }
        }

        static List<Vector2> Line(MapWay way, Buildings.Context ctx)
        {
            // Fewer than two usable points gives null, and callers treat null as nothing to draw.
            if (way.Line == null || way.Line.Count < 2) return null;
            var line = new List<Vector2>(way.Line.Count);
            foreach (var point in way.Line)
            {
                if (point == null || point.Length < 2) continue;
                line.Add(ctx.Project(point[0], point[1]));
            }
            return line.Count >= 2 ? line : null;
        }

        /// <summary>
        /// A constant-width ribbon along a world-space centreline at a height <paramref name="dy"/> above the ground.
        /// The centreline is re-sampled every eight metres (four near the route), each sample's normal comes from its
        /// two neighbours, and the height is ramped by <see cref="RampY"/> towards the route within <see cref="RampM"/>;
        /// where it runs very close it is held at least <see cref="RoadGapM"/> under it.
        /// </summary>
        public static void Ribbon(List<Vector2> line, float half, float dy, Color32 colour, Buildings.Context ctx, ColouredMesh mesh)
        {
            var samples = new List<Vector2> { line[0] };
            for (var i = 1; i < line.Count; i++)
            {
                var a = line[i - 1];
                var b = line[i];
                // Segments within 34 m of the route are sampled every 4 m, so the ramp towards the
                // route follows closely.
                var step = ctx.Road.Within(a.x, a.y, 34f) || ctx.Road.Within(b.x, b.y, 34f) ? NearRouteStepM : FarStepM;
                var steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b) / step));
                for (var k = 1; k <= steps; k++) samples.Add(Vector2.Lerp(a, b, (float)k / steps));
            }
            for (var i = 0; i < samples.Count; i++)
            {
                var p = samples[i];
                var tangent = samples[Mathf.Min(samples.Count - 1, i + 1)] - samples[Mathf.Max(0, i - 1)];
                if (tangent.sqrMagnitude < 1e-6f) tangent = Vector2.up;
                tangent.Normalize();
                var normal = new Vector2(-tangent.y, tangent.x);
                var (distance, routeY) = ctx.Road.Nearest(p.x, p.y, RampM);
                var terrainY = ctx.Ground.HeightAt(p.x, p.y);
                var y = RampY(terrainY, dy, routeY, distance);
                // Within 5.9 m the height is held under the route even if the ramp alone left it
                // higher.
                if (distance < 5.9f) y = Mathf.Min(y, routeY + BaseDy - RoadGapM);
                var left = p + normal * half;
                var right = p - normal * half;
                var index = mesh.Vertex(new Vector3(left.x, y, left.y), colour);
                mesh.Vertex(new Vector3(right.x, y, right.y), colour);
                if (i == 0) continue;
                var at = index - 2;
                // The winding matches Path's, so both strips face the same way.
                mesh.Triangle(at, at + 2, at + 1);
                mesh.Triangle(at + 1, at + 2, at + 3);
            }
        }

        static Color32 Hex(uint rgb) => new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
    }
}
