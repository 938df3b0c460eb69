using System;
using System.Collections.Generic;
using UnityEngine;

namespace Welrelor.Indoor.Game.UI
{
    /// <summary>
    /// The 2D map behind the route. Geometry arrives as simplified rings (land use,
    /// water, buildings) and lines (roads, bridges); <see cref="Rasterise"/> draws
    /// them into one texture — land in its own colour over a near-black country,
    /// water blue, roads as pale lines — with scanline polygon fill, no GPU.
    /// </summary>
    public sealed class MiniBackdrop
    {
        public const int MaxPx = 1600;
        /// <summary>
        /// A list stops growing once it holds more than the cap, so it can reach one past it
        /// (4,001).
        /// </summary>
        public const int ShapeCap = 4_000;    // per list of land, water or roads
        public const int BuildingCap = 40_000;
        public const int ReliefCellPx = 3;    // cell size of the sea and relief grids, in pixels
        /// <summary>
        /// Nothing reads this; the scale is set by MaxPx and a 0.4 px/m ceiling
        /// in Rasterise.
        /// </summary>
        public const float MinMPerPx = 2.5f;
        public const float MarginM = 900f;
        public const float ReliefGain = 5.5f; // slope → the shading's strength
        const float LandTint = 0.09f;         // opacity of the land-use colour
        const float WaterWash = 0.42f;        // opacity of water
        const float SeaWash = 0.38f;          // opacity of the sea, under everything else
        const float SimplifyM = 5f;           // Ramer–Douglas–Peucker tolerance
        const int SubRows = 4;                // vertical supersample for fill coverage
        static readonly Color32 Country = Hex(0x20301F);
        static readonly Color32 Water = Hex(0x2F6F9E);
        static readonly Color32 Road = new Color32(0xE8, 0xE2, 0xD2, 0x80);
        static readonly Color32 Bridge = new Color32(0xFF, 0xFA, 0xEE, 0xE6);
        static readonly Color32 Building = new Color32(0xD6, 0xD0, 0xC4, 0xD7);

        readonly List<(List<Vector2> ring, Color32 colour)> land = new();
        readonly List<List<Vector2>> water = new();
        readonly List<List<Vector2>> roads = new();
        readonly List<List<Vector2>> bridges = new();
        readonly List<List<Vector2>> buildings = new();

        public static Color CountryColour => Country;
        /// <summary>
        /// Cleared by Rasterise and set by every accepted Add or Touch, so a caller can redraw only
        /// after changes.
        /// </summary>
        public bool Dirty { get; private set; }
        public void Touch() => Dirty = true;

        public int Shapes => land.Count + water.Count + roads.Count + bridges.Count + buildings.Count;

        // The sea and relief grids are cached; they are rebuilt only when the image
        // size or region (or, for the sea, its version) changes.
        bool[] seaMask;           // per ReliefCellPx cell
        float[] seaGrid;          // the mask as floats, for bilinear sampling
        int seaW, seaH, seaMaskVersion = -1;
        (float, float, float) seaRegion;    // the image's MinX, MinZ and Scale the mask is for

        float[] relief;           // signed slope per ReliefCellPx cell
        int reliefW, reliefH;
        (float, float, float) reliefRegion; // the image's MinX, MinZ and Scale the grid is for

        public void AddLand(List<Vector2> ring, uint colour)
        {
            // Rings with fewer than three points enclose no area and are dropped silently.
            if (ring == null || ring.Count < 3 || land.Count > ShapeCap) return;
            land.Add((Simplify(ring, SimplifyM, true), Hex(colour)));
            Dirty = true;
        }

        public void AddWater(List<Vector2> ring)
        {
            if (ring == null || ring.Count < 3 || water.Count > ShapeCap) return;
            water.Add(Simplify(ring, SimplifyM, true));
            Dirty = true;
        }

        public void AddRoad(List<Vector2> line, bool bridge = false)
        {
            var into = bridge ? bridges : roads;
            if (line == null || line.Count < 2 || into.Count > ShapeCap) return;
            // Roads use a tighter 3 m tolerance than the 5 m used for areas.
            into.Add(Simplify(line, 3f, false));
            Dirty = true;
        }

