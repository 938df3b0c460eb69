/*
 * Cliffs - rock slabs along a break line in the terrain: The line is resampled into
 * segments, and each segment clear of the road gets one slab, set a little to one side
 * of the line and standing from just above the ground down into it.
 */

using System.Collections.Generic;
using UnityEngine;

namespace Welrelor.Indoor.Game.World.Scenery
{
    public static class Cliffs
    {
        public const float SegmentM = 5f;
        public const float FaceHeightM = 9f;

        // Thin enough to read as rock face, not a house
        public const float FaceThickM = 1.2f;

        // The number of slabs placed
        public static int Slabs;


        // A slab per segment, along the segment and set off to one side of it
        public static void Build(List<Vector2> line, Buildings.Context ctx, MeshAccumulator mesh)
        {
            // A line needs two points to give a direction, so a shorter one places nothing.
            if ((line == null) || (line.Count < 2))
            {
                return;
            };
            var nodes = Shore.Resample(line, SegmentM);
            for (var i = 0; i + 1 < nodes.Count; i++)
            {
                var a = nodes[i];
                var b = nodes[i + 1];
                var mid = (a + b) / 2f;
                // The road keep-out is 6 m, checked at the segment midpoint only.
                if ((!ctx.Ground.Contains(mid.x, mid.y)) || ctx.Road.Within(mid.x, mid.y, 6f))
                {
                    continue;
                };
                var axis = b - a;
                var len = axis.magnitude;
                if (len < 0.5f)
                {
                    continue;
                };
                axis /= len;
                var nrm = new Vector2(axis.y, -axis.x);
                // One roll drives the offset, height, top, thickness, length, and colour, so a
                // slab's proportions are tied together.
                var r = Buildings.Random(mid.x, -mid.y)();

                // The slab's centre, set off the line along its normal
                var centre = mid + (nrm * (0.6f + (r * 0.4f)));

                // The top stands a little above the ground at the segment's middle, the rest sinks into it
                var baseY = ctx.Ground.HeightAt(mid.x, mid.y);
                // The height is 7.2 to 10.8 m, and the top stands 0.4 to 0.9 m above the ground,
                // so most of the slab is buried.
                var h = FaceHeightM * (0.8f + (r * 0.4f));
                var topY = baseY + 0.4f + (r * 0.5f);
                var along = new Vector3(axis.x, 0f, axis.y);
                // The length is extended by 0.3 m so that neighbouring slabs overlap without gaps
                // at the joints.
                Solid.Box(mesh, Rock[(int)(r * 3f) % 3], new Vector3(centre.x, topY - (h / 2f), centre.y), along, FaceThickM * (0.9f + (r * 0.5f)), h, len + 0.3f, new Vector3(nrm.x, 0f, nrm.y));
                Slabs++;
            };
        }


        // The rock colours
        private static readonly UnityEngine.Color32[] Rock = new UnityEngine.Color32[]
        {
            new UnityEngine.Color32(143, 136, 128, 255),
            new UnityEngine.Color32(134, 127, 119, 255),
            new UnityEngine.Color32(152, 145, 136, 255)
        };
    }
}
