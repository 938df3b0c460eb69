using System.Collections.Generic;
using UnityEngine;

namespace Welrelor.Indoor.Game.World.Scenery
{
    /// <summary>
    /// The ground the map has already claimed - side roads, paths, rails, runways, rivers, walls -
    /// as lines with a half-width, so nothing later is built on them. Segments are filed in a grid
    /// of cells, so a lookup reads only the cells within its reach.
    /// </summary>
    public sealed class MappedSurfaces
    {
        private const float CellM = 32f;

        private readonly List<(Vector2 A, Vector2 B, float Half)> segments = new List<(Vector2, Vector2, float)>();
        private readonly Dictionary<(int, int), List<int>> cells = new Dictionary<(int, int), List<int>>();

        /// <summary>Claims the ground within <paramref name="halfWidth"/> of the line.</summary>
        public void AddLine(List<Vector2> line, float halfWidth)
        {
            if (line == null) return;
            for (int i = 0; i + 1 < line.Count; i++)
            {
                Vector2 a = line[i], b = line[i + 1];
                int index = segments.Count;
                segments.Add((a, b, halfWidth));
                // Filed in every cell its box, widened by the half-width, overlaps.
                for (int cx = Cell(Mathf.Min(a.x, b.x) - halfWidth); cx <= Cell(Mathf.Max(a.x, b.x) + halfWidth); cx++)
                    for (int cz = Cell(Mathf.Min(a.y, b.y) - halfWidth); cz <= Cell(Mathf.Max(a.y, b.y) + halfWidth); cz++)
                    {
                        if (!cells.TryGetValue((cx, cz), out var list)) cells[(cx, cz)] = list = new List<int>();
                        list.Add(index);
                    }
            }
        }

        /// <summary>Whether a claimed surface comes closer than <paramref name="margin"/> to the point.</summary>
        public bool Covers(float x, float z, float margin)
        {
            var p = new Vector2(x, z);
            for (int cx = Cell(x - margin); cx <= Cell(x + margin); cx++)
                for (int cz = Cell(z - margin); cz <= Cell(z + margin); cz++)
                {
                    if (!cells.TryGetValue((cx, cz), out var list)) continue;
                    foreach (int i in list)
                    {
                        var (a, b, half) = segments[i];
                        var ab = b - a;
                        float len2 = ab.sqrMagnitude;
                        float t = len2 > 0f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / len2) : 0f;
                        if ((a + ab * t - p).magnitude < half + margin) return true;
                    }
                }
            return false;
        }

        private static int Cell(float v) => Mathf.FloorToInt(v / CellM);
    }
}
