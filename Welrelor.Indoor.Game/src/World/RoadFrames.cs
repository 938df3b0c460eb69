/*
 * Builds road frames along a route path, each holding its fraction F, a point, a flat unit tangent
 * and a flat normal, then derives sideways offset limits and flags frames that overlie road
 * already laid. Adaptive takes a frame at each base step and bisects spans that are too long, too
 * bent or too far off their chord, then StabilizeNormals aligns the normals. InnerOffsetLimits and
 * Duplicates expect frames in route order, and ClampOffset applies the limits one frame at a time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Welrelor.Indoor.Game.Route;

namespace Welrelor.Indoor.Game.World
{
    /// <summary>Adaptive road frame geometry and duplicate checks.</summary>
    public static class RoadFrames
    {
        /// <summary>
        /// Half the road width in metres; Duplicates defaults to it for its grid cell size and its
        /// 3.15 m sideways match distance.
        /// </summary>
        public const float HalfWidth = 4.5f;
        public const float InnerOffsetSafety = 0.85f;

        public const float RetraceDepthBias = 0.02f;

        /// Derivative chords near a sampled bend approximate the local tangent rather than corner geometry.
        private const float TangentReachM = 1.5f;

        /// <summary>
        /// The turn default is 2.5 degrees in radians. A 95 m route at 10 m spacing gives ten base
        /// spans, each halved until it is at most 10 m long, turns at most 2.5 degrees and has its
        /// midpoint within 2.5 cm of its chord; depth 8 allows 256 pieces per span.
        /// </summary>
        public static List<RoadFrame> Adaptive(RoutePath path, float maxStraightSpacing = 10f,
            float maxTurnRadians = 0.043633234f, float maxChordError = 0.025f, int maxDepth = 8, int maxFrames = 12000)
        {
            float length = path.Length;
            // At least one span, and at most maxFrames-1, so the start frame plus one end per span
            // fits the cap.
            int baseEnds = Math.Max(1, Math.Min(maxFrames - 1, Mathf.CeilToInt(length / maxStraightSpacing)));
            var frames = new List<RoadFrame>(baseEnds * 2) { FrameAt(path, 0f) };
            for (int span = 0; span < baseEnds; span++)
            {
                var a = frames[frames.Count - 1];
                var b = FrameAt(path, (span + 1f) / baseEnds);
                int remainingBaseEnds = baseEnds - span;
                // Left is already in the list, so only right ends are added; left halves recurse
                // first, which keeps F increasing.
                void AppendSpan(RoadFrame left, RoadFrame right, int depth)
                {
                    // The last baseEnds-span frames reserve every remaining first split without visiting that span.
                    if (frames.Count + remainingBaseEnds >= maxFrames || depth >= maxDepth)
                    {
                        frames.Add(right);
                        return;
                    }

                    var mid = FrameAt(path, (left.F + right.F) / 2f);
                    float turn = Mathf.Max(Angle(left, right), Mathf.Max(Angle(left, mid), Angle(mid, right)));
                    float chord = Vector3.Distance(mid.P, (left.P + right.P) / 2f);
                    // Catches base spans that still exceed the spacing, as when baseEnds was
                    // capped by maxFrames.
                    bool overLongStraight = length * (right.F - left.F) > maxStraightSpacing + 1e-6f;
                    if (!overLongStraight && turn <= maxTurnRadians && chord <= maxChordError) { frames.Add(right); return; }
                    AppendSpan(left, mid, depth + 1); AppendSpan(mid, right, depth + 1);
                }
                AppendSpan(a, b, 0);
            }
            return StabilizeNormals(frames);
        }

        /// <summary>
        /// The tangent is the plan-view chord from 1.5 m behind to 1.5 m ahead, one-sided at an
        /// open path's ends, and falls back to +x when that chord is zero. Tangent (1,0) gives
        /// normal (0,1).
        /// </summary>
        private static RoadFrame FrameAt(RoutePath path, float f)
        {
            float distance = f * path.Length;
            var point = path.PointAt(path.Closed ? distance : Mathf.Clamp(distance, 0f, path.Length));
            var forward = path.PointAt(path.Closed ? distance + TangentReachM : Mathf.Min(distance + TangentReachM, path.Length));
            var back = path.PointAt(path.Closed ? distance - TangentReachM : Mathf.Max(distance - TangentReachM, 0f));
            float tx = forward.x - back.x, tz = forward.z - back.z;
            float m = Mathf.Sqrt(tx * tx + tz * tz);
            if (m < 1e-8f) { tx = 1f; tz = 0f; m = 1f; }
            tx /= m; tz /= m;
            return new RoadFrame { F = f, P = point, Tx = tx, Tz = tz, Nx = -tz, Nz = tx };
        }
        /// <summary>
        /// Clamped because rounding can push the dot of two unit tangents past ±1, where Acos
        /// returns NaN.
        /// </summary>
        private static float Angle(RoadFrame a, RoadFrame b) => Mathf.Acos(Mathf.Clamp(a.Tx * b.Tx + a.Tz * b.Tz, -1f, 1f));

        /// <summary>
        /// Edits the given list in place and returns it; each frame is compared with its already
        /// corrected predecessor, so one flip carries on down the run.
        /// </summary>
        public static List<RoadFrame> StabilizeNormals(List<RoadFrame> frames)
        {
            // Flip a normal that reverses against its predecessor while the tangent does not.
            for (int i = 1; i < frames.Count; i++)
            {
                var previous = frames[i - 1];
                var frame = frames[i];
                if (frame.Tx * previous.Tx + frame.Tz * previous.Tz >= 0f &&
                    frame.Nx * previous.Nx + frame.Nz * previous.Nz < 0f)
                { frame.Nx = -frame.Nx; frame.Nz = -frame.Nz; frames[i] = frame; }
            }
            return frames;
        }

        /// <summary>
        /// The limit is bend radius times safety, the radius being both neighbour spans over their
        /// turn angle: 20 m with a 0.2 rad turn gives 100 m, so 85 m. End frames stand in for their
        /// missing neighbour.
        /// </summary>
        public static (float inner, float outer)[] InnerOffsetLimits(IReadOnlyList<RoadFrame> frames,
            float safety = InnerOffsetSafety)
        {
            int n = frames.Count;
            var raw = new (float inner, float outer)[n];
            for (int i = 0; i < n; i++)
            {
                var previous = frames[Math.Max(0, i - 1)];
                var current = frames[i];
                var next = frames[Math.Min(n - 1, i + 1)];
                float cross = previous.Tx * next.Tz - previous.Tz * next.Tx;
                float dot = previous.Tx * next.Tx + previous.Tz * next.Tz;
                float turn = Mathf.Abs(Mathf.Atan2(cross, dot));
                float span = Flat(current.P - previous.P) + Flat(next.P - current.P);
                float limit = turn > 1e-6f && span > 0f ? span / turn * safety : float.PositiveInfinity;
                // Positive cross means the road turns toward the normal, so the limit goes on the
                // positive-offset side; the other side stays infinite.
                raw[i] = (cross > 0f ? limit : float.PositiveInfinity, cross < 0f ? limit : float.PositiveInfinity);
            }
            var limits = new (float inner, float outer)[n];
            // Each final limit is the tightest of a frame's own and its two neighbours'.
            for (int i = 0; i < n; i++)
            {
                var previous = raw[Math.Max(0, i - 1)];
                var next = raw[Math.Min(n - 1, i + 1)];
                limits[i] = (Mathf.Min(raw[i].inner, Mathf.Min(previous.inner, next.inner)),
                    Mathf.Min(raw[i].outer, Mathf.Min(previous.outer, next.outer)));
            }
            return limits;
        }

        /// <summary>
        /// With limits (85, infinity), an offset of 100 becomes 85 while -100 stays -100.
        /// </summary>
        public static float ClampOffset((float inner, float outer)[] limits, int i, float offset)
            => offset > 0f ? Mathf.Min(offset, limits[i].inner) : offset < 0f ? -Mathf.Min(-offset, limits[i].outer) : offset;

        /// <summary>
        /// Flags a frame when an earlier kept frame at least 60 m away along the route sits within
        /// 0.75 m in height and 3.15 m in plan. Empty input or a non-positive length flags nothing.
        /// </summary>
        public static bool[] Duplicates(IReadOnlyList<RoadFrame> frames, float routeLength, float half = HalfWidth,
            float yTolerance = 0.75f, float minAlongMetres = 60f, float parallelDot = 0.7f)
        {
            int n = frames.Count;
            var result = new bool[n];
            if (n == 0 || routeLength <= 0f) return result;
            // The path counts as ending where it starts when its first and last points lie within
            // 1 cm in plan.
            bool seam = Flat(frames[n - 1].P - frames[0].P) < 0.01f;
            // One road-width creates only a 3 x 3 search regardless of route length, so this is linear in practice.
            float cell = Mathf.Max(2f, half);
            (int x, int z) Key(float x, float z) => (Mathf.FloorToInt(x / cell), Mathf.FloorToInt(z / cell));
            float lateralLimit = half * 0.7f;
            var buckets = new Dictionary<(int x, int z), List<int>>();
            for (int i = 0; i < n; i++)
            {
                var frame = frames[i];
                var (cx, cz) = Key(frame.P.x, frame.P.z);
                bool duplicate = false;
                for (int dx = -1; dx <= 1 && !duplicate; dx++)
                for (int dz = -1; dz <= 1 && !duplicate; dz++)
                {
                    if (!buckets.TryGetValue((cx + dx, cz + dz), out var nearby)) continue;
                    foreach (int j in nearby)
                    {
                        var other = frames[j];
                        // Separation is parametric arc length, taken round the seam of a path that ends where it starts.
                        float apart = Mathf.Abs(frame.F - other.F);
                        // On a seamed 1000 m route, fractions 0.1 and 0.9 are 0.2 apart, 200 m, so
                        // they are compared.
                        if ((seam ? Mathf.Min(apart, 1f - apart) : apart) * routeLength < minAlongMetres) continue;
                        if (Mathf.Abs(other.P.y - frame.P.y) > yTolerance) continue;
                        if (Flat(other.P - frame.P) > lateralLimit) continue;
                        // The absolute dot lets a stretch travelled in the opposite direction
                        // count as parallel too.
                        if (Mathf.Abs(other.Tx * frame.Tx + other.Tz * frame.Tz) < parallelDot) continue;
                        duplicate = true;
                        break;
                    }
                }
                result[i] = duplicate;
                // Only non-duplicates are filed for later frames to compare against.
                if (!duplicate)
                {
                    if (!buckets.TryGetValue((cx, cz), out var bucket)) buckets[(cx, cz)] = bucket = new List<int>();
                    bucket.Add(i);
                }
            }
            return result;
        }

        private static float Flat(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);
    }
}