        /// <summary>A building footprint, as a top-down map draws it.</summary>
        public void AddBuilding(List<Vector2> ring)
        {
            if (ring == null || ring.Count < 3 || buildings.Count > BuildingCap) return;
            // small outlines keep their points, larger ones are simplified to 1.5 m.
            buildings.Add(ring.Count > 40 ? Simplify(ring, 1.5f, true) : new List<Vector2>(ring));
            Dirty = true;
        }

        public static List<Vector2> Simplify(List<Vector2> pts, float tolM, bool closed)
        {
            // Three or fewer points are copied as they are; there is nothing to drop.
            if (pts.Count <= 3) return new List<Vector2>(pts);

            var keep = new bool[pts.Count];
            var tol2 = tolM * tolM;

            void Run(int i0, int i1)
            {
                keep[i0] = keep[i1] = true;
                var stack = new Stack<(int, int)>();
                stack.Push((i0, i1));
                while (stack.Count > 0)
                {
                    var (a, b) = stack.Pop();
                    // A span with no interior points has nothing to test.
                    if (b - a < 2) continue;
                    var d = pts[a];
                    var e = pts[b] - d;
                    // Floor stops a division by zero when both ends coincide, as with a ring's
                    // closing point.
                    var len2 = Mathf.Max(1e-9f, e.sqrMagnitude);
                    var worst = -1f;
                    var at = -1;
                    for (var i = a + 1; i < b; i++)
                    {
                        // Distance is to the segment, not the infinite line, so points past an end
                        // are measured to that end.
                        var t = Mathf.Clamp01(Vector2.Dot(pts[i] - d, e) / len2);
                        var off = (d + e * t - pts[i]).sqrMagnitude;
                        if (off > worst) { worst = off; at = i; }
                    }
                    // at > 0 skips the first point, which is always kept anyway.
                    if (worst > tol2 && at > 0)
                    {
                        keep[at] = true;
                        stack.Push((a, at));
                        stack.Push((at, b));
                    }
                }
            }

            if (closed)
            {
                // a closed ring gets anchored on its first point and the one farthest from it
                var a = 0;
                var b = 0;
                var best = -1f;
                for (var i = 1; i < pts.Count; i++)
                {
                    var d = (pts[i] - pts[a]).sqrMagnitude;
                    if (d > best) { best = d; b = i; }
                }
                Run(a, b);
                // The second half runs to the last point, so a repeated closing point is kept as
                // given.
                Run(b, pts.Count - 1);
                keep[0] = true;
            }
            else Run(0, pts.Count - 1);

            var outPts = new List<Vector2>();
            for (var i = 0; i < pts.Count; i++)
                if (keep[i]) outPts.Add(pts[i]);
            // If simplifying leaves too few points to draw, the input is returned uncut.
            return outPts.Count < (closed ? 3 : 2) ? new List<Vector2>(pts) : outPts;
        }

        public sealed class Image
        {
            public Color32[] Pixels;
            public int W, H;
            public float MinX, MinZ;   // world bounds (margin applied)
            public float Scale;        // output pixels per metre
        }

        /// <summary>Draws the backdrop over the bounds plus a margin: the country,
        /// the sea (when given), land use, water, hill shading from <paramref name="height"/>
        /// (when given), buildings, then roads and bridges on top.</summary>
        public Image Rasterise(Vector2 min, Vector2 max,
            Func<float, float, float?> height, Func<float, float, bool> sea = null,
            int seaVersion = 0)
        {
            // Cleared first, so a shape added while drawing marks the backdrop dirty again.
            Dirty = false;
            min -= Vector2.one * MarginM;
            max += Vector2.one * MarginM;
            var w = Mathf.Max(1f, max.x - min.x);
            var h = Mathf.Max(1f, max.y - min.y);
            // Example: a 10 km by 2 km box plus margins is 11.8 km wide, so s = 1600 / 11800 ≈
            // 0.136 px/m; short spans cap at 0.4 px/m.
            var s = Mathf.Min(new[] { MaxPx / w, MaxPx / h, 0.4f });
            // At least 2 px per side so the image is never empty.
            var pw = Mathf.Max(2, Mathf.RoundToInt(w * s));
            var ph = Mathf.Max(2, Mathf.RoundToInt(h * s));
            var img = new Image { Pixels = new Color32[pw * ph], W = pw, H = ph, MinX = min.x, MinZ = min.y, Scale = s };

            // The order below is the paint order: each layer blends over the one before, so
            // changing it changes the map.
            for (var i = 0; i < img.Pixels.Length; i++) img.Pixels[i] = Country;
            if (sea != null) Sea(img, sea, seaVersion);

            foreach (var (ring, colour) in land)
                Fill(img, ring, colour, LandTint);

            foreach (var ring in water)
                Fill(img, ring, Water, WaterWash);

            // Shading goes over land and water but under buildings and roads, so those stay
            // unshaded.
            if (height != null) Relief(img, height);

            foreach (var ring in buildings)
                Fill(img, ring, Building, Building.a / 255f);

            // roads: pale lines, drawn on top so a route reads across water and land.
            var lineWidth = Mathf.Max(1f, s * 6f);
            foreach (var line in roads)
                for (var i = 1; i < line.Count; i++)
                    Stroke(img, line[i - 1], line[i], lineWidth, Road);
            foreach (var line in bridges)
                for (var i = 1; i < line.Count; i++)
                    Stroke(img, line[i - 1], line[i], lineWidth * 1.5f, Bridge);

            return img;
        }

