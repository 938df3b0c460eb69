using System;
using System.Collections.Generic;
using UnityEngine;

namespace Welrelor.Indoor.Game.World.Scenery
{
    /// Named buildings that get more than the prism the footprint
    /// extrudes to: a church gets a tower with a spire and louvres, a
    /// castle gets battlements and a keep, and a silo gets round walls
    /// and a domed cap. Silhouettes only; what the eye takes in at
    /// walking distance is the outline.
    public static class Landmarks
    {
        /// <summary>
        /// Running totals of what was built; they are never reset in this class.
        /// </summary>
        public static int Churches, Castles, Farms;

        private static readonly Color32 ChurchWall = new Color32(228, 220, 200, 255);
        private static readonly Color32 CastleWall = new Color32(214, 205, 186, 255);
        private static readonly Color32 Spire = new Color32(91, 95, 102, 255);
        private static readonly Color32 KeepCap = new Color32(140, 72, 49, 255);
        private static readonly Color32 Louvre = new Color32(47, 52, 58, 255);
        private static readonly Color32 SiloWall = new Color32(201, 198, 189, 255);
        private static readonly Color32 SiloCap = new Color32(142, 147, 153, 255);

        // The body is extruded with a light wall and a gabled roof unless
        // the building says otherwise; a tower with a spire and louvres
        // stands at one end of it.
        public static bool Church(MapBuilding b, Buildings.Context ctx, MeshAccumulator mesh)
        {
            // The building's own colour and roof are only lent to Extrude and put back afterwards,
            // so the defaults never stay on the map data.
            var wall = b.WallColour;
            var roof = b.Roof;
            b.WallColour = b.WallColour ?? "#e4dcc8";
            b.Roof = b.Roof ?? "gabled";
            // Footing gives the centre, seat height, eaves height and ring that the tower is
            // placed against.
            var ok = Buildings.Extrude(b, ctx, mesh, out var footing);
            b.WallColour = wall;
            b.Roof = roof;
            // If the body fails, no tower is drawn either.
            if (!ok) return false;

            // A missing width or depth is taken as 10 m.
            var length = b.W > 0 ? b.W : 10f;
            var breadth = b.D > 0 ? b.D : 10f;
            // Belfry is twice the building height, kept between 16 and 45 m; for example a 12 m
            // body gives 24 m.
            var belfry = Mathf.Clamp((b.H > 0 ? b.H : 12f) * 2f, 16f, 45f);
            var size = Mathf.Clamp(Mathf.Min(length, breadth) * 0.55f, 3f, 7f);

            var (u, v) = Axes(b.A);
            // Moves the tower along u toward one end of the body, 85% of the way while keeping it
            // inside. Example: a 20 m long body with a 5.5 m tower gives an offset of −0.85 × 7.25
            // ≈ −6.2 m.
            var at = footing.Centre + u * (-0.85f * (length / 2f - size / 2f));

            // A tower that would stand on a road is left out; the body
            // alone stays.
            if (ctx.Road.Within(at.x, at.y, 4.5f + size)) return true;

            // The tower starts 0.3 m below the seat so no gap shows on sloping ground.
            Tower(mesh, ChurchWall, Spire, at, u, v, size,
                footing.SeatY - 0.3f, footing.SeatY + belfry, belfry * 0.3f, louvres: true);
            Churches++;
            return true;
        }

