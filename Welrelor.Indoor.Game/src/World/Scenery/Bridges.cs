using System.Collections.Generic;
using UnityEngine;
using Welrelor.Indoor.Game.Route;

namespace Welrelor.Indoor.Game.World.Scenery
{
    /// <summary>
    /// Bridges - decks with kerbs and piers, in four kinds: `Arch` (stone
    /// arches under the deck), `Beam` (a plain deck), `Truss` (steel with
    /// a pony truss above the carriageway) and `Suspension` (pylons,
    /// cables, hangers).
    ///
    /// An unridden deck is lifted clear of any road it crosses.
    /// </summary>
    public static class Bridges
    {
        /// <summary>length of one deck piece: truss panels, suspension hangers</summary>
        public const float BayM = 4.5f;
        /// <summary>distance between piers under the deck</summary>
        public const float PierSpacingM = 18f;
        /// <summary>lower than this the deck gets no pier there</summary>
        public const float MinPierDropM = 1.5f;
        /// <summary>
        /// Caps a tagged deck at 160 bays of about 4.5 m, about 720 m; longer ways are cut short
        /// and the rest gets no deck.
        /// </summary>
        public const int MaxBays = 160;
        /// <summary>height kept above a road the bridge crosses</summary>
        public const float ClearanceM = 5.5f;
        /// <summary>
        /// Counts every bridge built by both Build overloads that take a route or a tagged way;
        /// never reset here.
        /// </summary>
        public static int Built;

        public enum Kind { Arch, Beam, Truss, Suspension }

        /// <summary>picks a kind from the span, and a roll between arch and beam for short ones</summary>
        public static Kind KindFor(float spanM, float roll)
        {
            // 95 m and over suspension, 42 m and over truss; shorter spans are arches about 65% of
            // the time.
            if (spanM >= 95f) return Kind.Suspension;
            if (spanM >= 42f) return Kind.Truss;
            return roll < 0.65f ? Kind.Arch : Kind.Beam;
        }

        public static void Build(RoutePath path, float alongM, float spanM, MeshAccumulator mesh, TerrainField ground)
        {
            var st = new List<Vector3>();
            // At least two bays: a 30 m span gives ceil(6.67) = 7 bays, so 8 points centred on
            // alongM.
            int bays = Mathf.Max(2, Mathf.CeilToInt(spanM / BayM));
            for (int i = 0; i <= bays; i++)
                st.Add(path.PointAt(alongM - spanM / 2 + spanM * i / bays) + Vector3.up * 0.05f);
            // The roll is seeded from the rounded middle point, so the same place always gets the
            // same kind.
            var roll = Buildings.Random(Mathf.Round(st[bays / 2].x), Mathf.Round(-st[bays / 2].z));
            // BayM goes in as the half-width, so route bridges get a 4.5 m half-width deck.
            Build(st, KindFor(spanM, roll()), BayM, mesh, ground);
            Built++;
        }

        /// <summary>
        /// The deck for a tagged OSM way - null if the way is too short
        /// or carries no `bridge` tag.
        /// </summary>
        public static List<Vector3> Tagged(List<Vector2> line, string tag, float halfW, bool ridden,
                                           Buildings.Context ctx, MeshAccumulator mesh)
        {
            if (line == null || line.Count < 2 || string.IsNullOrEmpty(tag)) return null;
            var along = Shore.Resample(line, BayM);
            if (along.Count < 2) return null;
            // at most MaxBays bays
            if (along.Count > MaxBays + 1) along = along.GetRange(0, MaxBays + 1);

            // the deck runs straight between the ground at its two ends
            float y0 = ctx.Ground.HeightAt(along[0].x, along[0].y) + 0.05f;
            float y1 = ctx.Ground.HeightAt(along[along.Count - 1].x, along[along.Count - 1].y) + 0.05f;
            var st = new List<Vector3>();
            for (int i = 0; i < along.Count; i++)
            {
                // The ground is read only at the two ends, so a valley under the way is spanned
                // rather than followed.
                float y = Mathf.Lerp(y0, y1, i / (along.Count - 1f));
                // A ridden deck follows the nearby route's height instead
                if (ridden)
                {
                    var (d, ry) = ctx.Road.Nearest(along[i].x, along[i].y, 60f);
                    // Points with no route within 60 m keep the straight line's height.
                    if (d < 60f) y = ry + 0.05f;
                }
                st.Add(new Vector3(along[i].x, y, along[i].y));
            }
            // A deck over the route must clear it
            if (!ridden) Clear(st, ctx.Road);

            float span = (along[along.Count - 1] - along[0]).magnitude;
            var kind = tag switch
            {
                "arch" => Kind.Arch,
                "truss" => Kind.Truss,
                "suspension" => Kind.Suspension,
                // a deck takes its kind from the span
                "deck" => span >= 95 ? Kind.Suspension : span >= 42 ? Kind.Truss : Kind.Beam,
                _ => Kind.Beam,
            };
            Build(st, kind, halfW, mesh, ctx.Ground);
            Built++;
            return st;
        }

