using System;
using System.Collections.Generic;
using Welrelor.Indoor.Game.Route;
using UnityEngine;

namespace Welrelor.Indoor.Game.World.Scenery
{
    /// <summary>
    /// Scatters foliage alongside the route. A set of plant varieties is
    /// generated once as plain meshes. Every sample point along the route gets
    /// up to three picks per side, with nothing on the road, in water or close
    /// to buildings.
    ///
    /// Instances are grouped per plant and per cell into chunked batches. These
    /// are culled by distance and frustum and drawn with GPU instancing.
    /// </summary>
    public static class Foliage
    {
        public enum Kind { Grass, Bush, Flower, Fern, Rock }

        /// <summary>One plant variety. Its mesh is built from code and cached.</summary>
        public sealed class Plant
        {
            public Kind Kind;
            public Mesh Mesh;
        }

        /// <summary>A chunk of one cell's instances for one plant — bounded so
        /// FRUSTUM culling has units to cull.</summary>
        public sealed class Batch
        {
            public int Plant;
            public Matrix4x4[] Matrices;
            public Bounds Bounds;
        }

        public static long Tris;                 // triangles submitted by Draw, summed
        public const float StepM = 2f;           // a sample point every two metres along the route
        public const float SideChance = 0.7f;    // a side whose roll is above this stays bare
        public const float OffMinM = 1.2f;
        public const float OffMaxM = 18f;
        public const float DistanceBias = 2.1f;  // roll^2.1: most plants stand close to the road
        public const float KeepExtra = 0.6f;     // an extra pick beyond the first is kept when its roll is at most this
        public const float DrawM = 220f;         // batches farther away than this are not drawn
        public const float CellM = 64f;          // instances are batched per plant and per cell of this size
        public const int PerSample = 3;          // picks per side of a sample point
        public const int Cap = 4400;             // instances per Scatter call at most
        public const int InstanceBatch = 1023;   // RenderMeshInstanced's ceiling
        private static List<Plant> library;
        public static IReadOnlyList<Plant> Library => library ?? (library = Build());

        static List<Plant> Build()
        {
            var plants = new List<Plant>();
            uint seed = 1;
            foreach (var (kind, _, count) in Plan)
            {
                for (int v = 0; v < count; v++)
                {
                    var r = new System.Random((int)(seed++) * 7919);
                    var m = new ColouredMesh();
                    switch (kind)
                    {
                        case Kind.Grass:
                            Tuft(m, r, 0.45f + (float)r.NextDouble() * 0.45f,
                                blades: 12 + r.Next(8), palette: r.NextDouble() < 0.3 ? Dry : Greens);
                            break;
                        case Kind.Bush:
                            Blob(m, r, Vector3.zero, 0.55f + (float)r.NextDouble() * 0.5f,
                                squash: 0.75f, Pick(r, BushGreens));
                            if (r.NextDouble() < 0.6)
                            {
                                Blob(m, r, new Vector3(0.45f, 0, 0.2f), 0.4f, 0.7f, Pick(r, BushGreens));
                            }
                            break;
                        case Kind.Flower:
                            Tuft(m, r, 0.35f + (float)r.NextDouble() * 0.2f, 10, Greens);
                            var petal = Pick(r, Flowers);
                            for (int k = 0; k < 5 + r.Next(5); k++)
                            {
                                Head(m, new Vector3(((float)r.NextDouble() - 0.5f) * 0.5f,
                                    0.38f + (float)r.NextDouble() * 0.25f, ((float)r.NextDouble() - 0.5f) * 0.5f),
                                    0.1f, petal);
                            }
                            break;
                        case Kind.Fern:
                            for (int f = 0; f < 5 + r.Next(3); f++)
                            {
                                Frond(m, r, f * Mathf.PI * 2f / 6f + (float)r.NextDouble() * 0.4f,
                                    0.6f + (float)r.NextDouble() * 0.3f, Pick(r, Greens));
                            }
                            break;
                        case Kind.Rock:
                            Blob(m, r, Vector3.down * 0.1f, 0.35f + (float)r.NextDouble() * 0.45f,
                                squash: 0.55f, Pick(r, Stones), jitter: 0.3f);
                            break;
                    }
                    var mesh = m.Build($"Foliage {kind} {v}");
                    if (mesh != null)
                    {
                        plants.Add(new Plant { Kind = kind, Mesh = mesh });
                    }
                }
            }
            return plants;
        }

