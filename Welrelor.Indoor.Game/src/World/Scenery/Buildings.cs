/*
 * Buildings - the `building` footprints of the preloaded map, extruded into
 * walls with a flat, gabled or pyramid roof over them, and glazed openings,
 * doors and shopfronts on the walls.
 *
 * Heights are measured against the terrain at every corner of the footprint
 * and at its centre. A footprint whose ground varies by more than MaxSkirtM
 * is not built, so no house has one side floating and the other buried.
 *
 * All geometry goes into one shared accumulator, so a district of houses is
 * one mesh rather than an object per house.
 */

using System;
using System.Collections.Generic;
using UnityEngine;

namespace Welrelor.Indoor.Game.World.Scenery
{
    public static class Buildings
    {
        // The smallest and the largest footprint that is built
        public const float MinAreaM2 = 9f;
        public const float MaxAreaM2 = 40000f;

        // The shortest footprint edge kept when the ring is normalized
        public const float MinEdgeM = 0.6f;

        // How far the ground under a footprint may vary before the building is not built
        public const float MaxSkirtM = 6f;

        public const float MinWallM = 2.4f;

        // Above this height or this area an untagged building gets a flat roof
        private const float PitchedMaxHeightM = 13f;

        private const float PitchedMaxAreaM2 = 1200f;

        // The ridge rises by a share of the footprint's short side, varied per building and capped
        private const float RidgeRise = 0.38f;
        private const float RidgeRiseVary = 0.5f;
        private const float MaxRidgeM = 6.5f;

        // How far the eaves stand out past the walls
        private const float EaveOverhangM = 0.4f;

        // The share of small, low, untagged buildings given a flat roof instead of a gable
        private const float FlatRoofShare = 0.3f;

        // How close a footprint may come to a carriageway centreline
        public const float RoadKeepOutM = 5.8f;

        // Facade openings
        private const uint FlatRoofColour = 9079430u;
        private const float StoreyM = 3.1f;
        private const float WindowW = 1.15f;
        private const float WindowH = 1.35f;
        private const float SillM = 1f;
        private const float MinPierM = 0.9f;
        private const float MinSpacingM = 2.5f;
        private const float MaxSpacingM = 3.7f;
        private const float DoorW = 1.15f;
        private const float DoorH = 2.15f;
        private const float ProudM = 0.06f;
        private const int MaxOpenings = 150;
        private const int MaxStoreys = 12;
        private const float HeadroomM = 0.35f;
        private const float MinWallLengthM = 3f;
        private const float BlockM = 70f;
        private const float HeightBandM = 14f;

        public static int Openings;

        // Shopfronts
        private const float ShopH = 2.55f;
        private const float ShopSillM = 0.45f;
        private const float ShopMaxW = 3.2f;
        private const float FasciaH = 0.42f;

        // Church bays
        private const float ChurchBayM = 4.4f;
        private const float ChurchSillM = 2.4f;
        private const float ChurchWindowH = 4.6f;

        // A seeded generator, so the same position always gets the same sequence
        public static Func<float> Random(float x, float z)
        {
            // Each coordinate is scaled by 31 and rounded, so positions within about three
            // centimetres of each other share a seed; the two products are combined with xor and
            // wrap in unsigned arithmetic.
            uint h = (uint)(JsRound(x * 31f) * 73856093 ^ JsRound(z * 31f) * 19349663);
            return () =>
            {
                // xorshift32
                h ^= h << 13;
                h ^= h >> 17;
                h ^= h << 5;
                // Dividing by 2^32 keeps the result in [0, 1), so an index built from it as
                // (int)(r * n) stays below n; the modulo after such an index guards the float
                // edge.
                return h / 4294967296f;
            };
        }

        // C# rounds .5 to even, JavaScript rounds .5 up: The same seed would
        // put different rows of windows on different translations of the course
        private static int JsRound(float v)
        {
            // Math.Floor(v + 0.5) rounds halves up for negative values too: -2.5 gives -2, where
            // Math.Round would give -2 and 2.5 would give 2 instead of 3.
            return (int)Math.Floor(v + 0.5);
        }


