using System.Collections.Generic;
using UnityEngine;

namespace Welrelor.Indoor.Game.World.Scenery
{
    /// <summary>
    /// Tunnels along a line. A ridden tunnel that follows the road becomes a
    /// bore: an arched pipe with a floor, a collar at each portal and a
    /// covered approach at each end. Anything else becomes a box following
    /// the line, with pillars along one side for a gallery.
    /// </summary>
    public static class Tunnels
    {
        public const float RingM = 6f;
        public const float BoreHeightM = 6f;
        public const float BoreMarginM = 1.1f;
        public const float PortalRimM = 1.4f;
        public const float CoverM = 2.5f;
        const int ArchSteps = 8;

        public static int Bores, Galleries;

        /// <summary>
        /// The bore's cross-section: straight sides from just below the floor
        /// up to the springing line, then an arch to <paramref name="height"/>.
        /// Returned from the left floor corner round the crown to the right
        /// floor corner.
        /// </summary>
        public static List<Vector2> Section(float half, float height)
        {
            // Springing height is at least 0.5 m and at most half the height. Example: half 5,
            // height 6 gives min(3, 1.75) = 1.75.
            float springing = Mathf.Max(0.5f, Mathf.Min(height * 0.5f, height - half * 0.85f));
            // The rest of the height becomes the arch rise, at least 0.3 m; with the example above
            // it is 4.25.
            float arch = Mathf.Max(0.3f, height - springing);
            // Side walls start 0.05 m below the station so the floor, dropped 0.03 m, meets them
            // without a visible gap.
            var s = new List<Vector2> { new Vector2(-half, -0.05f), new Vector2(-half, springing) };
            for (int i = 1; i < ArchSteps; i++)
            {
                // Sweeps from pi down toward 0, left to right. The end angles are skipped because
                // the springing points are added explicitly.
                float a = Mathf.PI - i / (float)ArchSteps * Mathf.PI;
                s.Add(new Vector2(Mathf.Cos(a) * half, springing + Mathf.Sin(a) * arch));
            }
            s.Add(new Vector2(half, springing));
            s.Add(new Vector2(half, -0.05f));
            return s;
        }

        /// <summary>
        /// A bore where a ridden tunnel can follow the road, otherwise a box
        /// along the line.
        /// </summary>
        public static void Build(List<Vector2> line, string kind, float halfWidth, bool ridden, Buildings.Context ctx, MeshAccumulator mesh)
        {
            if (line == null || line.Count < 2 || string.IsNullOrEmpty(kind)) return;
            // Box is used only when Bore returns false, which happens when any station is more
            // than 25 m from the road.
            if (kind == "tunnel" && ridden && Bore(line, halfWidth, ctx, mesh)) return;
            Box(line, kind, halfWidth, ridden, ctx, mesh);   // gallery, or a tunnel that could not follow the road
        }

        /// <summary>Resample the line every six metres, floored on the road where it rides, else on the ground.</summary>
        static List<Station> Stations(List<Vector2> line, Buildings.Context ctx, bool onRoute)
        {
            var pts = Shore.Resample(line, 6f);
            if (pts.Count < 2) return null;
            var st = new List<Station>();
            for (int i = 0; i < pts.Count; i++)
            {
                var p = pts[i];
                // Central difference of the neighbours, one-sided at the ends. Duplicate
                // neighbouring points give a zero vector, so Across comes out zero.
                Vector2 t = pts[Mathf.Min(pts.Count - 1, i + 1)] - pts[Mathf.Max(0, i - 1)];
                t.Normalize();
                float floor;
                if (onRoute)
                {
                    // Any station out of reach rejects the whole line, so a bore never follows the
                    // road only partway.
                    var (d, nominal) = ctx.Road.Nearest(p.x, p.y, 25f);
                    if (d > 25f) return null;
                    floor = nominal;
                }
                else floor = ctx.Ground.HeightAt(p.x, p.y);
                // Across is the tangent turned a quarter turn in the horizontal plane.
                st.Add(new Station { At = new Vector3(p.x, floor, p.y), Across = new Vector3(t.y, 0f, -t.x) });
            }
            return st;
        }

