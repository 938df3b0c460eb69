using System.Collections.Generic;
using UnityEngine;

namespace Welrelor.Indoor.Game.World.Scenery
{
    /// <summary>
    /// Airfields - what OSM aeroway=* becomes in the studio. Three cuts:
    /// a runway is an asphalt strip with painted bars along it (a taxiway
    /// is the strip alone), drawn as a ribbon at the surface; the piste is
    /// a grass strip; aeroway=platform is a raised concrete slab with a
    /// post-and-beam canopy every so many metres.
    /// </summary>
    public static class Airfields
    {
        /// <summary>used when OSM gives no width</summary>
        public const float RunwayWidthM = 30f;
        /// <summary>taxiways too</summary>
        public const float TaxiwayWidthM = 12f;
        /// <summary>half the width of a grass piste</summary>
        public const float PisteHalfW = 11f;
        /// <summary>half the width of a platform slab</summary>
        public const float PlatformHalfW = 1.7f;
        public const float PlatformH = 0.55f;
        /// <summary>distance between canopies along a platform</summary>
        public const float CanopyEveryM = 26f;

        /// <summary>
        /// Packs a 0xRRGGBB value into an opaque colour: 0x8d8d90 gives (141, 141, 144, 255); any
        /// bits above the low 24 are dropped.
        /// </summary>
        static Color32 Hex(uint c) => new Color32((byte)(c >> 16), (byte)(c >> 8), (byte)c, 255);
        static readonly Color32 Asphalt = Hex(0x8d8d90);
        static readonly Color32 Paint = Hex(0xe9e7dd);
        static readonly Color32 PisteGrass = Hex(0xd9ecc4);
        static readonly Color32 Slab = Hex(0xb8b4aa);
        static readonly Color32 Steel = Hex(0x5d646c);

        /// <summary>
        /// A width of zero or less counts as untagged, so taxiways fall back to 12 m and every
        /// other kind to 30 m.
        /// </summary>
        public static float Width(MapAeroway a) => a.Width > 0 ? a.Width
            : (a.Kind == "taxiway" ? TaxiwayWidthM : RunwayWidthM);

        /// <summary>runway or taxiway surface with painted bars</summary>
        public static void Runway(List<Vector2> line, MapAeroway a,
                                  Buildings.Context ctx, ColouredMesh mesh)
        {
            if (line == null || line.Count < 2) return;
            float half = Width(a) / 2;
            // The asphalt sits 5 cm up, under the paint at 8 cm, so the bars are drawn on top
            // rather than fighting the surface.
            Ways.Ribbon(line, half, 0.05f, Asphalt, ctx, mesh);
            // Taxiways get the strip alone and no bars.
            if (a.Kind == "taxiway") return;

            // Bars along the centreline, the line resampled every 7 m and
            // every other gap painted
            var along = Shore.Resample(line, 7f);
            // Stepping by two paints the 7 m pieces 0-1, 2-3 and so on, leaving 1-2 bare: about 7
            // m painted, 7 m gap; a last odd point gets no bar.
            for (int i = 0; i + 1 < along.Count; i += 2)
            {
                var bar = new List<Vector2> { along[i], along[i + 1] };
                Ways.Ribbon(bar, 0.25f, 0.08f, Paint, ctx, mesh);
            }
        }

        public static void Piste(List<Vector2> line, Buildings.Context ctx, ColouredMesh mesh)
        {
            if (line == null || line.Count < 2) return;
            // At 4.5 cm the grass sits just under a runway's 5 cm, so a runway drawn over it stays
            // on top.
            Ways.Ribbon(line, PisteHalfW, 0.045f, PisteGrass, ctx, mesh);
        }

        /// <summary>
        /// A slab along the platform line, raised PlatformH above the
        /// ground, with a post-and-beam canopy every CanopyEveryM.
        /// </summary>
        public static void Platform(List<Vector2> line, Buildings.Context ctx, MeshAccumulator mesh)
        {
            if (line == null || line.Count < 2) return;
            var along = Shore.Resample(line, 6f);
            // Starting the counter at the full spacing puts a canopy on the first piece actually
            // placed, even if earlier pieces were skipped.
            float sinceCanopy = CanopyEveryM; // the first placed piece gets one
            for (int i = 0; i + 1 < along.Count; i++)
            {
                Vector2 p = along[i], q = along[i + 1];
                Vector2 mid = (p + q) / 2;
                if (!ctx.Ground.Contains(mid.x, mid.y) || ctx.Road.Within(mid.x, mid.y, 6.2f))
                    continue; // off the ground or too close to the road
                float y = ctx.Ground.HeightAt(mid.x, mid.y);
                var dir = new Vector3(q.x - p.x, 0, q.y - p.y);
                float len = dir.magnitude;
                // Pieces shorter than 20 cm are dropped and add nothing towards the next canopy.
                if (len < 0.2f) continue;
                // The 0.75 m slab is centred 10 cm below half the platform height, so it runs from
                // 0.475 m below the ground up to 0.275 m above it; its length gets 10 cm extra so
                // neighbouring pieces overlap at bends.
                Solid.Box(mesh, Slab, new Vector3(mid.x, y + PlatformH / 2 - 0.1f, mid.y),
                          dir, PlatformHalfW * 2, 0.75f, len + 0.1f);
                // Only placed pieces count, so gaps by the road or off the ground push the next
                // canopy further along.
                sinceCanopy += len;
                if (sinceCanopy >= CanopyEveryM)
                {
                    sinceCanopy = 0;
                    var across = Vector3.Cross(Vector3.up, dir).normalized;
                    // A 2.6 m post centred 1.3 m up stands on the platform top; "across" fixes its
                    // facing because a vertical long axis has no direction of its own.
                    Solid.Box(mesh, Steel, new Vector3(mid.x, y + PlatformH + 1.3f, mid.y), Vector3.up,
                              0.18f, 0.18f, 2.6f, across);
                    // The roof is 3.2 m wide and 4.5 m long along the line, centred level with the
                    // post top.
                    Solid.Box(mesh, Steel, new Vector3(mid.x, y + PlatformH + 2.6f, mid.y), dir,
                              3.2f, 0.12f, 4.5f);
                }
            }
        }
    }
}
