using System.Collections.Generic;
using UnityEngine;

namespace Welrelor.Indoor.Game.World.Scenery
{
    /// <summary>
    /// The narrow water bodies, the railways and the path network, each drawn as a ribbon over the
    /// terrain. A channel's surface clears the ground across its width and is smoothed along it;
    /// the loader may pass extra height as `fill`.
    /// </summary>
    public static class Waterways
    {
        public static readonly Color32 WaterColour = new Color32(47, 127, 192, 255);
        static readonly Color32 RailBed = new Color32(107, 95, 82, 255);
        static readonly Color32 Steel = new Color32(145, 152, 160, 255);
        static readonly Color32 PathColour = new Color32(185, 178, 165, 255);

        /// <summary>The sampling step along a channel and the clearance the water surface keeps above
        /// the highest ground across its width.</summary>
        const float SampleM = 3f;
        const float SurfaceClearanceM = 0.06f;
        /// <summary>The window over which the surface takes the highest need.</summary>
        const float ClearWindowM = 12f;
        /// <summary>The window over which that surface is averaged.</summary>
        const float SmoothWindowM = 21f;

        /// <summary>Half the rail bed.</summary>
        const float RailBedHalf = 1.7f;
        /// <summary>How far above the ground a path sits.</summary>
        const float PathLift = 0.06f;

        /// <summary>The riparian belt: the spacing along the bank and the two chances a spot is planted.</summary>
        const float RiparianSpacingM = 9f;
        const float RiparianChance = 0.55f;
        const float RiparianTreeShare = 0.3f;

        /// <summary>The default width of a channel by class, the scale applied to it and the minimum
        /// width rivers and canals are drawn at.</summary>
        static readonly Dictionary<string, float> DefaultWidth = new Dictionary<string, float>
        {
            {"river", 16f}, {"canal", 9f}, {"stream", 3f}, {"ditch", 1.6f}, {"drain", 1.6f},
        };
        static readonly Dictionary<string, float> WidthScale = new Dictionary<string, float>{{"river", 1.4f}, {"canal", 1.25f}};
        static readonly Dictionary<string, float> MinWidth = new Dictionary<string, float>{{"river", 16f}, {"canal", 10f}};

        /// <summary>The working width of a channel given its class and its tagged width.</summary>
        public static float RiverWidth(string waterway, float tagged)
        {
            // A null class falls through to the defaults: 1.4 m wide, scale 1, no minimum. A
            // tagged river of 10 m gives 10 × 1.4 = 14, raised to the 16 m minimum; an untagged
            // canal gives 9 × 1.25 = 11.25.
            var key = waterway ?? "";
            return Mathf.Max(
                (tagged > 0f ? tagged : DefaultWidth.TryGetValue(key, out var d) ? d : 1.4f)
                    * (WidthScale.TryGetValue(key, out var s) ? s : 1f),
                MinWidth.TryGetValue(key, out var m) ? m : 0f);
        }

        /// <summary>Half-width of a path by class.</summary>
        public static float PathHalfWidth(string cls)
        {
            return cls switch
            {
                "pedestrian" => 1.6f,
                "cycleway"   => 1.2f,
                "steps"      => 0.7f,
                _            => 0.9f,
            };
        }

