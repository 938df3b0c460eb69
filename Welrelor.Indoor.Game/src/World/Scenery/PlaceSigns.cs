// Place-name signs: the map's place names set off the road where you can
// read them — a post with a lettered board toward oncoming drivers, off the
// road line.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Welrelor.Indoor.Game.World.Scenery
{
    public static class PlaceSigns
    {
        /// How close a labelled node may lie to the route and still get a sign,
        /// by tier — bigger places are signed from further away.
        static readonly Dictionary<string, float> Reach = new Dictionary<string, float>
        {
            ["city"] = 1400f, ["town"] = 1000f, ["village"] = 450f, ["suburb"] = 350f, ["hamlet"] = 260f
        };

        static readonly Color32 Post = new Color32(138, 138, 146, 255);
        static readonly Color32 Plate = new Color32(18, 22, 38, 255);

        public const float VergeGapM = 5.5f;
        /// Sign spacing: a sign within this of an already-placed one stands
        /// down, so one name doesn't put up two posts.
        public const float MinGapM = 500f;

        /// Cap height of the sign lettering, in metres.
        public const float TextHeightM = 1.1f;

        /// The SignText shader for the lettering; null ⇒ looked up by name,
        /// failing that the font's own material.
        public static Shader TextShader;

        /// One lettering material per font, the glyph atlas shared.
        static readonly Dictionary<Font, Material> lettering = new Dictionary<Font, Material>();

        /// <summary>
        /// Materials are cached per font; a destroyed cached material is rebuilt on the next call.
        /// </summary>
        static Material Lettering(Font font)
        {
            if (lettering.TryGetValue(font, out var m) && m != null) return m;
            var shader = TextShader != null ? TextShader : Shader.Find("Welrelor/SignText");
            // Without the shader the font's own material is shared and left unchanged, so no name
            // or texture is set on it.
            m = shader != null ? new Material(shader) : font.material;
            if (shader != null) { m.name = "Sign lettering"; m.mainTexture = font.material.mainTexture; }
            return lettering[font] = m;
        }

        public static GameObject Build(MapProp place, Buildings.Context ctx, Font font, Transform parent,
            List<Vector2> signs, MeshAccumulator mesh)
        {
            if (place?.Centre == null || place.Centre.Length < 2 || string.IsNullOrWhiteSpace(place.Name)
                || font == null) return null;
            var node = ctx.Project(place.Centre[0], place.Centre[1]);
            // Place kinds missing from Reach, including null, get a 400 m reach.
            float reach = place.Kind != null && Reach.TryGetValue(place.Kind, out var r) ? r : 400f;
            var hit = ctx.Road.NearestPoint(node.x, node.y, reach);
            if (hit == null) return null;
            var (onRoad, along) = hit.Value;
            // The right-hand perpendicular of the road direction; the sign is pushed 10 m to that
            // side.
            var normal = new Vector2(along.y, -along.x);
            var spot = onRoad + normal * 10f;   // off the road line
            // Spacing is checked against the spot, not the node, so two names on one road stretch
            // share the 500 m exclusion.
            if (signs.Exists(s => (s - spot).sqrMagnitude < MinGapM * MinGapM)) return null;
            // Recording the spot before building means later places in this pass see it.
            signs.Add(spot);
            return Sign(spot, along, place.Name.Trim(), ctx, font, parent, mesh);
        }

        /// A mountain pass's sign: its name (when it has one) and height, set
        /// beside the road near the pass.
        public static GameObject Pass(MapProp pass, Buildings.Context ctx, Font font, Transform parent, MeshAccumulator mesh)
        {
            if (pass?.Centre == null || pass.Centre.Length < 2 || font == null) return null;
            // Label is "name · height", or either part alone; a height of zero or below is left
            // out.
            string label = string.Join(" · ", new[] { pass.Name?.Trim(),
                pass.Ele > 0 ? string.Format("{0} m", Mathf.RoundToInt(pass.Ele)) : null }
                .Where(t => !string.IsNullOrEmpty(t)));
            // A pass with neither name nor height gets no sign.
            if (label.Length == 0) return null;
            var at = ctx.Project(pass.Centre[0], pass.Centre[1]);
            if (!ctx.Ground.Contains(at.x, at.y)) return null;   // mapped off the chunk
            Vector2 spot, along;
            // Only roads within 60 m anchor the sign; beyond that it stands at the pass itself,
            // facing along +z.
            var hit = ctx.Road.NearestPoint(at.x, at.y, 60f);
            if (hit != null)
            {
                var (onRoad, a) = hit.Value;
                along = a;
                var normal = new Vector2(a.y, -a.x);
                // Verge side: the side the pass lies on when it's near the line.
                float side = Vector2.Dot(at - onRoad, normal) >= 0 ? 1f : -1f;
                // A pass within 6.5 m of the line is pushed out to 6.1 m on its own side, so the
                // post stays off the carriageway.
                spot = (at - onRoad).magnitude < 6.5f ? onRoad + normal * side * 6.1f : at;
            }
            else (spot, along) = (at, Vector2.up);
            return Sign(spot, along, label, ctx, font, parent, mesh);
        }

        /// A signposted verge placement: the board normal to the route (drivers
        /// read it along the carriageway), lettered on both faces, raised on its post.
        static GameObject Sign(Vector2 spot, Vector2 along, string label, Buildings.Context ctx,
            Font font, Transform parent, MeshAccumulator mesh)
        {
            var normal = new Vector2(along.y, -along.x);
            float ground = ctx.Ground.HeightAt(spot.x, spot.y);
            var world = new Vector3(spot.x, ground, spot.y);
            var acrossRoad = new Vector3(normal.x, 0f, normal.y);
            var go = new GameObject("Sign " + label);
            go.transform.SetParent(parent, false);
            // The board centre sits at 2.9 m, above the 2.4 m post.
            go.transform.position = world + Vector3.up * 2.9f;
            go.transform.rotation = Quaternion.LookRotation(new Vector3(along.x, 0f, along.y));
            foreach (bool back in new[] { false, true })   // both faces
            {
                var t = new GameObject("Name");
                t.transform.SetParent(go.transform, false);
                // The two faces sit 7 cm either side of centre, outside the 10 cm board so neither
                // is hidden in it.
                t.transform.localPosition = new Vector3(0f, 0f, back ? .07f : -.07f);
                t.transform.localRotation = back ? Quaternion.Euler(0f, 180f, 0f) : Quaternion.identity;
                var tm = t.AddComponent<TextMesh>();
                tm.text = label; tm.font = font;
                tm.fontSize = 64;
                // Line height = fontSize × characterSize / 10: 1.1 m.
                tm.characterSize = 0.171875f;
                tm.anchor = TextAnchor.MiddleCenter;
                tm.alignment = TextAlignment.Center;
                tm.color = Color.white;
                // One lettering material per font.
                t.GetComponent<MeshRenderer>().sharedMaterial = Lettering(font);
            }
            // Board width to the text (≈0.55 em per glyph, clamped to a plausible
            // signboard); the post in grey, the board in the dark plate colour.
            float boardWide = Mathf.Clamp(label.Length * TextHeightM * 0.55f + .8f, 2f, 9f);
            Solid.Box(mesh, Post, world + Vector3.up * 1.2f, Vector3.up, .24f, .24f, 2.4f, acrossRoad);   // 2.4 m post
            Solid.Box(mesh, Plate, go.transform.position, acrossRoad, .1f, 1.5f, boardWide,
                new Vector3(along.x, 0f, along.y));
            return go;
        }
    }
}
