using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Welrelor.Indoor.Game.World.Scenery
{
    /// <summary>
    /// Flat-shaded faces gathered by colour, then built as one mesh: every face keeps its own
    /// vertices, so the low-poly edges stay hard. Not index based like <see cref="ColouredMesh"/>.
    /// </summary>
    public sealed class MeshAccumulator
    {
        private readonly List<Vector3> vertices = new List<Vector3>();
        private readonly List<Color32> vertexColours = new List<Color32>();
        private readonly Dictionary<Color32, List<int>> byColour = new Dictionary<Color32, List<int>>();
        // First-seen order, so submeshes and their materials come out in the order they were drawn.
        private readonly List<Color32> order = new List<Color32>();

        /// <summary>
        /// A quad facing along Cross(b - a, c - a); with c == d it is the triangle a, b, c.
        /// </summary>
        public void Quad(Color32 colour, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            Triangle(colour, a, b, c);
            if (c != d) Triangle(colour, a, c, d);
        }

        public void Triangle(Color32 colour, Vector3 a, Vector3 b, Vector3 c)
        {
            if (!byColour.TryGetValue(colour, out var list))
            {
                byColour[colour] = list = new List<int>();
                order.Add(colour);
            }
            Add(list, colour, a);
            Add(list, colour, b);
            Add(list, colour, c);
        }

        private void Add(List<int> list, Color32 colour, Vector3 v)
        {
            list.Add(vertices.Count);
            vertices.Add(v);
            vertexColours.Add(colour);
        }

        /// <summary>One submesh per colour, the colours in submesh order; null when nothing was drawn.</summary>
        public Mesh Build(string name, out List<Color32> colours)
        {
            colours = new List<Color32>(order);
            if (vertices.Count == 0) return null;
            var mesh = Start(name);
            mesh.subMeshCount = order.Count;
            for (int i = 0; i < order.Count; i++) mesh.SetTriangles(byColour[order[i]], i);
            return Finish(mesh);
        }

        /// <summary>One submesh with the colours on the vertices (linear, as <see cref="ColouredMesh"/> keeps them); null when empty.</summary>
        public Mesh BuildVertexColoured(string name)
        {
            if (vertices.Count == 0) return null;
            var mesh = Start(name);
            mesh.SetColors(vertexColours.ConvertAll(c => ((Color)c).linear));
            var all = new List<int>(vertices.Count);
            for (int i = 0; i < vertices.Count; i++) all.Add(i);
            mesh.SetTriangles(all, 0);
            return Finish(mesh);
        }

        private Mesh Start(string name)
        {
            var mesh = new Mesh
            {
                name = name,
                indexFormat = vertices.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16,
            };
            mesh.SetVertices(vertices);
            return mesh;
        }

        private static Mesh Finish(Mesh mesh)
        {
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
