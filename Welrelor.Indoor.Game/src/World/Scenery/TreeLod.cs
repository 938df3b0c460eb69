using System.Collections.Generic;
using UnityEngine;

namespace Welrelor.Indoor.Game.World.Scenery
{
    /// <summary>
    /// Low-detail stand-ins for tree models, sized to the model's crown: a
    /// six-sided cone for a conifer, a four-sided double pyramid otherwise.
    /// </summary>
    public static class TreeLod
    {
        /// <summary>Far-tier distance in metres.</summary>
        public const float FarM = 350f;

        const int Ring = 6;
        const int CrownFaces = 4;

        public static Mesh Far(Mesh model, bool conifer)
        {
            var bounds = CanopyBounds(model);
            var c = bounds.center; var e = bounds.extents;
            var v = new List<Vector3>();
            var crown = new List<int>();
            if (conifer)
            {
                // A cone from the crown's top down to a rim at its bottom,
                // closed underneath.
                float rimY = bounds.min.y;
                var apex = new Vector3(c.x, bounds.max.y, c.z);
                for (int k = 0; k < Ring; k++)
                {
                    float a0 = k * Mathf.PI * 2f / Ring, a1 = (k + 1) * Mathf.PI * 2f / Ring;
                    // Ellipse radii come from the crown's bounds extents, so the rim reaches the
                    // crown's widest horizontal extent.
                    var p0 = new Vector3(c.x + Mathf.Cos(a0) * e.x, rimY, c.z + Mathf.Sin(a0) * e.z);
                    var p1 = new Vector3(c.x + Mathf.Cos(a1) * e.x, rimY, c.z + Mathf.Sin(a1) * e.z);
                    // Outward winding; the second triangle caps the base, facing down.
                    Tri(v, crown, apex, p1, p0);
                    Tri(v, crown, new Vector3(c.x, rimY, c.z), p0, p1);
                }
            }
            else
            {
                // Two pyramids meeting at a four-point rim round the crown's middle.
                var top = new Vector3(c.x, bounds.max.y, c.z);
                var bot = new Vector3(c.x, bounds.min.y, c.z);
                var p = new[]
                {
                    new Vector3(c.x + e.x, c.y, c.z),
                    new Vector3(c.x, c.y, c.z + e.z),
                    new Vector3(c.x - e.x, c.y, c.z),
                    new Vector3(c.x, c.y, c.z - e.z),
                };
                for (int k = 0; k < CrownFaces; k++)
                {
                    var a = p[k]; var b = p[(k + 1) % CrownFaces];
                    // The upper face winds outward and the lower face winds the opposite way, so
                    // both face away from the centre.
                    Tri(v, crown, top, b, a);
                    Tri(v, crown, bot, a, b);
                }
            }
            var m = new Mesh { name = model.name + " far" };
            m.SetVertices(v);
            // Same sub-mesh layout as the full models: trunk in 0, crown in 1.
            m.subMeshCount = 2;
            // The trunk sub-mesh is kept but left empty, so the full model's materials apply
            // unchanged and no trunk is drawn far away.
            m.SetTriangles(new int[0], 0);          // trunk: empty
            m.SetTriangles(crown, 1);               // crown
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

        /// <summary>Bounds of the crown sub-mesh, or of the whole model when it has none.</summary>
        public static Bounds CanopyBounds(Mesh model)
        {
            var v = model.vertices;
            // Checked before GetTriangles(1), which would be out of range on a single sub-mesh
            // model.
            if (model.subMeshCount < 2) return model.bounds;
            var t = model.GetTriangles(1);
            if (t.Length == 0) return model.bounds;
            // Starts from a real crown vertex with zero size, so the origin is not pulled into the
            // bounds.
            var b = new Bounds(v[t[0]], Vector3.zero);
            foreach (int i in t) b.Encapsulate(v[i]);
            return b;
        }
    }
}