        static bool Bore(List<Vector2> line, float halfWidth, Buildings.Context ctx, MeshAccumulator mesh)
        {
            var st = Stations(line, ctx, true);
            if (st == null) return false;
            var profile = Section(halfWidth + BoreMarginM, BoreHeightM);

            // The lining faces a point three metres above the middle of each segment.
            const float sink = 3f;
            // leftX is minus the half-width, so Across times leftX reaches the left wall.
            var leftX = profile[0].x;
            for (int i = 0; i + 1 < st.Count; i++)
            {
                var a = st[i]; var b = st[i + 1];
                for (int j = 0; j + 1 < profile.Count; j++)
                {
                    var p = profile[j]; var q = profile[j + 1];
                    var a0 = a.At + a.Across * p.x + Vector3.up * p.y;
                    var b0 = b.At + b.Across * p.x + Vector3.up * p.y;
                    var b1 = b.At + b.Across * q.x + Vector3.up * q.y;
                    var a1 = a.At + a.Across * q.x + Vector3.up * q.y;
                    Inward(mesh, Lining, a0, b0, b1, a1, (a.At + b.At) / 2f + Vector3.up * sink);
                }
                // Floor.
                var fl = Vector3.down * 0.03f;
                // Emitted in both windings so the floor shows from above and below whatever the
                // station direction.
                mesh.Quad(Floor, a.At + a.Across * leftX + fl, b.At + b.Across * leftX + fl,
                                 b.At - b.Across * leftX + fl, a.At - a.Across * leftX + fl);
                mesh.Quad(Floor, a.At + a.Across * leftX + fl, a.At - a.Across * leftX + fl,
                                 b.At - b.Across * leftX + fl, b.At + b.Across * leftX + fl);
            }

            Portal(mesh, st[0], profile);
            Portal(mesh, st[st.Count - 1], profile);
            // Cover over the approach at each end.
            float crown = 8.5f;
            // The outer half-width adds 1.5 m of rock to the bore margin, plus a further 1 m for
            // the approach cover.
            float outerHalf = halfWidth + BoreMarginM + 1.5f + 1f;
            PortalBox(mesh, st, false, profile, outerHalf, crown);
            PortalBox(mesh, st, true, profile, outerHalf, crown);
            // The ground is given the bore half-width plus 1.5 m and the 8.5 m crown, the same
            // figures used for the covers.
            ctx.Ground.AddTunnel(line, halfWidth + BoreMarginM + 1.5f, crown);
            Bores++;
            return true;
        }

        static void Portal(MeshAccumulator mesh, Station st, List<Vector2> section)
        {
            // The scale grows the arch outward by about PortalRimM at the springing. The divisor
            // is at least 1 so a narrow bore does not blow up.
            float scale = 1f + PortalRimM / Mathf.Max(1f, Mathf.Abs(section[0].x));
            for (int i = 0; i + 1 < section.Count; i++)
            {
                var p = section[i]; var q = section[i + 1];
                var p0 = st.At + st.Across * p.x + Vector3.up * p.y;
                var q0 = st.At + st.Across * q.x + Vector3.up * q.y;
                // Scaling y too moves the outer edge up from the station; the lower ends sit at
                // -0.05 times the scale, so the ring stays near floor level.
                var q1 = st.At + st.Across * q.x * scale + Vector3.up * q.y * scale;
                var p1 = st.At + st.Across * p.x * scale + Vector3.up * p.y * scale;
                mesh.Quad(Collar, p0, q0, q1, p1);
                mesh.Quad(Collar, p0, p1, q1, q0);
            }
        }

        /// <summary>
        /// A box over the approach at one end of the bore: a roof at
        /// <paramref name="crown"/>, side walls reaching out past the portal
        /// rim, and a front face filling the rim's corners up to the roof.
        /// </summary>
        static void PortalBox(MeshAccumulator mesh, List<Station> stations, bool end,
                              List<Vector2> section, float outerHalf, float crown)
        {
            var st = end ? stations[stations.Count - 1] : stations[0];
            // Needs at least two stations, which Stations guarantees when it returns a list.
            var next = end ? stations[stations.Count - 2] : stations[1];
            // Points from the portal into the bore, so the roof and side boxes extend over the
            // tunnel mouth.
            var fwd = next.At - st.At; fwd.y = 0f; fwd.Normalize();
            var across = st.Across;
            float depth = 8.6f;
            var flat = st.At + Vector3.up * crown;

            // Half-width of the portal rim.
            float w0 = Mathf.Abs(section[0].x) + PortalRimM;
            // Front face: from the rim's outline up to the roof.
            for (int i = 0; i + 1 < section.Count; i++)
            {
                var p = section[i]; var q = section[i + 1];
                // This is the same ratio as the Portal scale once the half-width is 1 m or more,
                // so the face starts at the collar's outer edge.
                float s = w0 / Mathf.Abs(section[0].x);
                var a = st.At + across * p.x * s + Vector3.up * p.y * s;
                var b = st.At + across * q.x * s + Vector3.up * q.y * s;
                var c = new Vector3(b.x, flat.y, b.z);
                var d = new Vector3(a.x, flat.y, a.z);
                // Skips segments whose top edge reaches the roof level, so the quad would
                // otherwise be inverted or flat.
                if (Mathf.Max(a.y, b.y) >= flat.y) continue;   // the roof is there
                mesh.Quad(Collar, a, b, c, d);
                mesh.Quad(Collar, a, d, c, b);
            }
            foreach (float side in new[] { -1f, 1f })
            {
                var f = st.At + across * side * w0 + Vector3.down * 0.6f;
                // Wing walls sink 0.6 m into the ground and run from the rim out past the cover, 5
                // m beyond outerHalf.
                var b = st.At + across * side * (outerHalf + 4f + 1f) + Vector3.down * 0.6f;
                var top = b + Vector3.up * (crown + 1.2f);
                var e = f + Vector3.up * (crown + 1.2f);
                mesh.Quad(Collar, f, b, top, e);
                mesh.Quad(Collar, f, e, top, b);
                Solid.Box(mesh, Collar, st.At + across * side * (outerHalf - 0.3f) + fwd * depth / 2f + Vector3.up * crown / 2f,
                    fwd, 0.6f, crown, depth, across);
            }
            Solid.Box(mesh, Collar, flat + fwd * depth / 2f + Vector3.up * 0.3f,
                fwd, outerHalf * 2, 0.6f, depth, across);
        }

