/*
 * Builds deterministic procedural scenery for a looped route out of a seed and a list of road
 * stations. The public plan methods turn the seed into a biome sequence, an optional coast
 * stretch, an optional river, a weighted route character and a list of named settlements, each
 * placed at a loop fraction. Chunk takes one slice of the loop (index i of world.N) and fills a
 * MapChunk with land polygons, buildings, woods, trees, rivers, water, barriers and props. Every
 * item is placed relative to a station, and most are rejected if they sit too close to the road
 * points held in PointGrid. Each call builds its own random stream from the seed, so no draw state
 * is shared between calls. Planar metres become degree pairs only when ToGeo emits them.
 */
using System;
using System.Collections.Generic;
using Welrelor.Indoor.Game.World.Scenery;
using Newtonsoft.Json.Linq;

namespace Welrelor.Indoor.Game.Route
{
    /// <summary>
    /// The deterministic procedural backdrop of a route-track environment: settlements, farmland, woods,
    /// water, industry, coast and pylons seeded along the spine, emitted as a
    /// MapChunk and fed into the same scenery pipeline as real map chunks.
    /// </summary>
    public static class SyntheticMap
    {
        /// <summary>
        /// Length of one chunk in kilometres. ChunkCount divides the loop by it, so a 20 km loop
        /// gives ceil(2.5) = 3 chunks.
        /// </summary>
        public const double ChunkKm = 8.0;
        /// <summary>
        /// Base road clearance in metres. IsRectClear also uses it as the sampling step along
        /// rectangle edges, and the quarry uses it as its margin.
        /// </summary>
        public const double RoadClearM = 14.0;
        /// <summary>
        /// ToGeo divides both axes by this one factor, so x and z are scaled alike.
        /// </summary>
        const double MetresPerDegree = 111320.0;

        /// <summary>Settlement tiers: house count, storey range, spread factor, church/shops/works.</summary>
        sealed class Tier
        {
            /// <summary>
            /// Size is drawn as min + (int)(draw * (max - min)), so a hamlet gets 9 up to 19
            /// houses.
            /// </summary>
            public int[] Houses;
            /// <summary>
            /// Storeys are drawn as min + (int)(draw * (max - min + 1)), so the range is inclusive:
            /// a town gives 2 to 5.
            /// </summary>
            public int[] Levels;
            /// <summary>
            /// Scales the gap to the next settlement in VillagePlan. Above 1.5 (town and city), it
            /// also widens how far houses scatter from the road in Chunk, to 60 m instead of 26 m.
            /// </summary>
            public double Spread;
            /// <summary>
            /// Church adds a church building. Shops adds commercial lots, a school and the parking
            /// draws. Works adds an industrial estate with sheds.
            /// </summary>
            public bool Church, Shops, Works;
        }

        /// <summary>
        /// The keys are the tier strings stored in Village.Tier. VillagePlan indexes this table
        /// directly, so every name listed in Characters must exist here. Chunk falls back to
        /// "village" for an unknown key.
        /// </summary>
        static readonly Dictionary<string, Tier> Tiers = new Dictionary<string, Tier>
        {
            ["hamlet"]  = new Tier { Houses = new[] { 9, 20 },   Levels = new[] { 1, 2 }, Spread = 0.85 },
            ["village"] = new Tier { Houses = new[] { 22, 42 },  Levels = new[] { 1, 3 }, Spread = 1.1,  Church = true },
            ["town"]    = new Tier { Houses = new[] { 45, 80 },  Levels = new[] { 2, 5 }, Spread = 1.7,  Church = true, Shops = true, Works = true },
            ["city"]    = new Tier { Houses = new[] { 130, 220 }, Levels = new[] { 6, 18 }, Spread = 2.6, Church = true, Shops = true, Works = true },
        };

        /// <summary>Route character: name, pick weight, the tiers its settlements draw from and an optional capstone tier.</summary>
        static readonly (string name, int weight, string[] villages, string capstone)[] Characters =
        {
            ("remote", 2, new[] { "hamlet", "hamlet", "village", "village" }, null),
            ("rural", 3, new[] { "hamlet", "village", "village", "town" }, "town"),
            ("valley", 3, new[] { "hamlet", "village", "village", "town" }, "town"),
            ("suburban", 3, new[] { "village", "town", "town", "town" }, "city"),
            ("metro", 3, new[] { "village", "town", "town", "city" }, "city"),
        };
        /// <summary>
        /// Three of the nine entries are empty, so about a third of names carry no modifier. A name
        /// is modifier + stem + suffix, trimmed.
        /// </summary>
        static readonly string[] NameModifiers = { "Zgornja ", "Spodnja ", "Mala ", "Velika ", "Nova ", "Stara ", "", "", "" };
        static readonly string[] NameStems = { "Bistr", "Dobr", "Golo", "Kamn", "Lip", "Polj", "Rav", "Sel", "Vrb", "Zel", "Bor" };
        static readonly string[] NameSuffixes = { "ica", "no", "je", "ova vas", "nik", "šče", "a Gora", "ov Breg" };

        /// <summary>
        /// The inputs Chunk reads for a whole route. Type selects the probabilities in CoastPlan
        /// and RiverPlan and the extra draws at the end of each station step.
        /// </summary>
        public sealed class World
        {
            public uint Seed;
            public string Type;
            /// <summary>
            /// Converts fraction gaps to metres, as in NearVillage's 320 m test, and fraction steps
            /// to kilometres in VillagePlan.
            /// </summary>
            public double LoopKm;
            /// <summary>
            /// Number of chunks. Chunk i covers loop fractions from i/N up to, but not including,
            /// (i+1)/N.
            /// </summary>
            public int N;
            public List<Village> Villages;
            public List<string> Biomes;
            /// <summary>
            /// May be null. IsClear then skips the wider whole-loop test.
            /// </summary>
            public PointGrid LoopRoad;
        }

        public sealed class Village
        {
            /// <summary>
            /// Loop fraction of the settlement, rounded to 4 decimals. Chunk uses it to pick the
            /// owning chunk, the anchor station and the settlement's own random stream.
            /// </summary>
            public double F;
            public string Name;
            public string Tier;
            /// <summary>
            /// Number of house attempts. Size of at least 10 also adds bus stops and an info board,
            /// and at least 14 allows an extra draw.
            /// </summary>
            public int Size;
        }

