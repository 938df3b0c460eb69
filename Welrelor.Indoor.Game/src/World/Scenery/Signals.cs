/*
 * Places a traffic light or sign at the road edge nearest a given point. When the crossing tag
 * asks for one, it also paints zebra stripes across the road there. The caller's zebras list
 * carries earlier crossings between calls, so two are never painted within 6 m of each other.
 * Placed and Zebras count what was built.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Welrelor.Indoor.Game.World.Scenery
{
    public static class Signals
    {
        public const float NearRouteM = 30f;

        public const float StripeLenM = 2.6f;

        public const float StripeW = 0.55f;

        public static int Placed, Zebras;

        private static readonly Color32 Pole = new Color32(138, 138, 146, 255);
        private static readonly Color32 Housing = new Color32(42, 44, 47, 255);
        private static readonly Color32 Red = new Color32(200, 43, 43, 255);
        private static readonly Color32 Amber = new Color32(224, 155, 37, 255);
        private static readonly Color32 Green = new Color32(47, 160, 82, 255);
        private static readonly Color32 White = new Color32(233, 231, 221, 255);

        public static void Place(Vector2 at, string kind, string crossing, Buildings.Context ctx,
            MeshAccumulator mesh, List<Vector2> zebras)
        {
            // Nothing at all is built when no road lies within 30 m.
            var found = ctx.Road.NearestPoint(at.x, at.y, NearRouteM);
            if (found == null) return;

            var (p, tangent) = found.Value;
            var roadTop = ctx.Road.Nearest(p.x, p.y, 5f).surfaceY;
            // across is the tangent turned a right angle; the post stands 5.7 m along it, and
            // signs face along the reversed tangent.
            var across = new Vector2(tangent.y, -tangent.x);
            var verge = p + across * 5.7f;

            var forward = new Vector3(-tangent.x, 0f, -tangent.y);
            var pavement = new Vector3(verge.x, ctx.Ground.HeightAt(verge.x, verge.y), verge.y);
            var outward = new Vector3(across.x, 0f, across.y);
            var head = pavement + Vector3.up * 3.6f;

            switch (kind)
            {
                case "traffic_signals":
                    Solid.Box(mesh, Pole, pavement + Vector3.up * 1.6f, Vector3.up, 0.14f, 0.14f, 3.2f, outward);
                    Solid.Box(mesh, Housing, head, Vector3.up, 0.38f, 0.30f, 1.05f, outward);
                    // Three lamps stacked 0.32 m apart, each pushed 0.16 m in front of the
                    // housing.
                    foreach (var (dy, c) in new[] { (0.32f, Red), (0f, Amber), (-0.32f, Green) })
                        Solid.Box(mesh, c, head + Vector3.up * dy + forward * 0.16f,
                            Vector3.up, 0.22f, 0.04f, 0.22f, outward);
                    Placed++;
                    break;

                case "stop":
                    Solid.Box(mesh, Pole, pavement + Vector3.up * 1.1f, Vector3.up, 0.10f, 0.10f, 2.2f, outward);
                    // Starting an octagon at 22.5° puts a flat edge at the top and the bottom.
                    Plate(mesh, pavement + Vector3.up * 2.25f + forward * 0.06f, forward, outward, 8, 0.38f, Red,
                        startDeg: 22.5f);
                    Placed++;
                    break;

                case "give_way":
                    Solid.Box(mesh, Pole, pavement + Vector3.up * 1.1f, Vector3.up, 0.10f, 0.10f, 2.2f, outward);
                    var face = pavement + Vector3.up * 2.2f + forward * 0.06f;
                    // Starting a triangle at -90° puts one corner straight down. The smaller white
                    // triangle sits 1 cm further forward, in front of the red one.
                    Plate(mesh, face, forward, outward, 3, 0.48f, Red, startDeg: -90f);
                    Plate(mesh, face + forward * 0.01f, forward, outward, 3, 0.32f, White, startDeg: -90f);
                    Placed++;
                    break;
            }

            // An unlisted kind places no sign, but a crossing is still considered.
            if (string.IsNullOrEmpty(crossing) || crossing == "unmarked" || crossing == "no") return;
            // Squared distance against 36 m² avoids a square root.
            if (zebras.Exists(z => (z - p).sqrMagnitude < 6f * 6f)) return;
            zebras.Add(p);

            var band = roadTop + 0.07f;
            var driveD = new Vector3(tangent.x, 0f, tangent.y);
            // Stripes sit at -3.7, -2.7, up to 3.3 m across the road, eight in all, 0.07 m above
            // the road surface.
            for (var s = -3.7f; s <= 3.7f; s += 1f)
                Solid.Box(mesh, White, new Vector3(p.x + across.x * s, band, p.y + across.y * s),
                    driveD, StripeW, 0.03f, StripeLenM, outward);
            Zebras++;
        }

        /// <summary>An N-sided disc perpendicular to its normal, as a fan of planar triangles.</summary>
        private static void Plate(MeshAccumulator mesh, Vector3 centre, Vector3 normal, Vector3 across,
            int sides, float radius, Color32 colour, float startDeg)
        {
            // Each fan triangle is emitted with both windings, so the plate shows from front and
            // back; the disc lies in the plane of across and world up.
            for (var i = 0; i < sides; i++)
            {
                var a0 = (startDeg + i * 360f / sides) * Mathf.Deg2Rad;
                var a1 = (startDeg + (i + 1) * 360f / sides) * Mathf.Deg2Rad;
                var p0 = centre + (across * Mathf.Cos(a0) + Vector3.up * Mathf.Sin(a0)) * radius;
                var p1 = centre + (across * Mathf.Cos(a1) + Vector3.up * Mathf.Sin(a1)) * radius;
                mesh.Triangle(colour, centre, p0, p1);
                mesh.Triangle(colour, centre, p1, p0);
            }
        }
    }
}
