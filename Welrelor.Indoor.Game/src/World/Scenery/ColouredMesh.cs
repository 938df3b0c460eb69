/*
 * Collects coloured vertices and triangles, welds duplicate vertices into a Unity mesh, and can
 * cut a finished mesh into square ground tiles. Vertex and Triangle append to three parallel lists
 * whose indices must line up. Build then calls Weld, which gives each input vertex a merged index;
 * Build rewrites the triangle list through that map and lets Unity compute normals and bounds.
 * SplitByCell works on any built mesh on its own, copying its arrays and regrouping its triangles
 * into one new mesh per cell.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
 
namespace Welrelor.Indoor.Game.World.Scenery
{
    /// <summary>
    /// Vertex coloured mesh built from single vertices and triangles.
    /// </summary>
    public sealed class ColouredMesh
    {
        /// <summary>
        /// vertices and colours stay the same length, with one entry per call to Vertex; triangles
        /// holds three indices into them for each face.
        /// </summary>
        private readonly List<Vector3> vertices = new List<Vector3>();
        private readonly List<Color> colours = new List<Color>();
        private readonly List<int> triangles = new List<int>();
 
        public int VertexCount => vertices.Count;
 
        public Vector3 Position(int i)
        {
            return vertices[i];
        }
 
        public int Vertex(Vector3 position, Color32 colour)
        {
            vertices.Add(position);
            // Stored in linear space, so Weld compares, and SetColors receives, the converted
            // value; the returned index is what Triangle expects.
            colours.Add(((Color)colour).linear);
            return vertices.Count - 1;
        }
 
        /// <summary>
        /// Indices are not checked here; one at or beyond VertexCount makes map[t] throw in Build.
        /// </summary>
        public void Triangle(int a, int b, int c)
        {
            triangles.Add(a);
            triangles.Add(b);
            triangles.Add(c);
        }
 
        /// <summary>
        /// Merges vertices that sit within a millimetre in the same colour.
        /// </summary>
        public Mesh Build(string name)
        {
            // With no faces, Build returns null rather than an empty mesh.
            if (triangles.Count == 0)
            {
                return null;
            }
            var (pos, col, map) = Weld(vertices, colours);
            var tri = new List<int>(triangles.Count);
            foreach (var t in triangles)
            {
                tri.Add(map[t]);
            }
 
            // Above 65000 welded vertices the mesh switches to 32-bit indices, since 16-bit
            // indices stop at 65535.
            var mesh = new Mesh
            {
                name = name,
                indexFormat = pos.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16,
            };
            mesh.SetVertices(pos);
            mesh.SetColors(col);
            mesh.SetTriangles(tri, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
 
        /// <summary>
        /// Splits a whole ground mesh into one per <paramref name="cellM"/> square so that each can be
        /// culled on its own.
        /// </summary>
        public static List<Mesh> SplitByCell(Mesh whole, float cellM)
        {
            var parts = new List<Mesh>();
            if (whole == null)
            {
                return parts;
            }
            var pos = whole.vertices;
            var nrm = whole.normals;
            var col = whole.colors;
            var tri = whole.triangles;
 
            var byCell = new Dictionary<(int, int), (List<int> Tri, Dictionary<int, int> Map,
                List<Vector3> Pos, List<Vector3> Nrm, List<Color> Col)>();
 
            for (int i = 0; i < tri.Length; i += 3)
            {
                var c = (pos[tri[i]] + pos[tri[i + 1]] + pos[tri[i + 2]]) / 3f;
                // Each triangle goes to the cell holding its centroid on x and z; with cellM 10, a
                // centroid at x 25, z -3 lands in cell (2, -1). A vertex shared by triangles in
                // different cells is copied into each of them.
                var key = (Mathf.FloorToInt(c.x / cellM), Mathf.FloorToInt(c.z / cellM));
                if (!byCell.TryGetValue(key, out var part))
                {
                    part = (new List<int>(), new Dictionary<int, int>(), new List<Vector3>(), new List<Vector3>(), new List<Color>());
                    byCell[key] = part;
                }
                for (int k = 0; k < 3; k++)
                {
                    int source = tri[i + k];
                    // Map turns a source index into this cell's local index, so a vertex shared
                    // within one cell is stored once.
                    if (!part.Map.TryGetValue(source, out int local))
                    {
                        local = part.Pos.Count;
                        part.Map[source] = local;
                        part.Pos.Add(pos[source]);
                        // Missing normals fall back to up and missing colours to white.
                        part.Nrm.Add(nrm.Length > source ? nrm[source] : Vector3.up);
                        part.Col.Add(col.Length > source ? col[source] : Color.white);
                    }
                    part.Tri.Add(local);
                }
            }
 
            foreach (var part in byCell.Values)
            {
                var mesh = new Mesh
                {
                    name = whole.name,
                    indexFormat = part.Pos.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16,
                };
                mesh.SetVertices(part.Pos);
                mesh.SetNormals(part.Nrm);
                mesh.SetColors(part.Col);
                mesh.SetTriangles(part.Tri, 0);
                mesh.RecalculateBounds();
                parts.Add(mesh);
            }
 
            return parts;
        }
 
        public static (List<Vector3> pos, List<Color> col, int[] map) Weld(List<Vector3> vertices, List<Color> colours)
        {
            var seen = new Dictionary<(int, int, int, Color), int>(vertices.Count / 3);
            var pos = new List<Vector3>(vertices.Count / 3);
            var col = new List<Color>(vertices.Count / 3);
            var map = new int[vertices.Count];
 
            for (int i = 0; i < vertices.Count; i++)
            {
                var p = vertices[i];
                // Positions round to whole millimetres and colours must match exactly, so x values
                // 0.0004 and 0.0006 fall into keys 0 and 1, while 0.0006 and 0.0014 share key 1.
                // The first vertex in a key keeps its exact position.
                var key = (Mathf.RoundToInt(p.x * 1000), Mathf.RoundToInt(p.y * 1000), Mathf.RoundToInt(p.z * 1000), colours[i]);
                if (!seen.TryGetValue(key, out int at))
                {
                    at = pos.Count;
                    seen[key] = at;
                    pos.Add(p);
                    col.Add(colours[i]);
                }
                map[i] = at;
            }
            return (pos, col, map);
        }
    }
}
