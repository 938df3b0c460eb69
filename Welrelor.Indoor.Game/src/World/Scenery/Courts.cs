using UnityEngine;
 
namespace Welrelor.Indoor.Game.World.Scenery
{
    /// <summary>
    /// Football pitches and basketball courts from the estate plan: a levelled plinth with a sloping bank,
    /// painted markings, and goals or hoops.
    /// </summary>
    public static class Courts
    {
        /// <summary>How many courts were laid out, for the editor menu.</summary>
        public static int Built;

        private const float Line = 0.24f;
        private const float Mark = 0.02f;
 
        /// <summary>
        /// Lays out one court. Refused where it is neither football nor basketball, off the ground,
        /// near a road, or where <see cref="Base"/> finds no level pad.
        /// </summary>
        public static bool Place(MapBuilding court, Buildings.Context ctx, MeshAccumulator mesh)
        {
            if (court?.Centre == null || court.Centre.Length < 2)
            {
                return false;
            }
            bool football = court.Kind == "football";
            if (!football && court.Kind != "basketball")
            {
                return false;
            }
 
            // Project returns a ground-plane point whose y is the world z, which is why Vector3 c
            // is built from centre.y.
            var centre = ctx.Project(court.Centre[0], court.Centre[1]);
            if (!ctx.Ground.Contains(centre.x, centre.y))
            {
                return false;
            }
            // Half the larger side, held between 6 and 55 metres, sets the road clearance and the
            // sampling radius.
            float span = Mathf.Clamp(Mathf.Max(court.W, court.D) * 0.5f, 6f, 55f);
 
            // Refused near the road.
            if (ctx.Road.Within(centre.x, centre.y, 4.5f + Mathf.Min(span * 0.5f, 8f)))
            {
                return false;
            }
 
            // One level pad for the whole court, taken across it rather than at the centre, and refused on
            // steep ground.
            if (!Base(centre, Mathf.Min(span, 34f), ctx, out float top, out float low))
            {
                return false;
            }
 
            // Court angle A turns the local axes; u is the long axis and v lies at right angles to
            // it on the ground.
            var u = new Vector3(Mathf.Cos(court.A), 0f, -Mathf.Sin(court.A));
            var v = new Vector3(-u.z, 0f, u.x);
            var c = new Vector3(centre.x, top, centre.y);
            if (football)
            {
                Football(mesh, c, u, v, court.W, court.D, low);
            }
            else
            {
                Basketball(mesh, c, u, v, low);
            }
 
            Built++;
            return true;
        }
 
        /// <summary>
        /// Samples the footprint on a five by five grid and refuses it in water, near a road, on a covered
        /// surface or where the ground rises too much across it. <paramref name="top"/> is the highest sample
        /// lifted a little, <paramref name="low"/> the lowest.
        /// </summary>
        private static bool Base(Vector2 c, float radius, Buildings.Context ctx, out float top, out float low)
        {
            top = float.MinValue;
            low = float.MaxValue;
            foreach (var water in ctx.Water)
            {
                // Water is tested only at the centre, but roads and covered surfaces are tested at
                // all 25 samples.
                if (Polygons.Contains(water, c.x, c.y))
                {
                    return false;
                }
            }
            // The samples reach 0.7 of the radius, so the outer ring stays just inside the
            // footprint.
            var offsets = new[] { -0.7f, -0.35f, 0f, 0.35f, 0.7f };
            foreach (float su in offsets)
            {
                foreach (float sv in offsets)
                {
                    float x = c.x + su * radius;
                    float z = c.y + sv * radius;
                    if (ctx.Road.Within(x, z, 5.5f) || ctx.Surfaces.Covers(x, z, 0f))
                    {
                        return false;
                    }
                    float h = ctx.Ground.HeightAt(x, z);
                    if (h > top)
                    {
                        top = h;
                    }
                    if (h < low)
                    {
                        low = h;
                    }
                }
            }
            // The allowed rise is 0.75 metres or 12 percent of the radius, whichever is greater: a
            // radius of 20 allows 2.4.
            if (top - low > Mathf.Max(0.75f, radius * 0.12f))
            {
                return false;
            }
            // The pad sits 3 cm above the highest sample so ground does not show through it.
            top += 0.03f;
            return true;
        }
 
        /// <summary>The pitch surface.</summary>
        private static readonly Color32 Grass = new Color32(0x4F, 0x9B, 0x3F, 0xFF);
        /// <summary>The grass shoulder around a plinth.</summary>
        private static readonly Color32 Bank = new Color32(0x5E, 0x8F, 0x45, 0xFF);
        private static readonly Color32 Chalk = new Color32(0xF2, 0xF5, 0xF0, 0xFF);
        private static readonly Color32 Post = new Color32(0xF4, 0xF6, 0xF4, 0xFF);

