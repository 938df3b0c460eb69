/*
 * Builds the procedural tree models. Each public method hands a shape lambda to Build. Build gives
 * the lambda one shared vertex list and two index lists, then writes the trunk list to sub-mesh 0
 * and the crown list to sub-mesh 1 and recalculates normals and bounds. The shape helpers emit
 * geometry through Tri, which adds three new vertices for every triangle. No vertex is shared, so
 * the recalculated normals stay flat per face. Ring places points on a horizontal circle around
 * the model's vertical axis.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Welrelor.Indoor.Game.World.Scenery
{
    /// <summary>
    /// Procedurally built tree models. Each model has two sub-meshes: the
    /// trunk in sub-mesh 0 and the crown in sub-mesh 1.
    /// </summary>
    public static class TreeMeshes
    {
        /// <summary>A six-sided prism trunk under a blob canopy.</summary>
        public static Mesh Broadleaf() => Build("Broadleaf", (v, t, c) =>
        {
            // The trunk rises to 2.4. The blob reaches 2.8 below its 4.6 centre, down to 1.8, so
            // the trunk top sits hidden inside the canopy.
            Prism(v, t, 0f, 2.4f, 0.22f, 6);
            Blob(v, c, new Vector3(0f, 4.6f, 0f), new Vector3(2.4f, 2.8f, 2.4f));
        });

        /// <summary>A trunk under two overlapping cones, narrowing upward.</summary>
        public static Mesh Conifer() => Build("Conifer", (v, t, c) =>
        {
            Prism(v, t, 0f, 1.6f, 0.18f, 6);
            // The lower cone spans 1.2 to 4.6 and the upper cone 3.6 to 7.6, so they overlap by a
            // metre. The trunk top at 1.6 lies inside the lower cone.
            Cone(v, c, 1.2f, 4.6f, 2.0f, 8);
            Cone(v, c, 3.6f, 7.6f, 1.4f, 8);
        });

        static Mesh Build(string name, Action<List<Vector3>, List<int>, List<int>> shape)
        {
            var v = new List<Vector3>();
            var trunk = new List<int>();
            var crown = new List<int>();
            shape(v, trunk, crown);
            var m = new Mesh { name = name };
            m.SetVertices(v);
            m.subMeshCount = 2;
            m.SetTriangles(trunk, 0);
            m.SetTriangles(crown, 1);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        static void Tri(List<Vector3> v, List<int> t, Vector3 a, Vector3 b, Vector3 c)
        {
            t.Add(v.Count); v.Add(a);
            t.Add(v.Count); v.Add(b);
            t.Add(v.Count); v.Add(c);
        }

        static Vector3 Ring(float angle, float radius, float y)
            => new Vector3(Mathf.Cos(angle) * radius, y, Mathf.Sin(angle) * radius);

        /// <summary>
        /// Only the side walls are built, two triangles per side and no end caps.
        /// </summary>
        static void Prism(List<Vector3> v, List<int> t, float y0, float y1, float r, int sides)
        {
            for (int i = 0; i < sides; i++)
            {
                float a = i * Mathf.PI * 2f / sides, b = (i + 1) * Mathf.PI * 2f / sides;
                var a0 = Ring(a, r, y0); var b0 = Ring(b, r, y0);
                var a1 = Ring(a, r, y1); var b1 = Ring(b, r, y1);
                Tri(v, t, a0, a1, b1);
                Tri(v, t, a0, b1, b0);
            }
        }

        static void Cone(List<Vector3> v, List<int> t, float y0, float y1, float r, int sides)
        {
            var apex = new Vector3(0f, y1, 0f);
            // Each sector adds one slanted triangle up to the apex and one flat triangle to the
            // rim centre, which closes the base.
            for (int i = 0; i < sides; i++)
            {
                float a = i * Mathf.PI * 2f / sides, b = (i + 1) * Mathf.PI * 2f / sides;
                var p = Ring(a, r, y0);
                var q = Ring(b, r, y0);
                Tri(v, t, p, apex, q);
                Tri(v, t, p, q, new Vector3(0f, y0, 0f));
            }
        }

        /// <summary>
        /// An octahedron squashed to <paramref name="size"/>, each face split
        /// into four triangles.
        /// </summary>
        static void Blob(List<Vector3> v, List<int> t, Vector3 centre, Vector3 size)
        {
            // Normalising before scaling pushes the edge midpoints out onto the ellipsoid. For
            // example, (0, 0.5, 0.5) becomes about (0, 0.71, 0.71) before the size is applied.
            Vector3 S(Vector3 l) => centre + Vector3.Scale(l.normalized, size);
            var d = new[] { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back };
            // These are indices into d. The first four faces meet at up and the last four at down.
            int[][] s = { new[]{0,4,3}, new[]{0,3,5}, new[]{0,5,2}, new[]{0,2,4},
                          new[]{1,3,4}, new[]{1,5,3}, new[]{1,2,5}, new[]{1,4,2} };
            foreach (var f in s)
            {
                // One level of subdivision so the silhouette is not a diamond.
                var a = d[f[0]]; var b = d[f[1]]; var c = d[f[2]];
                var ab = (a + b) / 2f; var bc = (b + c) / 2f; var ca = (c + a) / 2f;
                Tri(v, t, S(a), S(ab), S(ca));
                Tri(v, t, S(ab), S(b), S(bc));
                Tri(v, t, S(ca), S(bc), S(c));
                // This is the middle triangle that joins the three midpoints.
                Tri(v, t, S(ab), S(bc), S(ca));
            }
        }
    }
}