        /// <summary>
        /// A box following the line: a roof, side walls (pillars on one side
        /// for a gallery) and a lintel on two posts at each end.
        /// </summary>
        static void Box(List<Vector2> line, string kind, float halfWidth, bool ridden, Buildings.Context ctx, MeshAccumulator mesh)
        {
            // A ridden line that misses the road falls back to ground-following stations.
            var st = Stations(line, ctx, ridden) ?? Stations(line, ctx, false);
            if (st == null) return;
            float half = halfWidth + 0.9f;
            bool gallery = kind == "gallery";
            // Cap the number of segments.
            int n = Mathf.Min(st.Count - 1, 160);
            for (int i = 0; i < n; i++)
            {
                var a = st[i]; var b = st[i + 1];
                var mid = (a.At + b.At) / 2f;
                var seg = b.At - a.At;
                var across = a.Across;
                // Segments are lengthened by 5 cm so neighbouring boxes overlap and leave no
                // cracks at bends.
                float L = seg.magnitude + 0.05f;
                Solid.Box(mesh, Roof, mid + Vector3.up * 5.5f, seg, half * 2 + 1.2f, 0.6f, L, across);
                foreach (float side in new[] { 1f, -1f })
                {
                    if (gallery && side < 0f)   // pillars at every other station on this side
                    {
                        // On even segments only, so pillars stand 12 m apart at the 6 m resample
                        // spacing.
                        if (i % 2 == 0) Solid.Box(mesh, GalleryWall, a.At + across * (half + 0.3f) * side + Vector3.up * 5.2f / 2f,
                                                  Vector3.up, 0.75f, 0.75f, 5.2f, across);
                        continue;
                    }
                    Solid.Box(mesh, gallery ? GalleryWall : Wall, mid + across * (half + 0.3f) * side + Vector3.up * 5.2f / 2f,
                        seg, 0.6f, 5.2f, L, across);
                }
            }
            // Ends: a lintel on two posts.
            foreach (int e in new[] { 0, n })
            {
                var s = st[e];
                var along = Vector3.Cross(s.Across, Vector3.up);
                Solid.Box(mesh, Wall, s.At + Vector3.up * 5.75f, along, half * 2 + 2f, 1.5f, 1f, s.Across);
                foreach (float side in new[] { 1f, -1f })
                    Solid.Box(mesh, Wall, s.At + s.Across * (half + 0.5f) * side + Vector3.up * 6f / 2f,
                        Vector3.up, 1f, 1f, 6f, s.Across);
            }
            Galleries++;
        }

        /// <summary>Emit a quad facing <paramref name="axis"/> (into the pipe).</summary>
        static void Inward(MeshAccumulator mesh, Color32 colour, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 axis)
        {
            var n = Vector3.Cross(b - a, c - a);
            var mid = (a + b + c + d) / 4f;
            // Picks the winding whose normal points toward the axis point, so the lining is seen
            // from inside whatever the station order.
            if (Vector3.Dot(n, axis - mid) >= 0f) mesh.Quad(colour, a, b, c, d);
            else mesh.Quad(colour, a, d, c, b);
        }

        static readonly Color32 Lining = new Color32(74, 74, 72, 255);
        static readonly Color32 Collar = new Color32(138, 135, 129, 255);
        static readonly Color32 Wall = new Color32(134, 134, 127, 255);
        static readonly Color32 GalleryWall = new Color32(141, 138, 132, 255);
        static readonly Color32 Roof = new Color32(111, 111, 106, 255);
        static readonly Color32 Floor = new Color32(60, 61, 63, 255);

        struct Station { public Vector3 At; public Vector3 Across; }
    }
}
