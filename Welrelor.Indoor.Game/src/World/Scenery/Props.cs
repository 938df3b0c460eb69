using System.Collections.Generic;
using UnityEngine;

namespace Welrelor.Indoor.Game.World.Scenery
{
    /// <summary>
    /// Props for the avatar's surroundings: benches, lamps, bollards, information boards,
    /// shelters, towers and landmarks, each built from boxes, slabs and cylinders.
    ///
    /// Props stand on the ground. Small ones never sit on the carriageway, on a paved
    /// surface or in the water; a large one — crane, lighthouse, summit — is exempt
    /// from those checks.
    /// </summary>
    public static class Props
    {
        /// <summary>How many props have actually been placed.</summary>
        public static int Placed;

        /// <summary>
        /// 2π in single precision.
        /// </summary>
        private const float Tau = 6.2831855f;

        /// <summary>How many bus shelters have actually been placed.</summary>
        public static int Shelters;

        /// <summary>
        /// Splits a 0xRRGGBB integer into bytes, always fully opaque. For example 0x5D646C gives
        /// (0x5D, 0x64, 0x6C, 255); bits above the low 24 are dropped by the byte casts.
        /// </summary>
        private static Color32 Hex(int rgb) =>
            new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);

        /// <summary>True when this kind can be placed.</summary>
        public static bool Known(string kind) => kind != null && Kinds.ContainsKey(kind);

        /// <summary>
        /// Stand a prop down at <paramref name="at"/>. The position is in map space (y north);
        /// return false when it should not be there — off the ground, or (for a small prop)
        /// on the carriageway, a paved surface or in the water.
        /// </summary>
        public static bool Place(string kind, Vector2 at, Buildings.Context ctx, MeshAccumulator mesh)
        {
            // A null or unknown kind, or a point off the ground, is refused before any geometry is
            // emitted, so Placed only counts props that were really built.
            if (!Known(kind) || !ctx.Ground.Contains(at.x, at.y)) return false;

            // keep small things off the road and off a paved surface; big structures don't
            bool bigStructure = kind == "summit" || kind == "harbour_crane" || kind == "lighthouse";
            // The road margin of 6.2 m and the surface margin of 0.4 m apply only to small kinds;
            // the three big kinds skip both this check and the water check below.
            if (!bigStructure && (ctx.Road.Within(at.x, at.y, 6.2f)
                || ctx.Surfaces.Covers(at.x, at.y, 0.4f)))
                return false;
            // and not in the water; big structures are exempt here too
            if (!bigStructure)
                foreach (var loop in ctx.Water)
                    if (Polygons.Contains(loop, at.x, at.y)) return false;

            // Map y becomes the third component here, and Build negates it back, so Build receives
            // map y as its z and works in the flipped space.
            Build(kind, new Vector3(at.x, ctx.Ground.HeightAt(at.x, at.y), at.y), mesh);
            // Incremented only after Build returns; an exception inside a kind leaves the count
            // unchanged.
            Placed++;
            return true;
        }