        public sealed class Coast
        {
            /// <summary>
            /// F0 and F1 bound the coastal loop fractions. Chunk includes stations whose F lies
            /// within this range, inclusive at both ends.
            /// </summary>
            public double F0;
            public double F1;
            /// <summary>
            /// +1 or -1. It is passed to PointBeside as the side multiplier.
            /// </summary>
            public int Side;
        }

        public sealed class River
        {
            public double F0;
            public double F1;
            public int Side;
            /// <summary>
            /// River width in metres, between 14 and 32, passed to MapRiver.Width.
            /// </summary>
            public double W;
            /// <summary>
            /// Distance of the river from the road in metres, between 160 and 240. It also sets the
            /// clearance that breaks the river's runs.
            /// </summary>
            public double Off;
        }

        /// <summary>
        /// Each caller XORs or adds its own constant to the seed before calling this, giving each
        /// plan its own sequence. Indexing by (int)(draw * Length) stays in range only while draws
        /// are below 1.
        /// </summary>
        static System.Func<double> Rnd(uint seed) => SyntheticLoop.Random(seed);

        /// <summary>Round to N decimals, half away from zero.</summary>
        static double Fixed(double v, int digits)
            => Math.Round(v, digits, MidpointRounding.AwayFromZero);

        /// <summary>JavaScript-style Math.round: half rounds UP (toward +inf), unlike
        /// C#'s default banker's rounding. Used where the result is consumed as an
        /// index or integer value.</summary>
        static int JsRound(double v) => (int)Math.Floor(v + 0.5);

        /// <summary>
        /// Never returns fewer than 2. For example, a 5 km loop gives ceil(0.625) = 1, which is
        /// raised to 2.
        /// </summary>
        public static int ChunkCount(double loopKm) => Math.Max(2, (int)Math.Ceiling(loopKm / ChunkKm));

        /// <summary>
        /// A Fisher-Yates shuffle of a nine-entry bag, after which the plan takes entries in order
        /// and wraps when count exceeds 9. Farmland appears three times in the bag, so it turns up
        /// most often. BiomeAt needs at least one entry.
        /// </summary>
        public static List<string> BiomePlan(uint seed, int count = 6)
        {
            var rnd = Rnd(seed ^ 725173u);
            var bag = new[] { "farmland", "farmland", "farmland", "forest", "meadow", "meadow", "riverside", "wine", "heath" };
            for (int i = bag.Length - 1; i > 0; i--)
            {
                // j falls between 0 and i inclusive, so each element can stay in place or swap
                // with any earlier one.
                int j = (int)(rnd() * (i + 1));
                (bag[i], bag[j]) = (bag[j], bag[i]);
            }
            var plan = new List<string>(count);
            for (int i = 0; i < count; i++) plan.Add(bag[i % bag.Length]);
            return plan;
        }

        public static string BiomeAt(List<string> plan, double fraction)
        {
            // Wraps the fraction into [0, 1), including negative values. For example, -0.25 gives
            // -0.25 % 1 = -0.25, then + 1 = 0.75, so with 6 entries the index is floor(4.5) = 4.
            // Min clamps the case where the product lands exactly on Count.
            int i = Math.Min(plan.Count - 1, (int)Math.Floor((((fraction % 1) + 1) % 1) * plan.Count));
            return plan[i];
        }

        /// <summary>Optional stretch of coast along one side of the loop.</summary>
        public static Coast CoastPlan(uint seed, string type)
        {
            // For mountain the chance is 0, so the first test always returns null.
            var rnd = Rnd(seed ^ 789079u);
            // Draw order matters: the chance test comes first, then the start, the length and the
            // side. Reordering changes every later value. F0 lies in 0 to 0.7, and the stretch is
            // 0.16 to 0.34 long.
            double chance = type switch { "flat" => 0.45, "mixed" => 0.32, "hilly" => 0.18, "mountain" => 0.0, _ => 0.3 };
            if (rnd() >= chance) return null;
            double f0 = rnd() * 0.7;
            return new Coast { F0 = Fixed(f0, 4), F1 = Fixed(f0 + 0.16 + rnd() * 0.18, 4), Side = rnd() < 0.5 ? 1 : -1 };
        }

        /// <summary>The route's one dominant waterway along a long stretch of the loop.</summary>
        public static River RiverPlan(uint seed, string type)
        {
            // Chunk calls this again for every chunk with the same seed and type, so every chunk
            // sees the same river. The stretch starts before 0.6 and is 0.22 to 0.42 long.
            var rnd = Rnd(seed ^ 138210u);
            double chance = type switch { "flat" => 0.55, "mixed" => 0.5, "hilly" => 0.45, "mountain" => 0.35, _ => 0.45 };
            if (rnd() >= chance) return null;
            double f0 = rnd() * 0.6;
            return new River { F0 = Fixed(f0, 4), F1 = Fixed(f0 + 0.22 + rnd() * 0.2, 4), Side = rnd() < 0.5 ? 1 : -1, W = JsRound(14 + rnd() * 18), Off = JsRound(160 + rnd() * 80) };
        }

        public static string RouteCharacter(uint seed)
        {
            // A weighted pick over a total weight of 14. For example, t = 4.2 leaves 2.2 after
            // remote and -0.8 after rural, so the result is "rural". The trailing return is
            // reached only if t never drops to 0 or below.
            var rnd = Rnd(seed ^ 12886700u);
            int totalWeight = 0;
            foreach (var c in Characters) totalWeight += c.weight;
            double t = rnd() * totalWeight;
            foreach (var c in Characters)
            {
                t -= c.weight;
                if (t <= 0) return c.name;
            }
            return "rural";
        }