        /// <summary>Continuous coverage per pixel, four sub-rows — no GPU needed, and
        /// edges come out anti-aliased instead of stair-stepping.</summary>
        static void Fill(Image img, List<Vector2> ring, Color32 colour, float opacity)
        {
            var n = ring.Count;
            var px = new Vector2[n];
            var minY = float.MaxValue;
            var maxY = float.MinValue;
            var minX = float.MaxValue;
            var maxX = float.MinValue;
            for (var i = 0; i < n; i++)
            {
                px[i] = new Vector2((ring[i].x - img.MinX) * img.Scale,
                                    (ring[i].y - img.MinZ) * img.Scale);
                minY = Mathf.Min(minY, px[i].y);
                maxY = Mathf.Max(maxY, px[i].y);
                minX = Mathf.Min(minX, px[i].x);
                maxX = Mathf.Max(maxX, px[i].x);
            }

            var y0 = Mathf.Max(0, Mathf.FloorToInt(minY));
            // Clipped to the image; a ring wholly outside returns at the check below.
            var y1 = Mathf.Min(img.H - 1, Mathf.CeilToInt(maxY));
            var x0 = Mathf.Max(0, Mathf.FloorToInt(minX));
            var x1 = Mathf.Min(img.W - 1, Mathf.CeilToInt(maxX));
            if (y1 < y0 || x1 < x0) return;
            var rowWidth = x1 - x0 + 1;
            var acc = new float[rowWidth];
            var xs = new List<float>();
            var step = 1f / SubRows;

            for (var y = y0; y <= y1; y++)
            {
                Array.Clear(acc, 0, rowWidth);
                var any = false;
                for (var sub = 0; sub < SubRows; sub++)
                {
                    // Each row is sampled at four sub-row centres, y + 0.125, 0.375, 0.625, 0.875.
                    var scanY = y + (sub + 0.5f) * step;
                    xs.Clear();
                    for (int i = 0, j = n - 1; i < n; j = i++)
                    {
                        var pa = px[i];
                        var pb = px[j];
                        // Half-open test, so a vertex lying on the scanline is counted once and
                        // horizontal edges never divide by zero.
                        if ((pa.y > scanY) != (pb.y > scanY))
                            xs.Add(pa.x + (scanY - pa.y) / (pb.y - pa.y) * (pb.x - pa.x));
                    }
                    if (xs.Count < 2) continue;
                    xs.Sort();
                    // Crossings paired in sorted order give even–odd filling: holes and
                    // self-overlaps come out empty.
                    for (var i = 0; i + 1 < xs.Count; i += 2)
                    {
                        var a = Mathf.Max(x0, xs[i]);
                        var b = Mathf.Min(x1 + 1, xs[i + 1]);
                        if (b <= a) continue;
                        any = true;
                        var pa0 = Mathf.FloorToInt(a);
                        // The small epsilon keeps a span ending exactly on a pixel edge from
                        // spilling into the next pixel.
                        var pb = Mathf.Min(x1, Mathf.FloorToInt(b - 1e-4f));
                        // Example: a span from 3.2 to 3.7 in one pixel adds 0.5 × 0.25 = 0.125
                        // coverage.
                        if (pa0 == pb) acc[pa0 - x0] += (b - a) * step;
                        else
                        {
                            acc[pa0 - x0] += (pa0 + 1 - a) * step;
                            for (var px0 = pa0 + 1; px0 < pb; px0++) acc[px0 - x0] += step;
                            acc[pb - x0] += (b - pb) * step;
                        }
                    }
                }
                if (!any) continue;

                for (var x = 0; x < rowWidth; x++)
                {
                    var cov = acc[x];
                    // Near-zero coverage is skipped to avoid writing faint noise across the row.
                    if (cov <= 0.002f) continue;
                    Blend(ref img.Pixels[y * img.W + x0 + x],
                        new Color32(colour.r, colour.g, colour.b, (byte)(Mathf.Clamp01(cov) * opacity * 255f)));
                }
            }
        }