        /// <summary>
        /// A bus stop beside the nearest road: a roofed shelter on four pairs of posts,
        /// an ad panel, a bench, and the sign on its post.
        ///
        /// It stands to the side of the road the given point lies on, far enough off the
        /// carriageway to keep clear of it.
        /// </summary>
        public static bool BusStop(Vector2 at, Buildings.Context ctx, MeshAccumulator mesh)
        {
            // No road within 60 m means no stop; the tuple gives the nearest road point and the
            // road's direction there.
            var road = ctx.Road.NearestPoint(at.x, at.y, 60f);
            if (road is not { } seg) return false;
            var (point, tangent) = seg;

            // The y difference is negated because world z is the negation of map y, so (dx, dy) is
            // the direction from the road to the point in world x/z.
            float dx = at.x - point.x, dy = -(at.y - point.y);   // map space → world
            float len = Mathf.Sqrt(dx * dx + dy * dy);
            // A point lying on the road gives no direction, so one perpendicular to the tangent is
            // chosen and len is set to 1 to skip the divide.
            if (len < 0.01f) { (dx, dy) = (-tangent.y, -tangent.x); len = 1f; } // dead on the line: pick a side
            dx /= len; dy /= len;

            // The shelter centre sits 6.3 m out from the road point, just beyond the 5.8 m
            // clearance checked next, so the stop clears the carriageway by only about half a
            // metre.
            float offset = 6.3f;
            float px = point.x + dx * offset, pz = -point.y + dy * offset;
            // Checks are made in map space, so the world z is negated back. A wider 1.8 m surface
            // margin covers the shelter's footprint, which is about 4 m by 2 m.
            if (ctx.Road.Within(px, -pz, 5.8f)
                || ctx.Surfaces.Covers(px, -pz, 1.8f)) return false;
            // The height lookup below needs the point to be on the ground, so this check comes
            // first.
            if (!ctx.Ground.Contains(px, -pz)) return false;

            // The builder is anchored at the shelter centre; Put adds local offsets and uses b.Y
            // as the base height.
            var b = new Builder(mesh, px, ctx.Ground.HeightAt(px, -pz), pz);
            // Atan2(dx, dy) turns local +z toward the road-away direction (dx, dy). With dx=0 and
            // dy=1, yaw is 0 and local z lines up with world z.
            float yaw = Mathf.Atan2(dx, dy);   // the long wall runs down the road
            float cos = Mathf.Cos(yaw), sin = Mathf.Sin(yaw);
            // local (+x along the road, +z out onto it) → world
            void Put(float ox, float oy, float oz, float sx, float sy, float sz, Color32 colour) =>
                b.Box(sx, sy, sz, px + ox * cos + oz * sin, b.Y + oy, pz - ox * sin + oz * cos, yaw, colour);

            // Colours are plain RGB triples passed through Hex.
            var steel = Hex(0x5D646C);
            var roofCol = Hex(0x8E959C);
            var glass = Hex(0x2F3A44);
            var bench = Hex(0x7A6A54);
            // the glazed sides come and go by block (~3 in 4), so a walked line varies;
            // the post pairs, the roof and the ad panel set the shape
            bool plain = UrbanBlockRoll(px, pz) % 4 == 0;

            // Posts stand at ±1.8 m along the road and ±0.75 m across it. Each post is 2.45 m tall
            // and centred at half that height, so it stands on the ground.
            foreach (float along in new[] { -1.8f, 1.8f })
                foreach (float across in new[] { -0.75f, 0.75f })
                    Put(along, 1.225f, across, 0.09f, 2.45f, 0.09f, steel);

            // The canopy at 2.52 m rests on the 2.45 m post tops, since 2.45 plus half of 0.14 is
            // 2.52. It overhangs the post grid slightly: 4.04 m against 3.6 m, and 1.94 m against
            // 1.5 m.
            Put(0, 2.52f, 0, 4.04f, 0.14f, 1.94f, roofCol);          // canopy over the long side
            // This panel sits at local z 0.72, the side facing away from the road; the bench at z
            // 0.49 is in front of it.
            Put(0, 1.274f, 0.72f, 3.51f, 2.107f, 0.05f, glass);      // ad panel, on the roadside wall
            // When the roll is divisible by 4 (about 1 in 4 stops) the side glazing is left out,
            // so the post pairs alone frame the ends.
            if (!plain)
                foreach (float gx in new[] { -1.77f, 1.77f })
                    Put(gx, 1.274f, 0, 0.05f, 2.107f, 1.41f, glass); // side glazing

            // The seat top sits at 0.46 + 0.035 m, and the legs below reach exactly 0.46 m, so the
            // seat rests on them.
            Put(0, 0.46f, 0.49f, 3.0f, 0.07f, 0.36f, bench);         // the bench
            foreach (float lx in new[] { -1.4f, 1.4f })
                Put(lx, 0.23f, 0.49f, 0.07f, 0.46f, 0.288f, steel); // its legs

            // the sign on the post — the flag that makes a bus stop a bus stop
            Put(2.7f, 1.35f, -0.75f, 0.12f, 2.70f, 0.12f, steel);
            // The flag sits near the top of the 2.7 m sign post, offset 0.02 m toward the road so
            // it sits clear of the post face.
            Put(2.7f, 2.52f, -0.77f, 0.50f, 0.36f, 0.06f, Hex(0x1F5FA8));

            // Counts only stops that passed every check; Placed is not touched here.
            Shelters++;
            return true;
        }

        /// <summary>Deterministic ~0–99 roll from a map position — same stop, same shelter.</summary>
        public static int UrbanBlockRoll(float x, float z)
        {
            // Quantizes to 1/31 m before hashing, so small float differences in a stop's position
            // still give the same roll.
            int Round(float v) => (int)Mathf.Floor(v * 31f + 0.5f);
            // Spatial-hash style mixing. Int overflow wraps, since C# arithmetic is unchecked by
            // default, and the uint cast makes the value non-negative before the modulo, so the
            // result is always 0–99.
            return (int)(((uint)(Round(x) * 73856093 ^ Round(z) * 19349663)) % 100u);
        }

        /// <summary>Stand a prop down at a position (x, height, map y), by kind.</summary>
        public static void Build(string kind, Vector3 at, MeshAccumulator mesh)
        {
            // The incoming z is map y; negating it gives the world z the builder works in, and the
            // random stream is seeded from that world position.
            float z = -at.z;
            // Throws for an unknown kind. Place screens with Known first, but direct callers of
            // Build must pass a valid key.
            Kinds[kind](new Builder(mesh, at.x, at.y, z), Buildings.Random(at.x, z));
        }

        /// <summary>What props exist — the studio lists them.</summary>
        public static IEnumerable<string> KindNames => Kinds.Keys;

        // ==================================================================
        // The kinds
        // ==================================================================