        /// <summary>
        /// The roof a footprint gets: The tagged style when it names one there is a shape for,
        /// otherwise a gable ( or, for a share of them, a flat roof) on small, low buildings and
        /// a flat roof on everything else
        /// </summary>
        public static Roof ChooseRoof(string tagged, float heightM, float areaM2, float roll)
        {
            switch (tagged)
            {
                case "flat":
                case "skillion":
                    return Roof.Flat;
                case "dome":
                case "pyramidal":
                case "onion":
                case "round":
                case "conical":
                    return Roof.Pyramid;
                case "gambrel":
                case "mansard":
                case "saltbox":
                case "gabled":
                case "hipped":
                case "half-hipped":
                    return Roof.Gable;
                default:
                    // Only an untagged or unknown style reaches this branch, and only a building
                    // at or under 13 m and 1200 m2 can get a gable.
                    if (heightM <= PitchedMaxHeightM && areaM2 <= PitchedMaxAreaM2)
                    {
                        // With a roll in [0, 1), about 30 % of these small, low buildings get a
                        // flat roof.
                        return (roll < FlatRoofShare) ? Roof.Flat : Roof.Gable;
                    };
                    return Roof.Flat;
            };
        }

        public static bool Extrude(MapBuilding b, Context ctx, MeshAccumulator mesh)
        {
            return Extrude(b, ctx, mesh, out _);
        }