        private static readonly Color32 Asphalt = new Color32(0x59, 0x5E, 0x64, 0xFF);
        private static readonly Color32 Court = new Color32(0x3F, 0x6F, 0xA6, 0xFF);
        private static readonly Color32 Key = new Color32(0xB8, 0x5C, 0x3A, 0xFF);
        private static readonly Color32 Steel = new Color32(0x3A, 0x3F, 0x45, 0xFF);

        private static readonly Color32 Rim = new Color32(0xE0, 0x6A, 0x22, 0xFF);

        /// <summary>
        /// A raised grass plinth, white markings and goals at both ends, sized to the plan's own
        /// measurements within sensible limits.
        /// </summary>
        private static void Football(MeshAccumulator mesh, Vector3 c, Vector3 u, Vector3 v,
            float width, float depth, float low)
        {
            // Zero or negative plan sizes fall back to 100 by 64 metres before the clamp.
            float length = Mathf.Clamp(width > 0f ? width : 100f, 45f, 120f);
            float breadth = Mathf.Clamp(depth > 0f ? depth : 64f, 28f, 80f);
            Plinth(mesh, Grass, c, u, v, length / 2f, breadth / 2f, low);
 
            // Markings sit 2 cm above the surface to avoid z-fighting with it.
            var up = Vector3.up * Mark;
            Flat(mesh, Chalk, c + up, u, v, Line / 2f, breadth / 2f);
            foreach (float su in new[] { -1f, 1f })
            {
                // Touchlines and goal lines are inset by half a line width so they lie inside the
                // plinth edge.
                Flat(mesh, Chalk, c + up + u * su * (length / 2f - Line / 2f), u, v, Line / 2f, breadth / 2f);
                Flat(mesh, Chalk, c + up + v * su * (breadth / 2f - Line / 2f), u, v, length / 2f, Line / 2f);
 
                // Penalty area, shrunk on short or narrow pitches.
                float boxV = Mathf.Min(16.5f, length * 0.16f);
                // On a 28-metre pitch the box is 17.36 metres wide rather than the full 40.3.
                float boxU = Mathf.Min(40.3f, breadth * 0.62f);
                Flat(mesh, Chalk, c + up + u * su * (length / 2f - boxV), u, v, Line / 2f, boxU / 2f);
                foreach (float side in new[] { -1f, 1f })
                {
                    Flat(mesh, Chalk, c + up + u * su * (length / 2f - boxV / 2f) + v * side * boxU / 2f,
                        u, v, boxV / 2f, Line / 2f);
                }
 
                // Goals stand 0.2 metres inside the goal line and rest on the pad, not on the
                // raised marking layer.
                Goal(mesh, c + u * su * (length / 2f - 0.2f), v);
            }
            Ring(mesh, Chalk, c + up, u, v, 9.15f, Line, 40);
        }
 
        /// <summary>
        /// A goal: two posts and a crossbar.
        /// </summary>
        private static void Goal(MeshAccumulator mesh, Vector3 at, Vector3 v)
        {
            // The crossbar, then the two posts.
            Solid.Box(mesh, Post, at + Vector3.up * 2.44f, v, 0.14f, 0.14f, 7.46f);
            foreach (float side in new[] { -1f, 1f })
            {
                Solid.Box(mesh, Post, at + v * side * 3.66f + Vector3.up * 1.22f,
                    Vector3.up, 0.14f, 0.14f, 2.44f);
            }
        }
 
        /// <summary>An asphalt plinth with a court, keys, circles and a hoop at each end.</summary>
        private static void Basketball(MeshAccumulator mesh, Vector3 c, Vector3 u, Vector3 v, float low)
        {
            Plinth(mesh, Asphalt, c, u, v, 15.5f, 9f, low);
 
            // The court paint sits at 1 cm, between the asphalt and the 2 cm lines, so all three
            // layers stay apart.
            var up = Vector3.up * 0.01f;
            Flat(mesh, Court, c + up, u, v, 14f, 7.5f);
 
            up = Vector3.up * Mark;
            foreach (float su in new[] { -1f, 1f })
            {
                // Boundary lines are 5 cm wide and inset by half of that, inside the 14 by 7.5
                // metre half extents.
                Flat(mesh, Chalk, c + up + u * su * (14f - 0.025f), u, v, 0.025f, 7.5f);
                Flat(mesh, Chalk, c + up + v * su * (7.5f - 0.025f), u, v, 14f, 0.025f);
                Flat(mesh, Key, c + up + u * su * 11.1f, u, v, 2.9f, 2.45f);
                Ring(mesh, Chalk, c + up + u * su * 8.2f, u, v, 1.8f, 0.05f, 40);
                // Hoops face the court centre: inward is the opposite of the side each end lies
                // on.
                Hoop(mesh, c + u * su * 14f, -u * su);
            }
            Flat(mesh, Chalk, c + up, u, v, 0.025f, 7.5f);
            Ring(mesh, Chalk, c + up, u, v, 1.8f, 0.05f, 40);
        }
 