        private static readonly Dictionary<string, System.Action<Builder, System.Func<float>>> Kinds = new()
        {
            ["bench"] = (b, rand) =>
            {
                var wood = Hex(0x8A6A45);
                // Every call of rand() advances the per-prop stream, so reordering the calls in a
                // kind changes that prop's look at a given spot.
                float yaw = rand() * Mathf.PI * 2;
                b.Piece(yaw, 0, 0.45f, 0, 1.7f, 0.10f, 0.50f, wood);       // seat
                b.Piece(yaw, 0, 0.75f, -0.22f, 1.7f, 0.50f, 0.08f, wood);  // back
                foreach (float x in new[] { -0.70f, 0.70f })
                    b.Piece(yaw, x, 0.22f, 0, 0.10f, 0.45f, 0.50f, wood);
            },

            ["street_lamp"] = (b, rand) =>
            {
                // a tall column, an arm and a lamp head at the top
                var pole = Hex(0x54585C);
                var lamp = Hex(0xF3E2A8);
                b.Box(0.18f, 5.20f, 0.18f, b.X, b.Y + 2.6f, b.Z, 0, pole);
                float yaw = rand() * Mathf.PI * 2;
                float hx = Mathf.Cos(yaw) * 0.7f, hz = Mathf.Sin(yaw) * 0.7f;
                // The arm is centred halfway to the head, and Atan2(hx, hz) turns its 0.7 m length
                // along that direction, so it reaches from the pole to the lamp head at 0.7 m out.
                b.Box(0.12f, 0.12f, 0.70f, b.X + hx / 2, b.Y + 5.2f - 0.2f, b.Z + hz / 2,
                      Mathf.Atan2(hx, hz), pole);                                  // arm
                b.Box(0.50f, 0.30f, 0.50f, b.X + hx, b.Y + 5.2f - 0.35f, b.Z + hz, 0, lamp);
            },

            ["bollard"] = (b, rand) =>
            {
                // a short post that keeps the promenade off the road
                b.Box(0.22f, 0.9f, 0.22f, b.X, b.Y + 0.45f, b.Z, 0, Hex(0x3A3D40));
            },

            ["info_board"] = (b, rand) =>
            {
                // two posts and a board between them, with a cap over it — the kind of
                // sign you find at the foot of a trail
                var posts = Hex(0x6D573C);
                var board = Hex(0xD9CFAE);
                float yaw = rand() * Mathf.PI * 2;
                float cos = Mathf.Cos(yaw), sin = Mathf.Sin(yaw);
                // The posts stand along the board's own x, which Box turns to (cos, −sin).
                foreach (float s in new[] { -0.65f, 0.65f })
                    b.Box(0.12f, 2.2f, 0.12f, b.X + s * cos, b.Y + 1.1f, b.Z - s * sin, yaw, posts);
                b.Box(1.7f, 1.0f, 0.08f, b.X, b.Y + 1.5f, b.Z, yaw, board);
                b.Box(1.9f, 0.08f, 0.5f, b.X, b.Y + 2.25f, b.Z, yaw, posts);   // a small cap
            },

            ["picnic_table"] = (b, rand) =>
            {
                var wood = Hex(0x9A7549);
                float yaw = rand() * Mathf.PI * 2;
                b.Piece(yaw, 0, 0.75f, 0, 1.8f, 0.10f, 0.8f, wood);
                foreach (float z in new[] { -0.75f, 0.75f })
                    b.Piece(yaw, 0, 0.40f, z, 1.8f, 0.10f, 0.35f, wood);
                foreach (float x in new[] { -0.8f, 0.8f })
                    b.Piece(yaw, x, 0.37f, 0, 0.10f, 0.75f, 1.6f, wood);
            },

            ["wayside_cross"] = (b, rand) =>
            {
                // a 2.6m post with a cross-arm, and a little roof over the top
                var post = Hex(0x6B4F34);
                var roofCol = Hex(0x8A4A38);
                float yaw = rand() * Mathf.PI * 2;
                b.Box(0.16f, 2.6f, 0.16f, b.X, b.Y + 1.3f, b.Z, yaw, post);
                // The cross-arm is centred 0.6 m below the post top.
                b.Box(1.1f, 0.16f, 0.16f, b.X, b.Y + 2.6f - 0.6f, b.Z, yaw, post);
                b.Box(0.8f, 0.10f, 0.5f, b.X, b.Y + 2.6f + 0.08f, b.Z, yaw, roofCol);
            },

            ["wayside_shrine"] = (b, rand) =>
            {
                // a small house of a building, with a cross on the roof
                var walls = Hex(0xE8E2D4);
                var roofCol = Hex(0x8A4A38);
                var door = Hex(0x5F4632);
                float yaw = rand() * Mathf.PI * 2;
                b.Box(0.9f, 2.2f, 0.9f, b.X, b.Y + 1.1f, b.Z, yaw, walls);
                b.Piece(yaw, 0, 1.55f, 0.46f, 0.5f, 0.6f, 0.12f, door);            // on the front wall
                b.Box(1.2f, 0.16f, 1.2f, b.X, b.Y + 2.28f, b.Z, yaw, roofCol);     // eaves
                b.Box(0.08f, 0.5f, 0.08f, b.X, b.Y + 2.28f + 0.32f, b.Z, yaw, door); // finial
                b.Box(0.3f, 0.08f, 0.08f, b.X, b.Y + 2.28f + 0.38f, b.Z, yaw, door);
            },

            ["hunting_stand"] = (b, rand) =>
            {
                // a wooden cabin up on four legs, with a little roof
                var wood = Hex(0x7A5C3E);
                var trimCol = Hex(0x5F4632);
                float yaw = rand() * Mathf.PI * 2;
                float cos = Mathf.Cos(yaw), sin = Mathf.Sin(yaw);
                // four legs standing on the ground
                foreach (var (s, t) in new[] { (-0.7f, -0.7f), (0.7f, -0.7f), (-0.7f, 0.7f), (0.7f, 0.7f) })
                    b.Box(0.14f, 2.8f, 0.14f, b.X + s * cos + t * sin, b.Y + 1.4f, b.Z - s * sin + t * cos, yaw, wood);
                // the cabin on top of the legs, a window in front and the roof over it
                b.Box(1.9f, 1.4f, 1.9f, b.X, b.Y + 2.8f + 0.7f, b.Z, yaw, wood);
                // The window is pushed 0.96 m along the box's local z, so it sits on the front of
                // the 1.9 m cabin.
                b.Piece(yaw, 0, 2.8f + 0.9f, 0.96f, 0.9f, 0.5f, 0.12f, trimCol);
                b.Box(2.2f, 0.1f, 2.2f, b.X, b.Y + 2.8f + 1.45f, b.Z, yaw, trimCol);
            },

            ["beehive"] = (b, rand) =>
            {
                // a low stand carrying a long hive body, its row of coloured fronts and a roof
                var stand = Hex(0x7A5C3D);
                var roofCol = Hex(0x8A4A34);
                // Raw 0xRRGGBB values, converted with Hex where they are used.
                var boxes = new[] { 0xC8552F, 0xD9A62E, 0x3F6FA8, 0x4D8A4A, 0xC4C0B2 }; // a few colour variations
                float yaw = rand() * Mathf.PI * 2;
                float cos = Mathf.Cos(yaw), sin = Mathf.Sin(yaw);
                // a low stand
                foreach (var (s, t) in new[] { (-1.1f, -0.5f), (1.1f, -0.5f), (-1.1f, 0.5f), (1.1f, 0.5f) })
                    b.Box(0.14f, 0.5f, 0.14f, b.X + s * cos + t * sin, b.Y + 0.25f, b.Z - s * sin + t * cos, yaw, stand);
                // the hive body on it, with four coloured fronts
                b.Box(2.6f, 1.5f, 1.3f, b.X, b.Y + 1.25f, b.Z, yaw, stand);
                for (int i = 0; i < 4; i++)
                {
                    float off = -0.9f + i * 0.6f;
                    // C# % keeps the sign of the dividend, so (int)b.X % 5 can be as low as −4.
                    // Adding 5 before the final modulo keeps the index in range for any X.
                    var boxCol = Hex(boxes[(i + (int)b.X % 5 + 5) % boxes.Length]);
                    // Fronts are spread 0.6 m apart, from −0.9 m to +0.9 m along the hive, and set
                    // 0.66 m out from its centre line, just past the 0.65 m half-depth.
                    b.Box(0.5f, 1.1f, 0.06f, b.X + off * cos - 0.66f * sin, b.Y + 1.25f, b.Z - off * sin - 0.66f * cos, yaw, boxCol);
                }
                b.Box(3.0f, 0.14f, 1.7f, b.X, b.Y + 2.1f, b.Z, yaw, roofCol);
            },

            ["cave_entrance"] = (b, rand) =>
            {
                // standing stone either side of a dark opening, a lintel over it,
                // with a dark back wall between the posts
                var stone = Hex(0x7E7A72);
                var dark = Hex(0x14161A);
                float yaw = rand() * Mathf.PI * 2;
                float cos = Mathf.Cos(yaw), sin = Mathf.Sin(yaw);
                foreach (float s in new[] { -1.3f, 1.3f })
                    b.Box(1.2f, 2.6f, 1.4f, b.X + s * cos, b.Y + 1.3f, b.Z - s * sin, yaw, stone);
                b.Box(3.6f, 1.1f, 1.5f, b.X, b.Y + 2.9f, b.Z, yaw, stone);
                b.Box(1.6f, 2.3f, 0.5f, b.X, b.Y + 1.15f, b.Z, yaw, dark);
            },

            ["charging_station"] = (b, rand) =>
            {
                var pedestal = Hex(0xE8E6E0);
                var screen = Hex(0x3F9B57);
                float yaw = rand() * Mathf.PI * 2;
                b.Box(0.45f, 1.5f, 0.30f, b.X, b.Y + 0.75f, b.Z, yaw, pedestal);
                b.Piece(yaw, 0, 1.1f, -0.14f, 0.34f, 0.5f, 0.05f, screen);
            },

            ["chimney"] = (b, rand) =>
            {
                var brick = Hex(0x9C5B43);
                var base_ = Hex(0x7D4634);
                float yaw = rand() * Mathf.PI * 2;
                // a wide base, the stack in two stepped sections, and a cap on top
                b.Box(3.2f, 2.2f, 3.2f, b.X, b.Y + 1.1f, b.Z, yaw, base_);
                // Sections are stacked by centre height: base 0–2.2 m, lower stack 2–14 m, upper
                // stack 14–24 m, and the cap centred at 24.6 m.
                b.Box(2.4f, 12.0f, 2.4f, b.X, b.Y + 8f, b.Z, yaw, brick);
                b.Box(1.9f, 10.0f, 1.9f, b.X, b.Y + 19f, b.Z, yaw, brick);
                b.Box(2.2f, 1.2f, 2.2f, b.X, b.Y + 24.6f, b.Z, yaw, base_);   // a cap
            },

            ["gasometer"] = (b, rand) =>
            {
                var drum = Hex(0x6E7276);
                var frame = Hex(0x53575B);
                float yaw = rand() * Mathf.PI * 2;
                float cos = Mathf.Cos(yaw), sin = Mathf.Sin(yaw);
                // the drum in the middle, guide posts at its corners and a ring on top
                b.Box(14f, 13f, 14f, b.X, b.Y + 6.5f, b.Z, yaw, drum);
                // The corner offsets turn with Box's local frame, so the posts sit at the drum
                // corners at any yaw.
                foreach (var (x, z) in new[] { (-7.4f, -7.4f), (7.4f, -7.4f), (-7.4f, 7.4f), (7.4f, 7.4f) })
                    b.Box(0.5f, 15f, 0.5f, b.X + x * cos + z * sin, b.Y + 7.5f, b.Z - x * sin + z * cos, yaw, frame);
                b.Box(14.4f, 0.6f, 14.4f, b.X, b.Y + 13.2f, b.Z, yaw, frame);
            },

            ["gate"] = (b, rand) =>
            {
                var iron = Hex(0x6B6F73);
                // A half turn is enough here, since the gate looks the same from both faces.
                float yaw = rand() * Mathf.PI;
                float cos = Mathf.Cos(yaw), sin = Mathf.Sin(yaw);
                foreach (float t in new[] { -1.6f, 1.6f })
                    b.Box(0.2f, 1.2f, 0.2f, b.X + t * cos, b.Y + 0.6f, b.Z - t * sin, yaw, iron);
                b.Box(3.4f, 0.14f, 0.08f, b.X, b.Y + 0.95f, b.Z, yaw, iron);
                b.Box(3.4f, 0.14f, 0.08f, b.X, b.Y + 0.55f, b.Z, yaw, iron);
            },

            ["harbour_crane"] = (b, rand) =>
            {
                // a gantry: two portal legs either side of a wide span, a cab on one
                // end, and a jib reaching out — the harbour crane is the
                // wharf's one real long-range landmark
                var steel = Hex(0xDFE3E6);
                var dark  = Hex(0x2F6FAE);
                // Legs are 26–48 m tall, the span 14–22 m, and the jib 30–44 m. Each rand() draw
                // is fixed in order, so a given crane position always gives the same crane.
                float h = 26f + rand() * 22f;          // leg height — tall, it's a landmark
                float span = 14f + rand() * 8f;        // across the tracks
                float yaw = rand() * Mathf.PI * 2;
                float cos = Mathf.Cos(yaw), sin = Mathf.Sin(yaw);
                // the portal legs, a line either side, and the box beam joining them at
                // the top (the ends of the beams are local ± span/2 and ± 6)
                foreach (float px in new[] { -span / 2, span / 2 })
                    foreach (float pz in new[] { -6f, 6f })
                        b.Box(1.5f, h, 1.5f, b.X + px * cos + pz * sin, b.Y + h / 2, b.Z - px * sin + pz * cos, yaw, steel);

                // The beam is 1.5 m longer than the span and 1.5 m deeper than the 12 m between
                // the leg lines, one full leg width each way, so it covers the outer faces of the legs.
                b.Box(span + 1.5f, 2.2f, 12f + 1.5f, b.X, b.Y + h + 1.1f, b.Z, yaw, dark);    // the box beam
                b.Box(6.5f, 3.0f, 4.0f, b.X + 2f * sin, b.Y + h + 3.6f, b.Z + 2f * cos, yaw, steel); // cab at one end

                // the jib
                float jib = 30f + rand() * 14f;
                // The jib is centred at jib/2 − 6 along Box's local z (sin, cos), so it starts 6 m
                // behind the crane centre and reaches jib − 6 m ahead.
                b.Box(3.0f, 1.6f, jib, b.X + (jib / 2 - 6f) * sin, b.Y + h + 3.0f, b.Z + (jib / 2 - 6f) * cos, yaw, steel);
                b.Box(2.6f, 1.4f, 14f, b.X - 11f * sin, b.Y + h + 3.0f, b.Z - 11f * cos, yaw, steel);          // counterweight
                float tower = 12f + rand() * 5f;       // the trolley hangs up there
                b.Box(1.1f, tower, 1.1f, b.X, b.Y + h + 3.0f + tower / 2, b.Z, yaw, steel);
                // The trolley line sits at 62% of the tower height and is centred at 0.34 × jib.
                b.Box(0.5f, 0.5f, jib * 0.75f, b.X + jib * 0.34f * sin, b.Y + h + 3.0f + tower * 0.62f, b.Z + jib * 0.34f * cos, yaw, dark);
            },

            ["lattice_tower"] = (b, rand) =>
            {
                // four legs stepping in toward the top, a mast and a small cab near the top
                var steel = Hex(0x9AA0A6);
                var cab   = Hex(0xD8D8D4);
                float yaw = rand() * Mathf.PI * 2;
                float cos = Mathf.Cos(yaw), sin = Mathf.Sin(yaw);
                // the legs, in three sections, each set further in than the one below
                foreach (var (inset, from, to) in new[] { (2.2f, 0f, 10f), (1.5f, 10f, 19f), (0.9f, 19f, 26f) })
                {
                    // Each section's legs are inset less than the one below (2.2, 1.5, then 0.9
                    // m), and every section ends with a deck at its top height.
                    foreach (var (x, z) in new[] { (-inset, -inset), (inset, -inset), (-inset, inset), (inset, inset) })
                        b.Box(0.22f, to - from, 0.22f, b.X + x * cos + z * sin, b.Y + (from + to) / 2, b.Z - x * sin + z * cos, yaw, steel);
                    b.Box(inset * 2 + 0.3f, 0.25f, inset * 2 + 0.3f, b.X, b.Y + to, b.Z, yaw, steel);  // a deck
                }
                b.Box(0.18f, 6f, 0.18f, b.X, b.Y + 26f + 3f, b.Z, yaw, steel);                // the mast
                // The cab hangs 1.5 m below the top deck at 26 m.
                b.Box(1.1f, 1.1f, 0.3f, b.X + 0.8f * cos, b.Y + 26f - 1.5f, b.Z - 0.8f * sin, yaw, cab);
            },

            ["monument"] = (b, rand) =>
            {
                // a plinth with a shaft on it — the district's memorial
                var stone = Hex(0xBDB6A6);
                b.Box(1.6f, 0.4f, 1.6f, b.X, b.Y + 0.2f, b.Z, 0, stone);          // plinth
                float h = 2.2f + rand() * 1.6f;
                b.Box(0.7f, h, 0.7f, b.X, b.Y + 0.4f + h / 2, b.Z, 0, stone);     // shaft
            },

            ["sculpture"] = (b, rand) =>
            {
                // a figure on a small pedestal — leaning box bodies are cheaper than a character
                var bronze = Hex(0xB9B2A4);
                var dark = Hex(0x6E5F46);
                float yaw = rand() * Mathf.PI * 2;
                b.Box(1.3f, 0.7f, 1.3f, b.X, b.Y + 0.35f, b.Z, yaw, bronze);                 // pedestal
                // Adding to the yaw turns the body about the vertical axis only; Box has no pitch,
                // so the figure does not actually lean.
                b.Box(0.45f, 2.3f, 0.45f, b.X, b.Y + 1.85f, b.Z, yaw + 0.5f, dark);            // body, leaning
                b.Box(1.1f, 0.35f, 0.35f, b.X, b.Y + 2.6f, b.Z, yaw + 1.1f, dark);             // arm out
            },

            ["spring"] = (b, rand) =>
            {
                // a stone basin with water in it and a spout post
                var stone = Hex(0xA8A091);
                float yaw = rand() * Mathf.PI * 2;
                b.Box(1.6f, 0.55f, 0.9f, b.X, b.Y + 0.27f, b.Z, yaw, stone);      // basin
                b.Box(1.3f, 0.10f, 0.62f, b.X, b.Y + 0.50f, b.Z, yaw, Hex(0x4A7A90)); // water, near-surface
                b.Box(0.30f, 1.10f, 0.30f, b.X, b.Y + 0.55f, b.Z, yaw, stone);    // the spout post
            },

            ["storage_tank"] = (b, rand) =>
            {
                // a squat tank, a lid and a pipe down the side
                var steel = Hex(0xC4C8CC);
                var rim = Hex(0x9AA0A6);
                float yaw = rand() * Mathf.PI * 2;
                b.Box(9f, 7f, 9f, b.X, b.Y + 3.5f, b.Z, yaw, steel);             // the tank
                b.Box(9.4f, 0.5f, 9.4f, b.X, b.Y + 7.2f, b.Z, yaw, rim);          // the lid, proud of it
                // The pipe stands against the middle of one side, 4.65 m out along the tank's local
                // x, just past its 4.5 m half-width.
                b.Piece(yaw, 4.65f, 4.1f, 0, 0.3f, 8.2f, 0.3f, rim);                  // a line down the side
            },

            ["summit"] = (b, rand) =>
            {
                // a pole with a cross on top, so it reads as the peak even at distance
                var wood = Hex(0x6B4F34);
                b.Box(0.2f, 3.2f, 0.2f, b.X, b.Y + 1.6f, b.Z, 0, wood);                       // the pole
                b.Box(1.4f, 0.2f, 0.2f, b.X, b.Y + 3.2f - 0.7f, b.Z, 0, wood);                  // the cross arm
            },

            ["water_tower"] = (b, rand) =>
            {
                // four legs, a centre pipe and a tank with a lid on top
                var pale = Hex(0xB5B1A8);
                float yaw = rand() * Mathf.PI * 2;
                float cos = Mathf.Cos(yaw), sin = Mathf.Sin(yaw);
                foreach (var (x, z) in new[] { (-1.5f, -1.5f), (1.5f, -1.5f), (-1.5f, 1.5f), (1.5f, 1.5f) })
                    b.Box(0.45f, 11f, 0.45f, b.X + x * cos + z * sin, b.Y + 5.5f, b.Z - x * sin + z * cos, yaw, pale);
                b.Box(0.5f, 11f, 0.5f, b.X, b.Y + 5.5f, b.Z, yaw, pale);                       // the centre pipe
                b.Box(4.6f, 3.4f, 4.6f, b.X, b.Y + 11f + 1.7f, b.Z, yaw, Hex(0x9AA4AE)); // the tank
                b.Box(5.0f, 0.3f, 5.0f, b.X, b.Y + 11f + 3.5f, b.Z, yaw, pale);                 // the lid
            },

            ["lighthouse"] = (b, rand) =>
            {
                // a round tapering tower — banded white and red, with a dark gallery,
                // a glazed lantern and its little round cap. Cylinders do it.
                var white = Hex(0xF2EFE8);
                var band = Hex(0xB4362F);
                var black = Hex(0x3D4349);
                var glass = Hex(0x9FD8E8);
                float h = 13f + rand() * 11f;
                float rBase = 2.0f + rand() * 0.7f;
                // The top radius is 62% of the base; with a 2.4 m base it is 1.49 m.
                float rTop = rBase * 0.62f;
                const int steps = 7;
                for (int i = 0; i < steps; i++)
                {
                    // Each of the seven bands is a frustum whose radii step linearly, so one
                    // band's top ring matches the next band's bottom ring. Odd bands are red.
                    float t = i / (float)steps;                        // 0 at the bottom
                    float ri = rBase + (rTop - rBase) * t;
                    float hi = h / steps;
                    b.Cylinder(ri, ri + (rTop - rBase) / steps, hi, b.X, b.Y + hi * (i + 0.5f), b.Z,
                               i % 2 == 1 ? band : white);
                }
                float top = b.Y + h;
                // The gallery is wider than the tower top, by a factor of 1.45.
                b.Cylinder(rTop * 1.45f, rTop * 1.45f, 0.45f, b.X, top + 0.2f, b.Z, black);          // gallery
                b.Cylinder(rTop * 0.92f, rTop * 0.92f, 2.1f, b.X, top + 1.45f, b.Z, glass);         // lantern
                // Tapers to almost a point, with a 0.05 m top radius, so it reads as a round cap.
                b.Cylinder(rTop * 1.2f, 0.05f, 1.0f, b.X, top + 3f, b.Z, black);                    // its cap
            },

            ["mountain_hut"] = (b, rand) =>
            {
                // a small stone house with a deep roof overhanging on both sides;
                // the pitched roof parts are tilted boxes
                var walls = Hex(0x5D4A36);
                var roofCol = Hex(0x4A4038);
                float yaw = rand() * Mathf.PI * 2;
                float cos = Mathf.Cos(yaw), sin = Mathf.Sin(yaw);
                b.Box(4.2f, 2.4f, 3.2f, b.X, b.Y + 1.2f, b.Z, yaw, walls);                       // the walls
                // the roof — two slabs leaning out from the ridge line, each over an eave: each is
                // centred 0.83 m (half its 2.05 m slope, times cos 0.62) to its own side along
                // Box's local z (sin, cos), so it runs from the ridge down past the wall.
                b.Tilted(4.6f, 0.16f, 2.05f, b.X + 0.83f * sin, b.Y + 3.0f, b.Z + 0.83f * cos, yaw, +0.62f, roofCol);
                b.Tilted(4.6f, 0.16f, 2.05f, b.X - 0.83f * sin, b.Y + 3.0f, b.Z - 0.83f * cos, yaw, -0.62f, roofCol);
                // The door offset turns with the walls, so it sits on the front wall face.
                b.Piece(yaw, 0, 0.75f, 1.58f, 0.8f, 1.5f, 0.08f, roofCol);                     // the door
            },

            ["bike_rack"] = (b, rand) =>
            {
                // three hoops side by side
                var metal = Hex(0x7D8288);
                float yaw = rand() * Mathf.PI * 2;
                float cos = Mathf.Cos(yaw), sin = Mathf.Sin(yaw);
                for (int i = 0; i < 3; i++)
                {
                    // For i = 0, 1, 2 this gives −0.9, 0 and 0.9 m.
                    float off = (i - 1) * 0.9f;                    // 0 and ±0.9 m across
                    float hx = b.X + off * cos, hz = b.Z - off * sin;
                    foreach (float side in new[] { -0.35f, 0.35f })
                        b.Box(0.06f, 0.75f, 0.06f, hx + side * sin, b.Y + 0.37f, hz + side * cos, yaw, metal);
                    b.Box(0.06f, 0.06f, 0.82f, hx, b.Y + 0.75f, hz, yaw, metal);
                }
            },

            ["drinking_water"] = (b, rand) =>
            {
                // a post with a tap on it
                var metal = Hex(0x7D8288);
                b.Box(0.22f, 1.0f, 0.22f, b.X, b.Y + 0.5f, b.Z, 0, metal);
                b.Box(0.40f, 0.16f, 0.40f, b.X, b.Y + 1.0f, b.Z, 0, metal);
            },

            ["fountain"] = (b, rand) =>
            {
                // a basin with water in it and a jet
                var stone = Hex(0xC4BDAD);
                var water = Hex(0x3F6F86);
                b.Box(2.2f, 0.5f, 2.2f, b.X, b.Y + 0.25f, b.Z, 0, stone);        // the basin
                b.Box(1.7f, 0.12f, 1.7f, b.X, b.Y + 0.5f, b.Z, 0, water);        // the water in it
                b.Box(0.3f, 1.2f, 0.3f, b.X, b.Y + 1.1f, b.Z, 0, stone);         // the jet
            },
        };