        /// <summary>
        /// The building and its footing ( the ring, centre, seat and eaves it was built on):
        /// false if the building was not placed. Callers that don't need the footing use the
        /// plain overload
        /// </summary>
        public static bool Extrude(MapBuilding b, Context ctx, MeshAccumulator mesh, out Footing footing)
        {
            footing = null;
            // Without both centre coordinates there is nothing to project, so the building is
            // skipped and the footing stays null.
            if ((b.Centre == null) || (b.Centre.Length < 2))
            {
                return false;
            };

            var origin = ctx.Project(b.Centre[0], b.Centre[1]);
            // A null ring from normalization means the outline collapsed once edges shorter than
            // MinEdgeM were dropped.
            var ring = Polygons.Normalize(Footprint(b, origin), MinEdgeM);
            if (ring == null)
            {
                return false;
            };
            var area = Polygons.Area(ring);
            if ((area < MinAreaM2) || (area > MaxAreaM2))
            {
                return false;
            };

            // The centroid is the plain mean of the corners, not the area centroid, so a cluster
            // of close corners pulls it toward them.
            var cx = 0f;
            var cz = 0f;
            foreach (var v in ring)
            {
                cx += v.x;
                cz += v.y;
            };
            cx /= ring.Count;
            cz /= ring.Count;
            if (!(ctx.Ground.Contains(cx, cz) && ClearOfRoad(ring, cx, cz, ctx)))
            {
                return false;
            };

            // Footprints whose centre stands in mapped water or the sea are not built
            foreach (var w in ctx.Water)
            {
                if (Polygons.Contains(w, cx, cz))
                {
                    return false;
                };
            };
            if ((ctx.Ground.Sea != null) && ctx.Ground.Sea.Covers(cx, cz))
            {
                return false;
            };

            // The ground under every corner
            var baseMin = float.MaxValue;
            var baseMax = float.MinValue;
            foreach (var v in ring)
            {
                var gy = ctx.Ground.HeightAt(v.x, v.y);
                baseMin = Mathf.Min(baseMin, gy);
                baseMax = Mathf.Max(baseMax, gy);
            };
            //   The centre sample is the one the roof is seated over and the house is entered
            //   through, so it is in the set the skirt is measured against
            var cyc = ctx.Ground.HeightAt(cx, cz);
            baseMin = Mathf.Min(baseMin, cyc);
            baseMax = Mathf.Max(baseMax, cyc);
            if ((baseMax - baseMin) > MaxSkirtM)
            {
                return false;
            };

            // The walls run from baseMin - HeadroomM up to the eaves, so the downhill foot is
            // buried by 0.35 m. The seat and the eaves are taken from the highest ground sample,
            // so the roof clears the ground everywhere.
            var baseY = baseMax;
            var footY = baseMin - HeadroomM;
            // Without a tagged height, a footprint over 900 m2 gets 4.5 m and anything smaller
            // gets 6.5 m. Either way the height is never below MinWallM.
            var h = Mathf.Max(MinWallM, (b.H > 0f) ? b.H : (area > 900f) ? 4.5f : 6.5f);

            // The seeds use the mirrored z, so the same building always gets the same roof and colours
            var mirroredCz = -cz;
            // The rand() calls must keep this order, roof roll first and then ridge variation, or
            // every building's roof and ridge would change.
            var rand = Random(JsRound(cx) * 7 + 101, JsRound(mirroredCz) * 3 - 53);
            var roof = ChooseRoof(b.Roof, h, area, rand());
            // A pyramid over a concave ring would slope outside the walls from the apex, so a
            // concave ring falls back to flat.
            if ((roof == Roof.Pyramid) && !Polygons.IsConvex(ring))
            {
                roof = Roof.Flat;
            };
            //   Ridge height: A share of the short side, varied per building, up to
            //   MaxRidgeM: A tagged roof height overrides it outright
            var span = Mathf.Min((b.W > 0f) ? b.W : 8f, (b.D > 0f) ? b.D : 8f);
            // The rise varies from 0.19 to 0.57 of the span. For example, a roll of 0.75 gives
            // 0.38 × 1.25 = 0.475, and an 8 m span then gives a 3.8 m ridge, under the 6.5 m cap.
            var rise = RidgeRise * (1f + ((rand() - 0.5f) * (2f * RidgeRiseVary)));
            var ridge = (roof == Roof.Flat) ? 0f : ((b.RoofHeight > 0f) ? b.RoofHeight : Mathf.Min(MaxRidgeM, span * rise));

            // The roof has to leave at least MinWallM of wall under it
            ridge = Mathf.Min(ridge, Mathf.Max(0f, h - MinWallM));
            if ((roof != Roof.Flat) && (ridge <= 0.2f))
            {
                roof = Roof.Flat;
            };
            var eavesY = baseY + h - ridge;
            footing = new Footing
            {
                Ring = ring,
                Centre = new Vector2(cx, cz),
                SeatY = baseY,
                EavesY = eavesY
            };

            //   The body first, the roof over it
            var pick = Random(cx, mirroredCz);
            // An unparseable or missing tagged colour falls back to the palette; the pick for the
            // roof colour is only drawn for pitched roofs.
            var wall = Hex(b.WallColour) ?? Colour(WallColours[((int)(pick() * WallColours.Length)) % WallColours.Length]);
            var top = Hex(b.RoofColour) ?? ((roof == Roof.Flat) ? Colour(FlatRoofColour) : Colour(PitchedRoofColours[((int)(pick() * PitchedRoofColours.Length)) % PitchedRoofColours.Length]));
            Walls(mesh, wall, ring, footY, eavesY);

            // Openings: One quad per aperture, measured off the real perimeter
            Facades(ctx.Facades ?? mesh, ring, cx, cz, baseY, eavesY, area, ctx, b.Kind);

            switch (roof)
            {
                case Roof.Flat:
                    FlatTop(mesh, top, ring, eavesY);
                    break;
                case Roof.Pyramid:
                    // One triangle per edge from the eaves ring to the apex over the centre
                    for (var i = 0; i < ring.Count; i++)
                    {
                        var a = ring[i];
                        var b2 = ring[(i + 1) % ring.Count];
                        mesh.Triangle(top, new Vector3(a.x, eavesY, a.y), new Vector3(cx, eavesY + ridge, cz), new Vector3(b2.x, eavesY, b2.y));
                    };
                    break;
                case Roof.Gable:
                    // Sized to the building's box, scaled down when the box reaches further than the footprint
                    var fit = RoofFitScale(ring, cx, cz, b.W > 0f ? b.W : span, b.D > 0f ? b.D : span);
                    Gable(mesh, wall, top, cx, cz, ((b.W > 0f) ? b.W : span) * fit, ((b.D > 0f) ? b.D : span) * fit, b.A, eavesY, eavesY + ridge);

                    //   The footprint is closed at the eaves under the gable
                    FlatTop(mesh, top, ring, eavesY);
                    break;
            };
            return true;
        }

        // ------ openings (walls only - roofs stay solid) -------
        // The facade type of a building, from its tagged kind
        public enum Archetype
        {
            Generic,
            House,
            Apartments,
            Commercial,
            Industrial,
            Civic,
            Church
        }