        public static List<Village> VillagePlan(uint seed, double loopKm)
        {
            // This has its own stream. RouteCharacter(seed) draws from a separate one, so both use
            // the same seed without disturbing each other.
            var rnd = Rnd(seed ^ 335582u);
            string character = RouteCharacter(seed);
            // The result is a value tuple. RouteCharacter only returns names listed in Characters,
            // so a match is found.
            var def = Array.Find(Characters, c => c.name == character);
            var sizes = def.villages;
            var villages = new List<Village>();
            // The first settlement sits at a fraction between 0.03 and 0.055.
            double f = 0.03 + rnd() * 0.025;
            // The capstone position is between 0.3 and 0.7. It is -1 when the character has no
            // capstone, so the capstoneF > 0 test skips the override.
            double capstoneF = def.capstone != null ? 0.3 + rnd() * 0.4 : -1;
            bool placedCapstone = false;
            // Settlements are only placed while the running fraction is below 0.97.
            while (f < 0.97)
            {
                // Draw order per settlement is stem, tier, modifier, suffix, size, gap. The
                // capstone override consumes no draw, so it changes only the tier.
                string prefix = NameStems[(int)(rnd() * NameStems.Length)];
                string tier = sizes[(int)(rnd() * sizes.Length)];
                // The first settlement at or past capstoneF becomes the capstone tier, and this
                // happens at most once.
                if (!placedCapstone && capstoneF > 0 && f >= capstoneF) { tier = def.capstone; placedCapstone = true; }
                var spec = Tiers[tier];
                string modifier = NameModifiers[(int)(rnd() * NameModifiers.Length)];
                string suffix = NameSuffixes[(int)(rnd() * NameSuffixes.Length)];
                // For example, a village with a draw of 0.5 gets 22 + (int)(0.5 * 20) = 32 houses.
                villages.Add(new Village { F = Fixed(f, 4), Name = (modifier + prefix + suffix).Trim(), Tier = tier, Size = spec.Houses[0] + (int)(rnd() * (spec.Houses[1] - spec.Houses[0])) });
                // The gap is 2.5 to 5 km times the tier's Spread, divided by loopKm to become a
                // fraction. For example, a town with a draw of 0.4 gives (2.5 + 1.0) * 1.7 = 5.95
                // km, which adds 0.149 on a 40 km loop. The tier used here is the one after any
                // capstone override.
                f += (2.5 + rnd() * 2.5) * Tiers[tier].Spread / loopKm;
            }
            return villages;
        }

