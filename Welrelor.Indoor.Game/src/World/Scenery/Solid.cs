using UnityEngine;

namespace Welrelor.Indoor.Game.World.Scenery
{
    /// <summary>
    /// A rotated box into a <see cref="MeshAccumulator"/> - the scenery's
    /// primitive: a pier, a post, a mast, a cable, all low-poly boxes.
    /// </summary>
    public static class Solid
    {
        /// <param name="along">the long axis</param>
        /// <param name="across">sets the facing; any vector, made perpendicular to "along"</param>
        public static void Box(MeshAccumulator mesh, Color32 colour, Vector3 centre,
                               Vector3 along, float width, float height, float length,
                               Vector3? across = null)
        {
            // A zero long axis falls back to world forward rather than giving NaN.
            var f = along.sqrMagnitude > 1e-10f ? along.normalized : Vector3.forward;
            // A given "across" is flattened against the long axis; if it is parallel to it, the
            // result is zero and the box collapses.
            var r = across is { } a ? Vector3.ProjectOnPlane(a, f).normalized
                                    : Vector3.Cross(Mathf.Abs(f.y) > 0.98f ? Vector3.forward : Vector3.up, f).normalized;
            var u = Vector3.Cross(f, r).normalized;
            // corners indexed by sign triple
            Vector3 C(float sx, float sy, float sz) =>
                centre + r * (sx * width / 2) + u * (sy * height / 2) + f * (sz * length / 2);
            var v = new Vector3[8];
            // Bit 0 picks the width side, bit 1 the height side, bit 2 the length side: corner 5
            // is (+1, -1, +1).
            for (int i = 0; i < 8; i++) v[i] = C((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1);
            // each face: four corners, wound to face away from the centre
            foreach (var (a1, b, c, d2) in new[] { (0,2,6,4),(1,5,7,3),(0,4,5,1),(2,3,7,6),(0,1,3,2),(4,6,7,5) })
            {
                var na = v[a1]; var nb = v[b]; var nc = v[c]; var nd = v[d2];
                // The winding is tested against the centre each time, so faces turn outwards even
                // when r, u, f form a left-handed set.
                if (Vector3.Dot(Vector3.Cross(nb - na, nc - na), (na + nb + nc + nd) / 4 - centre) >= 0)
                    mesh.Quad(colour, na, nb, nc, nd);
                else mesh.Quad(colour, na, nd, nc, nb);
            }
        }
    }
}
