/*
 * Builds a roundabout's geometry into a MeshAccumulator. Profile turns the mapped ring points into
 * a smoothed radius-by-angle function, and Build uses it for concentric bands of asphalt, kerb and
 * lane line, then either a painted centre disc or an apron, kerb and grassed island, and finally
 * give-way teeth and splitter islands at each road mouth. Mouths supplies those mouth angles by
 * intersecting road polylines with a circle, and HalfWidthFor sizes roads by class. Every face
 * passes through Up or UpTriangle so its winding follows one rule, and Built counts completed
 * Build calls.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Welrelor.Indoor.Game.World.Scenery
{
    /// Roundabouts out of OSM: the circulatory lane, kerbs, central island
    /// and the give-way markings where roads join.
    public static class Roundabouts
    {
        /// <summary>
        /// Each of the 48 angular bins spans 7.5 degrees.
        /// </summary>
        private const int Bins = 48;
        /// Number of roundabouts built so far.
        public static int Built;

        private static readonly Color32 Asphalt = new(46, 46, 51, 255);
        /// <summary>
        /// Kerb colour is also reused for the splitter islands.
        /// </summary>
        private static readonly Color32 Kerb = Hex(0xD8D3BF);
        private static readonly Color32 Island = Hex(0x769747);
        private static readonly Color32 Line = Hex(0xECEAE2);
        private static readonly Color32 Apron = Hex(0x9C8378);

        public static System.Func<float, float> Profile(List<Vector2> ring, Vector2 centre, float mean)
        {
            // With too few points, or a non-positive mean, the profile degenerates to a constant
            // radius.
            if (ring == null || ring.Count < 6 || mean <= 0)
                return _ => mean;
            var sum = new float[Bins];
            var count = new int[Bins];
            foreach (var point in ring)
            {
                var rr = (point - centre).magnitude;
                // Points within 0.5 of the centre are dropped because their angle is unstable.
                if (rr <= 0.5f) continue;
                // Atan2 gives (-π, π], which is wrapped to [0, 2π). The Min guards the index if
                // the angle lands at exactly 2π. For example, π/2 maps to bin 12.
                var a = Mathf.Repeat(Mathf.Atan2(point.y - centre.y, point.x - centre.x), Mathf.PI * 2);
                var i = Mathf.Min(Bins - 1, (int)(a / (Mathf.PI * 2) * Bins));
                sum[i] += rr;
                count[i]++;
            }
            var occupied = 0; foreach (var c in count) if (c > 0) occupied++;
            // Fewer than six occupied bins give no usable shape, so the constant mean is returned.
            // With at least six, the neighbour searches below always find a filled bin.
            if (occupied < 6) return _ => mean;
            var raw = new float[Bins];
            for (var i = 0; i < Bins; i++)
            {
                if (count[i] > 0) { raw[i] = sum[i] / count[i]; continue; }
                // An empty bin blends the nearest filled bins on each side, wrapping round. If the
                // previous filled bin is 1 step back and the next is 2 ahead, then lookPrev = 0
                // and lookNext = 1, so towardNext = 1/3: two thirds of the previous bin and one
                // third of the next.
                int previous = i, next = i, lookPrev = 0, lookNext = 0;
                do { previous = (previous - 1 + Bins) % Bins; if (count[previous] != 0) break; } while (++lookPrev < Bins);
                do { next = (next + 1) % Bins; if (count[next] != 0) break; } while (++lookNext < Bins);
                var towardNext = (lookPrev + 1f) / (lookPrev + lookNext + 2f);
                raw[i] = (sum[previous] / count[previous]) * (1 - towardNext) + (sum[next] / count[next]) * towardNext;
            }
            var smooth = new float[Bins];
            for (var i = 0; i < Bins; i++)
                smooth[i] = Mathf.Clamp((raw[(i - 1 + Bins) % Bins] + raw[i] * 2 + raw[(i + 1) % Bins]) / 4, mean * 0.72f, mean * 1.35f);
            return angle =>
            {
                // The sampler interpolates linearly between adjacent bins, so an angle a third of
                // the way into bin 47 takes two thirds of bin 47 and one third of bin 0.
                var position = Mathf.Repeat(angle, Mathf.PI * 2) / (Mathf.PI * 2) * Bins;
                var i = (int)position % Bins;
                var f = position - Mathf.Floor(position);
                return smooth[i] * (1 - f) + smooth[(i + 1) % Bins] * f;
            };
        }

        public static void Build(Vector2 centre, float radius, List<Vector2> ring, float halfWidth, float surfaceY, List<(float arrive, float halfWidth)> mouths, MeshAccumulator mesh)
        {
            // The nominal radius serves as both the fallback radius and the clamp reference.
            var rAt = Profile(ring, centre, radius);
            var inner = Mathf.Max(1.2f, radius - halfWidth);
            // Segment count is radius × 8 within 64–128, so a radius of 10 gives 80 segments.
            var segments = Mathf.Clamp(Mathf.CeilToInt(radius * 8), 64, 128);

            bool AtMouth(float angle, float offset)
            {
                foreach (var (a, mw) in mouths)
                {
                    // Half the angular gap for a mouth is asin((width + 0.9) / distance), capped
                    // at asin(0.92), plus 0.035 rad. For width 3 at distance 13.72, that is about
                    // 0.288 + 0.035 ≈ 0.32 rad, roughly 18.5°.
                    var extent = Mathf.Asin(Mathf.Min(0.92f, (mw + 0.9f) / Mathf.Max(1f, radius + offset))) + 0.035f;
                    // DeltaAngle works in degrees and handles wrap-around, so the comparison is
                    // converted back to radians.
                    if (Mathf.Abs(Mathf.DeltaAngle(angle * Mathf.Rad2Deg, a * Mathf.Rad2Deg)) * Mathf.Deg2Rad < extent) return true;
                }
                return false;
            }

            // Ring draws a band whose edges sit at rIn and rOut relative to the profile radius at
            // each angle, so bands follow the mapped shape.
            void Ring(float rIn, float rOut, Color32 colour, float y, bool skipMouths = false)
            {
                for (var s = 0; s < segments; s++)
                {
                    var a0 = s * Mathf.PI * 2 / segments;
                    var a1 = (s + 1) * Mathf.PI * 2 / segments;
                    if (skipMouths && AtMouth((a0 + a1) / 2, rOut)) continue;
                    // The floors keep the inner edge at least 0.4 from the centre and each band at
                    // least 0.05 wide, so quads cannot fold over.
                    var inner0 = Mathf.Max(0.4f, rAt(a0) + rIn);
                    var outer0 = Mathf.Max(inner0 + 0.05f, rAt(a0) + rOut);
                    var inner1 = Mathf.Max(0.4f, rAt(a1) + rIn);
                    var outer1 = Mathf.Max(inner1 + 0.05f, rAt(a1) + rOut);
                    var p0 = Point(a0, inner0);
                    var p1 = Point(a0, outer0);
                    var q1 = Point(a1, outer1);
                    var q0 = Point(a1, inner1);
                    Up(mesh, colour, p0, q0, q1, p1);
                }

                Vector3 Point(float a, float r) => new(centre.x + Mathf.Cos(a) * r, y, centre.y + Mathf.Sin(a) * r);
            }

            void Disc(float offset, Color32 colour, float y)
            {
                var hub = new Vector3(centre.x, y, centre.y);
                for (var s = 0; s < segments; s++)
                {
                    var a0 = s * Mathf.PI * 2 / segments;
                    var a1 = (s + 1) * Mathf.PI * 2 / segments;
                    UpTriangle(mesh, colour, hub, Rim(a0), Rim(a1));
                }

                Vector3 Rim(float a)
                {
                    var r = Mathf.Max(0.4f, rAt(a) + offset);
                    return new Vector3(centre.x + Mathf.Cos(a) * r, y, centre.y + Mathf.Sin(a) * r);
                }
            }

            // Asphalt is centred on the profile, with the kerb outside it and a thin line just
            // inside the outer edge. The kerb and line are gapped at mouths, and each layer sits a
            // few millimetres higher to avoid z-fighting.
            Ring(-halfWidth, halfWidth, Asphalt, surfaceY);
            Ring(halfWidth, halfWidth + 0.72f, Kerb, surfaceY + 0.03f, skipMouths: true);
            Ring(halfWidth - 0.34f, halfWidth - 0.16f, Line, surfaceY + 0.02f, skipMouths: true);

            // Below radius 6.5, only a painted disc covers the middle. Larger roundabouts get a
            // raised apron, an inner kerb and a grassed island, stacked progressively higher.
            if (radius < 6.5f)
            {
                Disc(-halfWidth + 0.15f, Line, surfaceY + 0.012f);
            }
            else
            {
                // Apron width is (inner − 0.9) × 0.34, kept within 0.7–2. Radius 12 with
                // half-width 3 gives inner 9, so 2.75 becomes 2.
                var apronWidth = Mathf.Min(2f, Mathf.Max(0.7f, (inner - 0.9f) * 0.34f));
                Ring(-halfWidth - apronWidth, -halfWidth, Apron, surfaceY + 0.05f);
                Ring(-halfWidth - apronWidth - 0.5f, -halfWidth - apronWidth, Kerb, surfaceY + 0.075f);
                Disc(-halfWidth - apronWidth - 0.5f, Island, surfaceY + 0.14f);
            }

            // Mouths within 12° of one already kept are discarded, keeping the first. This merges
            // duplicates such as the two roots from a tangent crossing.
            var drawn = new List<(float arrive, float halfWidth)>();
            foreach (var mouth in mouths)
                if (!drawn.Exists(e => Mathf.Abs(Mathf.DeltaAngle(e.arrive * Mathf.Rad2Deg, mouth.arrive * Mathf.Rad2Deg)) < 12))
                    drawn.Add(mouth);
            foreach (var (arriveAngle, mouthWidth) in drawn)
            {
                var direction = new Vector2(Mathf.Cos(arriveAngle), Mathf.Sin(arriveAngle));
                var roadRadius = rAt(arriveAngle) + halfWidth;
                // The teeth sit 1.1 beyond the outer asphalt edge at that angle.
                GiveWayTeeth(mesh, centre + direction * (roadRadius + 1.1f), direction, mouthWidth, surfaceY + 0.022f);
                if (radius >= 6.5f)
                    SplitterIsland(mesh, centre + direction * roadRadius, direction, mouthWidth, surfaceY);
            }

            Built++;
        }

        private static void GiveWayTeeth(MeshAccumulator mesh, Vector2 at, Vector2 outward, float roadHalf, float y)
        {
            Vector3 P(Vector2 v) => new(v.x, y, v.y);
            var lateral = new Vector2(-outward.y, outward.x);
            // For road half-width 3: span 5.6, six teeth, each about 0.93 wide.
            var span = Mathf.Max(1.2f, roadHalf * 2 - 0.4f);
            var count = Mathf.Max(2, Mathf.FloorToInt(span / 0.84f));
            var teethWidth = span / count;
            for (var i = 0; i < count; i++)
            {
                var centre = at + lateral * (-span / 2 + teethWidth * (i + 0.5f));
                // Each tooth has a 0.5-wide base across the road and its apex 0.55 toward the
                // roundabout.
                UpTriangle(mesh, Line, P(centre + lateral * 0.5f / 2), P(centre - lateral * 0.5f / 2), P(centre - outward * 0.55f));
            }
        }

        private static void SplitterIsland(MeshAccumulator mesh, Vector2 mouth, Vector2 outward, float roadHalf, float y)
        {
            // Roads with a half-width under 2.55 get no splitter. For example, 2.4 gives a width
            // of 0.35, which is below 0.5.
            var width = Mathf.Min(1.25f, roadHalf - 2.05f);
            if (width < 0.5f) return;
            var length = 4 + roadHalf * 2.2f;
            var lateral = new Vector2(-outward.y, outward.x);
            const int n = 10;
            var leftEdge = new List<Vector3>();
            var rightEdge = new List<Vector3>();
            for (var i = 0; i <= n; i++)
            {
                var t = i / (float)n;
                // The island starts 0.6 out from the mouth. For half-width 3 it runs to 10.6.
                var point = mouth + outward * (0.6f + (length - 0.6f) * t);
                // The shape reaches 0.5 at t = 0.28 and 1 at t = 1, so the sine yields a teardrop:
                // zero at the mouth end, widest at 28% along, tapering to zero at the far end.
                var shape = t < 0.28f ? t / 0.28f * 0.5f : 0.5f + (t - 0.28f) / 0.72f * 0.5f;
                var half = width * Mathf.Sin(Mathf.PI * Mathf.Min(1f, shape));
                leftEdge.Add(new Vector3(point.x + lateral.x * half, y + 0.12f, point.y + lateral.y * half));
                rightEdge.Add(new Vector3(point.x - lateral.x * half, y + 0.12f, point.y - lateral.y * half));
            }
            for (var i = 0; i < n; i++)
                Up(mesh, Kerb, leftEdge[i], leftEdge[i + 1], rightEdge[i + 1], rightEdge[i]);
        }

        private static void Up(MeshAccumulator mesh, Color32 c, Vector3 a, Vector3 b, Vector3 d, Vector3 e)
        {
            // If the cross product of the first two edges points down, the vertex order is
            // reversed so every face shares the upward winding.
            if (Vector3.Cross(b - a, d - a).y >= 0) mesh.Quad(c, a, b, d, e);
            else mesh.Quad(c, a, e, d, b);
        }

        private static void UpTriangle(MeshAccumulator mesh, Color32 c, Vector3 a, Vector3 b, Vector3 d)
        {
            if (Vector3.Cross(b - a, d - a).y >= 0) mesh.Triangle(c, a, b, d);
            else mesh.Triangle(c, a, d, b);
        }

        /// angle + half-width of every spot where a road line crosses the loop.
        public static void Mouths(List<Vector2> line, Vector2 centre, float r, float halfWidth, List<(float arrive, float halfWidth)> into)
        {
            if (line == null) return;
            // Each segment is solved for |a + d·t|² = r², accepting roots with t in [0, 1]. A
            // segment crossing the circle twice adds two entries, and a tangent adds a duplicate
            // pair.
            for (var i = 0; i + 1 < line.Count; i++)
            {
                var a = line[i] - centre;
                var d = line[i + 1] - line[i];
                var qa = Vector2.Dot(d, d);
                var qb = 2 * Vector2.Dot(a, d);
                var qc = Vector2.Dot(a, a) - r * r;
                var disc = qb * qb - 4 * qa * qc;
                // Zero-length segments are skipped to avoid dividing by zero.
                if (qa < 1e-8f || disc < 0) continue;
                var sd = Mathf.Sqrt(disc);
                foreach (var t in new[] { (-qb - sd) / (2 * qa), (-qb + sd) / (2 * qa) })
                {
                    if (t < 0 || t > 1) continue;
                    var v = a + d * t;
                    // The stored angle is in radians relative to the centre, within (-π, π].
                    into.Add((Mathf.Atan2(v.y, v.x), halfWidth));
                }
            }
        }

        /// <summary>
        /// A null class is matched as an empty string and so falls to 3. Order matters:
        /// "secondary_link" hits the StartsWith case and gets 3.7.
        /// </summary>
        public static float HalfWidthFor(string cls) => cls switch
        {
            _ when System.Text.RegularExpressions.Regex.IsMatch(cls ?? "", @"^(motorway|trunk|primary)(_link)?$") => 4.4f,
            _ when (cls ?? "").StartsWith("secondary") => 3.7f,
            "cycleway" => 2.2f,
            "service" or "road" or "track" => 2.4f,
            _ => 3f,
        };

        /// <summary>
        /// Unpacks 0xRRGGBB into an opaque colour.
        /// </summary>
        private static Color32 Hex(int rgb) => new((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
    }
}