        /// <summary>The sea, laid under everything else: sampled once per
        /// ReliefCellPx cell, then washed over the pixels with bilinear coverage.</summary>
        void Sea(Image img, Func<float, float, bool> sea, int version)
        {
            var cw = (img.W + ReliefCellPx - 1) / ReliefCellPx;
            var ch = (img.H + ReliefCellPx - 1) / ReliefCellPx;
            // The sea callback is only queried again when the image size or region or the
            // caller's version changes; a new shape for the same region needs a new version.
            if (seaMask == null || seaW != img.W || seaH != img.H || seaMaskVersion != version
                || seaRegion != (img.MinX, img.MinZ, img.Scale))
            {
                seaW = img.W;
                seaH = img.H;
                seaRegion = (img.MinX, img.MinZ, img.Scale);
                seaMaskVersion = version;
                seaMask = new bool[cw * ch];
                // Metres per cell: three pixels divided by pixels per metre.
                var step = ReliefCellPx / img.Scale;
                for (var y = 0; y < ch; y++)
                    for (var x = 0; x < cw; x++)
                        seaMask[y * cw + x] = sea(img.MinX + (x + 0.5f) * step,
                                                  img.MinZ + (y + 0.5f) * step);
                seaGrid = new float[seaMask.Length];
                for (var i = 0; i < seaMask.Length; i++) seaGrid[i] = seaMask[i] ? 1f : 0f;
            }

            for (var y = 0; y < img.H; y++)
                for (var x = 0; x < img.W; x++)
                {
                    var cov = Bilinear(seaGrid, cw, ch, x, y);
                    if (cov > 0f)
                        Blend(ref img.Pixels[y * img.W + x],
                            new Color32(Water.r, Water.g, Water.b,
                                        (byte)(Mathf.Clamp01(cov) * SeaWash * 255f)));
                }
        }

        /// <summary>Hill shading: elevation finite-differenced to a signed slope per
        /// cell, then pale where it is positive and dark where it is negative.</summary>
        void Relief(Image img, Func<float, float, float?> height)
        {
            // Unlike the sea, this cache has no version; new height data for the same image size
            // and region is never sampled again.
            if (relief == null || reliefW != img.W || reliefH != img.H || reliefRegion != (img.MinX, img.MinZ, img.Scale))
            {
                reliefW = img.W;
                reliefH = img.H;
                reliefRegion = (img.MinX, img.MinZ, img.Scale);
                var cw = (img.W + ReliefCellPx - 1) / ReliefCellPx;
                var ch = (img.H + ReliefCellPx - 1) / ReliefCellPx;
                relief = new float[cw * ch];
                var step = ReliefCellPx / img.Scale;
                for (var y = 0; y < ch; y++)
                    for (var x = 0; x < cw; x++)
                    {
                        var wx = img.MinX + (x + 0.5f) * step;
                        var wz = img.MinZ + (y + 0.5f) * step;
                        var here = height(wx, wz);
                        // Cells with no height, or a missing neighbour, keep 0 and get no shading.
                        if (here == null) continue;
                        var east = height(wx + step, wz);
                        // North is taken at lower z, matching image rows growing with z.
                        var north = height(wx, wz - step);
                        if (east == null || north == null) continue;
                        // Sum of two one-sided differences in metres per metre; with gain 5.5, a
                        // combined drop of 0.18 saturates at 1.
                        var slope = (here.Value - east.Value + (here.Value - north.Value)) / step;
                        relief[y * cw + x] = Mathf.Clamp(slope * ReliefGain, -1f, 1f);
                    }
            }

            var cw2 = (img.W + ReliefCellPx - 1) / ReliefCellPx;
            var ch2 = (img.H + ReliefCellPx - 1) / ReliefCellPx;
            for (var y = 0; y < img.H; y++)
                for (var x = 0; x < img.W; x++)
                {
                    float r = Bilinear(relief, cw2, ch2, x, y);
                    // Light at most 30 % white, dark at most 36 % black; the small dead band
                    // leaves flat ground untouched.
                    if (r > 0.004f)
                        Blend(ref img.Pixels[y * img.W + x],
                            new Color32(255, 255, 255, (byte)(Mathf.Min(1f, r) * 0.30f * 255f)));
                    else if (r < -0.004f)
                        Blend(ref img.Pixels[y * img.W + x],
                            new Color32(0, 0, 0, (byte)(Mathf.Min(1f, -r) * 0.36f * 255f)));
                }
        }

