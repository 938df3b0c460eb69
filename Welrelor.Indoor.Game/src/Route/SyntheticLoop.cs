/*
 * Builds a closed 3D riding loop from a route-type name and a 32-bit seed, and gives the same
 * points for the same inputs because every random choice draws, in a fixed order, from closures
 * made by Random. Points runs up to ten seeded trials. Each trial builds either a figure-eight
 * from two circular lobes or a tendril outline grown on a grid, traced, smoothed and scaled.
 * Heights come from ApplyClimbProfile for tendrils and from sine terms for eights. Shapes that
 * pass SelfHits go on through corner softening, resampling and rounding, lead-in flattening and
 * flat-stretch texturing, with no state shared beyond the read-only preset tables and constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welrelor.Indoor.Game.Route
{
    /// <summary>
    /// Deterministic, seeded synthetic rider-loop generator. The same points are returned for
    /// the same <c>type</c> + <c>seed</c>: pick the seeded shape (<see cref="Shapes"/>:
    /// tendril ~93% / pure figure-eight ~7%, sized to the climb-type preset), lay a seeded
    /// climb profile on top of the flat ring (<see cref="ApplyClimbProfile"/>: climb/descent
    /// events, roller shoulders, leveled ends), then soften and round the corners, flatten the
    /// lead-in and texture the flats. Candidates that still self-cross
    /// (<see cref="SelfHits"/>) are retried.
    /// </summary>
    public static class SyntheticLoop
    {
        /// <summary>
        /// Loop vertex: X and Z are plan coordinates in metres and Y is height in metres. Every
        /// distance, heading and crossing test in this class uses X and Z only. Because P is a
        /// struct, the Select lambdas that assign to their parameter change a copy, so input lists
        /// are left as they were.
        /// </summary>
        public struct P
        {
            public double X;
            public double Y;
            public double Z;
            public double Dy;
            /// <summary>
            /// Set on the single crossover point that EightLoop inserts between its lobes, where
            /// FindIndex looks for it. Points rebuilt with new P lose it, so no point EightLoop
            /// returns has it set.
            /// </summary>
            public bool Lift;
        }

        /// <summary>
        /// One piece of a climb profile: Len metres along the loop at a constant Grade given as
        /// rise over run. Its height change is Len * Grade, so 2,000 m at 0.05 climbs 100 m.
        /// </summary>
        public struct Segment
        {
            public double Len;
            public double Grade;
        }

        /// <summary>
        /// Plan point for the grid and ring stages; its Y becomes Z when TendrilLoop converts to P.
        /// </summary>
        private struct V2
        {
            public double X;
            public double Y;
        }

        /// <summary>
        /// Per-type preset. Km is the nominal loop length, scaled by a random 0.85 to 1.2 when a
        /// shape is built. Relief and Rollers are height amplitudes in metres, read by EightLoop
        /// and ApplyClimbProfile.
        /// </summary>
        private sealed class Targets
        {
            public double Km;
            public double Grade;
            public double Relief;
            public double Rollers;
            public int Stacks;
            public int Chicanes;
            public int Kinks;
        }

        /// <summary>
        /// Per-type climb recipe read by ClimbProfile. Big and Small are inclusive count ranges, so
        /// {3, 5} yields 3, 4 or 5 climbs; the Km arrays are length ranges in kilometres.
        /// </summary>
        private sealed class ClimbSpec
        {
            public int[] Big;
            public int[] Small;
            public double[] BigKm;
            /// <summary>
            /// Grade triples are {low, high, skew}. Skewed takes the minimum of several draws,
            /// which biases grades toward the low end.
            /// </summary>
            public double[] BigGrade;
            public double[] SmallKm;
            public double[] SmallGrade;
            /// <summary>
            /// Range of descent grade magnitudes; ClimbProfile makes one descent per climb and
            /// negates the grade.
            /// </summary>
            public double[] Descent;
        }

        /// <summary>
        /// Square occupancy grid of N by N cells, stored row-major, with 1 meaning filled. At
        /// answers 0 for any coordinate outside the grid, so tracing and unpinching can probe the
        /// neighbours of edge cells without bounds checks.
        /// </summary>
        private sealed class Region
        {
            public byte[] Cell;
            public int N;

            public int At(int x, int y)
            {
                if (x >= 0 && y >= 0 && x < N && y < N) return Cell[y * N + x];
                return 0;
            }
        }

        /// <summary>
        /// Keyed by route type. Points falls back to "mixed" for any other key, including null.
        /// </summary>
        private static readonly Dictionary<string, Targets> LoopTargets = new Dictionary<string, Targets>
        {
            ["flat"] = new Targets { Km = 42, Grade = 0.012, Stacks = 0, Chicanes = 4, Kinks = 6, Relief = 5, Rollers = 2.6 },
            ["mixed"] = new Targets { Km = 48, Grade = 0.045, Stacks = 0, Chicanes = 6, Kinks = 6, Relief = 16, Rollers = 5.5 },
            ["hilly"] = new Targets { Km = 52, Grade = 0.070, Stacks = 2, Chicanes = 5, Kinks = 4, Relief = 42, Rollers = 8.0 },
            ["mountain"] = new Targets { Km = 58, Grade = 0.085, Stacks = 3, Chicanes = 3, Kinks = 3, Relief = 90, Rollers = 9.0 },
        };

        // 14:1 tendril:eight.
        private static readonly string[] Shapes =
            Enumerable.Repeat("tendril", 14).Append("eight").ToArray();

        /// <summary>Crossover vertical offset (m) at the figure-eight point.</summary>
        public const double EightCrossLiftM = 8.5;

        /// <summary>Seam-softening heading threshold (rad).</summary>
        public const double CornerSoftenRad = 2.0;
        /// <summary>Clearance (m) used for the self-crossing checks around corner work.</summary>
        public const double CornerSoftenClearM = 24.0;

        /// <summary>
        /// Minimum arc-length radius (m) for any drawn corner,
        /// enforced by <see cref="SmoothTightCorners"/>.
        /// </summary>
        public const double MinTurnRadiusM = 70.0;
        /// <summary>Arc-length spacing (m) of the resampled loop.</summary>
        public const double LoopStepM = 25.0;

        /// <summary>
        /// Flat lead-in length (m) at the start of the loop, capped at 15% of the loop length.
        /// </summary>
        public const double LeadInM = 1000.0;
        /// <summary>
        /// Length (m) of the window over which <see cref="FlattenLeadIn"/> stretches the
        /// profile behind the lead-in. Capped at half the loop.
        /// </summary>
        private const double LeadWarpM = 5000.0;

        /// <summary>
        /// Grid size for tendril growth. The blob centre at cell 21 and the 21-cell offset that
        /// TendrilLoop subtracts before scaling are half of it.
        /// </summary>
        private const int TendrilGrid = 42;
        /// <summary>
        /// Limb count range {low, high}, with high exclusive: the draw adds (int)(rnd() * 5) to 4,
        /// giving 4 to 8 before scaling by the size factor.
        /// </summary>
        private static readonly int[] TendrilLimbs = { 4, 9 };
        /// <summary>
        /// Limb length range in grid steps, likewise 5 to 15 before scaling.
        /// </summary>
        private static readonly int[] TendrilLimbLen = { 5, 16 };

        /// <summary>Grade ceiling for the texture laid on flat stretches.</summary>
        public const double FlatMaxGrade = 0.005;

        /// <summary>
        /// With Big = {0, 0} the flat and mixed presets never produce big climbs, though CountIn
        /// still consumes one random draw for the count.
        /// </summary>
        private static readonly Dictionary<string, ClimbSpec> ClimbSpecs = new Dictionary<string, ClimbSpec>
        {
            ["flat"] = new ClimbSpec
            {
                Big = new[] { 0, 0 }, BigKm = new[] { 0.0, 0.0 }, BigGrade = new[] { 0.0, 0.0, 1.0 },
                Small = new[] { 3, 6 }, SmallKm = new[] { 0.4, 1.5 }, SmallGrade = new[] { 0.010, 0.030, 1.0 },
                Descent = new[] { 0.010, 0.030 },
            },
            ["mixed"] = new ClimbSpec
            {
                Big = new[] { 0, 0 }, BigKm = new[] { 0.0, 0.0 }, BigGrade = new[] { 0.0, 0.0, 1.0 },
                Small = new[] { 4, 8 }, SmallKm = new[] { 0.6, 2.5 }, SmallGrade = new[] { 0.030, 0.060, 2.0 },
                Descent = new[] { 0.030, 0.060 },
            },
            ["hilly"] = new ClimbSpec
            {
                Big = new[] { 3, 5 }, BigKm = new[] { 1.5, 6.0 }, BigGrade = new[] { 0.040, 0.100, 2.0 },
                Small = new[] { 1, 3 }, SmallKm = new[] { 0.8, 2.0 }, SmallGrade = new[] { 0.040, 0.080, 2.0 },
                Descent = new[] { 0.040, 0.080 },
            },
            ["mountain"] = new ClimbSpec
            {
                Big = new[] { 2, 3 }, BigKm = new[] { 5.0, 10.0 }, BigGrade = new[] { 0.060, 0.120, 2.0 },
                Small = new[] { 1, 2 }, SmallKm = new[] { 1.0, 5.0 }, SmallGrade = new[] { 0.050, 0.090, 2.0 },
                Descent = new[] { 0.050, 0.090 },
            },
        };

        /// <summary>
        /// Truncates toward zero and maps NaN and infinities to 0. The long-to-int cast keeps the
        /// low 32 bits in the default unchecked context, so large values wrap instead of throwing;
        /// the hashing in SelfHits and ApplyClimbProfile relies on this.
        /// </summary>
        private static int ToInt32(double d)
        {
            if (double.IsNaN(d) || double.IsInfinity(d)) return 0;
            return (int)(long)Math.Truncate(d);
        }

        /// <summary>
        /// Rounds halves upward: 2.5 gives 3 and -2.5 gives -2. Math.Round's default banker's
        /// rounding would give 2 for 2.5.
        /// </summary>
        private static long JsRound(double d) => (long)Math.Floor(d + 0.5);

        private static double Hypot(double a, double b) => Math.Sqrt(a * a + b * b);

        /// <summary>Seeded uniform generator in [0, 1).</summary>
        public static Func<double> Random(uint seed)
        {
            // Each call creates its own closure with private 32-bit state, so two generators from
            // the same seed produce identical but independent sequences. All uint arithmetic wraps
            // modulo 2^32, and the final division by 2^32 keeps results in [0, 1).
            uint a = seed;
            return () =>
            {
                a += 1831565813u;
                uint t = (a ^ (a >> 15)) * (a | 1u);
                t ^= t + (t ^ (t >> 7)) * (t | 61u);
                return (t ^ (t >> 14)) / 4294967296.0;
            };
        }

        /// <summary>
        /// Seeded closed point-line loop as generator points. An unknown type uses the
        /// "mixed" preset; <c>null</c> if no candidate could be built at all.
        /// </summary>
        public static List<P> Points(string type, uint seed)
        {
            // Unknown and null types both select the mixed preset. The type string itself, not the
            // preset key, is passed on to TendrilLoop, where ClimbProfile applies the same
            // fallback.
            Targets T = LoopTargets.TryGetValue(type ?? "", out var found) ? found : LoopTargets["mixed"];
            // Keep the cleanest candidate we ever generate: fewest self-crossings first,
            // then the mildest worst corner.
            (List<P> Pts, int Hits, double Worst)? best = null;
            // Each trial seeds its own generator with seed + trial * 7919, so trials differ while
            // the whole search stays reproducible.
            for (int trial = 0; trial < 10; trial++)
            {
                Func<double> r = Random(seed + (uint)(trial * 7919));
                // r() is below 1, so the index runs 0 to 14 and only index 14 picks "eight": about
                // one trial in fifteen.
                string shape = Shapes[(int)(r() * Shapes.Length)];
                // EightLoop builds its heights from the preset alone and ignores the type's climb
                // recipe; TendrilLoop passes the type on to ClimbProfile.
                List<P> pts = shape == "eight" ? EightLoop(T, r) : TendrilLoop(T, r, type);
                // Raw shapes must be free of crossings at the default 38 m clearance. TendrilLoop
                // returns null when tracing fails or the scale is out of range, which also skips
                // the trial.
                if (pts == null || SelfHits(pts) != 0) continue;
                List<P> cand = pts;
                // Up to six softening passes run, each kept only while it stays crossing-free at
                // the tighter 24 m clearance. The first failing pass is discarded and the last
                // good shape goes on.
                for (int soft = 0; soft < 6; soft++)
                {
                    List<P> next = SoftenSharpCorners(cand);
                    if (SelfHits(next, CornerSoftenClearM) != 0) break;
                    cand = next;
                }
                // Order matters. Rounding resamples to 25 m spacing and may dilate the plan,
                // lead-in flattening measures distances on that final plan, and texturing works on
                // the finished heights. TextureFlats is seeded from the caller's seed, not the
                // trial's.
                List<P> smoothed = TextureFlats(FlattenLeadIn(RoundLoopCorners(cand)), seed);
                int hits = SelfHits(smoothed);
                double worst = WorstCornerRad(smoothed);
                // 2.62 rad is about 150°. The first trial meeting both limits is returned without
                // trying the rest.
                if (hits == 0 && worst <= 2.62) return smoothed;
                // Otherwise the candidate with the fewest crossings is kept, ties going to the
                // mildest worst corner. If every trial was skipped earlier, best stays null and so
                // does the result.
                if (best == null || hits < best.Value.Hits ||
                    (hits == best.Value.Hits && worst < best.Value.Worst))
                    best = (smoothed, hits, worst);
            }
            return best?.Pts;
        }

        /// <summary>Wraps an angle into [-π, π].</summary>
        private static double Wrap(double d)
        {
            while (d > Math.PI) d -= 2 * Math.PI;
            while (d < -Math.PI) d += 2 * Math.PI;
            return d;
        }

        /// <summary>
        /// Reshape every turn sharper than ~115° by blending the vertex toward its neighbours
        /// at a 0.4/0.3 split, so only genuine switchbacks are beveled.
        /// </summary>
        public static List<P> SoftenSharpCorners(List<P> pts, int passes = 1)
        {
            List<P> cur = pts;
            for (int pass = 0; pass < passes; pass++)
            {
                int n = cur.Count;
                List<P> src = cur;
                // Every vertex reads from src, the previous pass's list, so moving one vertex
                // never changes its neighbour's test in the same pass.
                cur = src.Select((b, i) =>
                {
                    P a = src[(i - 1 + n) % n], c = src[(i + 1) % n];
                    // Headings are Atan2(dX, dZ), measured from the +Z axis. The turn is the
                    // wrapped difference between outgoing and incoming heading: 0 when straight, π
                    // for a full reversal.
                    double turn = Math.Abs(Wrap(
                        Math.Atan2(c.X - b.X, c.Z - b.Z) - Math.Atan2(b.X - a.X, b.Z - a.Z)));
                    if (turn <= CornerSoftenRad) return b;
                    // The weights 0.4 + 0.3 + 0.3 sum to 1. Example: a = (0, 0), b = (0, 100), c =
                    // (10, 0) in (X, Z) turns about 3.04 rad, so b moves to (3, 40); Y is left
                    // unchanged.
                    b.X = b.X * 0.4 + (a.X + c.X) * 0.3;
                    b.Z = b.Z * 0.4 + (a.Z + c.Z) * 0.3;
                    return b;
                }).ToList();
            }
            return cur;
        }

        /// <summary>
        /// Arc-length radius (m) around vertex <paramref name="i"/>: the arc owned by the vertex and
        /// its neighbours divided by their summed turn, widened backward and forward until roughly
        /// spanM of arc is covered on each side.
        /// </summary>
        public static double CornerRadiusAt(List<P> pts, int i, double spanM = LoopStepM)
        {
            // Seg(j) is the plan length from j to j+1, TurnAt(j) is the turn between segments j-1
            // and j, and Owns(j) is half of the two segments meeting at j.
            int n = pts.Count;
            double Seg(int j) => Hypot(pts[(j + 1) % n].X - pts[j].X, pts[(j + 1) % n].Z - pts[j].Z);
            double Heading(int j) => Math.Atan2(pts[(j + 1) % n].X - pts[j].X, pts[(j + 1) % n].Z - pts[j].Z);
            double TurnAt(int j) => Math.Abs(Wrap(Heading(j) - Heading((j - 1 + n) % n)));
            double Owns(int j) => (Seg((j - 1 + n) % n) + Seg(j)) / 2;
            // Fewer than four points cannot form a measurable corner, so the radius is treated as
            // unbounded.
            if (n < 4) return double.PositiveInfinity;
            double total = TurnAt(i), arc = Owns(i);
            foreach (int dir in new[] { -1, 1 })
            {
                int c = i;
                double along = 0;
                // The walk stops once spanM of path is covered or half the loop has been visited.
                // With spanM equal to the 25 m step it usually adds one neighbour per side.
                // Example: three vertices turning 0.2 rad each with 25 m segments give an arc of
                // 75 m over 0.6 rad, a radius of 125 m.
                for (int g = 0; g < n / 2.0 && along < spanM; g++)
                {
                    int nx = (c + dir + n) % n;
                    // Walking backward, the segment crossed runs from nx to c; walking forward,
                    // from c to nx. Either way it is the span just traversed.
                    along += dir < 0 ? Seg(nx) : Seg(c);
                    total += TurnAt(nx);
                    arc += Owns(nx);
                    c = nx;
                }
            }
            // A nearly straight stretch has almost no turn and reports an infinite radius.
            return total > 1e-6 ? arc / total : double.PositiveInfinity;
        }

        /// <summary>
        /// Re-sample a closed loop at even arc intervals (at least 16 points). Loops no longer
        /// than eight steps are returned unchanged.
        /// </summary>
        public static List<P> ResampleLoop(List<P> pts, double stepM = LoopStepM)
        {
            int n = pts?.Count ?? 0;
            // Null input and inputs of fewer than four points are returned as given.
            if (n < 4) return pts;
            double[] seg = new double[n];
            double loopM = 0;
            for (int i = 0; i < n; i++)
            {
                seg[i] = Hypot(pts[(i + 1) % n].X - pts[i].X, pts[(i + 1) % n].Z - pts[i].Z);
                loopM += seg[i];
            }
            // Loops of eight steps or less come back unchanged.
            if (loopM <= stepM * 8) return pts;
            // The step is recomputed so the points divide the loop evenly: 1,010 m at 25 m gives
            // round(40.4) = 40 points, 25.25 m apart.
            int count = Math.Max(16, (int)JsRound(loopM / stepM));
            double step = loopM / count;
            List<P> res = new List<P>(count);
            int idx = 0; double start = 0;
            for (int j = 0; j < count; j++)
            {
                double target = j * step;
                // idx never passes n - 1, so targets beyond the last vertex interpolate along the
                // closing segment back to point 0.
                while (idx < n - 1 && start + seg[idx] < target) { start += seg[idx]; idx++; }
                P a = pts[idx], b = pts[(idx + 1) % n];
                double t = seg[idx] > 1e-6 ? Math.Max(0.0, Math.Min(1.0, (target - start) / seg[idx])) : 0;
                // q starts as a copy of a, so Lift and Dy come from the segment's start point
                // while X, Y and Z are interpolated.
                P q = a;
                q.X = a.X + (b.X - a.X) * t;
                q.Y = a.Y + (b.Y - a.Y) * t;
                q.Z = a.Z + (b.Z - a.Z) * t;
                res.Add(q);
            }
            return res;
        }

        /// <summary>Cyclic centred box average over a window of (2*half+1) points.</summary>
        private static List<P> BoxSmoothLoop(List<P> pts, int half)
        {
            // Indices wrap in both directions; the double modulo turns negative remainders into
            // valid positions. Only X, Y and Z are averaged, and other fields stay with their
            // point.
            int n = pts.Count, w = 2 * half + 1;
            return pts.Select((p, i) =>
            {
                double sx = 0, sy = 0, sz = 0;
                for (int d = -half; d <= half; d++)
                {
                    P q = pts[((i + d) % n + n) % n];
                    sx += q.X; sy += q.Y; sz += q.Z;
                }
                p.X = sx / w; p.Y = sy / w; p.Z = sz / w;
                return p;
            }).ToList();
        }

        /// <summary>
        /// Smooth corners tighter than the turn radius. Only points near a corner whose
        /// <see cref="CornerRadiusAt"/> is below the target move, blended toward a cyclic box
        /// smooth through a smoothed mask; stops once no corner is tighter than the radius, so
        /// already-gentle loops don't move at all.
        /// </summary>
        public static List<P> SmoothTightCorners(List<P> pts, double radiusM = MinTurnRadiusM,
                                                 int passes = 60)
        {
            int n = pts?.Count ?? 0;
            if (n < 8) return pts;
            double pathM = 0;
            for (int i = 0; i < n; i++) pathM += Hypot(pts[(i + 1) % n].X - pts[i].X, pts[(i + 1) % n].Z - pts[i].Z);
            // Window half-width in points is the radius over the mean spacing, at least 2. At 70 m
            // and 25 m spacing this is round(2.8) = 3, a seven-point window.
            int half = Math.Max(2, (int)JsRound(radiusM / Math.Max(1.0, pathM / n)));
            List<P> cur = pts;
            for (int pass = 0; pass < passes; pass++)
            {
                double worst = double.PositiveInfinity;
                double[] wt = new double[n];
                for (int i = 0; i < n; i++)
                {
                    double r = CornerRadiusAt(cur, i, LoopStepM);
                    worst = Math.Min(worst, r);
                    // The weight grows as the corner tightens: a 35 m radius against a 70 m target
                    // gives 0.5, and any radius at or above the target gives 0.
                    wt[i] = Math.Max(0, Math.Min(1, 1 - r / radiusM));
                }
                // Stops as soon as no corner is tight. If that happens on the first pass, the
                // input list itself is returned, which RoundLoopCorners detects by reference.
                if (worst >= radiusM) break;
                P[] peaks = new P[n];
                for (int i = 0; i < n; i++)
                {
                    double mx = 0;
                    // Taking the window maximum spreads each weight across the whole corner rather
                    // than only its sharpest vertex.
                    for (int d = -half; d <= half; d++) mx = Math.Max(mx, wt[((i + d) % n + n) % n]);
                    peaks[i] = new P { X = mx };
                }
                // The peaks sit in the X of throwaway P values so that BoxSmoothLoop can feather
                // the mask; blur is the cyclic box average of the current points.
                List<P> mask = BoxSmoothLoop(peaks.ToList(), half);
                List<P> blur = BoxSmoothLoop(cur, half);
                cur = cur
                    .Select((p, i) =>
                    {
                        double b = mask[i].X;
                        // Points with a negligible mask stay exactly where they are, so straights
                        // far from tight corners do not drift. Heights are blended along with the
                        // plan.
                        if (b <= 0.002) return p;
                        p.X += (blur[i].X - p.X) * b;
                        p.Y += (blur[i].Y - p.Y) * b;
                        p.Z += (blur[i].Z - p.Z) * b;
                        return p;
                    })
                    .ToList();
            }
            return cur;
        }

        /// <summary>Worst (sharpest) per-vertex turn on a planar XZ line, in radians (unsigned, 0..pi).</summary>
        public static double WorstCornerRad(List<P> pts)
        {
            int n = pts.Count;
            double worst = 0;
            for (int i = 0; i < n; i++)
            {
                // Uses the same heading convention as SoftenSharpCorners and checks every vertex,
                // including both ends of the closing segment.
                P a = pts[(i - 1 + n) % n], b = pts[i], c = pts[(i + 1) % n];
                worst = Math.Max(worst,
                    Math.Abs(Wrap(Math.Atan2(c.X - b.X, c.Z - b.Z) - Math.Atan2(b.X - a.X, b.Z - a.Z))));
            }
            return worst;
        }

        /// <summary>
        /// Resamples the loop, then repeatedly applies <see cref="SmoothTightCorners"/> as long as
        /// it adds no self-crossings, and finally restores the resampled plan length.
        /// </summary>
        public static List<P> RoundLoopCorners(List<P> pts)
        {
            List<P> resampled = ResampleLoop(pts, LoopStepM);
            // Baseline crossing count at the 24 m clearance. Smoothing may keep existing
            // near-misses but must not add new ones.
            int baseHits = SelfHits(resampled, CornerSoftenClearM);
            List<P> cur = resampled;
            for (int g = 0; g < 8; g++)
            {
                List<P> next = SmoothTightCorners(cur, MinTurnRadiusM, 20);
                // next == cur means SmoothTightCorners returned its input unchanged (too few
                // points or no tight corner), so further rounds would do nothing.
                if (SelfHits(next, CornerSoftenClearM) > baseHits || next == cur) break;
                cur = next;
            }
            // Smoothing pulls corners inward and shortens the plan, so the loop is dilated back to
            // the resampled length.
            return ScaleLoopToLength(cur, PlanLength(resampled));
        }

        private static double PlanLength(List<P> pts)
        {
            double t = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                P b = pts[(i + 1) % pts.Count];
                t += Hypot(b.X - pts[i].X, b.Z - pts[i].Z);
            }
            return t;
        }

        /// <summary>
        /// Uniform XZ dilation about the ring centroid when smoothing shortened the loop below
        /// the target plan length.
        /// </summary>
        private static List<P> ScaleLoopToLength(List<P> pts, double targetM)
        {
            double cur = PlanLength(pts);
            // The negated comparisons also turn away NaN lengths, as well as loops of about a
            // metre or less.
            if (!(cur > 1) || !(targetM > 1)) return pts;
            double k = targetM / cur;
            // Only ever enlarges: a loop already at or above the target is returned unchanged.
            // Example: 9,800 m against 10,000 m gives k ≈ 1.0204, moving every point about 2%
            // farther from the centre.
            if (k < 1.001) return pts;
            double cx = 0, cz = 0;
            // The centre is the plain average of the vertices. Y is not scaled, so every grade
            // becomes gentler by the factor k.
            foreach (P p in pts) { cx += p.X; cz += p.Z; }
            cx /= pts.Count; cz /= pts.Count;
            return pts.Select(p =>
            {
                p.X = cx + (p.X - cx) * k;
                p.Z = cz + (p.Z - cz) * k;
                return p;
            }).ToList();
        }

        /// <summary>
        /// Low-gradient texture for the flat stretches of a loop: inside flat stretches the grade is
        /// replaced by seeded gentle ripples within <see cref="FlatMaxGrade"/>, the net climb is
        /// redistributed so the loop still closes, then heights are rebuilt and shifted so the
        /// lowest point stays where it was.
        /// </summary>
        public static List<P> TextureFlats(List<P> pts, uint seed)
        {
            int n = pts?.Count ?? 0;
            if (n < 16) return pts;
            // cumM[i] is the plan distance to vertex i; cumM[n] includes the closing segment.
            double[] segLen = new double[n], grade = new double[n], cumM = new double[n + 1];
            for (int i = 0; i < n; i++)
            {
                P a = pts[i], b = pts[(i + 1) % n];
                // A minimum length of 1e-6 m keeps the grade finite for duplicate points.
                segLen[i] = Math.Max(1e-6, Hypot(b.X - a.X, b.Z - a.Z));
                grade[i] = (b.Y - a.Y) / segLen[i];
                cumM[i + 1] = cumM[i] + segLen[i];
            }
            double loopM = cumM[n];
            double Box9(double[] arr, int i)
            {
                double s = 0;
                for (int j = -4; j <= 4; j++) s += arr[((i + j) % n + n) % n];
                return s / 9;
            }
            double[] flatW = new double[n];
            for (int i = 0; i < n; i++)
            {
                // Flatness weight from the nine-point average absolute grade: 1 up to 0.4%, 0 from
                // 1.2%, smoothstep between. A 0.8% grade gives t = 0.5 and a weight of 0.5.
                double a = Math.Abs(Box9(grade, i));
                if (a <= 0.004) flatW[i] = 1;
                else if (a >= 0.012) flatW[i] = 0;
                else
                {
                    double t = (0.012 - a) / 0.008;
                    flatW[i] = t * t * (3 - 2 * t);
                }
            }
            double[] window = new double[n];
            for (int i = 0; i < n; i++)
            {
                // The window is feathered again and tapered to zero within 150 m of the seam at
                // point 0, so the start and end keep their original grades and the loop still
                // joins.
                double end = Math.Max(0, Math.Min(1, Math.Min(cumM[i], loopM - cumM[i]) / 150));
                window[i] = Box9(flatW, i) * end * end * (3 - 2 * end);
            }
            // A stream separate from the trial generators. Ripple consumes it in sequence, terrain
            // knots first and roll knots second, so the call order fixes the result.
            Func<double> r = Random(seed ^ 0x9E3779B9);
            List<(double At, double V)> Ripple(double minM, double maxM, double amp)
            {
                List<(double At, double V)> knots = new List<(double At, double V)>();
                // Knots continue until one lies at or beyond the loop end, so every segment
                // midpoint falls between two knots.
                for (double at = 0; at < loopM + maxM;)
                {
                    // One knot in five gets a small value within ±0.15; the rest get a random sign
                    // and a magnitude of 0.3 to 1.0, all scaled by amp.
                    double mag = r() < 0.2 ? (r() * 2 - 1) * 0.15 : (r() < 0.5 ? -1 : 1) * (0.3 + 0.7 * r());
                    knots.Add((at, mag * amp));
                    at += minM + (maxM - minM) * r();
                }
                return knots;
            }
            List<(double At, double V)> terrain = Ripple(180, 900, 0.8), roll = Ripple(50, 180, 0.35);
            double[] natural = new double[n];
            for (int i = 0; i < n; i++)
            {
                double mid = cumM[i] + segLen[i] / 2;
                // The sum is clamped to ±0.95 and then scaled by FlatMaxGrade, so a texture grade
                // never exceeds 0.475%.
                double g = Math.Max(-0.95, Math.Min(0.95, KnotValueAt(terrain, mid) + KnotValueAt(roll, mid))) * FlatMaxGrade;
                // Blends the original grade out and the texture in by window weight; where the
                // window is 0 the grade is untouched.
                natural[i] = (1 - window[i]) * grade[i] + window[i] * g;
            }
            double remaining = 0;
            // remaining is the window-weighted length available to absorb any net climb.
            for (int i = 0; i < n; i++) remaining += window[i] * segLen[i];
            // Each iteration subtracts the mean net grade from the windowed parts, then clamps
            // each part to within 96% of its texture allowance around its kept share of the
            // original grade. Clamping can leave a residue, hence up to four rounds.
            for (int iter = 0; iter < 4 && remaining > 1; iter++)
            {
                double net = 0;
                for (int i = 0; i < n; i++) net += natural[i] * segLen[i];
                double mean = net / remaining;
                for (int i = 0; i < n; i++)
                {
                    double lo = (1 - window[i]) * grade[i], hi = window[i] * FlatMaxGrade * 0.96;
                    natural[i] = Math.Max(lo - hi, Math.Min(lo + hi, natural[i] - mean * window[i]));
                }
            }
            double spread = 0;
            for (int i = 0; i < n; i++) spread += natural[i] * segLen[i];
            double[] ys = new double[n];
            ys[0] = pts[0].Y;
            // The final residue is spread by window weight, or over the whole length when there is
            // no window, so the cumulative height returns to the start. ys[0] keeps the original
            // first height.
            for (int i = 0; i < n - 1; i++) ys[i + 1] = ys[i] + (natural[i] - (remaining > 1 ? spread * window[i] / remaining : spread / loopM)) * segLen[i];
            // The shift restores the original minimum height; which point is lowest may change.
            double shift = pts.Min(p => p.Y) - ys.Min();
            return pts.Select((p, i) =>
            {
                p.Y = ys[i] + shift;
                return p;
            }).ToList();
        }

        /// <summary>Smoothstep-interpolated value of a knot list at distance <paramref name="d"/>.</summary>
        private static double KnotValueAt(List<(double At, double V)> knots, double d)
        {
            // Needs at least two knots, which Ripple always yields for a positive loop length.
            int i = 0;
            while (i < knots.Count - 2 && knots[i + 1].At < d) i++;
            (double At, double V) a = knots[i], b = knots[i + 1];
            // The search stops at the last interval, so distances beyond the final knot clamp to
            // its value.
            double t = Math.Max(0, Math.Min(1, (d - a.At) / (b.At - a.At)));
            // Smoothstep easing gives zero slope at every knot. Example: knots (0, 0) and (100,
            // 0.4) give 0.2 at d = 50.
            return a.V + (b.V - a.V) * t * t * (3 - 2 * t);
        }

        /// <summary>
        /// Self-crossing count: pairs of points closer than <paramref name="clearM"/> in plan and
        /// less than the eight's crossover clearance apart in height, that lie at least
        /// <paramref name="minAlongM"/> apart along the loop.
        /// </summary>
        public static int SelfHits(List<P> pts, double clearM = 38, double minAlongM = 100)
        {
            int n = pts.Count;
            double[] along = new double[n];
            for (int i = 1; i < n; i++)
                along[i] = along[i - 1] + Hypot(pts[i].X - pts[i - 1].X, pts[i].Z - pts[i - 1].Z);
            double loopM = along[n - 1] + Hypot(pts[0].X - pts[n - 1].X, pts[0].Z - pts[n - 1].Z);
            // Grid cells are as wide as the clearance, so any pair closer than clearM lies in the
            // same or an adjacent cell and the 3×3 neighbourhood finds it.
            double cell = Math.Max(1.0, clearM);
            Dictionary<int, List<int>> grid = new Dictionary<int, List<int>>();
            // Distinct cells can share a key; that only adds candidates, which the distance test
            // below filters out.
            int Key(long cx, long cz) => ToInt32(cx * 73856093.0) ^ ToInt32(cz * 19349663.0);
            for (int i = 0; i < n; i++)
            {
                int k = Key((long)Math.Floor(pts[i].X / cell), (long)Math.Floor(pts[i].Z / cell));
                if (!grid.TryGetValue(k, out List<int> bucket)) grid[k] = bucket = new List<int>();
                bucket.Add(i);
            }
            int hits = 0;
            for (int i = 0; i < n; i++)
            {
                long cx = (long)Math.Floor(pts[i].X / cell), cz = (long)Math.Floor(pts[i].Z / cell);
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        if (!grid.TryGetValue(Key(cx + dx, cz + dz), out List<int> bucket)) continue;
                        foreach (int j in bucket)
                        {
                            // j > i + 3 counts each pair once and skips near neighbours; the
                            // second test skips neighbours across the seam.
                            if (j <= i + 3 || Math.Min(j - i, n - (j - i)) <= 3) continue;
                            double a0 = along[j] - along[i];
                            // Pairs less than minAlongM apart along the loop, in either direction,
                            // are the same stretch of road, not a crossing.
                            if (Math.Min(a0, loopM - a0) < minAlongM) continue;
                            if (Hypot(pts[i].X - pts[j].X, pts[i].Z - pts[j].Z) >= clearM) continue;
                            // A height separation of at least 5.95 m (0.7 × 8.5) counts as a
                            // bridge. Example: for two points 30 m apart in plan and 500 m apart
                            // along the loop, a 3 m height difference is a hit, while 8 m is not.
                            if (Math.Abs(pts[i].Y - pts[j].Y) >= EightCrossLiftM * 0.7) continue;
                            hits++;
                        }
                    }
            }
            return hits;
        }

        /// <summary>
        /// Makes the start of the loop flat for the lead-in and stretches the following profile
        /// over the warp window so it rejoins the original heights without a step.
        /// </summary>
        public static List<P> FlattenLeadIn(List<P> pts)
        {
            int n = pts?.Count ?? 0;
            if (n < 4) return pts;
            double[] cum = new double[n];
            for (int i = 1; i < n; i++) cum[i] = cum[i - 1] + Hypot(pts[i].X - pts[i - 1].X, pts[i].Z - pts[i - 1].Z);
            double loopM = cum[n - 1] + Hypot(pts[0].X - pts[n - 1].X, pts[0].Z - pts[n - 1].Z);
            // The lead-in is 1,000 m or 15% of the loop, whichever is shorter, then extended to
            // the first vertex at or beyond that distance.
            double lead = Math.Min(LeadInM, loopM * 0.15);
            for (int i = 1; i < n; i++)
            {
                if (cum[i] >= lead) { lead = cum[i]; break; }
            }
            // The window W is at least 5,000 m or three lead-ins, but never more than half the
            // loop. If it does not exceed the lead-in by more than a metre, the loop is returned
            // unchanged.
            double W = Math.Min(Math.Max(LeadWarpM, lead * 3), loopM * 0.5);
            if (!(W > lead + 1)) return pts;
            // Linearly interpolated height of the original points at plan distance d; distances
            // past the last vertex return its height.
            double YAt(double d)
            {
                if (d <= 0) return pts[0].Y;
                int i = 1;
                while (i < n && cum[i] < d) i++;
                if (i >= n) return pts[n - 1].Y;
                double t = (d - cum[i - 1]) / Math.Max(1e-6, cum[i] - cum[i - 1]);
                return pts[i - 1].Y + (pts[i].Y - pts[i - 1].Y) * t;
            }
            return pts.Select((p, i) =>
            {
                double d = cum[i];
                if (d >= W) return p;
                // Points inside the lead-in take the start height. From lead to W, d maps onto 0
                // to W, so the original first W metres are compressed into the rest of the window
                // and meet the unchanged profile at W. Example: with lead 1,000 and W 5,000, d =
                // 3,000 samples 2,500, and grades there steepen by a factor of 1.25.
                p.Y = YAt(d <= lead ? 0 : (d - lead) * W / (W - lead));
                return p;
            }).ToList();
        }

        /// <summary>
        /// Returns the minimum of several uniform draws mapped into [lo, hi): a skew of 1 is
        /// uniform, and a skew of 2 takes two draws, averaging a third of the range. So 0.06 to
        /// 0.12 yields about 0.08 on average.
        /// </summary>
        private static double Skewed(Func<double> rnd, double lo, double hi, double skew)
        {
            double v = rnd();
            for (int i = 1; i < skew; i++) v = Math.Min(v, rnd());
            return lo + v * (hi - lo);
        }

        private static double Between(Func<double> rnd, double lo, double hi) => lo + rnd() * (hi - lo);

        /// <summary>
        /// Inclusive count: {3, 5} gives 3, 4 or 5.
        /// </summary>
        private static int CountIn(Func<double> rnd, int[] range) =>
            range[0] + (int)(rnd() * (range[1] - range[0] + 1));

        /// <summary>
        /// Seeded climb profile for a loop of <paramref name="loopM"/> metres: a flat lead-in, then
        /// the type's climbs and matching descents in alternating order, separated by flat or
        /// gently graded gaps. The climbs and descents cancel out so the loop closes.
        /// </summary>
        public static List<Segment> ClimbProfile(string type, double loopM, Func<double> rnd)
        {
            // Draw order is big-climb count and values, then small climbs, descent grades, the
            // shuffle, gap weights and gap grades. Changing that order changes every profile for a
            // given seed.
            ClimbSpec S = ClimbSpecs.TryGetValue(type ?? "", out var found) ? found : ClimbSpecs["mixed"];
            List<Segment> climbs = new List<Segment>();
            for (int b = 0, nb = CountIn(rnd, S.Big); b < nb; b++)
                climbs.Add(new Segment
                {
                    Len = Between(rnd, S.BigKm[0], S.BigKm[1]) * 1000,
                    Grade = Skewed(rnd, S.BigGrade[0], S.BigGrade[1], S.BigGrade[2]),
                });
            for (int k = 0, nk = CountIn(rnd, S.Small); k < nk; k++)
                climbs.Add(new Segment
                {
                    Len = Between(rnd, S.SmallKm[0], S.SmallKm[1]) * 1000,
                    Grade = Skewed(rnd, S.SmallGrade[0], S.SmallGrade[1], S.SmallGrade[2]),
                });
            // With no climbs the whole loop is one flat segment.
            if (climbs.Count == 0) return new List<Segment> { new Segment { Len = loopM, Grade = 0 } };
            List<double> gs = climbs.Select(_ => Between(rnd, S.Descent[0], S.Descent[1])).ToList();
            double ascent = climbs.Sum(c => c.Len * c.Grade);
            double gradeSum = gs.Sum();
            // Every descent has length ascent / gradeSum, so its drop is ascent × g / gradeSum and
            // the drops sum to the ascent exactly. Example: 300 m of climbing with descent grades
            // 0.05 and 0.07 gives two 2,500 m descents dropping 125 m and 175 m.
            List<Segment> descents = gs.Select(g => new Segment { Len = ascent * (g / gradeSum) / g, Grade = -g }).ToList();
            double used = climbs.Sum(c => c.Len) + descents.Sum(d => d.Len);
            // Scaling climbs and descents by the same factor scales every height change alike, so
            // the profile still closes.
            void ScaleAll(double k)
            {
                for (int i = 0; i < climbs.Count; i++) { Segment s = climbs[i]; s.Len *= k; climbs[i] = s; }
                for (int i = 0; i < descents.Count; i++) { Segment s = descents[i]; s.Len *= k; descents[i] = s; }
                used *= k;
            }
            // Climbs and descents take at most 80% of the loop.
            if (used > loopM * 0.8) ScaleAll(loopM * 0.8 / used);
            double flatM = Math.Max(0, loopM - used);
            double startM = Math.Min(LeadInM, loopM * 0.15);
            // If that leaves less than the lead-in, they are shrunk further so the flat start
            // fits.
            if (flatM < startM)
            {
                ScaleAll(Math.Max(0, loopM - startM) / used);
                flatM = Math.Max(0, loopM - used);
            }
            double leftover = Math.Max(0, flatM - startM);
            List<Segment> pool = climbs.Concat(descents).ToList();
            // Fisher–Yates shuffle driven by rnd.
            for (int i = pool.Count - 1; i > 0; i--)
            {
                int j = (int)(rnd() * (i + 1));
                Segment tmp = pool[i];
                pool[i] = pool[j];
                pool[j] = tmp;
            }
            List<Segment> ordered = new List<Segment>();
            double height = 0;
            while (pool.Count > 0)
            {
                // While above the start height, the first remaining descent is picked, otherwise
                // the first climb, which keeps the running height near zero. When no piece of the
                // wanted kind remains, the first piece is taken.
                int i = pool.FindIndex(x => (x.Grade < 0) == (height > 0));
                if (i < 0) i = 0;
                height += pool[i].Len * pool[i].Grade;
                ordered.Add(pool[i]);
                pool.RemoveAt(i);
            }
            // Random weights from 0.2 to 2.0 share the leftover flat length between the gaps.
            List<double> gaps = ordered.Select(_ => 0.2 + rnd() * 1.8).ToList();
            double total = gaps.Sum();
            if (total == 0) total = 1;
            List<Segment> result = new List<Segment> { new Segment { Len = startM, Grade = 0 } };
            for (int i = 0; i < ordered.Count; i++)
            {
                if (i > 0)
                {
                    double gap = leftover * (gaps[i] / total);
                    // Longer gaps become two equal halves with opposite grades, so they add no net
                    // height. Half the time the grade is 0; otherwise it is 0.5% to 1.9%, either
                    // way.
                    if (gap > 40)
                    {
                        double fg = rnd() < 0.5 ? 0 : (rnd() < 0.5 ? 1 : -1) * (0.005 + rnd() * 0.014);
                        result.Add(new Segment { Len = gap * 0.5, Grade = fg });
                        result.Add(new Segment { Len = gap * 0.5, Grade = -fg });
                    }
                    else if (gap > 0)
                    {
                        result.Add(new Segment { Len = gap, Grade = 0 });
                    }
                }
                result.Add(ordered[i]);
            }
            return result;
        }

        /// <summary>Height (m) of a segment profile at <paramref name="distance"/> along it.</summary>
        public static double ProfileHeightAt(List<Segment> segments, double distance)
        {
            // Sums Len × Grade over the part covered. Distances past the end keep the final
            // height, and distances at or below 0 give 0.
            double h = 0, rem = distance;
            foreach (Segment s in segments)
            {
                if (rem <= 0) break;
                double seg = Math.Min(rem, s.Len);
                h += seg * s.Grade;
                rem -= seg;
            }
            return h;
        }

        /// <summary>
        /// Lays a seeded climb profile plus rollers on flat stretches onto a flat ring, then levels
        /// the ends. The seed is derived from the ring's own geometry.
        /// </summary>
        private static List<P> ApplyClimbProfile(List<P> pts, Targets T, string type)
        {
            // Folds each point's weighted coordinate sum into a 32-bit hash using wrapping int
            // multiplication, so the profile depends only on the ring's geometry, not on the trial
            // generator.
            uint hash = 2166136261u;
            foreach (P p in pts)
                hash = (uint)((ToInt32(hash) ^ ToInt32(p.X * 7 + p.Z * 13)) * 16777619);
            Func<double> rnd = Random(hash);
            int n = pts.Count;
            double[] cum = new double[n + 1];
            for (int i = 0; i < n; i++)
            {
                P b = pts[(i + 1) % n];
                cum[i + 1] = cum[i] + Hypot(b.X - pts[i].X, b.Z - pts[i].Z);
            }
            double loopM = cum[n];
            List<Segment> segments = ClimbProfile(type, loopM, rnd);
            // Roller amplitude is the preset's Rollers times 0.5 to 1.2.
            double rollAmp = T.Rollers * (0.5 + rnd() * 0.7);
            // Roller frequencies are whole numbers of waves around the loop, so the sines match at
            // the seam. A 42 km loop with a draw of 0.5 gives round(42 / 1.45) = 29 base waves,
            // never fewer than 7; k2 and k3 are higher harmonics.
            long k1 = Math.Max(7L, JsRound(loopM / 1000 / (1 + rnd() * 0.9)));
            long k2 = JsRound(k1 * (1.6 + rnd() * 0.5)) + 1;
            long k3 = JsRound(k1 * (2.7 + rnd() * 0.8)) + 2;
            // Envelope cycles, 2 to 4 around the loop.
            int kEnv = 2 + (int)(rnd() * 3);
            double ph = rnd() * 2 * Math.PI;
            double ph2 = rnd() * 2 * Math.PI;
            double ph3 = rnd() * 2 * Math.PI;
            double phE = rnd() * 2 * Math.PI;
            double leadIn = Math.Min(LeadInM, loopM * 0.15);
            // Grade of the segment covering distance d, or 0 past the profile's end.
            double GradeAt(double d)
            {
                double rem = d;
                foreach (Segment s in segments)
                {
                    if (rem <= s.Len) return s.Grade;
                    rem -= s.Len;
                }
                return 0;
            }
            List<P> raw = pts.Select((p, i) =>
            {
                double f = (double)i / n;
                // Rollers fade on steeper ground: full strength at zero grade, none from 3.5%.
                double flat = Math.Max(0, 1 - Math.Abs(GradeAt(cum[i])) / 0.035);
                // Rollers are off during the lead-in and ease in over the next 600 m.
                double e = Math.Max(0, Math.Min(1, (cum[i] - leadIn) / 600));
                double leadRamp = e * e * (3 - 2 * e);
                // The envelope ranges from 0.25 to 1.2, varying roller strength around the loop.
                double envelope = 0.25 + 0.95 * (0.5 + 0.5 * Math.Sin(f * 2 * Math.PI * kEnv + phE));
                double y = ProfileHeightAt(segments, cum[i])
                    + flat * leadRamp * envelope * rollAmp * (
                        Math.Sin(f * 2 * Math.PI * k1 + ph)
                        + 0.55 * Math.Sin(f * 2 * Math.PI * k2 + ph2)
                        + 0.3 * Math.Sin(f * 2 * Math.PI * k3 + ph3));
                return new P { X = p.X, Y = y, Z = p.Z };
            }).ToList();
            // drift is the height gap between the last and first points, which Level removes.
            return Level(raw, raw[n - 1].Y - raw[0].Y);
        }

        /// <summary>Removes the linear height drift and lifts the lowest point to 8 m.</summary>
        private static List<P> Level(List<P> raw, double drift)
        {
            int n = raw.Count;
            List<P> adj = raw.Select((p, i) =>
            {
                // Drift is removed in proportion to index. Example: with 12 m of drift and 400
                // points, the last point ends 0.03 m above the first, one step of the removed
                // slope, so the closing segment matches its neighbours.
                p.Y -= drift * ((double)i / n);
                return p;
            }).ToList();
            double lowest = adj.Min(p => p.Y);
            // The lowest point then lands at 8 m.
            return adj.Select(p =>
            {
                p.Y = p.Y - lowest + 8;
                return p;
            }).ToList();
        }

        /// <summary>
        /// Grows a blob with random branching limbs on a small grid, then fills holes and
        /// removes diagonal pinches so its outline is a single ring.
        /// </summary>
        private static Region GrowTendrilRegion(Func<double> rnd, double sizeK)
        {
            const int N = TendrilGrid;
            byte[] cell = new byte[N * N];
            Region region = new Region { Cell = cell, N = N };
            // Set never touches the outer ring of cells, so the border stays empty and the flood
            // fill from corner cell 0 in FillHoles reaches all outside space.
            void Set(int x, int y)
            {
                if (x > 0 && y > 0 && x < N - 1 && y < N - 1) cell[y * N + x] = 1;
            }
            // A random walk of unit steps whose heading drifts by up to ±0.55 rad per step. It
            // stops when the rounded cell comes within two cells of the edge.
            void Walk(double sx, double sy, double heading, long len, int depth)
            {
                double x = sx, y = sy, h = heading;
                for (int s = 0; s < len; s++)
                {
                    h += (rnd() - 0.5) * 1.1;
                    x += Math.Cos(h);
                    y += Math.Sin(h);
                    int cx = (int)JsRound(x), cy = (int)JsRound(y);
                    if (cx <= 1 || cy <= 1 || cx >= N - 2 || cy >= N - 2) return;
                    Set(cx, cy);
                    // Each step has a 34% chance of thickening sideways and the same chance
                    // vertically, giving limbs one to two cells wide.
                    if (rnd() < 0.34) Set(cx + (rnd() < 0.5 ? 1 : -1), cy);
                    if (rnd() < 0.34) Set(cx, cy + (rnd() < 0.5 ? 1 : -1));
                    // After step two, a branch splits off with a 12% chance per step, at most two
                    // levels deep. Branches turn 0.7 to 1.3 rad and are 40% to 80% as long as the
                    // parent.
                    if (depth < 2 && s > 2 && rnd() < 0.12)
                        Walk(cx, cy, h + (rnd() < 0.5 ? 1 : -1) * (0.7 + rnd() * 0.6),
                             JsRound(len * (0.4 + rnd() * 0.4)), depth + 1);
                }
            }
            // Flood-fills empty cells, four-connected, from the corner. Empty cells it never
            // reaches are enclosed holes and get filled; returns how many were filled.
            int FillHoles()
            {
                byte[] seen = new byte[N * N];
                Stack<int> stack = new Stack<int>();
                stack.Push(0);
                seen[0] = 1;
                int[][] dirs = { new[] { 1, 0 }, new[] { -1, 0 }, new[] { 0, 1 }, new[] { 0, -1 } };
                while (stack.Count > 0)
                {
                    int idx = stack.Pop();
                    int x = idx % N, y = idx / N;
                    foreach (int[] dir in dirs)
                    {
                        int nx = x + dir[0], ny = y + dir[1];
                        if (nx < 0 || ny < 0 || nx >= N || ny >= N) continue;
                        int id = ny * N + nx;
                        if (seen[id] != 0 || cell[id] != 0) continue;
                        seen[id] = 1;
                        stack.Push(id);
                    }
                }
                int filled = 0;
                for (int i = 0; i < cell.Length; i++)
                {
                    if (seen[i] == 0 && cell[i] == 0) { cell[i] = 1; filled++; }
                }
                return filled;
            }
            // Finds 2×2 blocks where only the diagonal cells are filled, touching at a corner, and
            // fills one of the other cells so the outline never meets itself at a point. Returns
            // the number of fixes.
            int Unpinch()
            {
                int fixedCount = 0;
                for (int y = 1; y < N - 2; y++)
                {
                    for (int x = 1; x < N - 2; x++)
                    {
                        if (region.At(x, y) != 0 && region.At(x + 1, y + 1) != 0 && region.At(x + 1, y) == 0 && region.At(x, y + 1) == 0)
                        {
                            Set(x + 1, y);
                            fixedCount++;
                        }
                        else if (region.At(x + 1, y) != 0 && region.At(x, y + 1) != 0 && region.At(x, y) == 0 && region.At(x + 1, y + 1) == 0)
                        {
                            Set(x, y);
                            fixedCount++;
                        }
                    }
                }
                return fixedCount;
            }
            // Centre of the 42-cell grid.
            int cx0 = 21, cy0 = 21;
            // Seed blob radius is 2 to 4.2 cells, with each cell tested against a radius jittered
            // by 0.75 to 1.25.
            double blobR = 2 + rnd() * 2.2;
            for (int dy = -5; dy <= 5; dy++)
                for (int dx = -5; dx <= 5; dx++)
                    if (Hypot(dx, dy) <= blobR * (0.75 + rnd() * 0.5)) Set(cx0 + dx, cy0 + dy);
            // sizeK scales limb count and length with the preset's Km; there are never fewer than
            // 3 limbs, and no limb is shorter than 4 steps.
            int limbs = (int)Math.Max(3L, JsRound((TendrilLimbs[0] + (int)(rnd() * (TendrilLimbs[1] - TendrilLimbs[0]))) * sizeK));
            for (int l = 0; l < limbs; l++)
            {
                // Limbs are spread evenly around the blob with up to 0.9 rad of jitter, and each
                // starts on the blob's edge heading outward.
                double ang = (double)l / limbs * 2 * Math.PI + rnd() * 0.9;
                long len = Math.Max(4L, JsRound((TendrilLimbLen[0] + (int)(rnd() * (TendrilLimbLen[1] - TendrilLimbLen[0]))) * sizeK));
                Walk(cx0 + Math.Cos(ang) * blobR, cy0 + Math.Sin(ang) * blobR, ang, len, 0);
            }
            // Filling and unpinching repeat, for at most eight rounds, until a round changes
            // nothing, since each can leave work for the other.
            for (int round = 0; round < 8; round++)
                if (FillHoles() + Unpinch() == 0) break;
            return region;
        }

        /// <summary>Traces the outline of a grid region as a closed ring of cell corners, or null.</summary>
        private static List<V2> TraceRegion(Region r)
        {
            int N = r.N;
            Dictionary<int, (int X, int Y)> next = new Dictionary<int, (int X, int Y)>();
            List<int> order = new List<int>();
            // Corner coordinates run from 0 to N, so a stride of N + 2 keeps keys unique and
            // decodable. With N = 42, corner (3, 5) has key 137, and 137 / 44 = 3, 137 % 44 = 5.
            int Key(int x, int y) => x * (N + 2) + y;
            void Put(int k, (int X, int Y) v)
            {
                if (!next.ContainsKey(k)) order.Add(k);
                next[k] = v;
            }
            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    if (r.Cell[y * N + x] == 0) continue;
                    // Each side of a filled cell that faces an empty cell becomes a directed edge
                    // between corners, oriented so the filled region stays on the same side
                    // throughout; next maps each start corner to its end corner.
                    if (r.At(x, y - 1) == 0) Put(Key(x, y), (x + 1, y));
                    if (r.At(x + 1, y) == 0) Put(Key(x + 1, y), (x + 1, y + 1));
                    if (r.At(x, y + 1) == 0) Put(Key(x + 1, y + 1), (x, y + 1));
                    if (r.At(x - 1, y) == 0) Put(Key(x, y + 1), (x, y));
                }
            }
            // With no filled cell there is no outline.
            if (next.Count == 0) return null;
            int id0 = order[0];
            int sx = id0 / (N + 2), sy = id0 % (N + 2);
            List<V2> ring = new List<V2>();
            int cx = sx, cy = sy;
            // The walk is capped a few steps beyond the edge count so a broken chain cannot loop
            // forever; a corner with no outgoing edge aborts with null.
            for (int g = 0; g < next.Count + 4; g++)
            {
                ring.Add(new V2 { X = cx, Y = cy });
                if (!next.TryGetValue(Key(cx, cy), out var nx)) return null;
                cx = nx.X;
                cy = nx.Y;
                if (cx == sx && cy == sy) break;
            }
            // A ring covering under 90% of the edges means the region has more than one outline,
            // and the shape is rejected.
            if (ring.Count < next.Count * 0.9) return null;
            return ring;
        }

        /// <summary>
        /// Corner cutting: each edge is replaced by points a quarter and three quarters along it,
        /// doubling the count per pass, so four passes multiply it by 16.
        /// </summary>
        private static List<V2> Chaikin(List<V2> ring, int passes)
        {
            List<V2> pts = ring;
            for (int pass = 0; pass < passes; pass++)
            {
                List<V2> res = new List<V2>(pts.Count * 2);
                for (int i = 0; i < pts.Count; i++)
                {
                    V2 a = pts[i], b = pts[(i + 1) % pts.Count];
                    res.Add(new V2 { X = a.X * 0.75 + b.X * 0.25, Y = a.Y * 0.75 + b.Y * 0.25 });
                    res.Add(new V2 { X = a.X * 0.25 + b.X * 0.75, Y = a.Y * 0.25 + b.Y * 0.75 });
                }
                pts = res;
            }
            return pts;
        }

        /// <summary>
        /// Five-point weighted average with weights 1, 2, 3, 2, 1 over 9. It reads only the
        /// previous pass, so all points move together.
        /// </summary>
        private static List<V2> Relax(List<V2> ring, int passes)
        {
            List<V2> pts = ring;
            int n = ring.Count;
            for (int pass = 0; pass < passes; pass++)
            {
                List<V2> res = new List<V2>(n);
                for (int i = 0; i < n; i++)
                {
                    V2 a = pts[(i - 2 + n) % n], b = pts[(i - 1 + n) % n], c = pts[i],
                       d = pts[(i + 1) % n], e = pts[(i + 2) % n];
                    res.Add(new V2
                    {
                        X = (a.X + 2 * b.X + 3 * c.X + 2 * d.X + e.X) / 9,
                        Y = (a.Y + 2 * b.Y + 3 * c.Y + 2 * d.Y + e.Y) / 9,
                    });
                }
                pts = res;
            }
            return pts;
        }

        private static List<P> TendrilLoop(Targets T, Func<double> rnd, string type)
        {
            // sizeK is Km / 52, so the hilly preset grows at unit size and flat at about 0.81.
            List<V2> ring = TraceRegion(GrowTendrilRegion(rnd, T.Km / 52));
            // Fewer than 24 corners means the region is too small to shape.
            if (ring == null || ring.Count < 24) return null;
            List<V2> smooth = Relax(Chaikin(ring.Select(p =>
            {
                // Each grid corner is jittered 0.3 to 0.85 cells in a random direction before
                // smoothing, which breaks up the stair steps.
                double a = rnd() * Math.PI * 2, j = 0.3 + rnd() * 0.55;
                return new V2 { X = p.X + Math.Cos(a) * j, Y = p.Y + Math.Sin(a) * j };
            }).ToList(), 4), 6);
            // Keeps about 420 points. Example: 300 corners become 4,800 after Chaikin, the step is
            // round(11.4) = 11, and about 437 points are kept.
            int step = Math.Max(1, (int)JsRound(smooth.Count / 420.0));
            List<V2> pts = smooth.Where((_, i) => i % step == 0).ToList();
            double cells = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                V2 b = pts[(i + 1) % pts.Count];
                cells += Hypot(b.X - pts[i].X, b.Y - pts[i].Y);
            }
            double wantKm = T.Km * (0.85 + rnd() * 0.35);
            // scale is metres per grid cell; scales outside 45 to 1,400 reject outlines that are
            // too long or too short for the target. Example: 50 km over a 120-cell perimeter gives
            // about 417 m per cell.
            double scale = wantKm * 1000 / cells;
            if (scale < 45 || scale > 1400) return null;
            // Subtracting 21 centres the grid on the origin; Y stays 0 until ApplyClimbProfile
            // sets heights.
            return ApplyClimbProfile(pts.Select(p => new P { X = (p.X - 21) * scale, Z = (p.Y - 21) * scale }).ToList(), T, type);
        }

        private static List<P> EightLoop(Targets T, Func<double> rnd)
        {
            // C is the total length shared between two circular lobes, with lobe a taking 42% to
            // 58% of it.
            double targetKm = T.Km * (0.85 + rnd() * 0.35);
            double C = targetKm * 1000;
            double split = 0.42 + rnd() * 0.16;
            double Ra = C * split / (2 * Math.PI);
            double Rb = C * (1 - split) / (2 * Math.PI);
            double rot = rnd() * Math.PI;
            // Both lobes pass through the origin: lobe a circles a centre at (-Ra, 0) starting
            // there, and lobe b circles (0, Rb). The route therefore crosses itself at the origin.
            List<P> lobe = new List<P> { new P() };
            // About one vertex per 220 m, with at least 24 per lobe. The wobble factors scale each
            // point about the origin, so the crossing stays at the origin.
            int na = Math.Max(24, (int)JsRound(2 * Math.PI * Ra / 220));
            for (int i = 1; i < na; i++)
            {
                double ang = (double)i / na * 2 * Math.PI;
                double wob = 1 + 0.05 * Math.Sin(ang * 3) + 0.03 * Math.Sin(ang * 7 + 1.3);
                lobe.Add(new P { X = (-Ra + Ra * Math.Cos(ang)) * wob, Z = Ra * Math.Sin(ang) * wob });
            }
            // The Lift marker sits at the origin between the lobes and marks the pass that gets
            // the crossover lift.
            lobe.Add(new P { Lift = true });
            int nb = Math.Max(24, (int)JsRound(2 * Math.PI * Rb / 220));
            for (int i = 1; i < nb; i++)
            {
                double ang = (double)i / nb * 2 * Math.PI;
                double wob = 1 + 0.05 * Math.Sin(ang * 3 + 2.1) + 0.03 * Math.Sin(ang * 7);
                lobe.Add(new P { X = Rb * Math.Sin(ang) * wob, Z = (Rb - Rb * Math.Cos(ang)) * wob });
            }
            // The whole eight is rotated by 0 to π about the crossing.
            double ct = Math.Cos(rot), st = Math.Sin(rot);
            List<P> pts = lobe.Select(p => new P { X = p.X * ct - p.Z * st, Z = p.X * st + p.Z * ct, Lift = p.Lift }).ToList();
            double ph = rnd() * 2 * Math.PI;
            int liftIdx = pts.FindIndex(p => p.Lift);
            int n = pts.Count;
            List<P> raw = pts.Select((p, i) =>
            {
                double f = (double)i / n;
                // Relief terms run two and five cycles per loop at 40% and 20% of Relief. Whole
                // cycle counts make the heights match across the seam.
                double dy = T.Relief * 0.4 * Math.Sin(f * 2 * Math.PI * 2 + ph)
                          + T.Relief * 0.2 * Math.Sin(f * 2 * Math.PI * 5 + ph * 1.7);
                // Roller waves come about one per 1.3 km, at least 8; 50 km gives round(38.46) =
                // 38.
                dy += T.Rollers * Math.Sin(f * 2 * Math.PI * Math.Max(8L, JsRound(targetKm / 1.3)) + ph * 3.1);
                // A one-cycle hump of up to 1.1 × Relief.
                dy += T.Relief * 1.1 * (0.5 - 0.5 * Math.Cos(f * 2 * Math.PI + ph * 0.6));
                // s is the index distance to the crossover, measured either way around the loop.
                int s = Math.Min(Math.Abs(i - liftIdx), n - Math.Abs(i - liftIdx));
                // The lift ramp spans about 500 m of vertices, at least 3. The smoothstep peaks at
                // 8.5 m on the crossover, above the 5.95 m height separation that SelfHits treats
                // as a bridge.
                long ramp = Math.Max(3L, JsRound(500 / (C / n)));
                if (s < ramp)
                {
                    double t = 1 - (double)s / ramp;
                    dy += EightCrossLiftM * t * t * (3 - 2 * t);
                }
                return new P { X = p.X, Y = dy, Z = p.Z };
            }).ToList();
            // The lowest point is raised to 8 m, as in Level.
            double lowest = raw.Min(p => p.Y);
            return raw.Select(p =>
            {
                p.Y = p.Y - lowest + 8;
                return p;
            }).ToList();
        }
    }
}