        /// <summary>
        /// A channel as a water ribbon: the surface clears the highest ground across its width,
        /// is smoothed along it, is left out where a road runs, and a riparian belt is planted
        /// along its banks.
        /// </summary>
        public static void River(List<Vector2> line, float halfWidth, TerrainField ground,
            MeshAccumulator mesh, Buildings.Context ctx, List<PlantedTree> trees, System.Random random, float fill = 0f)
        {
            var samples = Resample(line, SampleM);
            if (samples.Count < 2) return;
            var need = new float[samples.Count];
            var normals = new Vector2[samples.Count];
            for (var i = 0; i < samples.Count; i++)
            {
                // The tangent spans both neighbours, clamped at the ends, so the first and last
                // samples use a one-sided difference.
                var tangent = samples[Mathf.Min(samples.Count - 1, i + 1)] - samples[Mathf.Max(0, i - 1)];
                normals[i] = new Vector2(-tangent.y, tangent.x).normalized;
                var highest = float.MinValue;
                // Five points across the width, edges and centre included, so the surface clears
                // the highest bank as well as the bed.
                foreach (var f in new[] { -1f, -0.5f, 0f, 0.5f, 1f })
                {
                    var p = samples[i] + normals[i] * (f * halfWidth);
                    highest = Mathf.Max(highest, ground.HeightAt(p.x, p.y));
                }
                // fill is added before smoothing, so it lifts the whole surface and is never
                // averaged away.
                need[i] = highest + SurfaceClearanceM + fill;
            }
            var surface = SmoothSurface(need, SampleM);
            Vector3 L(int k) => new Vector3(samples[k].x + normals[k].x * halfWidth, surface[k], samples[k].y + normals[k].y * halfWidth);
            Vector3 R(int k) => new Vector3(samples[k].x - normals[k].x * halfWidth, surface[k], samples[k].y - normals[k].y * halfWidth);
            for (var i = 1; i < samples.Count; i++)
            {
                // A quad is skipped when either end lies within 5.7 m of the route, so water never
                // covers the road; this leaves gaps in the ribbon, not a shortened line.
                if (ctx.Road.Within(samples[i].x, samples[i].y, 5.7f) || ctx.Road.Within(samples[i - 1].x, samples[i - 1].y, 5.7f)) continue;
                mesh.Quad(WaterColour, L(i - 1), L(i), R(i), R(i - 1));
            }
            // The belt follows the resampled centreline, so trees are spaced by distance along the
            // channel, not by the input vertices.
            Riparian(samples, halfWidth, ctx, trees, random);
        }

        /// <summary>
        /// The water surface: at each sample the highest need within the clear window either way,
        /// then averaged over the smooth window, and never below the need at that sample.
        /// </summary>
        public static float[] SmoothSurface(float[] need, float spacing)
        {
            // The radius counts samples on each side: at 3 m spacing, 12 m gives round(12 / 6) = 2
            // and 21 m gives round(21 / 6) = 4 (3.5 rounds to the even 4). It is at least 1, and
            // spacing is floored at 0.001 to avoid dividing by zero.
            int Radius(float metres) => Mathf.Max(1, Mathf.RoundToInt(metres / (2f * Mathf.Max(.001f, spacing))));
            var clear = Radius(ClearWindowM);
            var smooth = Radius(SmoothWindowM);
            var n = need.Length;
            var floor = new float[n];
            for (var i = 0; i < n; i++)
            {
                var highest = float.MinValue;
                // A running maximum first, so a dip between two high samples cannot pull the
                // surface under either bank.
                for (var k = Mathf.Max(0, i - clear); k <= Mathf.Min(n - 1, i + clear); k++) highest = Mathf.Max(highest, need[k]);
                floor[i] = highest;
            }

            var surface = new float[n];
            for (var i = 0; i < n; i++)
            {
                float total = 0f;
                var count = 0;
                // The window shrinks at the ends, so count, not the full width, divides the total.
                for (var k = Mathf.Max(0, i - smooth); k <= Mathf.Min(n - 1, i + smooth); k++) { total += floor[k]; count++; }
                // The average of maxima is never below need anyway; the Max only guards the
                // rounding of the division.
                surface[i] = Mathf.Max(total / count, need[i]);
            }
            return surface;
        }

