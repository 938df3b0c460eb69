/*
 * Draws small line icons as UI Toolkit elements: the constructor looks up a named list of shapes
 * in a static table, fixes the element's size and registers Draw to run whenever the element's
 * mesh is regenerated. Draw scales the 24-unit glyph coordinates to the element's width and paints
 * each shape in turn with one colour, dimmed by that shape's opacity. Each shape becomes a circle,
 * a rounded rectangle or a path, and is then filled or stroked. Path strings are split by Tokens
 * and replayed by Trace, which handles the M, L, H, V, C, S and Z commands in both absolute and
 * relative form.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Welrelor.Indoor.Game.UI
{
    /// <summary>The hub's plain-language glyphs — Just Ride / your route / your
    /// workout / friends. One stroke style, one <see cref="Violet"/>.</summary>
    public sealed class LineIcon : VisualElement
    {
        public static readonly Color Violet = new Color32(0x9B, 0x83, 0xFF, 0xFF);

        /// <summary>One glyph: plain 24-unit coordinates, so the path data copies
        /// straight off a design spec.</summary>
        public sealed class Shape
        {
            /// <summary>
            /// Draw uses this only when both Circle and RoundRect are null; Circle is checked
            /// first, then RoundRect.
            /// </summary>
            public string Path;
            public Vector3? Circle; // (x, y, r)
            public Rect? RoundRect;
            /// <summary>
            /// Corner radius in grid units, read only for RoundRect shapes.
            /// </summary>
            public float Radius;
            public bool Fill;
            /// <summary>
            /// Multiplies the alpha of Colour, so .5 on an opaque colour draws at half alpha.
            /// </summary>
            public float Opacity = 1f;
        }

        /// <summary>
        /// Keys are the names passed to the constructor; order within each array is paint order, so
        /// later shapes draw over earlier ones.
        /// </summary>
        public static readonly Dictionary<string, Shape[]> Icons = new Dictionary<string, Shape[]>
        {
            // a road running to the horizon, its dashed centre line, and a dot over the right.
            ["just-ride"] = new[]
            {
                new Shape { Path = "M3.6 21.2L9.9 3.6" },
                new Shape { Path = "M20.4 21.2L14.1 3.6" },
                new Shape { Path = "M12 20.4v-2.8M12 14.6v-2.4M12 9.8v-1.7M12 6.2v-.8" },
                new Shape { Path = "M2.2 21.2h19.6", Opacity = .5f },
                new Shape { Circle = new Vector3(19.4f, 6f, 1.6f), Opacity = .55f },
            },

            // a globe with a route threaded across it.
            ["route"] = new[]
            {
                new Shape { Circle = new Vector3(12f, 12f, 9.4f) },
                new Shape { Path = "M2.8 12h18.4", Opacity = .35f },
                new Shape { Path = "M12 2.7c-3.2 2.7-3.2 15.9 0 18.6", Opacity = .35f },
                new Shape { Path = "M12 2.7c3.2 2.7 3.2 15.9 0 18.6", Opacity = .35f },
                new Shape { Path = "M6.4 17c2.1-.7 2.3-3.4 4.4-3.8 2.2-.4 2.7 1.7 4.7.9 1.9-.8 1.9-3.5 3.4-4.8" },
                new Shape { Circle = new Vector3(6.4f, 17f, 1.35f), Fill = true },
                new Shape { Circle = new Vector3(18.9f, 8.3f, 1.6f), Fill = true },
            },

            // bars on a baseline, and a dashed line ending in a dot.
            ["workout"] = new[]
            {
                new Shape { Path = "M2.5 21.2h19" },
                new Shape { RoundRect = new Rect(3.2f, 14.8f, 3.3f, 6.4f), Radius = 1.1f },
                new Shape { RoundRect = new Rect(8.3f, 7.4f, 3.3f, 13.8f), Radius = 1.1f },
                new Shape { RoundRect = new Rect(13.4f, 14.8f, 3.3f, 6.4f), Radius = 1.1f },
                new Shape { RoundRect = new Rect(18.5f, 4.4f, 3.3f, 16.8f), Radius = 1.1f },
                new Shape { Path = "M2.5 10.6h2.6M7.1 10.6h2.6M11.7 10.6h2.6M16.3 10.6h2.2", Opacity = .55f },
                new Shape { Circle = new Vector3(21.2f, 10.6f, .9f), Fill = true },
            },

            // two people, one larger.
            ["friends"] = new[]
            {
                new Shape { Circle = new Vector3(8f, 6.6f, 3f) },
                new Shape { Path = "M2.5 20c0-3.6 2.5-5.6 5.5-5.6s5.5 2 5.5 5.6" },
                new Shape { Circle = new Vector3(17.2f, 8.4f, 2.4f) },
                new Shape { Path = "M15 14.8c2.9-.6 6.5 1 6.5 5.2" },
            },
        };

        readonly Shape[] shapes;

        public Color Colour = Violet; // one hue, every glyph

        public LineIcon(string name, float size = 58f)
        {
            // An unknown name gives an empty array, so the element still takes up its size but
            // draws nothing.
            shapes = Icons.TryGetValue(name, out var glyph) ? glyph : new Shape[0];
            AddToClassList("line-icon");
            // Pointer events pass through the icon to whatever lies beneath it.
            pickingMode = PickingMode.Ignore;
            style.width = size;
            style.height = size;
            // Draw is not called here; UI Toolkit calls it when it rebuilds this element's content
            // mesh.
            generateVisualContent += Draw;
        }

        void Draw(MeshGenerationContext context)
        {
            // Only the width is read, so the glyph is scaled as a square; the default size of 58
            // gives k ≈ 2.42 and a stroke about 3.9 px wide.
            var size = contentRect.width;
            // Before layout the content rect can be zero wide, and there is nothing to draw yet.
            if (size <= 0f) return;

            var k = size / 24f; // the glyphs are written on a 24-unit grid
            var p = context.painter2D;
            p.lineWidth = 1.6f * k;
            p.lineCap = LineCap.Round;
            p.lineJoin = LineJoin.Round;

            foreach (var shape in shapes)
            {
                // Colour is copied for each shape, so one shape's opacity never carries over to
                // the next.
                var colour = Colour;
                colour.a *= shape.Opacity;
                p.strokeColor = colour;
                p.fillColor = colour;
                p.BeginPath();

                if (shape.Circle is Vector3 circle)
                    p.Arc(new Vector2(circle.x, circle.y) * k, circle.z * k, Angle.Degrees(0), Angle.Degrees(360));
                else if (shape.RoundRect is Rect r)
                    RoundRect(p, new Rect(r.x * k, r.y * k, r.width * k, r.height * k), shape.Radius * k);
                else
                    Trace(p, shape.Path, k);

                // Both colours are set above because only this flag decides whether the path is
                // filled or stroked.
                if (shape.Fill) p.Fill();
                else p.Stroke();
            }
        }

        /// <summary>
        /// Starts just past the top-left corner; each ArcTo runs along an edge and rounds the next
        /// corner toward the one after it, ending back at the top-left corner.
        /// </summary>
        static void RoundRect(Painter2D p, Rect r, float radius)
        {
            p.MoveTo(new Vector2(r.xMin + radius, r.yMin));
            p.ArcTo(new Vector2(r.xMax, r.yMin), new Vector2(r.xMax, r.yMax), radius);
            p.ArcTo(new Vector2(r.xMax, r.yMax), new Vector2(r.xMin, r.yMax), radius);
            p.ArcTo(new Vector2(r.xMin, r.yMax), new Vector2(r.xMin, r.yMin), radius);
            p.ArcTo(new Vector2(r.xMin, r.yMin), new Vector2(r.xMax, r.yMin), radius);
            p.ClosePath();
        }

        /// <summary>
        /// The pen position is tracked in grid units so relative offsets add correctly, and k is
        /// applied only when points go to the painter.
        /// </summary>
        public static void Trace(Painter2D p, string data, float k)
        {
            var tokens = Tokens(data);
            var i = 0;
            // Starting at 'M' makes a path that begins with a bare number act as a move.
            var command = 'M';
            var at = Vector2.zero;

            // The invariant culture makes '.' the decimal separator whatever the device's locale;
            // each call consumes one token.
            float Num() => float.Parse(tokens[i++], System.Globalization.CultureInfo.InvariantCulture);
            Vector2 Pt(bool rel)
            {
                var v = new Vector2(Num(), Num());
                return rel ? at + v : v;
            }

            var start = Vector2.zero;
            var prevCp = Vector2.zero;
            var prevWasCubic = false;
            while (i < tokens.Count)
            {
                // A number where a letter could stand repeats the last command, as in "v-2.8 -1"
                // drawing two vertical steps.
                if (char.IsLetter(tokens[i][0])) command = tokens[i++][0];
                var rel = char.IsLower(command);
                switch (char.ToUpperInvariant(command))
                {
                    case 'M':
                        at = start = Pt(rel);
                        p.MoveTo(at * k);
                        command = rel ? 'l' : 'L'; // later pairs draw, like real SVG
                        prevWasCubic = false;
                        break;
                    case 'L':
                        at = Pt(rel);
                        p.LineTo(at * k);
                        prevWasCubic = false;
                        break;
                    case 'H':
                        var x = Num();
                        at = new Vector2(rel ? at.x + x : x, at.y);
                        p.LineTo(at * k);
                        prevWasCubic = false;
                        break;
                    case 'V':
                        var y = Num();
                        at = new Vector2(at.x, rel ? at.y + y : y);
                        p.LineTo(at * k);
                        prevWasCubic = false;
                        break;
                    case 'C':
                        var c1 = Pt(rel);
                        var c2 = Pt(rel);
                        var end = Pt(rel);
                        p.BezierCurveTo(c1 * k, c2 * k, end * k);
                        // c2 is kept in absolute units, because Pt has already added the pen
                        // position for relative input.
                        prevCp = c2;
                        at = end;
                        prevWasCubic = true;
                        break;
                    case 'S': // reflect the previous cubic's control point
                        // Tracing "M2.5 20c0-3.6 2.5-5.6 5.5-5.6s5.5 2 5.5 5.6": the curve ends at
                        // (8,14.4) with c2 at (5,14.4), so the reflected first control point is
                        // (11,14.4).
                        var refl = prevWasCubic ? at * 2f - prevCp : at;
                        var s2 = Pt(rel);
                        var e2 = Pt(rel);
                        p.BezierCurveTo(refl * k, s2 * k, e2 * k);
                        prevCp = s2;
                        at = e2;
                        prevWasCubic = true;
                        break;
                    case 'Z':
                        p.ClosePath();
                        // Moving the pen back to the subpath start keeps later relative commands
                        // anchored where SVG puts them.
                        at = start;
                        prevWasCubic = false;
                        break;
                    default:
                        i++;
                        break;
                }
            }
        }

        /// <summary>Split path data into command letters and numbers ("30.5-2v10").
        /// A second decimal point or a leading sign starts a new number.</summary>
        public static List<string> Tokens(string data)
        {
            // "M12 2.7c-3.2 2.7" yields M, 12, 2.7, c, -3.2, 2.7, and "1.5.5" yields 1.5 and .5.
            var tokens = new List<string>();
            var buf = new System.Text.StringBuilder();
            void Flush()
            {
                if (buf.Length > 0)
                {
                    tokens.Add(buf.ToString());
                    buf.Clear();
                }
            }
            foreach (var ch in data)
            {
                // Each letter becomes its own token and also ends any number in progress.
                if (char.IsLetter(ch)) { Flush(); tokens.Add(ch.ToString()); }
                else if (ch == '-') { Flush(); buf.Append(ch); }
                else if (ch == '.')
                {
                    if (buf.ToString().Contains(".")) Flush();
                    buf.Append(ch);
                }
                else if (char.IsDigit(ch)) buf.Append(ch);
                else Flush();
            }
            // The path string can end in a number, which is still in the buffer at this point.
            Flush();
            return tokens;
        }
    }

}