        /// <summary>
        /// The facade type for a building's tagged kind: A null or unknown tag is the generic
        /// facade
        /// </summary>
        public static Archetype ArchetypeOf(string kind)
        {
            switch ((kind ?? "").ToLowerInvariant())
            {
                case "house":
                case "cabin":
                case "detached":
                case "bungalow":
                case "semidetached_house":
                case "terrace":
                case "hut":
                case "static_caravan":
                case "farmhouse":
                    return Archetype.House;
                case "hotel":
                case "dormitory":
                case "apartments":
                case "house_boat":
                case "residential":
                    return Archetype.Apartments;
                case "kiosk":
                case "commercial":
                case "supermarket":
                case "retail":
                case "office":
                case "shop":
                    return Archetype.Commercial;
                case "cowshed":
                case "garages":
                case "carport":
                case "service":
                case "farm_auxiliary":
                case "warehouse":
                case "container":
                case "industrial":
                case "greenhouse":
                case "manufacture":
                case "hangar":
                case "stable":
                case "garage":
                case "shed":
                case "barn":
                case "transformer_tower":
                    return Archetype.Industrial;
                case "cathedral":
                case "monastery":
                case "chapel":
                case "church":
                    return Archetype.Church;
                case "civic":
                case "hospital":
                case "college":
                case "city_hall":
                case "university":
                case "government":
                case "sports_hall":
                case "school":
                case "public":
                case "museum":
                case "kindergarten":
                case "train_station":
                    return Archetype.Civic;
                default:
                    return Archetype.Generic;
            }
        }


        private static float ShopfrontOdds(Archetype a)
        {
            switch (a)
            {
                case Archetype.Generic:
                    return 0.7f;
                case Archetype.Apartments:
                    return 0.35f;
                case Archetype.Commercial:
                    return 1f;
                default:
                    return 0f;
            }
        }


        public struct Opening
        {
            // U measured from the wall's start, V up from seat level
            public float U;
            public float V;
            public float W;
            public float H;
            public bool Door;
            public bool Shop;
        }

        // The openings along one wall: A row of windows per storey, a door at the middle of the
        // ground floor when asked, shop windows on the ground floor of a shopfront, only the top
        // row on a high-strip wall, and tall bays over the whole length of a church wall
        public static List<Opening> FacadeOpenings(float edgeLength, float wallHeight, float spacing, float winW, float winH, bool door, bool shopfront = false, bool highStripOnly = false, bool tall = false)
        {
            var list = new List<Opening>();
            // 2.17 m is the smallest wall that gets openings; Facades applies the same cutoff.
            if ((edgeLength < MinWallLengthM) || (wallHeight < 2.17f))
            {
                return list;
            }
            // A pier of MinPierM is kept at each end, and openings are centred in equal pitches
            // over what is left.
            var length = edgeLength - (2f * MinPierM);
            if (length < winW)
            {
                return list;
            }
            if (tall)
            {
                // Bays over the whole length at their own spacing, the door taking the middle one
                var n = Mathf.Max(1, Mathf.FloorToInt(length / ChurchBayM));
                var pitch = length / n;
                // With n bays the door takes bay n/2, for example bay 2 of 5 or bay 2 of 4.
                var atCenter = door ? n / 2 : -1;
                // A bay window is only placed when it is at least WindowH tall under the headroom;
                // on low walls the bays are left blank.
                var high = Mathf.Min(ChurchWindowH, wallHeight - HeadroomM - ChurchSillM);
                for (var i = 0; i < n; i++)
                {
                    var u = MinPierM + (pitch * (i + 0.5f));
                    if (i == atCenter)
                    {
                        if (2.75f <= (wallHeight - HeadroomM))
                        {
                            list.Add(new Opening
                            {
                                U = u,
                                V = 0f,
                                W = 1.61f,
                                H = 2.75f,
                                Door = true
                            });
                        };
                        continue;
                    };
                    if (high >= WindowH)
                    {
                        list.Add(new Opening
                        {
                            U = u,
                            V = ChurchSillM,
                            W = winW * 0.85f,
                            H = high
                        });
                    };
                };
                return list;
            }
            // Storeys are 3.1 m each, clamped to 1 to 12. A 5 m wall therefore has one storey, and
            // a 40 m wall is capped at 12.
            var storeys = Mathf.Clamp(Mathf.FloorToInt(wallHeight / StoreyM), 1, MaxStoreys);
            var count = Mathf.Max(1, Mathf.FloorToInt(length / spacing));
            var pitch2 = length / count;
            var atCenter2 = door ? count / 2 : -1;
            for (var s = 0; s < storeys; s++)
            {
                for (var i = 0; i < count; i++)
                {
                    var u = MinPierM + (pitch2 * (i + 0.5f));
                    if ((s == 0) && (i == atCenter2))
                    {
                        // The door, where it fits under the headroom
                        if (DoorH <= (wallHeight - HeadroomM))
                        {
                            list.Add(new Opening
                            {
                                U = u,
                                V = 0f,
                                W = DoorW,
                                H = DoorH,
                                Door = true
                            });
                        };
                        continue;
                    };
                    if ((s == 0) && shopfront)
                    {
                        // When a shop window won't fit, that slot falls through to an ordinary
                        // window check.
                        var shopH = Mathf.Min(ShopH, wallHeight - HeadroomM - ShopSillM);
                        if (shopH >= WindowH)
                        {
                            list.Add(new Opening
                            {
                                U = u,
                                V = ShopSillM,
                                W = Mathf.Min(pitch2 * 0.82f, ShopMaxW),
                                H = shopH,
                                Shop = true
                            });
                            continue;
                        }
                    };
                    // Industrial walls keep only the top storey's row.
                    if (highStripOnly && (s < (storeys - 1)))
                    {
                        continue;
                    };
                    var v = (s * StoreyM) + SillM;
                    if ((v + winH) <= (wallHeight - HeadroomM))
                    {
                        list.Add(new Opening
                        {
                            U = u,
                            V = v,
                            W = winW,
                            H = winH
                        });
                    };
                };
            };
            return list;
        }


