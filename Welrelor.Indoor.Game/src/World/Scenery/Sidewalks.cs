/*
 * Finds the stretches of a route that pass through urban polygons and builds raised kerbs and
 * pavements along both sides of them. Runs samples the path every 3 m and groups consecutive urban
 * samples, each with a horizontal normal, into runs, flagging the ends that meet non-urban ground.
 * Build takes one run with its flags and eases the lift down to zero at the flagged ends.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Welrelor.Indoor.Game.Route;

namespace Welrelor.Indoor.Game.World.Scenery
{
    public static class Sidewalks
    {
        public const float SampleM = 3f;

        public const float KerbOverlapM = 0.06f;
        public const float WidthM = 2.8f;
        public const float KerbBandM = 0.30f;
        public const float EndTaperM = 2.4f;
        public const float LiftM = 0.17f;

        public static readonly Color32 KerbColour = new Color32(128, 126, 119, 255);
        public static readonly Color32 WalkColour = new Color32(185, 183, 173, 255);

        private static readonly HashSet<string> Urban = new HashSet<string>
        { "residential", "commercial", "retail", "industrial" };

        public static bool IsUrban(string kind) => kind != null && Urban.Contains(kind);

        public struct Sample
        {
            public Vector3 P;
            public Vector2 N;
        }

        /// <summary>
        /// A run's start is tapered only if a non-urban sample came before it, and its end only if
        /// a non-urban sample ended it. A run that begins at fromM or is still open at toM keeps
        /// full height there. Runs under two samples are dropped, and there are no runs at all
        /// without urban rings or a path.
        /// </summary>
        public static List<(List<Sample> Samples, bool TaperStart, bool TaperEnd)> Runs(
            RoutePath path, float fromM, float toM, List<List<Vector2>> urban)
        {
            var runs = new List<(List<Sample>, bool, bool)>();
            if (urban == null || urban.Count == 0 || path == null) return runs;

            var run = new List<Sample>();
            var startReal = false;

            void Flush(bool endReal)
            {
                if (run.Count >= 2) runs.Add((run, startReal, endReal));
                // Replacing the list instead of clearing it leaves the run already stored in runs
                // intact.
                run = new List<Sample>();
            }

            var seenOutside = false;
            // The 0.001 m slack stops float drift in d from skipping toM itself.
            for (var d = fromM; d <= toM + 0.001f; d += SampleM)
            {
                var p = path.PointAt(d);
                var isUrban = false;
                foreach (var ring in urban) if (Polygons.Contains(ring, p.x, p.z)) { isUrban = true; break; }

                if (isUrban)
                {
                    var heading = path.HeadingAt(d);
                    var across = new Vector2(heading.z, -heading.x);
                    var normal = across.normalized;
                    if (run.Count == 0) startReal = seenOutside;
                    run.Add(new Sample { P = p, N = normal });
                }
                else
                {
                    seenOutside = true;
                    Flush(endReal: true);
                }
            }
            Flush(endReal: false);
            return runs;
        }

        public static void Build(List<Sample> run, bool taperStart, bool taperEnd, MeshAccumulator mesh)
        {
            if (run == null || run.Count < 2) return;

            // Offsets from the centreline: the kerb face at 4.44 m, the kerb band top out to 4.74
            // m, and the walk out to 7.24 m.
            var kerbFace = 4.44f;
            var bandOuter = kerbFace + Mathf.Min(KerbBandM, WidthM);
            var walkOuter = kerbFace + WidthM;

            var cum = new float[run.Count];
            for (var i = 1; i < run.Count; i++)
                cum[i] = cum[i - 1] + Vector2.Distance(
                    new Vector2(run[i].P.x, run[i].P.z), new Vector2(run[i - 1].P.x, run[i - 1].P.z));
            var total = cum[run.Count - 1];
            // Tapers reach 2.4 m, or half the run on short runs, so the two ends never overlap.
            var reach = Mathf.Min(EndTaperM, total / 2f);
            float Ease(float t) { t = Mathf.Clamp01(t); return t * t * (3f - 2f * t); }
            // Smoothstep from zero at a tapered end up to LiftM. Example: a 3 m run tapered at its
            // start has a reach of 1.5 m, so a sample 0.75 m in gets 0.17 × 0.5 = 0.085 m.
            float LiftAt(int i)
            {
                if (!taperStart && !taperEnd || reach <= 0f) return LiftM;
                var a = taperStart ? Ease(cum[i] / reach) : 1f;
                var b = taperEnd ? Ease((total - cum[i]) / reach) : 1f;
                return LiftM * Mathf.Min(a, b);
            }

            // side mirrors every offset across the path along the sample normal.
            foreach (float side in new[] { 1f, -1f })
            {
                Vector3 Point(int i, float offset, float up)
                {
                    var s = run[i];
                    return new Vector3(s.P.x + s.N.x * side * offset, s.P.y + up, s.P.z + s.N.y * side * offset);
                }

                for (var i = 0; i < run.Count - 1; i++)
                {
                    var lift = LiftAt(i);
                    var liftB = LiftAt(i + 1);

                    var outerLo = Point(i, kerbFace, 0f);
                    var outerLoB = Point(i + 1, kerbFace, 0f);
                    var outerHi = Point(i, kerbFace, lift);
                    var outerHiB = Point(i + 1, kerbFace, liftB);
                    var bandHi = Point(i, bandOuter, lift);
                    var bandHiB = Point(i + 1, bandOuter, liftB);
                    var innerHi = Point(i, walkOuter, lift);
                    var innerHiB = Point(i + 1, walkOuter, liftB);

                    // The kerb face is emitted with both windings, so it shows from either side.
                    mesh.Quad(KerbColour, outerLo, outerHi, outerHiB, outerLoB);
                    mesh.Quad(KerbColour, outerLo, outerLoB, outerHiB, outerHi);

                    // The top strips go through Up so both sides face upward despite the mirrored
                    // vertex order.
                    Up(mesh, KerbColour, outerHi, bandHi, bandHiB, outerHiB);
                    Up(mesh, WalkColour, bandHi, innerHi, innerHiB, bandHiB);
                }
            }
        }

        private static void Up(MeshAccumulator mesh, Color32 colour, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            if (Vector3.Cross(b - a, c - a).y >= 0f) mesh.Quad(colour, a, b, c, d);
            else mesh.Quad(colour, a, d, c, b);
        }
    }
}