        /// <summary>A grass tuft: blades leaning outward from a small patch of roots.</summary>
        static void Tuft(ColouredMesh m, System.Random r, float h, int blades, Color32[] palette)
        {
            for (int i = 0; i < blades; i++)
            {
                float a = (float)(r.NextDouble() * Mathf.PI * 2);
                float lean = 0.15f + (float)r.NextDouble() * 0.25f;
                var dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                var side = new Vector3(-dir.z, 0, dir.x) * 0.06f;
                var root = dir * (float)r.NextDouble() * 0.18f;
                var tip = root + dir * lean * h + Vector3.up * h * (0.8f + (float)r.NextDouble() * 0.4f);
                Twin(m, root - side, tip, root + side, Pick(r, palette));
            }
        }

        /// <summary>A squashed octahedron, subdivided once, with per-vertex jitter. Used for bushes and rocks.</summary>
        static void Blob(ColouredMesh m, System.Random r, Vector3 centre, float radius,
            float squash, Color32 colour, float jitter = 0.18f)
        {
            var corners = new[]
            {
                Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back,
            };
            int[,] faces =
            {
                { 0, 4, 3 }, { 0, 3, 5 }, { 0, 5, 2 }, { 0, 2, 4 },
                { 1, 3, 4 }, { 1, 5, 3 }, { 1, 2, 5 }, { 1, 4, 2 },
            };
            var cache = new Dictionary<Vector3, Vector3>();
            Vector3 P(Vector3 a)
            {
                a = a.normalized;
                if (!cache.TryGetValue(a, out var p))
                {
                    float j = 1f + ((float)r.NextDouble() - 0.5f) * 2f * jitter;
                    p = centre + new Vector3(a.x, Mathf.Max(a.y, -0.25f) * squash, a.z) * radius * j
                              + Vector3.up * radius * squash * 0.8f;
                    cache[a] = p;
                }
                return p;
            }
            Color shade = colour;
            for (int f = 0; f < 8; f++)
            {
                var v0 = corners[faces[f, 0]];
                var v1 = corners[faces[f, 1]];
                var v2 = corners[faces[f, 2]];
                var m01 = v0 + v1;
                var m12 = v1 + v2;
                var m20 = v2 + v0;
                foreach (var (a, b, c) in new[]
                {
                    (v0, m01, m20), (m01, v1, m12), (m20, m12, v2), (m01, m12, m20),
                })
                {
                    var pa = P(a);
                    var pb = P(b);
                    var pc = P(c);
                    var col = (Color32)(shade * (0.88f + (float)r.NextDouble() * 0.2f));
                    col.a = 255;
                    int ia = m.Vertex(pa, col), ib = m.Vertex(pb, col), ic = m.Vertex(pc, col);
                    // winding by outward normal so back faces are not the only ones
                    var outward = (pa + pb + pc) / 3f - (centre + Vector3.up * radius * squash * 0.8f);
                    if (Vector3.Dot(Vector3.Cross(pb - pa, pc - pa), outward) >= 0)
                    {
                        m.Triangle(ia, ib, ic);
                    }
                    else
                    {
                        m.Triangle(ia, ic, ib);
                    }
                }
            }
        }

        /// <summary>A small flat square for flower heads.</summary>
        static void Head(ColouredMesh m, Vector3 at, float s, Color32 c)
        {
            var v = at + new Vector3(-s, 0, -s);
            var w = at + new Vector3(s, 0, -s);
            var x = at + new Vector3(s, 0, s);
            var y = at + new Vector3(-s, 0, s);
            Twin(m, v, y, x, c);
            Twin(m, v, x, w, c);
        }

        /// <summary>A two-sided triangle, so that a leaf seen from underneath is still there.</summary>
        static void Twin(ColouredMesh m, Vector3 a, Vector3 b, Vector3 c, Color32 colour)
        {
            m.Triangle(m.Vertex(a, colour), m.Vertex(b, colour), m.Vertex(c, colour));
            m.Triangle(m.Vertex(a, colour), m.Vertex(c, colour), m.Vertex(b, colour));
        }

        /// <summary>One fern frond: a ribbon rising along its spine and tapering
        /// to a point.</summary>
        static void Frond(ColouredMesh m, System.Random r, float angle, float length, Color32 c)
        {
            var dir = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
            Vector3 At(float t) => dir * length * t + Vector3.up * (Mathf.Sin(t * Mathf.PI * 0.85f) * 0.35f * length + 0.05f);
            var across = new Vector3(-dir.z, 0, dir.x);
            const int segments = 4;
            for (int i = 0; i < segments; i++)
            {
                float t0 = i / (float)segments, t1 = (i + 1) / (float)segments;
                float w0 = 0.09f * (1 - t0), w1 = 0.09f * (1 - t1);
                var a0 = At(t0) - across * w0;
                var b0 = At(t0) + across * w0;
                var b1 = At(t1) + across * w1;
                var a1 = At(t1) - across * w1;
                Twin(m, a0, a1, b1, c);
                Twin(m, a0, b1, b0, c);
            }
        }