        // One glazed quad per aperture, set a little proud of the perimeter
        private static void Facades(MeshAccumulator mesh, List<Vector2> ring, float cx, float cz, float seatY, float eavesY, float area, Context ctx, string kind = null)
        {
            var arch = ArchetypeOf(kind);
            var wallH = eavesY - seatY;
            if (wallH < 2.17f)
            {
                return;
            }

            // Spacing, window size and colours vary per block and per height band, so the
            // buildings of one block share them
            var band = Mathf.FloorToInt(wallH / HeightBandM);
            // The block is a 70 m grid cell and the band is a 14 m step of wall height.
            var rand = Random(Mathf.Floor(cx / BlockM) * 13f + (band * 7), Mathf.Floor(-cz / BlockM) * 17 - (band * 3));
            var spacing = MinSpacingM + (rand() * (MaxSpacingM - MinSpacingM));
            // Windows are 0.9 to 1.15 times WindowW wide.
            var winW = WindowW * (0.9f + (rand() * 0.25f));
            var winH = WindowH * (0.9f + (rand() * 0.3f));
            var glass = Colour((uint)GlassColours[((int)(rand() * GlassColours.Length)) % GlassColours.Length]);
            var trim = Colour((uint)TrimColours[((int)(rand() * TrimColours.Length)) % TrimColours.Length]);

            // The edge nearest the carriageway is the door's and the shopfront's wall
            var nearEdge = -1;
            var nearDist = float.MaxValue;
            for (var e = 0; e < ring.Count; e++)
            {
                var mid = (ring[e] + ring[(e + 1) % ring.Count]) / 2f;
                // The edge with the smallest first item from Nearest within 200 m is taken; if no
                // edge gets below float.MaxValue, nearEdge stays -1 and no wall gets a door.
                var near = ctx.Road.Nearest(mid.x, mid.y, 200f);
                if (near.distanceM < nearDist)
                {
                    nearDist = near.distanceM;
                    nearEdge = e;
                };
            };
            var tall = arch == Archetype.Church;
            // The rand() call comes last so the earlier draws don't move. It is skipped when the
            // first condition fails, which leaves the Commercial odds at 1 and House odds at 0.
            var shop = ((arch == Archetype.Commercial) || ((wallH >= 5.5f) && (nearDist < 30f))) && (rand() < ShopfrontOdds(arch));
            // The fascia colour uses its own seed per building, not the block seed, so
            // neighbouring shops differ.
            var fascia = Colour((uint)FasciaColours[((int)(Random(cx * 3f, cz * 5f)() * FasciaColours.Length)) % FasciaColours.Length]);
            var centre = new Vector2(cx, cz);
            var budget = 0;
            // MaxOpenings caps the quads for the whole building at 150, counted across every wall.
            for (var e = 0; e < ring.Count && budget < MaxOpenings; e++)
            {
                var a = ring[e];
                var b = ring[(e + 1) % ring.Count];
                var run = b - a;
                var length = run.magnitude;
                if (length < MinWallLengthM)
                {
                    continue;
                }
                var along = run / length;
                var outward = new Vector2(along.y, -along.x);

                // Whichever side faces away from the footprint centroid
                if (Vector2.Dot(outward, ((a + b) / 2f) - centre) < 0f)
                {
                    outward *= -1f;
                };
                foreach (var o in FacadeOpenings(length, wallH, spacing, winW, winH, e == nearEdge, shop && (e == nearEdge), arch == Archetype.Industrial, tall))
                {
                    if (budget >= MaxOpenings)
                    {
                        break;
                    };
                    budget++;
                    // ProudM lifts each quad 6 cm off the wall so that it does not z-fight with
                    // the wall face.
                    var l = a + (along * (o.U - (o.W / 2f))) + (outward * ProudM);
                    var rt = a + (along * (o.U + (o.W / 2f))) + (outward * ProudM);
                    var lo = seatY + o.V;
                    var hi = seatY + o.V + o.H;

                    // Full quad ( winding order is all the culler needs, as every roof shape already relies on)
                    mesh.Quad(o.Door ? DoorColour : glass, new Vector3(l.x, lo, l.y), new Vector3(l.x, hi, l.y), new Vector3(rt.x, hi, rt.y), new Vector3(rt.x, lo, rt.y));
                    if (o.Shop)
                    {
                        var fasciaLo = hi + 0.12f;
                        var fasciaHi = fasciaLo + FasciaH;
                        var fasciaL = l - (along * 0.15f) + (outward * 0.03f);
                        var fasciaR = rt + (along * 0.15f) + (outward * 0.03f);
                        mesh.Quad(fascia, new Vector3(fasciaL.x, fasciaLo, fasciaL.y), new Vector3(fasciaL.x, fasciaHi, fasciaL.y), new Vector3(fasciaR.x, fasciaHi, fasciaR.y), new Vector3(fasciaR.x, fasciaLo, fasciaR.y));
                    }
                    else
                    {
                        if (!o.Door)
                        {
                            var tl = l - (along * 0.09f);
                            var tr = rt + (along * 0.09f);
                            var tlo = tl + (outward * 0.13f);
                            var tro = tr + (outward * 0.13f);
                            // The sill is a ledge 13 cm deep with an 8 cm front face, just under
                            // each window.
                            var ty = lo + 0.01f;
                            var by = lo - 0.08f;
                            mesh.Quad(trim, new Vector3(tl.x, ty, tl.y), new Vector3(tlo.x, ty, tlo.y), new Vector3(tro.x, ty, tro.y), new Vector3(tr.x, ty, tr.y));
                            mesh.Quad(trim, new Vector3(tlo.x, by, tlo.y), new Vector3(tlo.x, ty, tlo.y), new Vector3(tro.x, ty, tro.y), new Vector3(tro.x, by, tro.y));
                        };
                    };
                };
            };
            // Openings accumulates over every call and is never reset here.
            Openings += budget;
        }