        /// <summary>Trees planted at random along both banks, just outside the water's edge.</summary>
        private static void Riparian(List<Vector2> samples, float halfWidth, Buildings.Context ctx, List<PlantedTree> trees, System.Random random)
        {
            // Trees stand beyond the edge by up to 1.1 m (or 30% of the half-width if less) plus
            // 1.6 m, then get up to 2.5 m more at random.
            var edge = halfWidth + Mathf.Min(1.1f, halfWidth * RiparianTreeShare) + 1.6f;
            var measuredTo = 0f;
            // nextSpot carries over from one segment to the next, so spacing stays even across
            // vertices.
            var nextSpot = 0f;
            for (var s = 1; s < samples.Count; s++)
            {
                var a = samples[s - 1];
                var b = samples[s];
                var length = Vector2.Distance(a, b);
                // Zero-length segments are skipped to avoid dividing by zero for the
                // perpendicular.
                if (length < 1e-6f) continue;
                var across = new Vector2(-(b - a).y, (b - a).x) / length;
                while (nextSpot < measuredTo + length)
                {
                    var spot = Vector2.Lerp(a, b, (nextSpot - measuredTo) / length);
                    nextSpot += RiparianSpacingM;
                    // Two draws must both pass, so a spot is planted with chance 0.55 × 0.3 ≈
                    // 0.165; the second reuses the tree-share constant as a probability.
                    if (random.NextDouble() > RiparianChance || random.NextDouble() > RiparianTreeShare) continue;
                    var side = random.NextDouble() < 0.5 ? -1f : 1f;
                    Nature.Single(spot + across * side * (edge + (float)random.NextDouble() * 2.5f), "b",
                        ctx, new List<(Vector2 At, float Radius)>(), trees, random);
                }
                measuredTo += length;
            }
        }

        /// <summary>
        /// A railway: the bed and the steel on top of it.
        /// </summary>
        public static void Rail(List<Vector2> line, Buildings.Context ctx, ColouredMesh mesh)
        {
            // The bed is drawn first and the steel second, and slightly higher, so the steel shows
            // on top.
            Ways.Ribbon(line, RailBedHalf, 0.05f, RailBed, ctx, mesh);
            Ways.Ribbon(line, 0.7f, 0.1f, Steel, ctx, mesh);
        }

        /// <summary>A path as a strip just above the ground, left out where a road is drawn in its place.</summary>
        public static void Path(List<Vector2> line, string cls, Buildings.Context ctx, ColouredMesh mesh)
        {
            // A path that mostly runs along the route is dropped entirely, not trimmed.
            if (Ways.RedrawsRoute(line, ctx.Road)) return;
            var half = PathHalfWidth(cls);
            for (var i = 0; i < line.Count; i++)
            {
                var tangent = line[Mathf.Min(line.Count - 1, i + 1)] - line[Mathf.Max(0, i - 1)];
                // Coincident neighbours give no direction, so a fixed normal keeps the strip from
                // collapsing into NaN.
                var normal = tangent.sqrMagnitude < 1e-6f ? Vector2.right : new Vector2(-tangent.y, tangent.x).normalized;
                var p = line[i];
                var y = ctx.Ground.HeightAt(p.x, p.y) + PathLift;
                var index = mesh.Vertex(new Vector3(p.x + normal.x * half, y, p.y + normal.y * half), PathColour);
                mesh.Vertex(new Vector3(p.x - normal.x * half, y, p.y - normal.y * half), PathColour);
                if (i == 0) continue;
                // Each new pair forms two triangles with the previous pair; the vertex index
                // arithmetic assumes the two Vertex calls return consecutive indices.
                mesh.Triangle(index - 2, index, index - 1);
                mesh.Triangle(index - 1, index, index + 1);
            }
        }

        static List<Vector2> Resample(List<Vector2> line, float step)
        {
            // Throws on an empty line; the first point is kept and each segment adds its end, so
            // no point is duplicated.
            var result = new List<Vector2> { line[0] };
            for (var i = 1; i < line.Count; i++)
            {
                var steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(line[i - 1], line[i]) / step));
                for (var k = 1; k <= steps; k++) result.Add(Vector2.Lerp(line[i - 1], line[i], (float)k / steps));
            }
            return result;
        }
    }
}
