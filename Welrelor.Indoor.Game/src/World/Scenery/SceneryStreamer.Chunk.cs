/*
 * Turns one chunk of map data into Unity geometry. Lat/lon lists become local 2D points through
 * context.Project, coastlines feed one sea surface shared by all chunks, and finished meshes
 * become child objects under the chunk's root with materials from the per-colour cache. Every mesh
 * that Emit attaches is added to chunk.Meshes, so releasing the chunk destroys it too. Trees are
 * grouped by model and ground cell into instancing batches, and TagsNear searches the tags of
 * every chunk currently held.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Welrelor.Indoor.Game.Route;
using Welrelor.Indoor.Game.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Welrelor.Indoor.Game.World.Scenery
{
    // The conversion from map data to Unity objects, continued from SceneryStreamer.cs.
    public partial class SceneryStreamer
    {

        /// <summary>
        /// Projects each pair as lat = ll[0], lon = ll[1] and skips entries that are null or
        /// shorter than two. It returns null unless at least two points survive: three entries with
        /// one null give two points and are kept, but two entries with one null give one point and
        /// return null.
        /// </summary>
        List<Vector2> Line(List<double[]> latLon)
        {
            if (latLon == null || latLon.Count < 2) return null;
            var points = new List<Vector2>(latLon.Count);
            foreach (var ll in latLon)
            {
                if (ll == null || ll.Length < 2) continue;
                points.Add(context.Project(ll[0], ll[1]));
            }
            return points.Count < 2 ? null : points;
        }
        // Same projection, normalised for filling rather than outlining.
        List<Vector2> Ring(List<double[]> latLon)
        {
            if (latLon == null || latLon.Count < 3) return null;
            var points = new List<Vector2>(latLon.Count);
            foreach (var ll in latLon)
            {
                if (ll == null || ll.Length < 2) continue;
                points.Add(context.Project(ll[0], ll[1]));
            }
            // Skipped entries can leave fewer than three points even when three or more came in,
            // so the count is checked again before normalising.
            return points.Count < 3 ? null : Polygons.Normalize(points, 0.5f);
        }

        // Every kept tag within radius of a point, with its distance.
        public void TagsNear(Vector3 at, float radius, List<(ObjectTags.Tag Tag, float Distance)> into)
        {
            // The list is cleared first so a caller can reuse one list across calls. Results come
            // in chunk and tag order, not sorted by distance.
            into.Clear();
            // Only the horizontal x–z distance counts, and squares are compared so a root is taken
            // only for tags that are kept. The test is strict: with radius 10, a tag 6 m east and
            // 8 m north has d2 = 100, which is not less than 100, so it is left out.
            float r2 = radius * radius;
            foreach (var chunk in chunks.Values)
            {
                if (chunk.Tags == null) continue;
                foreach (var tag in chunk.Tags)
                {
                    float dx = tag.At.x - at.x, dz = tag.At.z - at.z;
                    float d2 = dx * dx + dz * dz;
                    if (d2 < r2) into.Add((tag, Mathf.Sqrt(d2)));
                }
            }
        }

        /// <summary>
        /// Gives the token's text only when it is a JSON string. A missing token, a JSON null, a
        /// number or any other type gives null, with no conversion.
        /// </summary>
        public static string Tag(JToken token) => token != null && token.Type == JTokenType.String
            ? (string)token : null;

        /// <summary>
        /// Adds this chunk's coastlines to the one Sea model held by the ground, then swaps the
        /// rebuilt surface into a single "Sea" object that is created the first time and reused by
        /// later chunks. With no usable coastline, or when the Sea yields no surface, the existing
        /// sea object stays as it was.
        /// </summary>
        void Coast(MapChunk data)
        {
            var lines = new List<List<Vector2>>();
            foreach (var way in data.Coastlines)
            {
                var line = Line(way.Line);
                if (line != null && line.Count >= 2) lines.Add(line);
            }
            if (lines.Count == 0) return;

            // The local sea is the ground's Sea model; this.sea is the GameObject field that
            // displays it.
            Sea sea = context.Ground.EnsureSea();
            sea.Add(lines);
            Mesh surface = sea.Surface();
            if (surface == null) return;

            if (this.sea == null)
            {
                this.sea = new GameObject("Sea", typeof(MeshFilter), typeof(MeshRenderer));
                this.sea.transform.SetParent(transform, false);
                var water = this.sea.GetComponent<MeshRenderer>();
                water.sharedMaterial = MaterialFor(Waterways.WaterColour);
                water.shadowCastingMode = ShadowCastingMode.Off;
            }
            var filter = this.sea.GetComponent<MeshFilter>();
            // Each call replaces the whole surface, so the previous mesh is destroyed here;
            // without this every coastline chunk would leave the old surface mesh alive.
            if (filter.sharedMesh != null) Destroy(filter.sharedMesh);
            filter.sharedMesh = surface;
            UnityEngine.Debug.Log($"[scenery] sea at {sea.Level:0.0} m ({(sea.Trusted ? "road" : "ground")}), {sea.WetCells} cells");
        }

        // One object for everything an accumulator gathered: vertex coloured when that
        // material is set, otherwise one shared material per colour.
        MeshRenderer Emit(Chunk chunk, MeshAccumulator accumulator, string name)
        {
            // With a vertex colour material everything goes into one mesh under that single
            // material. Otherwise Build also returns a list of colours, and slot i gets the cached
            // material for colours[i].
            if (VertexColourMaterial != null)
            {
                Mesh coloured = accumulator.BuildVertexColoured(name);
                // An accumulator that gathered nothing gives no mesh, and then no object is
                // created and null is returned.
                if (coloured == null) return null;
                // Recorded on the chunk so that Release destroys the mesh along with the chunk.
                chunk.Meshes.Add(coloured);
                var holder = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
                holder.transform.SetParent(chunk.Root.transform, false);
                holder.GetComponent<MeshFilter>().sharedMesh = coloured;
                var renderer = holder.GetComponent<MeshRenderer>();
                renderer.sharedMaterial = VertexColourMaterial;
                return renderer;
            }
            Mesh mesh = accumulator.Build(name, out var colours);
            if (mesh == null) return null;
            chunk.Meshes.Add(mesh);
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(chunk.Root.transform, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            var shared = new Material[colours.Count];
            for (int i = 0; i < colours.Count; i++) shared[i] = MaterialFor(colours[i]);
            var r = go.GetComponent<MeshRenderer>();
            r.sharedMaterials = shared;
            return r;
        }

        /// <summary>
        /// Wraps an already built mesh. When either argument is missing it returns null and does
        /// not record the mesh on the chunk. The object takes the mesh's name and casts no shadows.
        /// </summary>
        MeshRenderer Emit(Chunk chunk, Mesh mesh, Material material)
        {
            if (mesh == null || material == null) return null;
            chunk.Meshes.Add(mesh);
            var go = new GameObject(mesh.name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(chunk.Root.transform, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.GetComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = ShadowCastingMode.Off;
            return r;
        }

        // Groups trees of one kind by model and cell into instancing batches of at most
        // InstanceBatch each, with bounds that hold every tree in them.
        static void Batch(List<PlantedTree> trees, bool conifer, int models, List<TreeBatch> into)
        {
            var matrices = new Dictionary<(int, int, int), List<Matrix4x4>>();
            var bounds = new Dictionary<(int, int, int), Bounds>();
            foreach (var tree in trees)
            {
                if (tree.Conifer != conifer) continue;
                // The model index is drawn from a generator seeded by the tree's position, so a
                // tree gets the same model every time its chunk is rebuilt. With models at 1 or
                // less it is always 0; the modulo brings the index back to 0 if the product ever
                // reaches models.
                int model = models <= 1 ? 0 : (int)(Buildings.Random(tree.Position.x, -tree.Position.z)() * models) % models;
                // For example, with TreeCellM 160, a tree at x = 330, z = -20 falls in cell (2,
                // -1), because FloorToInt(-0.125) is -1.
                var key = (model, Mathf.FloorToInt(tree.Position.x / TreeCellM), Mathf.FloorToInt(tree.Position.z / TreeCellM));
                if (!matrices.TryGetValue(key, out var list))
                {
                    matrices[key] = list = new List<Matrix4x4>();
                    // The box starts as a zero-size box at the first tree, so that Encapsulate
                    // does not stretch it to the world origin.
                    bounds[key] = new Bounds(tree.Position, Vector3.zero);
                }
                list.Add(Matrix4x4.TRS(tree.Position, Quaternion.Euler(0f, tree.Yaw, 0f), Vector3.one * tree.Scale));
                var box = bounds[key];
                // Each tree contributes an 8 × 10 × 8 box scaled by its size and centred 5 × scale
                // above its base, so it runs from the base up to 10 × scale. At scale 1.5 that is
                // 12 × 15 × 12, centred 7.5 m up.
                box.Encapsulate(new Bounds(tree.Position + Vector3.up * 5f * tree.Scale, new Vector3(8f, 10f, 8f) * tree.Scale));
                bounds[key] = box;
            }
            foreach (var pair in matrices)
            {
                var list = pair.Value;
                // Splits each group into slices of InstanceBatch: 2,500 trees give 1023, 1023 and
                // 454. Every slice keeps the bounds of the whole group.
                for (int start = 0; start < list.Count; start += InstanceBatch)
                    into.Add(new TreeBatch
                    {
                        Model = pair.Key.Item1,
                        Matrices = list.GetRange(start, Mathf.Min(InstanceBatch, list.Count - start)).ToArray(),
                        Bounds = bounds[pair.Key],
                    });
            }
        }
    }
}