        /// <summary>
        /// One chunk's scenery, generated on demand as the rider enters its slice of
        /// the loop rather than precomputed once for the whole loop.
        /// Seeded per chunk index, so chunk i is reproducible regardless of the order
        /// chunks actually get generated in.
        /// </summary>
        public static MapChunk Chunk(int i, World world, List<Station> allStations)
        {
            // An empty MapChunk is returned when no stations are given, or when every station is a
            // pad.
            var output = new MapChunk();
            if (allStations == null || allStations.Count == 0) return output;
            // The grid includes pad stations, so they still count for clearance, while only
            // non-pad stations anchor placements.
            var roadPts = new PointGrid();
            foreach (var st in allStations) roadPts.Add(st.X, st.Z);
            var stations = allStations.FindAll(st => !st.Pad);
            // Moves a station metres along its heading (Tx, Tz), keeping F. Loose trees, farmstead
            // boards, tree rows and greenhouse rows use it.
            Station Ahead(Station st, double metres) => new Station { X = st.X + st.Tx * metres, Z = st.Z + st.Tz * metres, Tx = st.Tx, Tz = st.Tz, F = st.F };
            if (stations.Count == 0) return output;
            double loopKm = world.LoopKm;
            var villages = world.Villages;
            var biomes = world.Biomes;
            string type = world.Type;
            uint seed = world.Seed;
            // i * 104729 is an int product, cast to uint and added to the seed, so each chunk
            // index gets its own stream.
            var rnd = Rnd(seed + (uint)(i * 104729));
            // For example, with N = 5 and i = 2, this chunk owns fractions 0.4 up to 0.6.
            double f0 = (double)i / world.N, f1 = (double)(i + 1) / world.N;

            // Every clearance check asks this chunk's road points and, with a wider margin,
            // the whole loop's road grid. `IsClear` is the one shared test; `IsRectClear`
            // calls it along a rectangle's outline.
            var loopRoad = world.LoopRoad;
            // With need = 11, a point must be 11 m from this chunk's road points and 33 m from
            // every point of the loop road.
            bool IsClear(Pt p, double need) => !roadPts.AnyWithin(p.X, p.Z, need) && (loopRoad == null || !loopRoad.AnyWithin(p.X, p.Z, need + 22));
            bool IsRectClear(double cx, double cz, double w, double d, double yaw, double need)
            {
                // Uses the same rotation as RectRing, so the outline tested here matches the
                // polygon later emitted.
                double c = Math.Cos(yaw), sN = Math.Sin(yaw);
                Pt Near(double ox, double oz) => new Pt(cx + ox * c + oz * sN, cz - ox * sN + oz * c);
                // The centre is tested first, which rejects most blocked spots before any edge
                // sampling.
                if (!IsClear(Near(0, 0), need)) return false;
                var corners = new[] { (-d / 2, -w / 2), (d / 2, -w / 2), (d / 2, w / 2), (-d / 2, w / 2) };
                for (int k = 0; k < 4; k++)
                {
                    var (ax, az) = corners[k];
                    var (nx, nz) = corners[(k + 1) % 4];
                    // Samples per edge = ceil(edge length / 14) + 1, counting both ends. A 100 m
                    // edge gets 8 steps, giving 9 samples 12.5 m apart.
                    int steps = Math.Max(1, (int)Math.Ceiling(Math.Sqrt((nx - ax) * (nx - ax) + (nz - az) * (nz - az)) / RoadClearM));
                    for (int s = 0; s <= steps; s++)
                    {
                        double tt = (double)s / steps;
                        var v = Near(ax + (nx - ax) * tt, az + (nz - az) * tt);
                        if (!IsClear(v, need)) return false;
                    }
                }
                return true;
            }
            void AddProp(Pt p, string kind) => output.Props.Add(new MapProp { Centre = ToGeo(p.X, p.Z), Kind = kind });
            void AddLand(List<double[]> ring, string kind) => output.Land.Add(new MapLand { Ring = ring, Kind = kind });
            // Width, depth and height are rounded to 0.1 m and yaw to 0.001 rad before narrowing
            // to float.
            void AddBuilding(Pt p, double yaw, double w, double d, double h, string kind = "house") => output.Buildings.Add(new MapBuilding { Centre = ToGeo(p.X, p.Z), W = (float)Fixed(w, 1), D = (float)Fixed(d, 1), A = (float)Fixed(yaw, 3), H = (float)Fixed(h, 1), Kind = kind });
            // Nine vertices at 40-degree steps. x and z each get their own 0.7 to 1.2 radius
            // factor, so every ring consumes 18 draws from the chunk stream.
            List<double[]> WoodRing(Pt c, double r)
            {
                var ring = new List<double[]>(9);
                for (int k = 0; k < 9; k++)
                {
                    double a = (k / 9.0) * Math.PI * 2;
                    double vx = c.X + Math.Cos(a) * r * (0.7 + rnd() * 0.5), vz = c.Z + Math.Sin(a) * r * (0.7 + rnd() * 0.5);
                    ring.Add(ToGeo(vx, vz));
                }
                return ring;
            }
            // A grid of fields starting baseOff metres off the road, so it never hugs the line.
            // maxFields defaults to 4.
            int Along(Station st, double s, double baseOff, string[] kinds, int maxFields = 4)
            {
                // Gives 2 to maxFields fields. With the default 4 that is 2 + (int)(draw * 3), so
                // 2 to 4; with 2 it is always 2.
                int n = 2 + (int)(rnd() * (maxFields - 1));
                double off = baseOff;
                int placed = 0;
                for (int j = 0; j < n; j++)
                {
                    double w = 80 + rnd() * 120, d = 60 + rnd() * 90;
                    // The centre is set back off + d/2, so the field's near edge lies off metres
                    // from the road.
                    Pt c = PointBeside(st, s, off + d / 2);
                    if (!IsRectClear(c.X, c.Z, w, d, StationYaw(st), 11))
                    {
                        if (j > 0) break; // past the first field, just stop short
                        w *= 0.55; d *= 0.55; c = PointBeside(st, s, off + 24 + d / 2); // first field: retry smaller before giving up
                        if (!IsRectClear(c.X, c.Z, w, d, StationYaw(st), 11)) break;
                    }
                    AddLand(RectRing(c.X, c.Z, w, d, StationYaw(st)), kinds[(int)(rnd() * kinds.Length)]);
                    // The next field starts after this one's depth plus a 4 to 14 m gap, so fields
                    // stack outward from the road.
                    placed++; off += d + 4 + rnd() * 10;
                }
                // The farmland branch skips its fence and barn draws when this returns 0.
                return placed;
            }
            // Converts the fraction difference to metres. On a 40 km loop, 320 m is a fraction of
            // 0.008.
            bool NearVillage(double f) => villages.Exists(v => Math.Abs(v.F - f) * loopKm * 1000 < 320);
            // One river branch paralleling a run of stations, broken where IsClear says it
            // can't clear something — a road that crosses water dead-on reads as a mistake.
            void Branch(IEnumerable<Station> sts, Func<Station, Pt> offOf, double clearNeed, double w)
            {
                var run = new List<double[]>();
                // Runs of four or fewer points are dropped. Each flush starts a new list, so an
                // emitted river keeps its own points.
                void Flush() { if (run.Count > 4) output.Rivers.Add(new MapRiver { Line = run, Width = (float)w }); run = new List<double[]>(); }
                foreach (var st in sts)
                {
                    var p = offOf(st);
                    // A blocked point closes the current run and starts a new one after it.
                    if (!IsClear(p, clearNeed)) { Flush(); continue; }
                    run.Add(ToGeo(p.X, p.Z));
                }
                Flush();
            }

            // Villages within this chunk
            foreach (var v in villages)
            {
                // A settlement belongs to the chunk whose slice holds its fraction, lower bound
                // included.
                if (v.F < f0 || v.F >= f1) continue;
                // Maps the settlement's position within the slice linearly onto the station list.
                // For example, F = 0.45 in [0.4, 0.6) with 50 stations gives 0.25 * 50 = 12.5,
                // which JsRound turns into index 13.
                int anchorIdx = Math.Min(stations.Count - 1, JsRound((v.F - f0) / (f1 - f0) * stations.Count));
                var anchor = stations[anchorIdx];
                // The stream is seeded from the settlement's fraction, so its layout depends only
                // on the seed and F, not on the chunk stream's draws.
                var rv = Rnd(seed ^ (uint)JsRound(v.F * 1e6));
                var tier = Tiers.TryGetValue(v.Tier, out var t) ? t : Tiers["village"];
                // The settlement's half-length along the road is 90 m plus 7 m per house. Size 32
                // gives 314 m.
                double span = 90 + v.Size * 7;
                double stepM = 30;
                if (stations.Count > 1)
                {
                    // Station spacing is measured from the first two stations, with 30 m used when
                    // there is only one or they coincide.
                    double rs = Math.Sqrt(Math.Pow(stations[1].X - stations[0].X, 2) + Math.Pow(stations[1].Z - stations[0].Z, 2));
                    if (rs > 0) stepM = rs;
                }
                // metres along the road from the village anchor, snapped to a station
                Station At(double m)
                    => stations[Math.Max(0, Math.Min(stations.Count - 1, anchorIdx + JsRound(m / stepM)))];
                foreach (int side in new[] { 1, -1 })
                {
                    // Zones are tried deepest and nearest first, then shallower and farther out.
                    // The first clear one on each side is used, each 1.7 × span wide.
                    foreach (var (depth, gap) in new[] { (110.0, 55.0), (80.0, 95.0), (60.0, 150.0), (45.0, 210.0) })
                    {
                        // The centre sits RoadClearM + gap + depth/2 out, so the zone's near edge
                        // is RoadClearM + gap from the anchor.
                        var pc = PointBeside(anchor, side, RoadClearM + gap + depth / 2);
                        double hw = span * 1.7;
                        if (IsRectClear(pc.X, pc.Z, hw, depth, StationYaw(anchor), 11))
                        {
                            AddLand(RectRing(pc.X, pc.Z, hw, depth, StationYaw(anchor)), "residential"); break;
                        }
                    }
                }
                for (int h = 0; h < v.Size; h++)
                {
                    // The house station lies within ±span metres of the anchor.
                    var st = At((rv() - 0.5) * span * 2);
                    int side = rv() < 0.5 ? -1 : 1;
                    double far = tier.Spread > 1.5 ? rv() * 60 : rv() * 26;
                    var p = PointBeside(st, side, 18 + far);
                    int lv = tier.Levels[0] + (int)(rv() * (tier.Levels[1] - tier.Levels[0] + 1));
                    // Buildings over 3 storeys get a larger footprint: 11 to 17 m by 10 to 15 m
                    // instead of 7 to 13 by 6 to 11.
                    double w = (lv > 3 ? 11 : 7) + rv() * 6, d = (lv > 3 ? 10 : 6) + rv() * 5;
                    // Clearance grows with the footprint. A 10 × 8 house needs 14 + 3.5 = 17.5 m.
                    if (!IsClear(p, RoadClearM + Math.Max(w, d) * 0.35)) continue;
                    // The second draw happens only when lv is 3, because && short-circuits, so
                    // later draws in this stream shift with the storey count.
                    string kind = lv >= 4 ? "apartments" : (lv == 3 && rv() < 0.5 ? "apartments" : "house");
                    // Height is 3.2 m per storey plus up to 1.5 m.
                    AddBuilding(p, StationYaw(st), w, d, 3.2 * lv + rv() * 1.5, kind);
                }
                if (tier.Church)
                {
                    // church
                    var churchSt = At(span * (rv() - 0.5));
                    // The church sits 44 to 64 m off the road and needs 22 m clearance.
                    var cp = PointBeside(churchSt, rv() < 0.5 ? -1 : 1, 44 + rv() * 20);
                    if (IsClear(cp, 22)) { AddBuilding(cp, StationYaw(churchSt), 9, 16, 13, "church"); }
                }
                if (tier.Works)
                {
                    // industrial estate: the first yard size that clears the road
                    int side = rv() < 0.5 ? 1 : -1;
                    // These defaults are read only when found is true.
                    Station ist = default;
                    Pt ic = default;
                    double iw = 0, id = 0;
                    bool found = false;
                    // Along-road offsets, as multiples of span, are tried in order. For each, yard
                    // sizes are tried from largest to smallest, and the first clear yard ends both
                    // loops.
                    foreach (double nx in new[] { -1.15, 1.15, -0.8, 0.8, -1.6, 1.6, -2.1, 2.1, -0.45, 0.45 })
                    {
                        if (found) break;
                        foreach (var (cw, cd) in new[] { (300.0, 170.0), (220.0, 130.0), (150.0, 100.0), (110.0, 70.0), (80.0, 55.0) })
                        {
                            var st = At(span * nx);
                            // Negative offsets use side and positive ones the other side. The yard
                            // centre is 89 + cd/2 m from the road.
                            var ip = PointBeside(st, nx < 0 ? side : -side, 89 + cd / 2);
                            if (!IsRectClear(ip.X, ip.Z, cw, cd, StationYaw(st), 11)) continue;
                            AddLand(RectRing(ip.X, ip.Z, cw, cd, StationYaw(st)), "industrial"); ist = st; ic = ip; iw = cw; id = cd; found = true;
                            break;
                        }
                    }
                    if (found)
                    {
                        // For example, a 300 m yard gives JsRound(3.33) = 3 sheds. An 80 m yard
                        // gives 1, raised to the minimum of 2.
                        int rows = Math.Max(2, JsRound(iw / 90));
                        for (int r = 0; r < rows; r++)
                        {
                            // Sheds spread evenly over 70% of the yard width. With 3 rows and a
                            // 300 m yard, a is -105, 0 and 105.
                            double a = (r / (double)Math.Max(1, rows - 1) - 0.5) * iw * 0.7; // spread along the yard
                            double eyaw = StationYaw(ist);
                            // sin and cos of a yaw from Atan2(Tx, Tz) give the heading direction,
                            // so sheds line up along the road.
                            var ep = new Pt(ic.X + Math.Sin(eyaw) * a, ic.Z + Math.Cos(eyaw) * a);
                            if (!IsClear(ep, 40)) continue;
                            // Shed width is capped at 28% of the yard width and depth at half the
                            // yard depth.
                            double yaw = eyaw + (rv() - 0.5) * 0.3, w = Math.Min(iw * 0.28, 24 + rv() * 22), d = Math.Min(id * 0.5, 15 + rv() * 14);
                            AddBuilding(ep, yaw, w, d, 8 + rv() * 4, "industrial");
                        }
                    }
                }
                if (tier.Shops)
                {
                    // up to two commercial lots on each side
                    foreach (int side in new[] { 1, -1 })
                    {
                        int built = 0;
                        // Offsets alternate ahead of and behind the settlement, and trying stops
                        // once two lots exist on this side.
                        foreach (double off in new[] { 0.1, -0.25, 0.45, -0.6, 0.75 })
                        {
                            if (built >= 2) break;
                            var st = At(span * off);
                            // Smaller lot sizes are set farther back, at 60, 85 and then 120 m
                            // beyond RoadClearM.
                            foreach (var (cw, cd, cof) in new[] { (150.0, 60.0, 60.0), (110.0, 45.0, 85.0), (80.0, 40.0, 120.0) })
                            {
                                var cp = PointBeside(st, side, RoadClearM + cof + cd / 2);
                                if (!IsRectClear(cp.X, cp.Z, cw, cd, StationYaw(st), 11)) continue;
                                AddLand(RectRing(cp.X, cp.Z, cw, cd, StationYaw(st)), rv() < 0.5 ? "retail" : "commercial"); built++; break;
                            }
                        }
                    }
                    // school
                    var sc = At(-span * 0.25);
                    var scp = PointBeside(sc, rv() < 0.5 ? 1 : -1, 40);
                    if (IsClear(scp, 34)) { AddBuilding(scp, StationYaw(sc), 22, 16, 11, "school"); }
                    // parking draws; nothing is placed
                    PointBeside(At(span * 0.5), rv() < 0.5 ? 1 : -1, 42);
                    // The test draw and the side draw are consumed even though the point is thrown
                    // away, so later draws stay the same.
                    if (rv() < 0.6) { PointBeside(At(-span * 0.6), rv() < 0.5 ? 1 : -1, 60); }
                }
                // Tiers without a church get, half the time, a roadside shrine or cross 8 m off
                // the road. No clearance test is made.
                if (!tier.Church && rv() < 0.5) { AddProp(PointBeside(At(span * 0.4), rv() < 0.5 ? 1 : -1, 8), rv() < 0.5 ? "wayside_shrine" : "wayside_cross"); }
                if (v.Size >= 10)
                {
                    // Two stops on opposite sides at ±0.7 span, 9 m off the road, both carrying
                    // the settlement's name. Neither is checked for clearance.
                    foreach (var sp in new[] { PointBeside(At(-span * 0.7), 1, 9), PointBeside(At(span * 0.7), -1, 9) }) output.BusStops.Add(new MapProp { Centre = ToGeo(sp.X, sp.Z), Name = v.Name });
                    AddProp(PointBeside(At(-span), 1, 10), "info_board");
                }
                // Consumes draws only; the computed point is discarded.
                if (v.Size >= 14 && rv() < 0.4) { PointBeside(At(span * 1.15), rv() < 0.5 ? 1 : -1, 26); }
            }
            // Every 3rd station outside a village rolls a field, woodland corner, vineyard,
            // orchard, meadow, heath or bench — whatever the route's biome says this
            // stretch of the loop is.
            for (int idx = 0; idx < stations.Count; idx += 3)
            {
                var st = stations[idx];
                if (NearVillage(st.F)) continue;
                string biome = BiomeAt(biomes, st.F);
                // pick, side and setback are drawn before any branch, so every station visited
                // consumes these three draws.
                double pick = rnd();
                int s = rnd() < 0.5 ? -1 : 1;
                double setback = 24 + rnd() * 40;
                // Forest always takes this branch. Other biomes take it on a pick below 0.42 that
                // their own branch below leaves: heath from 0.35, riverside from 0.1 (farmland,
                // meadow and wine use every pick below 0.42 themselves).
                if (biome == "forest" || (pick < 0.42 && (biome == "heath" ? pick >= 0.35 : biome == "riverside" && pick >= 0.1)))
                { // woodland or a few loose trees
                    // Heath and riverside enter this branch only with pick below 0.42, so for them
                    // this is always woodland. Only forest with pick at 0.68 or above gets loose
                    // trees.
                    if (pick < 0.68)
                    {
                        var ct = PointBeside(st, s, setback + 70 + rnd() * 170);
                        double rr = 120 + rnd() * 210;
                        // The ring is built before the clearance test, so a rejected wood still
                        // consumes its draws. The continue also skips all the later rolls for this
                        // station.
                        var wr = WoodRing(ct, rr);
                        if (!IsClear(ct, rr * 0.35 + 20)) continue;
                        output.Woods.Add(new MapRing { Ring = wr, Leaf = rnd() < 0.3 ? "needleleaved" : null });
                    }
                    else
                    {
                        // Places 1 to 4 trees, each within ±30 m along the road.
                        for (int m = 0, trees = 1 + (int)(rnd() * 4); m < trees; m++)
                        {
                            var tp = PointBeside(Ahead(st, (rnd() - 0.5) * 60), s, setback + rnd() * 40);
                            if (!IsClear(tp, 17)) continue;
                            var tc = ToGeo(tp.X, tp.Z);
                            // Each tree is emitted as a two-element JArray in ToGeo order.
                            output.Trees.Add(new JArray(tc[0], tc[1]));
                        }
                    }
                    // Forest may also get a second, larger wood 250 to 450 m out.
                    if (biome == "forest" && rnd() < 0.4)
                    {
                        var ct = PointBeside(st, s, setback + 250 + rnd() * 200);
                        double rr = 180 + rnd() * 220;
                        var wr = WoodRing(ct, rr);
                        if (IsClear(ct, rr * 0.35 + 20))
                            output.Woods.Add(new MapRing { Ring = wr, Leaf = rnd() < 0.45 ? "needleleaved" : null });
                    }
                }
                else if (biome == "farmland" && pick < 0.82)
                {
                    // a patchwork of up to 4 fields plus roughly 1-in-5 a fence/hedge line
                    if (Along(st, s, setback, new[] { "farmland", "farmland", "greenfield", "farmland", "meadow", "farmyard", "grass", "farmland" }) == 0) continue;
                    // About 22% of stations with fields get a fence or hedge running 70 m ahead at
                    // the setback line.
                    if (rnd() < 0.22)
                    {
                        var a = PointBeside(st, s, setback);
                        var b = PointBeside(Ahead(st, 70), s, setback);
                        output.Barriers.Add(new MapBarrier { Line = new List<double[]> { ToGeo(a.X, a.Z), ToGeo(b.X, b.Z) }, Kind = rnd() < 0.5 ? "fence" : "hedge" });
                    }
                    // ~1-in-14 chance of a barn set back beside the patchwork
                    if (rnd() < 0.07)
                    {
                        // The barn sits 26 m beyond the setback, turned 0.3 rad off the road's
                        // yaw.
                        var c = PointBeside(st, s, setback + 26);
                        double yaw = StationYaw(st) + 0.3, w = 9 + rnd() * 4, d = 14 + rnd() * 8;
                        AddBuilding(c, yaw, w, d, 6, "barn");
                    }
                    if (rnd() < 0.04) { AddBuilding(PointBeside(st, s, setback + 30), StationYaw(st), 14, 7, 3.4, "greenhouse"); }
                }
                else if (biome == "meadow" && pick >= 0.4 && pick < 0.62)
                { // smallholding
                    // maxFields 2 makes n exactly 2, so at most two fields are placed.
                    Along(st, s, setback, new[] { "farmland", "meadow", "grass", "greenfield" }, 2);
                }
                else if (biome == "wine" && pick < 0.72)
                { // wider lots, retried smaller once
                    // If the first lot is blocked, it is shrunk to 55% and moved 30 m farther out.
                    // If that also fails, the station's remaining rolls are skipped.
                    double nw = 110 + rnd() * 130, nd = 80 + rnd() * 110;
                    var c = PointBeside(st, s, setback + nd / 2);
                    if (!IsRectClear(c.X, c.Z, nw, nd, StationYaw(st), 11)) { nw *= 0.55; nd *= 0.55; c = PointBeside(st, s, setback + 30 + nd / 2); if (!IsRectClear(c.X, c.Z, nw, nd, StationYaw(st), 11)) continue; }
                    AddLand(RectRing(c.X, c.Z, nw, nd, StationYaw(st)), rnd() < 0.55 ? "vineyard" : "orchard");
                }
                else if (biome == "meadow" && pick < 0.4)
                {
                    double nw = 130 + rnd() * 130, nd = 100 + rnd() * 100;
                    var c = PointBeside(st, s, setback + 30 + nd / 2);
                    if (!IsRectClear(c.X, c.Z, nw, nd, StationYaw(st), 11)) continue;
                    AddLand(RectRing(c.X, c.Z, nw, nd, StationYaw(st)), "meadow");
                    rnd(); // discarded draw keeps the sequence aligned
                    if (rnd() < 0.05) AddProp(PointBeside(st, s, setback + 5), rnd() < 0.5 ? "wayside_cross" : "wayside_shrine");
                }
                else if (biome == "heath" && pick < 0.35)
                {
                    // Heath lots are 150 to 270 m by 110 to 200 m, their near edge 30 m past the
                    // setback.
                    double nw = 150 + rnd() * 120, nd = 110 + rnd() * 90;
                    var c = PointBeside(st, s, setback + 30 + nd / 2);
                    if (!IsRectClear(c.X, c.Z, nw, nd, StationYaw(st), 11)) continue;
                    AddLand(RectRing(c.X, c.Z, nw, nd, StationYaw(st)), rnd() < 0.5 ? "heath" : "scrub");
                }
                else if (biome == "riverside" && pick < 0.1) { AddProp(PointBeside(st, s, setback), "bench"); }

                // ~5% a lone farmstead.
                if (rnd() < 0.05)
                {
                    // The house sits 8 to 26 m past the setback. The optional barn sits 40 to 62 m
                    // past it. Neither is checked for clearance.
                    var big = PointBeside(st, s, setback + 8 + rnd() * 18);
                    double yaw = StationYaw(st) + (rnd() - 0.5) * 0.9, hw = 8 + rnd() * 5, hd = 7 + rnd() * 4;
                    AddBuilding(big, yaw, hw, hd, 5 + rnd() * 2.5, "house");
                    if (rnd() < 0.55)
                    {
                        var shed = PointBeside(st, s, setback + 40 + rnd() * 22);
                        double tw = 10 + rnd() * 5, td = 13 + rnd() * 7;
                        AddBuilding(shed, yaw + 0.3, tw, td, 6, "barn");
                    }
                    if (rnd() < 0.25) { AddProp(PointBeside(Ahead(st, 30), s, setback + 6), "info_board"); }
                }
                // Linear tree alignment along a road stretch: a 4-point tree row line.
                if (rnd() < 0.07)
                {
                    var line = new List<double[]>(4);
                    // The row's points lie 0, 45.5, 91 and 130 m ahead of the station, all at the
                    // setback.
                    foreach (double drn in new[] { 0.0, 0.35, 0.7, 1.0 })
                    {
                        var tp = PointBeside(Ahead(st, drn * 130), s, setback);
                        line.Add(ToGeo(tp.X, tp.Z));
                    }
                    output.TreeRows.Add(new MapLine { Line = line });
                }
                // Rare roadside props.
                if (rnd() < 0.012) AddProp(PointBeside(st, s, setback + 20), "picnic_table");
                if (rnd() < 0.01) AddProp(PointBeside(st, s, setback + 30 + rnd() * 40), "hunting_stand");
                if (rnd() < 0.012) AddProp(PointBeside(st, s, setback + 4), "bench");
                // Two draws are discarded, keeping the following rolls in place.
                rnd(); rnd();
                // A pond beside the road.
                if (rnd() < 0.014)
                {
                    double w = 40 + rnd() * 60, d = 30 + rnd() * 50;
                    var c = PointBeside(st, s, setback + 40 + d / 2);
                    // A pond needs 16 m clearance, more than the 11 m used for lots.
                    if (IsRectClear(c.X, c.Z, w, d, StationYaw(st), 16)) { output.Water.Add(new MapRing { Ring = RectRing(c.X, c.Z, w, d, StationYaw(st)) }); }
                }
                // Quarry — rare, set well back from the road.
                if (rnd() < 0.006)
                {
                    double w = 130 + rnd() * 90, d = 110 + rnd() * 70;
                    var c = PointBeside(st, s, setback + 70 + d / 2);
                    if (IsRectClear(c.X, c.Z, w, d, StationYaw(st), RoadClearM)) { AddLand(RectRing(c.X, c.Z, w, d, StationYaw(st)), "quarry"); }
                }
                // A short row of greenhouses.
                if (rnd() < 0.01)
                {
                    var gp = PointBeside(st, s, setback + 22);
                    if (IsClear(gp, 28))
                    {
                        // Places 2 to 4 greenhouses, 16 m apart along the heading, each tested on
                        // its own.
                        for (int g = 0, greenhouses = 2 + (int)(rnd() * 3); g < greenhouses; g++)
                        {
                            var gq = PointBeside(Ahead(st, g * 16), s, setback + 22);
                            if (IsClear(gq, 28)) AddBuilding(gq, StationYaw(st), 26, 8, 3.4, "greenhouse");
                        }
                    }
                }
                // Allotments and the odd cemetery.
                if (rnd() < 0.007) { double w = 70 + rnd() * 50, d = 50 + rnd() * 40; var c = PointBeside(st, s, setback + 26 + d / 2); if (IsRectClear(c.X, c.Z, w, d, StationYaw(st), 12)) { AddLand(RectRing(c.X, c.Z, w, d, StationYaw(st)), "allotments"); } }
                if (rnd() < 0.004) { double w = 55 + rnd() * 35, d = 45 + rnd() * 30; var c = PointBeside(st, s, setback + 30 + d / 2); if (IsRectClear(c.X, c.Z, w, d, StationYaw(st), 12)) { AddLand(RectRing(c.X, c.Z, w, d, StationYaw(st)), "cemetery"); } }
                // Two draws are discarded. Hilly adds one more and mountain two more, so the same
                // seed gives different later draws per type.
                rnd(); rnd();
                if (type == "mountain" || type == "hilly") { rnd(); if (type == "mountain") { rnd(); } }
            }
            // One long riverside stretch gets a stream strung along it within this chunk
            var riverChunk = new List<Station>();
            // Every second station whose biome is riverside is collected, even when those stations
            // come from separate stretches inside the chunk.
            for (int j = 0; j < stations.Count; j += 2)
                if (BiomeAt(biomes, stations[j].F) == "riverside") riverChunk.Add(stations[j]);
            if (riverChunk.Count > 4)
            {
                int s = rnd() < 0.5 ? -1 : 1;
                // The stream wanders 150 ± 22 m from the road. Points within 125 m of the road
                // break it, and it is 7 m wide.
                Branch(riverChunk, st => PointBeside(st, s, 150 + 22 * Math.Sin(st.F * 210)), 125, 7);
            }
            // The route's one dominant waterway: a long branch paralleling a run of stations,
            // broken cleanly wherever it would sit too close to the road.
            var bigRiver = RiverPlan(seed, type);
            if (bigRiver != null)
            {
                var riverStations = new List<Station>();
                for (int j = 0; j < stations.Count; j += 2)
                    if (stations[j].F >= bigRiver.F0 && stations[j].F <= bigRiver.F1) riverStations.Add(stations[j]);
                // The clearance is 70% of Off. With Off = 200 the river wanders 200 ± 30 m out and
                // breaks where the road is within 140 m.
                if (riverStations.Count > 4)
                    Branch(riverStations, st => PointBeside(st, bigRiver.Side, bigRiver.Off + 30 * Math.Sin(st.F * 130)), bigRiver.Off * 0.7, bigRiver.W);
            }
            // Optional coast: a beach strip on the sea side
            var coast = CoastPlan(seed, type);
            if (coast != null)
            {
                var coastStations = new List<Station>();
                for (int j = 0; j < stations.Count; j += 2)
                    if (stations[j].F >= coast.F0 && stations[j].F <= coast.F1) coastStations.Add(stations[j]);
                if (coastStations.Count >= 3)
                {
                    // Counts sample points 130 ± 40 m out that have 45 m clearance. A beach needs
                    // at least three.
                    int okN = 0;
                    foreach (var st in coastStations)
                        if (IsClear(PointBeside(st, coast.Side, 130 + 40 * Math.Sin(st.F * 95)), 45)) okN++;
                    if (okN >= 3)
                    {
                        // The beach is a 400 × 60 m strip centred 100 m off the middle sampled
                        // station, along its heading.
                        var mid = coastStations[coastStations.Count / 2];
                        var bp = PointBeside(mid, coast.Side, 100);
                        AddLand(RectRing(bp.X, bp.Z, 400, 60, StationYaw(mid)), "beach");
                    }
                }
            }
            // Occasional transmission tower in the open
            if (rnd() < 0.3)
            {
                // One tower is placed at a random station, 150 to 350 m out, with no clearance
                // test.
                var st = stations[(int)(rnd() * stations.Count)];
                var p = PointBeside(st, rnd() < 0.5 ? -1 : 1, 150 + rnd() * 200);
                AddProp(p, "lattice_tower");
            }

            return output;
        }

