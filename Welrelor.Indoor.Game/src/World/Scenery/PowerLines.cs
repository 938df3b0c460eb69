// The power lines you drive past: transmission pylons or wooden poles plus
// the sagging wires in between, only near the route, with no support put up
// on the road or a paved surface.
using System.Collections.Generic;
using UnityEngine;

namespace Welrelor.Indoor.Game.World.Scenery
{
    public static class PowerLines
    {
        public const float MaxFromRouteM = 320f;
        public static int Supports;

        struct Node { public Vector3 Hang; public Vector2 Normal; }

        public static void Build(List<Vector2> line, string kind, Buildings.Context ctx, MeshAccumulator mesh)
        {
            if (line == null || line.Count < 2) return;
            // Only kind "line" gets pylons; every other kind, including null, gets wooden poles.
            bool minor = kind != "line";                  // "line" = transmission line = pylons; others = poles
            float spacing = minor ? 52f : 150f;           // span lengths
            float h = minor ? 8.5f : 28f;                 // structure height; the wire hangs just under the cross-arms
            // Example: pylons give 28 × 0.78 = 21.84 m, poles 8.5 × 0.92 = 7.82 m, level with the
            // pole cross-arm.
            float hangHeight = h * (minor ? .92f : .78f); // wire height above ground at the supports
            var nodes = new List<Node>();
            foreach (var (p, normal) in Sample(line, spacing))
            {
                // Stations off the chunk or 320 m or more from the route are dropped entirely,
                // leaving a gap the wires will not span.
                if (!ctx.Ground.Contains(p.x, p.y) || ctx.Road.Nearest(p.x, p.y, MaxFromRouteM).distanceM >= MaxFromRouteM) continue;
                float ground = ctx.Ground.HeightAt(p.x, p.y);
                // The hang point is kept even where no support stands, so wires still run over
                // roads and paved ground.
                nodes.Add(new Node { Hang = new Vector3(p.x, ground + hangHeight, p.y), Normal = normal });
                if (ctx.Road.Within(p.x, p.y, 8.5f) || ctx.Surfaces.Covers(p.x, p.y, 2f)) continue;
                if (minor) Pole(mesh, new Vector3(p.x, ground, p.y), normal, h);
                else Pylon(mesh, new Vector3(p.x, ground, p.y), normal, h);
                // A running count across all calls; it is never reset here.
                Supports++;
            }
            Wires(mesh, nodes, minor, spacing);
        }

        /// The wooden pole — shaft plus one cross-arm.
        static void Pole(MeshAccumulator mesh, Vector3 foot, Vector2 normal, float h)
        {
            Solid.Box(mesh, Wood, foot + Vector3.up * h / 2f, Vector3.up, .24f, .24f, h);
            Solid.Box(mesh, Wood, foot + Vector3.up * (h * .92f),
                new Vector3(normal.x, 0f, normal.y), .14f, .12f, 2.1f);
        }