        static void Clear(List<Vector3> st, RouteProximity road)
        {
            for (int i = 0; i + 1 < st.Count; i++)
                // every crossing, not just the first
                foreach (float t in road.Crossings(new Vector2(st[i].x, st[i].z), new Vector2(st[i + 1].x, st[i + 1].z)))
                {
                    // The lift is the route's height plus 6 m (5.5 m of clearance and 0.5 m for
                    // the deck) minus the bay's mid height; a deck already high enough is left
                    // alone.
                    float rh = road.Nearest((st[i].x + st[i + 1].x) / 2, (st[i].z + st[i + 1].z) / 2, 30f).Item2
                             + ClearanceM + 0.5f - (st[i].y + st[i + 1].y) / 2;
                    if (rh <= 0) continue;

                    for (int j = 0; j < st.Count; j++)
                    {
                        // Ramp in over the spans before the crossing, out after it
                        float w = j <= i ? (i == 0 ? 1f : (float)j / i) : (float)(st.Count - 1 - j) / Mathf.Max(1f, st.Count - 2 - i);
                        st[j] += Vector3.up * rh * Mathf.Clamp01(w);
                    }
                }
        }

        static Color32 Hex(int rgb) => new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);

        /// <summary>deck slab, kerbs, piers - then the kind's supports</summary>
        public static void Build(List<Vector3> st, Kind kind, float halfW, MeshAccumulator mesh, TerrainField ground)
        {
            bool arch = kind == Kind.Arch;
            var deck = Hex(arch ? 0xa89b86 : 0x9d9d98);
            var steel = Hex(arch ? 0xb2a690 : kind == Kind.Truss ? 0x78858e : 0xa9a9a4);
            var pier = Hex(arch ? 0x9c8f7b : 0x8f8f8b);
            // The deck is 70 cm wider than the carriageway; stone decks are thicker.
            float dw = halfW * 2 + 0.7f, deckT = arch ? 0.75f : 0.5f;
            int bays = st.Count - 1;

            for (int i = 0; i < bays; i++)
            {
                Vector3 a = st[i], b = st[i + 1], d = b - a, flat = new Vector3(d.x, 0, d.z);
                var across = Vector3.Cross(Vector3.up, flat.normalized);
                var mid = (a + b) / 2;
                Solid.Box(mesh, deck, mid - Vector3.up * deckT / 2, d, dw, deckT, d.magnitude + 0.08f);

                float k = halfW + 0.25f, kh = arch ? 0.42f : 0.26f, kt = arch ? 0.95f : 0.8f;
                foreach (float s in new[] { 1f, -1f })
                    Solid.Box(mesh, steel, mid + across * (k * s) + Vector3.up * (kt / 2),
                        d, kh, kt, d.magnitude);
            }

            // piers every PierSpacingM where the deck stands high enough
            int every = Mathf.Max(1, Mathf.RoundToInt(PierSpacingM / BayM));
            var piers = new List<int>();
            for (int i = every; i < bays; i += every)
            {
                Vector3 p = st[i];
                float baseY = p.y - deckT, under = ground.HeightAt(p.x, p.z);
                // The drop is measured from the deck's underside, so a 0.5 m deck needs its top 2
                // m above the ground.
                if (baseY - under < MinPierDropM) continue; // too low for a pier
                piers.Add(i);
                float h = baseY - under;
                // a plain shaft from the ground to the deck's underside
                Vector3 axis = st[i + 1] - st[i];
                Solid.Box(mesh, pier, new Vector3(p.x, (baseY + under) / 2, p.z),
                          new Vector3(axis.x, 0, axis.z), 2.0f, h, 2.4f);
            }

            if (kind == Kind.Arch) Arches(st, bays, deckT, piers, pier, dw, mesh, ground);
            else if (kind == Kind.Truss) Truss(st, bays, halfW, steel, mesh);
            else if (kind == Kind.Suspension) Suspension(st, bays, halfW, steel, mesh);
        }

        /// <summary>
        /// One arch per span between supports, rising from the lower
        /// ground at its ends to just under the deck.
        /// </summary>
        static void Arches(List<Vector3> st, int bays, float deckT, List<int> piers,
                           Color32 col, float deckW, MeshAccumulator mesh, TerrainField ground)
        {
            // Arch ends are the deck ends plus only the piers that were built, so a skipped low
            // pier makes one longer arch.
            var joints = new List<int> { 0 };
            joints.AddRange(piers);
            joints.Add(bays);

            for (int k = 0; k < joints.Count - 1; k++)
            {
                Vector3 a = st[joints[k]], b = st[joints[k + 1]];
                float span = new Vector2(b.x - a.x, b.z - a.z).magnitude;
                if (span < 3f) continue;

                float basis = Mathf.Min(ground.HeightAt(a.x, a.z), ground.HeightAt(b.x, b.z));
                // The rise is capped at half the span, so an arch is never taller than a
                // semicircle; it starts from the lower end's ground.
                float rise = Mathf.Min(a.y - deckT - basis, span / 2);
                if (rise < 0.8f) continue; // too shallow to be an arch: the deck piece already reads as a beam

                // Between 4 and 9 pieces, about one per 2.5 m: 15 m gives 6.
                int n = Mathf.Clamp(Mathf.RoundToInt(span / 2.5f), 4, 9);
                Vector3 At(float t) => new Vector3(a.x + (b.x - a.x) * t,
                    basis + rise * Mathf.Sin(Mathf.PI * t), a.z + (b.z - a.z) * t);
                for (int s = 0; s < n; s++)
                {
                    Vector3 p = At((float)s / n), q = At((float)(s + 1) / n);
                    var across = Vector3.Cross(Vector3.up, new Vector3(b.x - a.x, 0, b.z - a.z).normalized);
                    Solid.Box(mesh, col, (p + q) / 2, q - p, deckW * 0.85f, 0.55f,
                              (q - p).magnitude + 0.1f, across);
                }
            }
        }