        /// <summary>Planar metres to the [lat, lon]-style pair the map chunks carry.</summary>
        static double[] ToGeo(double x, double z) => new[] { -z / MetresPerDegree, x / MetresPerDegree };

        /// <summary>A point d metres to side s of a station, square to its heading.</summary>
        static Pt PointBeside(Station st, double s, double d) => new Pt(st.X + -st.Tz * s * d, st.Z + st.Tx * s * d);

        /// <summary>
        /// Yaw 0 means heading +Z. Math.Sin(yaw) and Math.Cos(yaw) give back the heading's
        /// direction.
        /// </summary>
        static double StationYaw(Station st) => Math.Atan2(st.Tx, st.Tz);

        /// <summary>The four corners of a w x d rectangle centred on (cx, cz) and turned by yaw:
        /// w along the heading the yaw gives (oz), d across it (ox), as callers set lots back by d / 2.</summary>
        static List<double[]> RectRing(double cx, double cz, double w, double d, double yaw)
        {
            // Local ox runs across the heading and oz along it. IsRectClear rotates its samples
            // the same way.
            double c = Math.Cos(yaw), sN = Math.Sin(yaw);
            var ring = new List<double[]>(4);
            foreach (var (ox, oz) in new[] { (-d / 2, -w / 2), (d / 2, -w / 2), (d / 2, w / 2), (-d / 2, w / 2) })
                ring.Add(ToGeo(cx + ox * c + oz * sN, cz - ox * sN + oz * c));
            return ring;
        }