        // ==================================================================

        /// <summary>Builds one prop, standing on (x, y, z).</summary>
        private sealed class Builder
        {
            private readonly MeshAccumulator mesh;
            private readonly float x, y, z;

            public Builder(MeshAccumulator mesh, float x, float y, float z)
            {
                this.mesh = mesh;
                this.x = x;
                this.y = y;
                this.z = z;
            }

            /// <summary>
            /// A box whose sides lean by <paramref name="pitch"/> about its local x — the
            /// four lateral faces are skewed (top offset along the lean direction), so it
            /// reads as a slab tilted away from vertical. <paramref name="yaw"/> swings
            /// the lean, still a plain horizontal turn of the box about y.
            /// </summary>
            public void Tilted(float sx, float sy, float sz, float cx, float cy, float cz,
                               float yaw, float pitch, Color32 colour)
            {
                // Pitch tilts y and z about the slab's own x before the yaw turn; SlabToWorld then
                // applies the same yaw convention Box uses.
                float cp = Mathf.Cos(pitch), sp = Mathf.Sin(pitch);
                float c = Mathf.Cos(yaw), s = Mathf.Sin(yaw);

                // rotate a point on the slab's own axes into world space, in the same
                // y-up space Cylinder emits
                Vector3 SlabToWorld(float lx, float ly, float lz)
                {
                    // lean about its own x: y,z swing by the pitch
                    float ry = ly * cp - lz * sp, rz = ly * sp + lz * cp;
                    // then the yaw is prop-local, so apply the same turn the faces carry
                    return World(cx + lx * c + rz * s, cy + ry, cz - lx * s + rz * c);
                }

                // the eight corners, in local space, bottom four then top four
                var corners = new Vector3[8];
                // Bits 0, 1 and 2 of i pick the x, y and z sign, so corner 7 is (+, +, +). The
                // face index tuples below depend on this ordering.
                for (int i = 0; i < 8; i++)
                    corners[i] = SlabToWorld((i & 1) == 0 ? -sx / 2 : sx / 2,
                                             (i & 2) == 0 ? -sy / 2 : sy / 2,
                                             (i & 4) == 0 ? -sz / 2 : sz / 2);

                // Face winds each quad so its normal points away from this centre, which works
                // because the shape is convex.
                var centre = World(cx, cy, cz);
                // each quad wound so its normal points out
                foreach (var (a, b, cI, d) in new[] { (0, 2, 6, 4), (1, 5, 7, 3),   // bottom, top
                                                     (0, 4, 5, 1), (2, 3, 7, 6),   // the pair along z
                                                     (0, 1, 3, 2), (4, 6, 7, 5) }) // the pair along x
                    Face(colour, corners[a], corners[b], corners[cI], corners[d], centre);
            }