        /// A transmission pylon, all steel: four legs tapering to the masthead,
        /// bracing squares at three levels, two cross-arms and the earth-wire
        /// head above them. `foot` is the terrain point under the tower's axis.
        static void Pylon(MeshAccumulator mesh, Vector3 foot, Vector2 normal, float h)
        {
            var across = new Vector3(normal.x, 0f, normal.y);   // cross-arms
            var along = new Vector3(-normal.y, 0f, normal.x);   // the route
            float baseHalf = 3.2f, topHalf = .9f;
            // A leg's point: given level j (0 at the foot, 1 at the mast) and its
            // sign pair across the tower, taper by level and split into legs.
            Vector3 Leg(float j, float sa, float sb)
            {
                float w = Mathf.Lerp(baseHalf, topHalf, j);
                return foot + across * sa * w + along * sb * w + Vector3.up * h * j;
            }
            foreach (var (sa, sb) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) })
            {
                // Leg(0) is at the foot and Leg(1) at the mast; only the midpoint and length are used.
                var legFoot = Leg(0f, sa, sb); var legHead = Leg(1f, sa, sb);
                Solid.Box(mesh, Steel, (legFoot + legHead) / 2f,
                    legHead - legFoot, .28f, .28f, (legHead - legFoot).magnitude);
            }
            // Bracing: tapered steel squares on all four faces at three levels.
            foreach (float level in new[] { .30f, .55f, .78f })
            {
                float hw = Mathf.Lerp(baseHalf, topHalf, level);
                var c = foot + Vector3.up * h * level;
                foreach (var (horizontal, span) in new[] { (across, along), (along, across) })
                    foreach (float signOffset in new[] { -1f, 1f })
                        Solid.Box(mesh, Steel, c + span * signOffset * hw, horizontal, .16f, .16f, hw * 2f);
            }
            // Cross-arms carrying the phases.
            Solid.Box(mesh, Steel, foot + Vector3.up * h * .78f, across, .35f, .4f, 9.5f);
            Solid.Box(mesh, Steel, foot + Vector3.up * h * .93f, across, .3f, .3f, 5.5f);
            // Earth-wire head above the cross-arms.
            Solid.Box(mesh, Steel, foot + Vector3.up * h * .97f, Vector3.up, .5f, .5f, h * .06f);
        }

        /// Wires between consecutive support nodes: two per span (pole) or
        /// three (pylon), draped y = -depth·4s(1-s).
        static void Wires(MeshAccumulator mesh, List<Node> nodes, bool minor, float spacing)
        {
            float offset = minor ? .9f : 4.2f;            // lateral distance between the wires
            float h = minor ? .022f : .03f;               // sag depth factor (fraction of the span)
            float[] laterals = minor ? new[] { -offset, offset } : new[] { -offset, 0f, offset };
            for (int i = 0; i + 1 < nodes.Count; i++)
            {
                var a = nodes[i]; var b = nodes[i + 1];
                float span = new Vector2(b.Hang.x - a.Hang.x, b.Hang.z - a.Hang.z).magnitude;
                // Example: pylons at 150 m spacing bridge up to 390 m, so one dropped station
                // still gets wire but two do not.
                if (span > spacing * 2.6f) continue;      // a gap in the supports never becomes a wire across nothing
                float depth = span * h;
                foreach (float lateral in laterals)
                {
                    var p0 = a.Hang + new Vector3(a.Normal.x, 0f, a.Normal.y) * lateral;
                    var p1 = b.Hang + new Vector3(b.Normal.x, 0f, b.Normal.y) * lateral;
                    const int Steps = 7;
                    var prev = p0;
                    for (int k = 1; k <= Steps; k++)
                    {
                        float s = k / (float)Steps;
                        // A parabola through both ends, deepest at mid-span: a 150 m pylon span
                        // dips 150 × 0.03 = 4.5 m.
                        var point = Vector3.Lerp(p0, p1, s) - Vector3.up * (depth * 4f * s * (1f - s));
                        Solid.Box(mesh, Wire, (prev + point) / 2f, point - prev, .05f, .05f, (point - prev).magnitude);
                        prev = point;
                    }
                }
            }
        }

        /// Even stations along the polyline, each with its perpendicular:
        /// (point, unit normal) pairs.
        public static List<(Vector2 at, Vector2 normal)> Sample(List<Vector2> line, float spacing)
        {
            var result = new List<(Vector2, Vector2)>();
            float carry = 0f;
            for (int i = 0; i + 1 < line.Count; i++)
            {
                var a = line[i]; var b = line[i + 1];
                float len = (b - a).magnitude;
                if (len < .01f) continue;
                var dir = (b - a) / len;
                var normal = new Vector2(-dir.y, dir.x);
                // carry is the distance into this segment where the next station falls, so spacing
                // stays even across bends.
                for (float t = carry; t < len; t += spacing) result.Add((a + dir * t, normal));
                // Example: spacing 52 on a 30 m segment with carry 0 leaves 22 m into the next
                // one.
                carry = (carry - len) % spacing;
                if (carry < 0) carry += spacing;
            }
            return result;
        }

        static readonly Color32 Steel = new Color32(141, 147, 153, 255), Wood = new Color32(107, 82, 58, 255), Wire = new Color32(86, 91, 98, 255);
    }
}