        // The outline a building is extruded from, for callers that keep other scenery off it
        public static List<Vector2> FootprintRing(MapBuilding b, Context ctx)
        {
            if ((b.Centre == null) || (b.Centre.Length < 2))
            {
                return null;
            };
            return new List<Vector2>(Footprint(b, ctx.Project(b.Centre[0], b.Centre[1])));
        }


        // The mapped ring when there is one, otherwise the building's rotated box
        private static IEnumerable<Vector2> Footprint(MapBuilding b, Vector2 c)
        {
            if ((b.Ring != null) && (b.Ring.Count >= 3))
            {
                foreach (var p in b.Ring)
                {
                    // The map's second offset is negated, matching the mirrored z used for the
                    // seeds and the gable.
                    yield return new Vector2(c.x + p[0], c.y - p[1]);
                }
            }
            else
            {
                // A dimension that wasn't measured is zero; the box is at least four metres each way
                var hx = Mathf.Max(4f, b.W) / 2f;
                var hz = Mathf.Max(4f, b.D) / 2f;
                var ax = Mathf.Cos(b.A);
                var az = Mathf.Sin(b.A);
                var bx = -az;
                var bz = ax;
                foreach (var (lx, lz) in new[]
                         {
                             (-hx, -hz),
                             (hx, -hz),
                             (hx, hz),
                             (-hx, hz)
                         })
                {
                    yield return new Vector2(c.x + (lx * ax) + (lz * bx), c.y - ((lx * az) + (lz * bz)));
                };
            }
        }