        /// <summary>
        /// The pole and arm stand outside the baseline, the board and rim hang inside it.
        /// </summary>
        private static void Hoop(MeshAccumulator mesh, Vector3 baseline, Vector3 inward)
        {
            // The pole stands 0.6 metres outside the baseline, and the arm runs 1.7 metres inward
            // from it at backboard height.
            var post = baseline - inward * 0.6f;
            Solid.Box(mesh, Steel, post + Vector3.up * 1.7f, Vector3.up, 0.16f, 0.16f, 3.4f);
            Solid.Box(mesh, Steel, post + inward * 0.85f + Vector3.up * 3.35f, inward, 0.12f, 0.12f, 1.7f);
 
            var board = baseline + inward * 1.2f + Vector3.up * 3.35f;
            // The extra axis lays the board across the court, facing along inward.
            Solid.Box(mesh, Post, board, Vector3.up, 1.8f, 0.05f, 1.05f, Vector3.Cross(Vector3.up, inward));
 
            var rim = baseline + inward * 1.6f + Vector3.up * 3.05f;
            Ring(mesh, Rim, rim, inward, Vector3.Cross(Vector3.up, inward), 0.23f, 0.03f, 12);
        }
 
        /// <summary>
        /// The court's top surface and a sloping bank down from each of its edges.
        /// </summary>
        private static void Plinth(MeshAccumulator mesh, Color32 colour, Vector3 c, Vector3 u, Vector3 v,
            float hu, float hv, float low)
        {
            Flat(mesh, colour, c, u, v, hu, hv);
 
            var corners = new[]
            {
                c - u * hu - v * hv, c + u * hu - v * hv, c + u * hu + v * hv, c - u * hu + v * hv,
            };
            // The bank drops below the lowest ground sample and widens with its drop.
            float rise = c.y - low + 0.25f;
            for (int i = 0; i < 4; i++)
            {
                var a = corners[i];
                var b = corners[(i + 1) % 4];
                var outward = (a + b) * 0.5f - c;
                outward.y = 0f;
                // The bank runs out one metre plus three times its drop: a 0.5-metre drop gives a
                // 2.5-metre run.
                outward = outward.normalized * (1f + rise * 3f);
                var drop = Vector3.down * rise;
                Up(mesh, Bank, a, b, b + outward + drop, a + outward + drop);
            }
        }
 
        /// <summary>A horizontal quad centred on <paramref name="c"/>, given its own in-plane axes.</summary>
        private static void Flat(MeshAccumulator mesh, Color32 colour, Vector3 c, Vector3 u, Vector3 v,
            float hu, float hv)
        {
            Up(mesh, colour, c - u * hu - v * hv, c + u * hu - v * hv,
                c + u * hu + v * hv, c - u * hu + v * hv);
        }
 
        /// <summary>
        /// A lying ring of quads between <paramref name="radius"/> and <paramref name="radius"/> less
        /// <paramref name="width"/> across the given in-plane axes, facing up.
        /// </summary>
        private static void Ring(MeshAccumulator mesh, Color32 colour, Vector3 c, Vector3 u, Vector3 v,
            float radius, float width, int steps = 40)
        {
            for (int s = 0; s < steps; s++)
            {
                // The angles close the circle, because step steps-1 ends at exactly two pi.
                float a0 = (s * Mathf.PI * 2f) / steps;
                float a1 = ((s + 1) * Mathf.PI * 2f) / steps;
                var r0 = u * Mathf.Cos(a0) + v * Mathf.Sin(a0);
                var r1 = u * Mathf.Cos(a1) + v * Mathf.Sin(a1);
                Up(mesh, colour, c + r0 * (radius - width), c + r0 * radius,
                    c + r1 * radius, c + r1 * (radius - width));
            }
        }
 
        /// <summary>A quad wound so that it faces the sky.</summary>
        private static void Up(MeshAccumulator mesh, Color32 colour, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            var normal = Vector3.Cross(b - a, c - a);
            // The winding is flipped for quads facing down, so callers can pass corners in either
            // order around the quad.
            if (normal.y >= 0f)
            {
                mesh.Quad(colour, a, b, c, d);
            }
            else
            {
                mesh.Quad(colour, a, d, c, b);
            }
        }
    }
}