        // --- scattering ---

        /// <summary>Fills instance batches for one route stretch. The random
        /// stream is seeded from the stretch start, so the same stretch always
        /// gets the same placements.</summary>
        public static void Scatter(RoutePath path, float fromM, float toM, Buildings.Context ctx,
            List<(Vector2 centre, float radius)> buildings, List<Batch> into)
        {
            var plants = Library;
            if (plants.Count == 0)
            {
                return;
            }
            var perPlant = new Dictionary<(int plant, int gx, int gz), List<Matrix4x4>>();
            var rand = new System.Random(Mathf.RoundToInt(fromM) * 31 + 7);
            float Roll() => (float)rand.NextDouble();
            int kept = 0;
            for (float m = fromM; m < toM && kept < Cap; m += StepM)
            {
                var point = path.PointAt(m);
                var tangent = path.TangentAt(m);
                var right = new Vector2(tangent.z, -tangent.x).normalized;
                foreach (float side in new[] { 1f, -1f })
                {
                    if (Roll() > SideChance)
                    {
                        continue; // a bare stretch of verge
                    }
                    for (int s = 0; s < PerSample && kept < Cap; s++)
                    {
                        // the first pick is always made; each extra one only sometimes
                        if (s > 0 && Roll() > KeepExtra)
                        {
                            continue;
                        }
                        float off = 5.7f + Mathf.Pow(Roll(), DistanceBias) * 16.8f;
                        float along = (Roll() - 0.5f) * 2f;
                        var at = new Vector2(point.x, point.z) + right * side * off
                                 + new Vector2(tangent.x, tangent.z).normalized * along;
                        if (!Clear(at, ctx, buildings))
                        {
                            continue;
                        }
                        int plant = Pick(plants, Roll());
                        var position = new Vector3(at.x, ctx.Ground.HeightAt(at.x, at.y) - 0.03f, at.y);
                        float scale = 0.8f + Roll() * 0.45f;
                        // cell by the scatter position, not the stretch centre
                        var key = (plant, Mathf.FloorToInt(at.x / CellM), Mathf.FloorToInt(at.y / CellM));
                        if (!perPlant.TryGetValue(key, out var list))
                        {
                            perPlant[key] = list = new List<Matrix4x4>();
                        }
                        list.Add(Matrix4x4.TRS(position, Quaternion.Euler(0, Roll() * 360f, 0), Vector3.one * scale));
                        kept++;
                    }
                }
            }
            foreach (var ((plant, _, _), matrices) in perPlant)
            {
                var bounds = new Bounds(matrices[0].GetColumn(3), Vector3.one * 2f);
                foreach (var m in matrices)
                {
                    bounds.Encapsulate(new Bounds(m.GetColumn(3) + new Vector4(0, 0.6f, 0, 0), Vector3.one * 2.4f));
                }
                for (int i = 0; i < matrices.Count; i += InstanceBatch)
                {
                    into.Add(new Batch
                    {
                        Plant = plant,
                        Matrices = matrices.GetRange(i, Mathf.Min(InstanceBatch, matrices.Count - i)).ToArray(),
                        Bounds = bounds,
                    });
                }
            }
        }

        static int Pick(IReadOnlyList<Plant> plants, float roll)
        {
            float acc = 0;
            var kind = Plan[Plan.Length - 1].kind;
            foreach (var (k, weight, _) in Plan)
            {
                acc += weight;
                if (roll < acc)
                {
                    kind = k;
                    break;
                }
            }
            int first = -1, count = 0;
            for (int i = 0; i < plants.Count; i++)
            {
                if (plants[i].Kind == kind)
                {
                    if (first < 0)
                    {
                        first = i;
                    }
                    count++;
                }
            }
            if (count == 0)
            {
                return 0;
            }
            int v = Mathf.Clamp((int)((roll * 997f % 1f) * count), 0, count - 1);
            return first + v;
        }

        static bool Clear(Vector2 at, Buildings.Context ctx, List<(Vector2 centre, float radius)> buildings)
        {
            if (!ctx.Ground.Contains(at.x, at.y) || ctx.Road.Within(at.x, at.y, 5.58f)
                || ctx.Surfaces.Covers(at.x, at.y, 0.8f))
            {
                return false; // off the ground, on the road, or on a hand-laid surface
            }
            foreach (var water in ctx.Water)
            {
                if (Polygons.Contains(water, at.x, at.y))
                {
                    return false; // no trees on the lake
                }
            }
            if (ctx.Ground.Sea != null && ctx.Ground.Sea.Covers(at.x, at.y))
            {
                return false;
            }
            foreach (var (centre, radius) in buildings)
            {
                if ((centre - at).sqrMagnitude < (radius + 1.5f) * (radius + 1.5f))
                {
                    return false; // not into anybody's front yard
                }
            }
            return true;
        }

