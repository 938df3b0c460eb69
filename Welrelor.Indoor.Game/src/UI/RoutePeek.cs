/*
 * Draws two small previews of a route from point lists given in fixed coordinate boxes: a map
 * outline with a dot at its first point, and a filled elevation profile with a label giving the
 * height range. Show parses both point strings, stores the range and asks both child elements to
 * repaint. DrawMap and DrawProfile then scale the stored lists into each element's current content
 * box. The map keeps its aspect ratio, and the profile is stretched on each axis.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace Welrelor.Indoor.Game.UI
{
    /// <summary>
    /// The route's two thumbnails: a small map of where the ride goes, and its
    /// elevation profile with the height range written over it.
    /// </summary>
    public sealed class RoutePeek : VisualElement
    {
        // The boxes the map and profile points are given in.
        const float MapW = 64, MapH = 46, ProfileW = 300, ProfileH = 46;
        static readonly Color Line = new Color32(123, 92, 255, 255);
        float minM, maxM;
        /// <summary>
        /// Show replaces these lists entirely. They start empty, so drawing before Show does
        /// nothing.
        /// </summary>
        List<Vector2> shape = new List<Vector2>(), height = new List<Vector2>();

        readonly VisualElement map = new VisualElement();
        readonly VisualElement profile = new VisualElement();
        readonly Label range;

        public RoutePeek()
        {
            AddToClassList("route-peek");
            map.AddToClassList("route-peek-map");
            profile.AddToClassList("route-peek-profile");
            map.generateVisualContent += DrawMap;
            profile.generateVisualContent += DrawProfile;
            range = new Label();
            range.AddToClassList("route-peek-range");
            range.pickingMode = PickingMode.Ignore;
            profile.Add(range);
            Add(map);
            Add(profile);
            pickingMode = PickingMode.Ignore;
        }

        /// <summary>Space-separated x,y pairs, as an SVG points attribute holds them.</summary>
        public static List<Vector2> Parse(string points)
        {
            var result = new List<Vector2>();
            if (string.IsNullOrEmpty(points)) return result;
            // Pairs are split on single spaces. For example, "0,0 10,5" gives two points. Empty
            // items from repeated spaces, and malformed or unparsable pairs, are dropped silently.
            foreach (string pair in points.Split(' '))
            {
                var xy = pair.Split(',');
                // The invariant culture keeps '.' as the decimal mark whatever the device's
                // locale.
                if (xy.Length == 2
                    && float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    && float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
                    result.Add(new Vector2(x, y));
            }
            return result;
        }

        public void Show(string mapPoints, string elevPoints, float elevMinM, float elevMaxM)
        {
            shape = Parse(mapPoints);
            height = Parse(elevPoints);
            minM = elevMinM;
            maxM = elevMaxM;
            // The label is blank unless the maximum is above the minimum. For example, 12.4 and
            // 87.6 give "12–88 m".
            range.text = maxM > minM ? $"{minM:0}–{maxM:0} m" : "";
            map.MarkDirtyRepaint();
            profile.MarkDirtyRepaint();
        }

        // Fitted to the box keeping its aspect ratio, and centred in it.
        static void Stroke(Painter2D p, List<Vector2> pts, Rect r, float w, float h, Color colour, float width)
        {
            if (pts.Count < 2) return;
            // The smaller ratio fits both axes, and the offset centres the rest. For example, a
            // 128 × 46 box for 64 × 46 gives scale 1 and a 32 px left offset.
            float scale = Mathf.Min(r.width / w, r.height / h);
            Vector2 offset = new Vector2((r.width - w * scale) / 2, (r.height - h * scale) / 2);
            p.strokeColor = colour;
            p.lineWidth = width;
            p.lineJoin = LineJoin.Round;
            p.lineCap = LineCap.Round;
            p.BeginPath();
            p.MoveTo(offset + pts[0] * scale);
            for (int i = 1; i < pts.Count; i++) p.LineTo(offset + pts[i] * scale);
            p.Stroke();
        }

        void DrawMap(MeshGenerationContext c)
        {
            var r = map.contentRect;
            if (r.width <= 0) return;
            Stroke(c.painter2D, shape, r, MapW, MapH, Line, 3f);
            // The start, as a dot.
            if (shape.Count > 1)
            {
                // The same scale and offset as Stroke are repeated so that the dot lands on the
                // line's first point.
                float scale = Mathf.Min(r.width / MapW, r.height / MapH);
                Vector2 o = new Vector2((r.width - MapW * scale) / 2, (r.height - MapH * scale) / 2);
                var p = c.painter2D;
                p.fillColor = Color.white;
                p.BeginPath();
                p.Arc(o + shape[0] * scale, 3.5f, 0, 360f);
                p.Fill();
            }
        }

        void DrawProfile(MeshGenerationContext c)
        {
            var r = profile.contentRect;
            if (r.width <= 0 || height.Count < 2) return;
            var p = c.painter2D;
            // Stretched to the box on each axis separately.
            float sx = r.width / ProfileW, sy = r.height / ProfileH;
            Vector2 At(Vector2 v) => new Vector2(v.x * sx, v.y * sy);
            // The fill uses the same colour as Line with alpha 70 of 255, so the area under the
            // curve is translucent.
            p.fillColor = new Color32(123, 92, 255, 70);
            p.BeginPath();
            // The fill polygon drops to the bottom edge under the first point, follows the
            // profile, and returns to the bottom under the last point before closing.
            p.MoveTo(new Vector2(At(height[0]).x, r.height));
            foreach (var v in height) p.LineTo(At(v));
            p.LineTo(new Vector2(At(height[height.Count - 1]).x, r.height));
            p.ClosePath();
            p.Fill();
            // The outline is drawn after the fill so it sits on top.
            p.strokeColor = Line;
            p.lineWidth = 2f;
            p.lineJoin = LineJoin.Round;
            p.BeginPath();
            p.MoveTo(At(height[0]));
            foreach (var v in height) p.LineTo(At(v));
            p.Stroke();
        }
    }
}