        // A flat-roofed prism with battlements, and a crenellated keep
        // on top.
        public static bool Castle(MapBuilding b, Buildings.Context ctx, MeshAccumulator mesh)
        {
            var wall = b.WallColour;
            var roof = b.Roof;
            var savedH = b.H;
            // The roof is forced flat so the battlements have an edge to stand on; colour, roof
            // and height are all put back after extrusion.
            b.WallColour = b.WallColour ?? "#d6cdba";
            b.Roof = "flat";
            // A castle with no height is built 12 m tall.
            if (b.H <= 0) b.H = 12f;
            var ok = Buildings.Extrude(b, ctx, mesh, out var footing);
            b.WallColour = wall;
            b.Roof = roof;
            b.H = savedH;
            if (!ok) return false;

            // The merlons run along the extruded outline at the eaves.
            Battlements(mesh, footing.Ring, footing.EavesY);

            var longest = Mathf.Max(b.W > 0 ? b.W : 14f, b.D > 0 ? b.D : 14f);
            // The keep is 5 m taller than the body, kept between 14 and 40 m. It reads the
            // restored height, so a missing height gives 20 m, not 17 m.
            var height = Mathf.Clamp((b.H > 0 ? b.H : 15f) + 5f, 14f, 40f);
            var size = Mathf.Clamp(longest * 0.16f, 4f, 9f);

            var (u, v) = Axes(b.A);
            // The keep sits off-centre in the footprint.
            var at = footing.Centre + u * (-0.6f * (Mathf.Max(b.W, 8f) / 2f - size / 2f))
                + v * (0.42f * (Mathf.Max(b.D, 8f) / 2f - size / 2f));

            Tower(mesh, CastleWall, KeepCap, at, u, v, size,
                footing.SeatY - 0.3f, footing.SeatY + height, height * 0.22f, louvres: false);
            // The keep is crowned with merlons along its own square outline.
            Battlements(mesh, Square(at, u, v, size / 2f), footing.SeatY + height);
            Castles++;
            return true;
        }

        // Silos are drawn round; every other farm building falls through
        // to the ordinary extrusion.
        public static bool Farm(MapBuilding b, Buildings.Context ctx, MeshAccumulator mesh)
        {
            if (b.Kind == "silo") return Silo(b, ctx, mesh);
            if (!Buildings.Extrude(b, ctx, mesh)) return false;
            Farms++;
            return true;
        }

        private static bool Silo(MapBuilding b, Buildings.Context ctx, MeshAccumulator mesh)
        {
            // A silo with no centre cannot be placed and is dropped.
            if (b.Centre == null || b.Centre.Length < 2) return false;
            var at = ctx.Project(b.Centre[0], b.Centre[1]);
            var radius = Mathf.Clamp(Mathf.Min(b.W > 0 ? b.W : 6f, b.D > 0 ? b.D : 6f) / 2f, 2f, 6f);
            // Off the terrain, within road clearance or over an existing surface, no silo is
            // drawn, and unlike a church nothing stands in its place.
            if (!ctx.Ground.Contains(at.x, at.y) || ctx.Road.Within(at.x, at.y, 4.5f + radius + 1f) ||
                ctx.Surfaces.Covers(at.x, at.y, radius)) return false;
            var ground = ctx.Ground.HeightAt(at.x, at.y);
            var eave = b.H > 0 ? b.H : 14f;

            // Fourteen flat sides make the wall read as round.
            const int sides = 14;
            for (var i = 0; i < sides; i++)
            {
                var a0 = i * Mathf.PI * 2f / sides;
                var a1 = (i + 1) * Mathf.PI * 2f / sides;
                var p0 = new Vector3(at.x + Mathf.Cos(a0) * radius, 0f, at.y + Mathf.Sin(a0) * radius);
                var p1 = new Vector3(at.x + Mathf.Cos(a1) * radius, 0f, at.y + Mathf.Sin(a1) * radius);
                Outward(mesh, SiloWall,
                    new Vector3(p0.x, ground - 0.3f, p0.z), new Vector3(p1.x, ground - 0.3f, p1.z),
                    new Vector3(p1.x, ground + eave, p1.z), new Vector3(p0.x, ground + eave, p0.z),
                    new Vector3(at.x, ground + eave / 2f, at.y));

                // The cap rises to a ring drawn in towards the centre and
                // closes to a low point above it, drawn from both sides.
                var m0 = Vector3.Lerp(new Vector3(p0.x, 0f, p0.z), new Vector3(at.x, 0f, at.y), .45f);
                var m1 = Vector3.Lerp(new Vector3(p1.x, 0f, p1.z), new Vector3(at.x, 0f, at.y), .45f);
                // The cap shoulder rises 0.35 of the radius above the eave; its apex rises half
                // the radius above it.
                m0.y = m1.y = ground + eave + radius * .35f;
                Outward(mesh, SiloCap,
                    new Vector3(p0.x, ground + eave, p0.z), new Vector3(p1.x, ground + eave, p1.z),
                    m1, m0, new Vector3(at.x, ground + eave - radius, at.y));
                // Both windings are emitted so the cap top shows whichever side faces the camera.
                mesh.Triangle(SiloCap, m0, new Vector3(at.x, ground + eave + radius * .5f, at.y), m1);
                mesh.Triangle(SiloCap, m0, m1, new Vector3(at.x, ground + eave + radius * .5f, at.y));
            }
            Farms++;
            return true;
        }