        const float FadeM = 70f; // the grow-in tail before DrawM
        static readonly Matrix4x4[] scratch = new Matrix4x4[InstanceBatch];

        /// <summary>Culled and submitted. In the tail the matrices are tapered to
        /// their base, so a plant grows in instead of switching on.</summary>
        public static void Draw(List<Batch> batches, Material material, Plane[] frustum, Vector3 eye)
        {
            if (material == null)
            {
                return;
            }
            var plants = Library;
            foreach (var batch in batches)
            {
                if (batch.Bounds.SqrDistance(eye) > DrawM * DrawM || !GeometryUtility.TestPlanesAABB(frustum, batch.Bounds))
                {
                    continue;
                }
                var matrices = batch.Matrices;
                float dist = Mathf.Sqrt(batch.Bounds.SqrDistance(eye));
                if (dist + batch.Bounds.extents.magnitude * 2f > DrawM - FadeM)
                {
                    matrices = Faded(batch.Matrices, eye);
                }
                // counted from the submitted instances
                Tris += plants[batch.Plant].Mesh.GetIndexCount(0) / 3u * (uint)batch.Matrices.Length;
                var rp = new RenderParams(material) { worldBounds = batch.Bounds,
                    shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off };
                Graphics.RenderMeshInstanced(rp, plants[batch.Plant].Mesh, 0, matrices, batch.Matrices.Length);
            }
        }

        /// <summary>The batch with every matrix scaled toward its own base (the
        /// local mesh origin maps to the instance position). The scale falls off
        /// smoothly from full size to none across the last FadeM. The scratch
        /// array is shared between calls.</summary>
        static Matrix4x4[] Faded(Matrix4x4[] source, Vector3 eye)
        {
            int n = Mathf.Min(source.Length, scratch.Length);
            for (int i = 0; i < n; i++)
            {
                var m = source[i];
                float dist = Vector3.Distance(eye, new Vector3(m.m03, m.m13, m.m23));
                float t = Mathf.Clamp01((DrawM - dist) / FadeM);
                float f = t * t * (3f - 2f * t); // smoothstep
                if (f >= 0.999f)
                {
                    scratch[i] = m;
                    continue;
                }
                m.m00 *= f; m.m01 *= f; m.m02 *= f;
                m.m10 *= f; m.m11 *= f; m.m12 *= f;
                m.m20 *= f; m.m21 *= f; m.m22 *= f;
                scratch[i] = m;
            }
            return scratch;
        }

        static Color32 Pick(System.Random r, Color32[] palette) => palette[r.Next(palette.Length)];

        static Color32[] Hexes(params uint[] v)
        {
            var result = new Color32[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                result[i] = new Color32((byte)(v[i] >> 16), (byte)(v[i] >> 8), (byte)v[i], 255);
            }
            return result;
        }

        // --- palettes (0xRRGGBB) ---
        static readonly Color32[] Greens = Hexes(0x4F7A34, 0x5B8C3A, 0x6AA04A, 0x3F6B2E, 0x789F43, 0x8BAB55,
            0x557A2E, 0x67923C, 0x9BBF5E, 0x365F27);
        static readonly Color32[] Dry = Hexes(0x9A8B4A, 0xB0A05A, 0x8A7A3C, 0xC7B56A);
        static readonly Color32[] BushGreens = Hexes(0x3E6B2C, 0x4A7C33, 0x578A3B, 0x2E5522, 0x6B9A45, 0x437A30, 0x5F9040);
        static readonly Color32[] Flowers = Hexes(0xF2D13A, 0xE4572E, 0xD84F7A, 0x9B59B6, 0xF5F0E6, 0xE8913A, 0x5B8DD9, 0xF07BA0);
        static readonly Color32[] Stones = Hexes(0x8F8A82, 0x9D978B, 0x7F7A72, 0xA8A297);

        // grass is most of the pool; the others earn the variety, not the bulk
        static readonly (Kind kind, float weight, int variants)[] Plan =
        {
            (Kind.Grass, 0.42f, 8), (Kind.Bush, 0.18f, 6), (Kind.Flower, 0.17f, 6),
            (Kind.Fern, 0.11f, 4), (Kind.Rock, 0.12f, 4),
        };
    }
}