        // The centre, every corner and points along every edge must be clear of the carriageways
        // and of mapped surfaces
        private static bool ClearOfRoad(List<Vector2> ring, float cx, float cz, Context ctx)
        {
            bool Clear(float x, float z)
            {
                return (!ctx.Road.Within(x, z, RoadKeepOutM)) && (!ctx.Surfaces.Covers(x, z, 0f));
            };
            if (!Clear(cx, cz))
            {
                return false;
            };
            for (var i = 0; i < ring.Count; i++)
            {
                var a = ring[i];
                var b = ring[(i + 1) % ring.Count];
                if (!Clear(a.x, a.y))
                {
                    return false;
                };
                // The points along an edge are about every 4 m, with at most 11 of them. An edge
                // under 8 m is only checked at its corners.
                var steps = Mathf.Min(MaxStoreys, Mathf.FloorToInt(Vector2.Distance(a, b) / 4f));
                for (var s = 1; s < steps; s++)
                {
                    var p = Vector2.Lerp(a, b, s / (float)steps);
                    if (!Clear(p.x, p.y))
                    {
                        return false;
                    };
                };
            };
            return true;
        }


        // One quad per edge from the base up to the eaves
        internal static void Walls(MeshAccumulator mesh, Color32 colour, List<Vector2> ring, float baseY, float topY)
        {
            for (var i = 0; i < ring.Count; i++)
            {
                var a = ring[i];
                var b = ring[(i + 1) % ring.Count];
                mesh.Quad(colour, new Vector3(a.x, baseY, a.y), new Vector3(a.x, topY, a.y), new Vector3(b.x, topY, b.y), new Vector3(b.x, baseY, b.y));
            };
        }


        // The footprint triangulated at one height
        internal static void FlatTop(MeshAccumulator mesh, Color32 colour, List<Vector2> ring, float y)
        {
            var tris = Polygons.Triangulate(ring);
            for (var i = 0; i + 2 < tris.Count; i += 3)
            {
                mesh.Triangle(colour, At(ring[tris[i]], y), At(ring[tris[i + 1]], y), At(ring[tris[i + 2]], y));
            };
        }


        private static Vector3 At(Vector2 p, float y)
        {
            return new Vector3(p.x, y, p.y);
        }


        // How much a w by d box about the centre has to shrink to reach no further than the
        // footprint's farthest corner; 1 when it already does
        public static float RoofFitScale(List<Vector2> ring, float cx, float cz, float w, float d)
        {
            var reach = 0f;
            foreach (var p in ring)
            {
                reach = Mathf.Max(reach, Vector2.Distance(p, new Vector2(cx, cz)));
            };
            var halfDiagonal = Mathf.Sqrt((w * w) + (d * d)) / 2f;
            // The negated comparisons also return 1 when a value is NaN.
            if (!(halfDiagonal > reach) || !(halfDiagonal > 0f))
            {
                return 1f;
            };
            // For example, a 10 × 6 box has a half diagonal of about 5.83; against a reach of 5 it
            // scales by about 0.857.
            return reach / halfDiagonal;
        }


