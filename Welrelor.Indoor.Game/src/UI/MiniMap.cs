/*
 * Draws a rider-centred, top-down trace of a route that turns with the rider, over an optional map
 * image placed at the same scale. SetRoute stores and thins the route. SetPosition, SetHeading and
 * the zoom buttons change the view, and each calls Redraw when the view actually changes; Redraw
 * repaints the trace and re-places the image. Draw and PlaceBackdrop use one mapping: pixels per
 * metre is the shorter box side less padding, divided by ViewM, centred on the rider and turned by
 * the eased heading. SetBackdrop copies an image's pixels into a texture that is kept until the
 * element leaves its panel.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Welrelor.Indoor.Game.UI
{
    /// <summary>
    /// A small top-down map of the route around the rider. It turns so the riding
    /// direction is always up. The trail is coloured by grade and can sit over a map image.
    /// </summary>
    public sealed class MiniMap : VisualElement
    {
        /// <summary>
        /// SetRoute thins longer routes to about this many evenly spaced points, which bounds the
        /// work Draw does on each repaint.
        /// </summary>
        const int MaxPoints = 1500;
        /// <summary>
        /// Pixels kept clear on each side of the shorter box edge. Both the trace and the image
        /// include it in their scale, so ViewM metres span the box minus 16 px.
        /// </summary>
        const float PadPx = 8;

        /// <summary>How much ground the map shows across, in metres.</summary>
        public const float DefaultViewM = 1400;

        /// <summary>The closest zoom.</summary>
        public const float MinViewM = 400;

        /// <summary>The farthest zoom.</summary>
        public const float MaxViewM = 2550;

        /// <summary>One zoom step, in or out.</summary>
        public const float ZoomStep = 1.35f;

        /// <summary>
        /// Route points in map axes: x is world x, y is world z (the ground), and z is world
        /// height, as SetRoute reorders them. Draw reads z only to work out grades.
        /// </summary>
        readonly List<Vector3> points = new List<Vector3>();
        /// <summary>
        /// Rider position in the same ground axes as the points; the trace and the image are both
        /// drawn relative to it.
        /// </summary>
        Vector2 you;
        public float ViewM { get; private set; } = DefaultViewM;

        readonly VisualElement backdrop = new VisualElement { pickingMode = PickingMode.Ignore };
        readonly VisualElement lines = new VisualElement { pickingMode = PickingMode.Ignore };

        /// <summary>
        /// Owned here: SetBackdrop creates or replaces it, and it is destroyed when the element
        /// leaves its panel.
        /// </summary>
        Texture2D backdropTexture;
        /// <summary>
        /// The last image given; PlaceBackdrop needs its origin, size and Scale on every layout or
        /// view change.
        /// </summary>
        MiniBackdrop.Image backdropImage;

        public MiniMap()
        {
            AddToClassList("minimap");
            style.backgroundColor = MiniBackdrop.CountryColour;

            // A map image of the area, added before the trace so the trace draws over it.
            backdrop.style.position = Position.Absolute;
            Add(backdrop);

            lines.style.position = Position.Absolute;
            lines.style.left = 0; lines.style.top = 0; lines.style.right = 0; lines.style.bottom = 0;
            lines.generateVisualContent += Draw;
            Add(lines);

            // A layout change alters the box size, and so the scale, so the image must be placed
            // again even if the rider has not moved.
            RegisterCallback<GeometryChangedEvent>(_ => PlaceBackdrop());
            RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                if (backdropTexture != null) Object.Destroy(backdropTexture);
                backdropTexture = null;
            });

            var zoom = new VisualElement();
            zoom.AddToClassList("minizoom");
            zoom.Add(ZoomButton("\u2212", "Zoom out", ZoomOut));
            zoom.Add(ZoomButton("+", "Zoom in", ZoomIn));
            // The zoom buttons are added last so they sit above both the image and the trace.
            Add(zoom);
        }

        static Button ZoomButton(string text, string tip, System.Action click)
        {
            var button = Ui.Action(text, click, "minizoom-btn");
            button.tooltip = tip;
            return button;
        }

        public void ZoomIn() { ViewM = ZoomedIn(ViewM); Redraw(); }

        public void ZoomOut() { ViewM = ZoomedOut(ViewM, FullViewM()); Redraw(); }

        /// <summary>
        /// One step in divides by 1.35 and rounds, never below 400 m. For example, 1400 becomes
        /// round(1037.04) = 1037.
        /// </summary>
        public static float ZoomedIn(float view) => Mathf.Max(MinViewM, Mathf.Round(view / ZoomStep));

        /// <summary>One step out, no further than the view that frames the whole route.</summary>
        public static float ZoomedOut(float view, float full) => Mathf.Min(full, Mathf.Round(view * ZoomStep));

        /// <summary>Far enough out to frame all of it, with a little road around it.</summary>
        public float FullViewM()
        {
            // The reach is the largest single-axis ground distance from the rider to any route
            // point.
            float reach = 0;
            foreach (var point in points)
            {
                reach = Mathf.Max(reach, Mathf.Abs(point.x - you.x), Mathf.Abs(point.y - you.y));
            }
            // Double the reach plus 120 m, at least 2000 and at most 2550. For example, a reach of
            // 500 m gives 1120, raised to 2000; a reach of 1100 m gives 2320.
            return Mathf.Min(MaxViewM, Mathf.Max(2000, Mathf.Ceil(reach * 2 + 120)));
        }

        public void SetRoute(IEnumerable<Vector3> samples)
        {
            points.Clear();
            // The y and z values are swapped so that the ground lies in x, y and height in z.
            foreach (var sample in samples) points.Add(new Vector3(sample.x, sample.z, sample.y));
            if (points.Count > MaxPoints)
            {
                // For example, 3000 samples give every = 2, so indices 0, 2, 4 and so on are kept.
                float every = points.Count / (float)MaxPoints;
                var thinned = new List<Vector3>();
                for (float i = 0; i < points.Count; i += every) thinned.Add(points[(int)i]);
                points.Clear(); points.AddRange(thinned);
            }
            // A new route always starts at the default zoom.
            ViewM = DefaultViewM;
            Redraw();
        }

        public void SetPosition(Vector3 world)
        {
            var next = new Vector2(world.x, world.z);
            // 0.0004 is 0.02 squared, so moves of less than 2 cm are ignored and cause no repaint.
            if ((next - you).sqrMagnitude < 0.0004f) return;
            you = next;
            Redraw();
        }

        void Redraw()
        {
            lines.MarkDirtyRepaint();
            PlaceBackdrop();
        }

        // The heading the map is turned by, eased towards the riding direction.
        float heading, targetHeading;
        bool headingSet;

        public void SetHeading(Vector3 forward, float dt)
        {
            if (new Vector2(forward.x, forward.z).sqrMagnitude < 0.000001f) return;
            // Atan2(x, z) gives 0 along +z and grows towards +x, which is the same angle Screen
            // turns by.
            targetHeading = Mathf.Atan2(forward.x, forward.z);
            // The first heading snaps into place instead of easing from zero.
            if (!headingSet)
            {
                heading = targetHeading;
                headingSet = true;
                Redraw();
                return;
            }
            float delta = Mathf.DeltaAngle(heading * Mathf.Rad2Deg, targetHeading * Mathf.Rad2Deg);
            // Within 0.02 degrees the heading is left alone, so a steady ride stops asking for
            // repaints.
            if (Mathf.Abs(delta) < 0.02f) return;
            // The heading eases exponentially with a 0.15 s time constant. At dt = 1/60 it covers
            // about 10.5% of the remaining gap per frame, and DeltaAngle keeps the turn on the
            // short way round.
            heading += delta * Mathf.Deg2Rad * (1 - Mathf.Exp(-dt / 0.15f));
            Redraw();
        }

        /// <summary>World metres to map pixels, with the heading already turned out.</summary>
        Vector2 Screen(float dx, float dy, float scale)
        {
            float cos = Mathf.Cos(heading), sin = Mathf.Sin(heading);
            // A point straight along the heading, (sin h, cos h), comes out as screenX 0 and
            // screenUp 1, so the riding direction points up.
            float screenX = dx * cos - dy * sin, screenUp = dx * sin + dy * cos;
            // Up is negated because UI y grows downwards.
            return new Vector2(screenX * scale, -screenUp * scale);
        }

        public void SetBackdrop(MiniBackdrop.Image image)
        {
            if (image == null) return;
            // The texture is reused when the size matches and rebuilt only when the image size
            // changes.
            if (backdropTexture == null || backdropTexture.width != image.W || backdropTexture.height != image.H)
            {
                if (backdropTexture != null) Object.Destroy(backdropTexture);
                backdropTexture = new Texture2D(image.W, image.H, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                    name = "Mini-map backdrop",
                };
            }
            backdropTexture.SetPixels32(image.Pixels);
            backdropTexture.Apply(false);
            backdropImage = image;
            backdrop.style.backgroundImage = new StyleBackground(backdropTexture);
            PlaceBackdrop();
        }

        /// <summary>
        /// Placed and scaled exactly as the trace is, so the route drawn over it is
        /// drawn over the world: you in the middle, and the image turned about your
        /// dot by the heading.
        /// </summary>
        void PlaceBackdrop()
        {
            var image = backdropImage;
            var box = contentRect;
            if (image == null || float.IsNaN(box.width) || box.width <= 0) return;
            // For example, a 200 px box at ViewM 1400 gives (200 − 16) / 1400 ≈ 0.131 px per
            // metre.
            float scale = (Mathf.Min(box.width, box.height) - 2 * PadPx) / ViewM;
            // The image's pixel size divided by its Scale gives its extent in world metres.
            float width = image.W / image.Scale, height = image.H / image.Scale;
            float left = box.width / 2 + (image.MinX - you.x) * scale;
            // The image's top edge is its far z edge, MinZ plus height, because screen y runs
            // downwards.
            float top = box.height / 2 - (image.MinZ + height - you.y) * scale;
            backdrop.style.left = left;
            backdrop.style.top = top;
            backdrop.style.width = width * scale;
            backdrop.style.height = height * scale;
            // The transform origin is the box centre expressed in the image's own coordinates, so
            // it turns about the rider dot and not its own corner.
            backdrop.style.transformOrigin = new TransformOrigin(box.width / 2 - left, box.height / 2 - top, 0);
            // The image turns by the same heading Screen applies to the trace, in degrees.
            backdrop.style.rotate = new StyleRotate(new Rotate(new Angle(-heading * Mathf.Rad2Deg)));
        }

        /// <summary>The trail's colour for a given uphill grade.</summary>
        public static Color GradeColour(float grade)
        {
            float uphill = Mathf.Max(0, grade);
            // Uphill grade picks a packed 0xRRGGBB value in steps; flat and downhill grades clamp
            // to 0 and share the lowest step. For example, a grade of 0.05 falls in the 0.035
            // step.
            int rgb =
                uphill >= 0.12f ? 14698559 :
                uphill >= 0.09f ? 15690300 :
                uphill >= 0.06f ? 15573308 :
                uphill >= 0.035f ? 14930256 :
                uphill >= 0.015f ? 9424725 : 10134450;
            // The packed value is split into its red, green and blue bytes, fully opaque.
            return new Color32((byte)((rgb >> 16) & 0xff), (byte)((rgb >> 8) & 0xff), (byte)(rgb & 0xff), 255);
        }

        void Draw(MeshGenerationContext context)
        {
            // At least two points are needed to make one segment.
            if (points.Count < 2) return;
            var box = lines.contentRect;
            float scale = (Mathf.Min(box.width, box.height) - 2 * PadPx) / ViewM;
            Vector2 center = box.size / 2;
            Vector2 Px(Vector3 p) => center + Screen(p.x - you.x, p.y - you.y, scale);
            // A 40 px margin lets segments that cross the box edge still be drawn.
            bool Inside(Vector2 a) => a.x > -40 && a.y > -40 && a.x < box.width + 40 && a.y < box.height + 40;

            var painter = context.painter2D;
            painter.lineJoin = LineJoin.Round;
            painter.lineCap = LineCap.Round;
            painter.lineWidth = 3.4f;
            bool open = false;
            Color colour = default;
            for (int i = 1; i < points.Count; i++)
            {
                var from = points[i - 1]; var to = points[i];
                Vector2 a = Px(from), b = Px(to);
                // When both ends are off the box, the segment is skipped and any open path is
                // stroked, so the next visible segment does not join across the gap.
                if (!Inside(a) && !Inside(b))
                {
                    if (open) { painter.Stroke(); open = false; }
                    continue;
                }
                // Grade is rise over horizontal run, with the run floored at 0.01 m. For example,
                // 3 m up over 50 m gives 0.06.
                float grade = (to.z - from.z) / Mathf.Max(0.01f, new Vector2(to.x - from.x, to.y - from.y).magnitude);
                var tone = GradeColour(grade);
                // A new path starts at the segment's start whenever the colour changes, so the
                // line stays continuous while changing colour.
                if (!open || tone != colour)
                {
                    if (open) painter.Stroke();
                    painter.strokeColor = colour = tone;
                    painter.BeginPath(); painter.MoveTo(a); open = true;
                }
                painter.LineTo(b);
            }
            if (open) painter.Stroke();

            // A white arrow at the centre marks the rider. Its tip points up, which is the riding
            // direction once the map has turned.
            painter.fillColor = Color.white;
            painter.strokeColor = Ring;
            painter.lineWidth = 2.2f;
            painter.lineJoin = LineJoin.Round;
            painter.BeginPath();
            painter.MoveTo(center + new Vector2(0, -8));
            painter.LineTo(center + new Vector2(6, 6));
            painter.LineTo(center + new Vector2(0, 3));
            painter.LineTo(center + new Vector2(-6, 6));
            painter.ClosePath();
            painter.Fill();
            painter.Stroke();
        }

        static readonly Color Ring = new Color32(123, 92, 255, 255);
    }
}
