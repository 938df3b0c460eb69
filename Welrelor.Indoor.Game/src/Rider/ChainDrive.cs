/*
 * Splits the chain triangles out of one bike submesh into a separate mesh, then moves them by
 * sliding each vertex along the local chain direction. Extract picks vertices by bone weight and a
 * fixed model-space region and moves the triangles made only of those vertices into a new mesh. It
 * caches the result per source mesh, along with a direction per vertex and a ring radius. Attach
 * builds an object that holds one writable mesh copy per part. Each LateUpdate turns the ring's
 * rotation since the last frame into metres of travel, and Apply offsets vertices by that travel
 * wrapped into one link pitch.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Welrelor.Indoor.Game.Rider
{
    /// Cuts the chain out of the bike mesh into its own mesh. Its links then slide along
    /// the chain path by the distance the chainring has turned, wrapped to one link pitch.
    public sealed class ChainDrive : MonoBehaviour
    {
        /// <summary>
        /// Link pitch in metres; Apply wraps travel into one pitch centred on zero, so the offset
        /// never exceeds half of it.
        /// </summary>
        public const float PeriodM = 0.0255f;
        /// <summary>
        /// Grid cell size in metres that AlongField uses to bucket points in the y-z plane.
        /// </summary>
        const float Cell = 0.01f;
        const float RingRadiusFallback = 0.1f;

        /// <summary>
        /// Shared by all instances and keyed by source mesh, so each mesh is cut once; failed
        /// extractions are not stored and are tried again on the next call.
        /// </summary>
        static readonly Dictionary<Mesh, Part> parts = new Dictionary<Mesh, Part>();

        readonly List<Live> lives = new List<Live>();
        Transform ring;
        /// <summary>
        /// Ring rotation in this object's frame at the last LateUpdate, the reference for the next
        /// frame's delta.
        /// </summary>
        Quaternion lastRing;
        /// <summary>
        /// Accumulated chain movement in metres; only Apply wraps it.
        /// </summary>
        float travel;
        float ringRadius = RingRadiusFallback;

        /// <summary>
        /// Result of Extract: Rest and Along share vertex order, Along holds unit directions with x
        /// zero, and RingRadius converts ring angle into travel.
        /// </summary>
        public sealed class Part
        {
            public Mesh Mesh;
            public Vector3[] Rest;
            public Vector3[] Along;
            public float RingRadius;
            public Material Material;
        }

        /// <summary>
        /// State for one attached part: Rest and Along are the cached arrays and are only read,
        /// while Work is this instance's copy, rewritten on each Apply.
        /// </summary>
        sealed class Live
        {
            public Mesh Mesh;
            public Vector3[] Rest;
            public Vector3[] Along;
            public Vector3[] Work;
            public Renderer Renderer;
            /// <summary>
            /// NaN until the first Apply, so the unchanged-shift check cannot skip the first write.
            /// </summary>
            public float Applied = float.NaN;
        }

        public static bool Cached(Mesh source, out Part part) => parts.TryGetValue(source, out part);

        public float Travel => travel;

        /// <summary>
        /// Sum of Rest lengths over all parts, the number of vertices one Apply may rewrite.
        /// </summary>
        public int VertexCount
        {
            get
            {
                int count = 0;
                foreach (var live in lives)
                    count += live.Rest.Length;
                return count;
            }
        }

        /// <summary>
        /// Tests a model-space point against a fixed box, minus points with z above -0.3 and y
        /// above 0.402, and minus points with z in (-0.575, -0.49) and y in (0.215, 0.285). For
        /// example (0.05, 0.3, 0) returns true, while (0.05, 0.41, 0) returns false.
        /// </summary>
        static bool InChain(Vector3 p)
        {
            if (p.x > 0.038f && p.x < 0.062f && p.y > 0.165f && p.y < 0.425f && p.z > -0.6f && p.z < 0.125f)
            {
                if (!(p.z > -0.3f) || !(p.y > 0.402f))
                    return !(p.z > -0.575f) || !(p.z < -0.49f) || !(p.y > 0.215f) || !(p.y < 0.285f);
            }
            return false;
        }

        /// <summary>
        /// Returns the cached part when one exists, without changing copy again. It returns null
        /// when no material name starts with the expected prefix at a valid submesh, or when there
        /// are fewer than 300 chain indices (100 triangles). Only on success does copy lose the
        /// chain triangles from that submesh.
        /// </summary>
        public static Part Extract(SkinnedMeshRenderer skin, Mesh source, Mesh copy, Vector3[] posed, Vector3[] posedNormals, BoneWeight[] weights, int root, Matrix4x4 toModel, Vector3 ringLocal)
        {
            if (parts.TryGetValue(source, out var cached))
                return cached;

            var materials = skin.sharedMaterials;
            int subMesh = Array.FindIndex(materials, m => m != null && m.name.StartsWith("Canyon"));
            if (subMesh < 0 || subMesh >= source.subMeshCount)
                return null;

            // Only indices covered by both posed and weights are tested; any others stay outside
            // the chain.
            int count = Mathf.Min(posed.Length, weights.Length);
            var model = new Vector3[posed.Length];
            var inChain = new bool[posed.Length];
            for (int v = 0; v < count; v++)
            {
                // A vertex qualifies only when its first bone is root with weight at least 0.5;
                // its posed position goes from skin-local space through world space into model
                // space.
                if (weights[v].boneIndex0 == root && !(weights[v].weight0 < 0.5f))
                {
                    model[v] = toModel.MultiplyPoint3x4(skin.transform.TransformPoint(posed[v]));
                    inChain[v] = InChain(model[v]);
                }
            }

            int[] triangles = source.GetTriangles(subMesh);
            var kept = new List<int>(triangles.Length);
            var chain = new List<int>();
            for (int t = 0; t + 2 < triangles.Length; t += 3)
            {
                int i0 = triangles[t];
                int i1 = triangles[t + 1];
                int i2 = triangles[t + 2];
                // A triangle goes to the chain only if all three corners are chain vertices; mixed
                // triangles stay on the bike.
                var target = inChain[i0] && inChain[i1] && inChain[i2] ? chain : kept;
                target.Add(i0);
                target.Add(i1);
                target.Add(i2);
            }
            if (chain.Count < 300)
                return null;

            copy.SetTriangles(kept, subMesh);

            // Each source vertex gets one new index, so shared corners are not duplicated: chain
            // indices 7, 9, 7 become vertices v7, v9 with indices 0, 1, 0.
            var remap = new Dictionary<int, int>();
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            Vector2[] sourceUv = source.uv;
            var indices = new int[chain.Count];
            for (int k = 0; k < chain.Count; k++)
            {
                int original = chain[k];
                if (!remap.TryGetValue(original, out int index))
                {
                    index = vertices.Count;
                    remap[original] = index;
                    vertices.Add(model[original]);
                    // Normals and UVs fall back to up and zero when the source arrays are shorter
                    // than the index.
                    normals.Add(original < posedNormals.Length
                        ? toModel.MultiplyVector(skin.transform.TransformDirection(posedNormals[original])).normalized
                        : Vector3.up);
                    uvs.Add(original < sourceUv.Length ? sourceUv[original] : Vector2.zero);
                }
                indices[k] = index;
            }

            var mesh = new Mesh { name = source.name + " (chain)" };
            // 16-bit indices cannot address vertex counts above this, so larger chains switch to
            // 32-bit.
            mesh.indexFormat = vertices.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(indices, 0);
            if (source.tangents.Length != 0)
                mesh.RecalculateTangents();

            Vector3[] rest = vertices.ToArray();
            Bounds bounds = mesh.bounds;
            // Expand grows each side by half the amount, the largest shift Apply can make along a
            // unit direction; Apply skips bounds recalculation, so this keeps the moved links
            // inside the bounds.
            bounds.Expand(PeriodM);
            mesh.bounds = bounds;

            var part = new Part
            {
                Mesh = mesh,
                Rest = rest,
                Along = AlongField(rest),
                Material = materials[subMesh],
                RingRadius = RingRadius(rest, ringLocal)
            };
            parts[source] = part;
            return part;
        }

        /// <summary>
        /// Takes the largest y-z distance from the ring among points with z beyond it, minus 5 mm:
        /// a farthest point 0.11 m away gives 0.105. At 0.05 m or less, or with no such point, the
        /// fallback is returned.
        /// </summary>
        static float RingRadius(Vector3[] points, Vector3 ring)
        {
            float radius = 0f;
            foreach (var p in points)
            {
                if (p.z > ring.z)
                    radius = Mathf.Max(radius, new Vector2(p.y - ring.y, p.z - ring.z).magnitude);
            }
            return radius > 0.05f ? radius - 0.005f : RingRadiusFallback;
        }

        /// <summary>
        /// Buckets points into 1 cm y-z cells and gives each cell the principal axis of the points
        /// in its 3x3 neighbourhood. The axis has no sign, so a breadth-first walk from a seed cell
        /// makes the signs consistent. Cells the walk cannot reach take their sign from a fixed
        /// reference point instead.
        /// </summary>
        public static Vector3[] AlongField(Vector3[] points)
        {
            (int, int) Key(Vector3 p) => (Mathf.FloorToInt(p.y / Cell), Mathf.FloorToInt(p.z / Cell));

            var cells = new Dictionary<(int, int), List<int>>();
            for (int i = 0; i < points.Length; i++)
            {
                var key = Key(points[i]);
                if (!cells.TryGetValue(key, out var list))
                    cells[key] = list = new List<int>();
                list.Add(i);
            }

            var axes = new Dictionary<(int, int), Vector2>();
            foreach (var key in cells.Keys)
            {
                float meanY = 0f, meanZ = 0f;
                int n = 0;
                for (int dy = -1; dy <= 1; dy++)
                {
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        if (!cells.TryGetValue((key.Item1 + dy, key.Item2 + dz), out var list))
                            continue;
                        foreach (int i in list)
                        {
                            meanY += points[i].y;
                            meanZ += points[i].z;
                            n++;
                        }
                    }
                }
                // n is at least one, because the cell's own points are part of its neighbourhood.
                meanY /= n;
                meanZ /= n;

                float syy = 0f, syz = 0f, szz = 0f;
                for (int dy = -1; dy <= 1; dy++)
                {
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        if (!cells.TryGetValue((key.Item1 + dy, key.Item2 + dz), out var list))
                            continue;
                        foreach (int i in list)
                        {
                            float y = points[i].y - meanY;
                            float z = points[i].z - meanZ;
                            syy += y * y;
                            syz += y * z;
                            szz += z * z;
                        }
                    }
                }
                // Half of atan2 over the y-z covariance terms gives the direction of greatest
                // spread.
                float angle = 0.5f * Mathf.Atan2(2f * syz, syy - szz);
                axes[key] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            }

            // The seed is the cell whose centre lies nearest a fixed y-z point.
            var seed = default((int, int));
            float best = float.MaxValue;
            foreach (var key in cells.Keys)
            {
                float distance = new Vector2((key.Item1 + 0.5f) * Cell - 0.385f, (key.Item2 + 0.5f) * Cell + 0.3f).sqrMagnitude;
                if (distance < best)
                {
                    best = distance;
                    seed = key;
                }
            }

            var oriented = new Dictionary<(int, int), Vector2>();
            if (cells.Count > 0)
            {
                Vector2 first = axes[seed];
                // The seed direction is flipped to point toward positive z, so the walk starts
                // from a defined sign.
                if (first.y < 0f)
                    first = -first;
                oriented[seed] = first;
                var queue = new Queue<(int, int)>();
                queue.Enqueue(seed);
                while (queue.Count > 0)
                {
                    var current = queue.Dequeue();
                    Vector2 direction = oriented[current];
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        for (int dz = -1; dz <= 1; dz++)
                        {
                            var next = (current.Item1 + dy, current.Item2 + dz);
                            if (!axes.ContainsKey(next) || oriented.ContainsKey(next))
                                continue;
                            Vector2 axis = axes[next];
                            // Each newly reached cell takes the sign that agrees with the cell it
                            // was reached from, so direction stays continuous across touching
                            // cells.
                            if (Vector2.Dot(axis, direction) < 0f)
                                axis = -axis;
                            oriented[next] = axis;
                            queue.Enqueue(next);
                        }
                    }
                }
            }

            var along = new Vector3[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                var key = Key(points[i]);
                // Cells not connected to the seed take a sign from the cross product with their
                // offset from a fixed point, giving one turning sense around it.
                if (!oriented.TryGetValue(key, out var axis))
                {
                    axis = axes[key];
                    var offset = new Vector2(points[i].y - 0.29f, points[i].z + 0.22f);
                    if (offset.x * axis.y - offset.y * axis.x < 0f)
                        axis = -axis;
                }
                // Stored as (0, axis.x, axis.y), so movement stays in the y-z plane.
                along[i] = new Vector3(0f, axis.x, axis.y);
            }
            return along;
        }

        /// <summary>
        /// Returns null when an input is missing or parts is empty, and returns an existing
        /// ChainDrive under bike instead of adding another. The root takes the model-to-world pose,
        /// then is parented to the ring's parent keeping that pose, so model-space vertices appear
        /// where the bike mesh had them.
        /// </summary>
        public static ChainDrive Attach(Transform bike, Transform ring, List<Part> parts, Matrix4x4 modelToWorld)
        {
            if (bike == null || ring == null || ring.parent == null || parts.Count == 0)
                return null;

            var drive = bike.GetComponentInChildren<ChainDrive>();
            if (drive != null)
                return drive;

            var root = new GameObject("chain");
            root.transform.SetPositionAndRotation(modelToWorld.GetPosition(), modelToWorld.rotation);
            root.transform.localScale = modelToWorld.lossyScale;
            root.transform.SetParent(ring.parent, true);

            drive = root.AddComponent<ChainDrive>();
            drive.ring = ring;
            drive.lastRing = Quaternion.Inverse(root.transform.rotation) * ring.rotation;

            foreach (var part in parts)
            {
                var go = new GameObject(part.Mesh.name);
                go.transform.SetParent(root.transform, false);
                // Each part gets its own mesh instance, so rewriting vertices never changes the
                // cached Part.Mesh.
                var mesh = Instantiate(part.Mesh);
                mesh.name = part.Mesh.name;
                mesh.MarkDynamic();
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = BikeSurfaces.Drivetrain(part.Material, BikeSurfaces.Metal.Steel) ?? part.Material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                drive.lives.Add(new Live
                {
                    Mesh = mesh,
                    Rest = part.Rest,
                    Along = part.Along,
                    Work = (Vector3[])part.Rest.Clone(),
                    Renderer = renderer
                });
                // Every part overwrites ringRadius, so the last part in the list decides it.
                drive.ringRadius = part.RingRadius;
            }
            return drive;
        }

        void LateUpdate()
        {
            if (ring == null)
                return;

            // Measured in this object's frame, so moving the whole bike adds no travel.
            Quaternion current = Quaternion.Inverse(transform.rotation) * ring.rotation;
            Quaternion delta = current * Quaternion.Inverse(lastRing);
            lastRing = current;

            delta.ToAngleAxis(out float angle, out Vector3 axis);
            // ToAngleAxis gives 0 to 360 degrees; folding turns a small backward step such as 350
            // into -10.
            if (angle > 180f)
                angle -= 360f;
            // lastRing is already updated, so skipped frames do not pile up into a later delta.
            if (float.IsNaN(axis.x) || Mathf.Abs(angle) < 0.0001f)
                return;

            // Arc length at ringRadius, signed by the axis direction along x: 10 degrees at 0.1 m
            // adds about 0.0175 m.
            travel += angle * Mathf.Deg2Rad * ringRadius * Mathf.Sign(axis.x);
            Apply(false);
        }

        /// <summary>
        /// Sets absolute travel and rewrites every part, even hidden or unchanged ones.
        /// </summary>
        public void SetTravel(float metres)
        {
            travel = metres;
            Apply(true);
        }

        void Apply(bool force)
        {
            float half = PeriodM * 0.5f;
            // Result lies in [-half, half): travel 0.03 gives Repeat(0.04275, 0.0255) = 0.01725,
            // minus 0.01275 = 0.0045. Links repeat every pitch, so whole pitches of travel look
            // the same.
            float shift = Mathf.Repeat(travel + half, PeriodM) - half;
            foreach (var live in lives)
            {
                // Unless forced, hidden renderers are skipped; they catch up when visible again,
                // because shift comes from total travel.
                if (!force && !live.Renderer.isVisible)
                    continue;
                if (!force && !float.IsNaN(live.Applied) && Mathf.Abs(shift - live.Applied) < 0.0001f)
                    continue;

                live.Applied = shift;
                var rest = live.Rest;
                var along = live.Along;
                var work = live.Work;
                for (int i = 0; i < work.Length; i++)
                    work[i] = rest[i] + along[i] * shift;
                live.Mesh.SetVertices(work, 0, work.Length,
                    MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontResetBoneBounds |
                    MeshUpdateFlags.DontNotifyMeshUsers | MeshUpdateFlags.DontRecalculateBounds);
            }
        }

        /// <summary>
        /// Destroys only this instance's mesh copies; the cached part meshes stay in the static
        /// cache.
        /// </summary>
        void OnDestroy()
        {
            foreach (var live in lives)
            {
                if (live.Mesh != null)
                    Destroy(live.Mesh);
            }
        }
    }
}