            /// <summary>
            /// A closed cylinder (or frustum, when the two radii differ) centred on
            /// (cx, cy, cz), from <paramref name="sides"/> flat faces per band plus a flat
            /// cap at each end — the tapered-tower builder, so the lighthouse sheds the boxed look.
            /// </summary>
            public void Cylinder(float rBottom, float rTop, float h, float cx, float cy, float cz,
                                 Color32 colour, int sides = 10)
            {
                // a ring of points at a height, in local space converted to world
                Vector3 Ring(float r, float yy, int i)
                {
                    // Uses Sin for x and Cos for z, so point 0 sits on +z. Index sides equals
                    // index 0, which closes the ring.
                    float a = i * Mathf.PI * 2 / sides;
                    return World(cx + r * Mathf.Sin(a), yy, cz + r * Mathf.Cos(a));
                }

                // Outward is judged against the cylinder centre; this holds for convex frustums.
                var centre = World(cx, cy, cz);
                for (int i = 0; i < sides; i++)
                {
                    Vector3 b0 = Ring(rBottom, cy - h / 2, i), b1 = Ring(rBottom, cy - h / 2, i + 1);
                    Vector3 t0 = Ring(rTop, cy + h / 2, i), t1 = Ring(rTop, cy + h / 2, i + 1);
                    Face(colour, b0, b1, t1, t0, centre);                                  // side
                    // Each cap is built from per-side triangles as degenerate quads: repeating the
                    // centre point makes c == d, so Face emits a triangle.
                    Face(colour, t0, t1, World(cx, cy + h / 2, cz), World(cx, cy + h / 2, cz), centre); // top cap
                    Face(colour, b0, b1, World(cx, cy - h / 2, cz), World(cx, cy - h / 2, cz), centre);  // bottom cap
                }
            }