        // A square tower with a pyramid cap, and optionally one louvre on
        // each face below the cap.
        private static void Tower(MeshAccumulator mesh, Color32 wall, Color32 cap, Vector2 at,
            Vector2 u, Vector2 v, float size, float y0, float y1, float capH, bool louvres)
        {
            var centre = new Vector3(at.x, (y0 + y1) / 2f, at.y);
            Solid.Box(mesh, wall, centre, Vector3.up, size, size, y1 - y0, new Vector3(u.x, 0f, u.y));

            // The cap overhangs the walls by a quarter metre on each side.
            var half = size / 2f + 0.25f;
            var square = Square(at, u, v, half);
            var apex = new Vector3(at.x, y1 + capH, at.y);
            for (var i = 0; i < 4; i++)
            {
                var a = square[i];
                var b = square[(i + 1) % 4];
                // Passing the apex twice turns each quad into a triangle of the pyramid.
                Outward(mesh, cap, new Vector3(a.x, y1, a.y), new Vector3(b.x, y1, b.y), apex, apex, new Vector3(at.x, y1, at.y));
            }

            if (!louvres) return;
            foreach (var d in new[] { u, -u, v, -v })
            {
                var side = new Vector2(-d.y, d.x);
                // Louvres stand 5 cm proud of the wall face so they do not fight it.
                var face = at + d * (size / 2f + 0.05f);
                var low = y1 - size * 0.9f;
                var high = y1 - size * 0.25f;
                var w = size * 0.18f;
                var p0 = new Vector3(face.x - side.x * w, low, face.y - side.y * w);
                var p1 = new Vector3(face.x + side.x * w, low, face.y + side.y * w);
                Outward(mesh, Louvre, p0, p1, new Vector3(p1.x, high, p1.z), new Vector3(p0.x, high, p0.z),
                    new Vector3(at.x, (low + high) / 2f, at.y));
            }
        }

        // A merlon every two metres along each edge of the ring; edges
        // shorter than a metre get none.
        private static void Battlements(MeshAccumulator mesh, List<Vector2> ring, float top)
        {
            for (var i = 0; i < ring.Count; i++)
            {
                var a = ring[i];
                var b = ring[(i + 1) % ring.Count];
                var edge = b - a;
                var length = edge.magnitude;
                if (length < 1f) continue;
                var along = edge / length;
                // Merlons start 0.6 m in and stop 0.4 m short of the far corner.
                for (var t = .6f; t < length - .4f; t += 2f)
                {
                    var p = a + along * t;
                    Solid.Box(mesh, CastleWall, new Vector3(p.x, top + .45f, p.y),
                        new Vector3(along.x, 0f, along.y), .6f, .9f, 1f, null);
                }
            }
        }

        /// <summary>
        /// u is the building's long axis turned by angle A; v is at right angles to it.
        /// </summary>
        private static (Vector2 u, Vector2 v) Axes(float a) =>
            (new Vector2(Mathf.Cos(a), -Mathf.Sin(a)), new Vector2(-Mathf.Sin(a), -Mathf.Cos(a)));

        private static List<Vector2> Square(Vector2 at, Vector2 u, Vector2 v, float half) => new List<Vector2>
        {
            at - u * half - v * half, at + u * half - v * half,
            at + u * half + v * half, at - u * half + v * half
        };

        // Testing the face against a point inside instead of trusting the
        // order of its corners keeps every wall, cap and louvre turned
        // outwards without reordering each call site.
        private static void Outward(MeshAccumulator mesh, Color32 colour, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 inside)
        {
            // The face centre is measured against a point inside the solid; a non-negative dot
            // keeps a,b,c,d order, otherwise it is reversed.
            var faceCentre = (a + b + c) / 3f;
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), faceCentre - inside) >= 0) mesh.Quad(colour, a, b, c, d);
            else mesh.Quad(colour, a, d, c, b);
        }
    }
}