        /// <summary>A pony truss: top chords above the deck, diagonals alternating, portal bracing every other bay.</summary>
        static void Truss(List<Vector3> st, int bays, float halfW, Color32 col, MeshAccumulator mesh)
        {
            float k = halfW + 0.4f, th = 4.2f, cw = 0.22f;
            for (int i = 0; i < bays; i++)
            {
                Vector3 a = st[i], b = st[i + 1], d = b - a;
                Vector3 flat = new Vector3(d.x, 0, d.z), across = Vector3.Cross(Vector3.up, flat.normalized);
                var mid = (a + b) / 2;
                foreach (float s in new[] { 1f, -1f })
                {
                    Vector3 off = across * (k * s);
                    Solid.Box(mesh, col, mid + off + Vector3.up * th, d, cw, 0.3f, d.magnitude + 0.05f);
                    // Verticals stand at each bay's start point only, so the far end has no
                    // closing post.
                    Solid.Box(mesh, col, a + off + Vector3.up * th / 2, Vector3.up, 0.2f, 0.2f, th);

                    // The diagonal slope flips every bay, giving a zigzag along the side.
                    var diag = i % 2 == 0 ? (b + Vector3.up * th - a) : (a + Vector3.up * th - b);
                    Solid.Box(mesh, col, mid + off + Vector3.up * th / 2, diag, 0.16f, 0.16f, diag.magnitude);
                }
                if (i % 2 == 0)
                    Solid.Box(mesh, col, a + Vector3.up * th, across, 0.18f, 0.18f, k * 2);
            }
        }

        /// <summary>
        /// Two pylons with a sagging cable each side above the deck and
        /// hangers every other bay between them.
        /// </summary>
        static void Suspension(List<Vector3> st, int bays, float halfW, Color32 col, MeshAccumulator mesh)
        {
            // Pylons stand at 20% and 80% of the bays: 40 bays gives points 8 and 32.
            int t0 = Mathf.RoundToInt(bays * 0.2f), t1 = Mathf.RoundToInt(bays * 0.8f);
            float ph = 14f; // above the deck
            // The cable starts 14 m above the deck at each pylon and sags up to 4 m at midway,
            // following any slope in the deck.
            System.Func<int, float> CableY = n => st[n].y + ph - 4.0f * Mathf.Sin(Mathf.PI * Mathf.Clamp01((n - t0) / (float)(t1 - t0)));
            // Needs at least two bays between pylons and a point after the far pylon; otherwise
            // the bridge gets no supports above the deck.
            if (t1 - t0 < 2 || t1 >= bays) return;

            float k = halfW + 0.5f;
            foreach (int t in new[] { t0, t1 })
            {
                Vector3 a = st[t], d = st[t + 1] - a;
                Vector3 flat = new Vector3(d.x, 0, d.z), across = Vector3.Cross(Vector3.up, flat.normalized);

                foreach (float s in new[] { 1f, -1f })
                    Solid.Box(mesh, col, a + across * (k * s) + Vector3.up * ph / 2, Vector3.up, 0.7f, 0.7f, ph);

                // the crown the cables run over
                Solid.Box(mesh, col, a + Vector3.up * (ph - 1.2f), across, 0.5f, 0.5f, k * 2);
            }

            for (int i = t0; i < t1; i++)
            {
                Vector3 a = st[i], b = st[i + 1];
                var across = Vector3.Cross(Vector3.up, new Vector3(b.x - a.x, 0, b.z - a.z).normalized);

                foreach (float s in new[] { 1f, -1f })
                {
                    Vector3 off = across * (k * s);
                    Vector3 p = new Vector3(a.x, CableY(i), a.z) + off, q = new Vector3(b.x, CableY(i + 1), b.z) + off;
                    Solid.Box(mesh, col, (p + q) / 2, q - p, 0.18f, 0.18f, (q - p).magnitude);

                    // hangers every other bay - enough to read, half the thin boxes
                    if (i % 2 == 0 && p.y - a.y > 1f)
                        Solid.Box(mesh, col, new Vector3(p.x, (p.y + a.y) / 2, p.z), Vector3.up, 0.08f, 0.08f, p.y - a.y);
                }
            }
        }
    }
}