        /// <summary>
        /// X and Z are planar metres, and Tx, Tz the heading that PointBeside scales by metres. F
        /// is the loop fraction. Pad stations stay in the road grid but anchor nothing.
        /// </summary>
        public struct Station
        {
            public double X, Z, Tx, Tz, F;
            public bool Pad;
        }

        /// <summary>
        /// Uniform grid of points for within-distance queries, asked once per polygon
        /// vertex, many times per chunk. 48 m cells keep a query to a handful of cells.
        /// </summary>
        public sealed class PointGrid
        {
            const double Cell = 48;
            /// <summary>
            /// cx goes in the high 32 bits, and casting cz to uint keeps a negative cz from
            /// spilling into them.
            /// </summary>
            static long Key(int cx, int cz) => ((long)cx << 32) ^ (uint)cz;

            public void Add(double x, double z)
            {
                // Math.Floor sends negative coordinates to negative cells: x = -10 falls in cell
                // -1, not 0.
                long k = Key((int)Math.Floor(x / Cell), (int)Math.Floor(z / Cell));
                if (!cells.TryGetValue(k, out var b)) cells[k] = b = new List<(double, double)>();
                b.Add((x, z));
            }

            /// <summary>True if any added point lies strictly closer than r (metres,
            /// planar) from (x, z).</summary>
            public bool AnyWithin(double x, double z, double r)
            {
                // Covers the cells of the square around the circle. For example, x = 100 and r =
                // 30 span cells floor(70/48) = 1 to floor(130/48) = 2.
                int c0 = (int)Math.Floor((x - r) / Cell), c1 = (int)Math.Floor((x + r) / Cell);
                int r0 = (int)Math.Floor((z - r) / Cell), r1 = (int)Math.Floor((z + r) / Cell);
                double m2 = r * r;
                for (int cx = c0; cx <= c1; cx++)
                    for (int cz = r0; cz <= r1; cz++)
                    {
                        if (!cells.TryGetValue(Key(cx, cz), out var pts)) continue;
                        foreach (var (px, pz) in pts)
                        {
                            double dx = px - x, dz = pz - z;
                            // Squared distances avoid a square root. The strict < means a point
                            // exactly r away does not count.
                            if (dx * dx + dz * dz < m2) return true;
                        }
                    }
                return false;
            }

            /// <summary>
            /// Maps each packed cell key to the points added inside that cell.
            /// </summary>
            private readonly Dictionary<long, List<(double x, double z)>> cells = new Dictionary<long, List<(double x, double z)>>();
        }

        /// <summary>
        /// A planar point in metres, in the same X and Z frame as Station.
        /// </summary>
        struct Pt
        {
            public double X, Z;
            public Pt(double x, double z) { X = x; Z = z; }
        }
    }
}