        static float Bilinear(float[] cell, int cw, int ch, int x, int y)
        {
            // Cell centres sit at half-cell offsets, so u and v are shifted to interpolate between
            // centres; edges clamp to the border cells.
            var u = (x + 0.5f) / ReliefCellPx - 0.5f;
            var v = (y + 0.5f) / ReliefCellPx - 0.5f;
            var x0 = Mathf.Clamp(Mathf.FloorToInt(u), 0, cw - 1);
            var y0 = Mathf.Clamp(Mathf.FloorToInt(v), 0, ch - 1);
            var x1 = Mathf.Min(cw - 1, x0 + 1);
            var y1 = Mathf.Min(ch - 1, y0 + 1);
            var fx = Mathf.Clamp01(u - x0);
            var fy = Mathf.Clamp01(v - y0);
            var a = cell[y0 * cw + x0] + (cell[y0 * cw + x1] - cell[y0 * cw + x0]) * fx;
            var b = cell[y1 * cw + x0] + (cell[y1 * cw + x1] - cell[y1 * cw + x0]) * fx;
            return Mathf.Lerp(a, b, fy);
        }

        /// <summary>An anti-aliased line: each pixel's coverage comes from its distance
        /// to the segment, so the ends come out round.</summary>
        static void Stroke(Image img, Vector2 a, Vector2 b, float width, Color32 colour)
        {
            var pa = new Vector2((a.x - img.MinX) * img.Scale, (a.y - img.MinZ) * img.Scale);
            var pb = new Vector2((b.x - img.MinX) * img.Scale, (b.y - img.MinZ) * img.Scale);
            var half = width / 2f;
            var x0 = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(pa.x, pb.x) - half));
            var x1 = Mathf.Min(img.W - 1, Mathf.CeilToInt(Mathf.Max(pa.x, pb.x) + half));
            var y0 = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(pa.y, pb.y) - half));
            var y1 = Mathf.Min(img.H - 1, Mathf.CeilToInt(Mathf.Max(pa.y, pb.y) + half));
            var d = pb - pa;
            var len2 = Mathf.Max(1e-6f, d.sqrMagnitude);

            for (var y = y0; y <= y1; y++)
                for (var x = x0; x <= x1; x++)
                {
                    var fx = new Vector2(x + 0.5f, y + 0.5f);
                    var along = Mathf.Clamp01(Vector2.Dot(fx - pa, d) / len2);
                    var off = (pa + d * along - fx).magnitude;
                    // Past half the width plus half a pixel, coverage is zero.
                    if (off >= half + 0.5f) continue;
                    // Coverage falls linearly over one pixel at the edge, giving a one-pixel
                    // anti-aliased rim.
                    var cov = Mathf.Clamp01(half + 0.5f - off);
                    ref var px = ref img.Pixels[y * img.W + x];
                    Blend(ref px, cov >= 1f ? colour
                        : new Color32(colour.r, colour.g, colour.b, (byte)(colour.a * cov)));
                }
        }

        static void Blend(ref Color32 under, Color32 over)
        {
            // The result is always opaque: only the source alpha weighs the mix.
            var t = over.a / 255f;
            under = new Color32((byte)(under.r + (over.r - under.r) * t),
                                (byte)(under.g + (over.g - under.g) * t),
                                (byte)(under.b + (over.b - under.b) * t), 255);
        }

        /// <summary>
        /// Takes 0xRRGGBB; any top byte is dropped and alpha is always 255.
        /// </summary>
        static Color32 Hex(uint c) => new((byte)(c >> 16), (byte)(c >> 8), (byte)c, 255);
    }
}