        // The ridge runs along the longer side, with a gable wall at either end and the eaves
        // standing EaveOverhangM out past the walls
        private static void Gable(MeshAccumulator mesh, Color32 wall, Color32 roof, float cx, float cz, float w, float d, float angle, float eavesY, float ridgeY)
        {
            var alongW = w >= d;
            var halfLong = ((alongW ? w : d) / 2f) + EaveOverhangM;
            var halfShort = ((alongW ? d : w) / 2f) + EaveOverhangM;
            var heading = alongW ? angle : angle + (Mathf.PI / 2f);
            var ux = Mathf.Cos(heading);
            var uz = Mathf.Sin(heading);
            var vx = -Mathf.Sin(heading);
            var vz = Mathf.Cos(heading);
            // P mirrors z, rotates, and mirrors back, so the heading turns the same way as in
            // Footprint's box.
            var mirroredCz = -cz;
            Vector3 P(float s, float t, float y)
            {
                return new Vector3(cx + (s * ux) + (t * vx), y, -(mirroredCz + (s * uz) + (t * vz)));
            };
            var e0 = P(-halfLong, -halfShort, eavesY);
            var e1 = P(halfLong, -halfShort, eavesY);
            var e2 = P(halfLong, halfShort, eavesY);
            var e3 = P(-halfLong, halfShort, eavesY);
            var r0 = P(-halfLong, 0f, ridgeY);
            var r1 = P(halfLong, 0f, ridgeY);

            //   The two roof slopes
            mesh.Triangle(roof, e1, r0, e0);
            mesh.Triangle(roof, e1, r1, r0);
            mesh.Triangle(roof, e3, r1, e2);
            mesh.Triangle(roof, e3, r0, r1);

            //   The gable ends
            mesh.Triangle(wall, e0, r0, e3);
            mesh.Triangle(wall, e2, r1, e1);

            //   The soffit, seen from both sides
            mesh.Triangle(roof, e0, e1, e2);
            mesh.Triangle(roof, e0, e2, e3);
            mesh.Triangle(roof, e2, e1, e0);
            mesh.Triangle(roof, e3, e2, e0);
        }


        // A tagged colour, or null when there is none or it doesn't parse
        private static Color32? Hex(string hex)
        {
            Color parsed;
            if (string.IsNullOrEmpty(hex) || !ColorUtility.TryParseHtmlString(hex, out parsed))
            {
                return null;
            };
            return (Color32)parsed;
        }


        private static Color32 Colour(uint rgb)
        {
            // Only the low 24 bits are read, and alpha is always opaque.
            return new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
        }


        // The palettes - plain colours, no external texture
        private static readonly uint[] WallColours = new uint[]
        {
            0xE9E2D4, 0xDED5C4, 0xE6DBC6, 0xD6CDBC, 0xEFE7D8, 0xE2D8C8,
            0xD9D2C6, 0xECE3CF
        };
        private static readonly uint[] PitchedRoofColours = new uint[]
        {
            0x9D5138, 0xA85B3C, 0x8C4831, 0xB06544
        };

        // Window trim and glass
        private static readonly int[] TrimColours = new int[]
        {
            0xF5F1E7, 0xEAE3D5, 0xDCD3C2, 0xCFC5B1, 0xFBF7EE, 0xE3DCCC
        };
        private static readonly int[] GlassColours = new int[]
        {
            0x2F3A44, 0x33414D, 0x2A3540, 0x394650, 0x2C3B48, 0x35414A
        };

        private static readonly UnityEngine.Color32 DoorColour = new UnityEngine.Color32(74, 59, 48, 255);

        // The shopfront fascias
        private static readonly int[] FasciaColours = new int[]
        {
            0x2E4A3B, 0x7A2E2A, 0x24384F, 0x3B3B3F, 0x6B5A2C, 0x4A2F4A
        };

        // What the buildings are placed against
        public sealed class Context
        {
            public Func<double, double, Vector2> Project;
            public TerrainField Ground;

            // The accumulator the openings go into; the building mesh itself when null
            public MeshAccumulator Facades;

            // The carriageway proximity lookup
            public RouteProximity Road;

            // Mapped water polygons: A footprint whose centre is inside one is not built
            public List<List<Vector2>> Water = new List<List<Vector2>>();

            // Mapped marked surfaces: A footprint touching one is not built
            public MappedSurfaces Surfaces = new MappedSurfaces();
        }

        // ------------------------------------------------------------------ roofs -------------------------------------------------------------------
        public enum Roof
        {
            Flat,
            Gable,
            Pyramid
        }


        /// <summary>
        /// What the building extrusion measured and placed, exposed so that scenery placed with
        /// the building can stand on the same footing rather than sampling the ground itself
        /// </summary>
        public sealed class Footing
        {
            // The footprint outline
            public List<Vector2> Ring;

            // Its centroid
            public Vector2 Centre;

            // The ground the building is seated on and the underside of the roof
            public float SeatY;

            public float EavesY;
        }
    }
}