            // The builder's y is height, so a point up the prop (axis y) becomes world y,
            // and the builder's z becomes *negated* world z — the same flip Box does below.
            private static Vector3 World(float wx, float wy, float wz) => new Vector3(wx, wy, -wz);

            // Emits one (possibly skewed) quad wound to face away from `centre`, which is
            // all "outward" means for the shapes we draw here.
            private void Face(Color32 colour, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 centre)
            {
                var normal = Vector3.Cross(b - a, c - a);
                // If the first pair of edges is collinear, as in a degenerate quad, the other
                // diagonal gives the normal.
                if (normal.sqrMagnitude < 1e-10f) normal = Vector3.Cross(c - a, d - a); // a flat face: try the other diagonal
                // Uses ≥ 0, so a face whose midpoint lies at the centre counts as outward.
                bool outward = Vector3.Dot(normal, (a + b + c + d) / 4 - centre) >= 0;

                // This compares the vertices exactly; the caps pass the same computed value twice,
                // so the comparison matches.
                if (c == d) // a triangle cap: the two corners meeting at the apex repeat
                {
                    if (outward) mesh.Triangle(colour, a, b, c);
                    else mesh.Triangle(colour, a, c, b);
                }
                else if (outward) mesh.Quad(colour, a, b, c, d);
                else mesh.Quad(colour, a, d, c, b);
            }

            /// <summary>A box with the given size, turned by <paramref name="yaw"/>, centred at (cx, cy, cz).</summary>
            public void Box(float sx, float sy, float sz, float cx, float cy, float cz, float yaw, Color32 colour)
            {
                // Corners follow local x → (cos, −sin) and local z → (sin, cos), as in Tilted and Piece.
                float cos = Mathf.Cos(yaw), sin = Mathf.Sin(yaw);
                var quad = new List<Vector2>(4);
                foreach (var (a, b) in new[] { (-sx / 2, -sz / 2), (sx / 2, -sz / 2), (sx / 2, sz / 2), (-sx / 2, sz / 2) })
                {
                    float wx = cx + a * cos + b * sin;
                    float wz = cz - a * sin + b * cos;
                    // The flip back into map space is needed because Buildings.Walls and FlatTop
                    // take map coordinates.
                    quad.Add(new Vector2(wx, -wz));  // world (x,z) → helper uses map (x,y): y = -z
                }
                // Reversed so the footprint has positive signed area, the winding the Buildings
                // helpers expect.
                if (Polygons.SignedArea(quad) < 0) quad.Reverse();

                Buildings.Walls(mesh, colour, quad, cy - sy / 2, cy + sy / 2);
                Buildings.FlatTop(mesh, colour, quad, cy + sy / 2);
            }

            /// <summary>A box given in local coordinates, rotated by the prop's yaw.</summary>
            public void Piece(float yaw, float dx, float dy, float dz, float sx, float sy, float sz, Color32 colour)
            {
                // The offset turns with Box's local frame, so every piece keeps its place at any yaw.
                float cos = Mathf.Cos(yaw), sin = Mathf.Sin(yaw);
                Box(sx, sy, sz, x + dx * cos + dz * sin, y + dy, z - dx * sin + dz * cos, yaw, colour);
            }

            public float X => x;
            public float Y => y;
            public float Z => z;
        }
    }
}
