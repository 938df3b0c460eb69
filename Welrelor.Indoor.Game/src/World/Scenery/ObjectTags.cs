// Scenery tags: every object the scenery bake draws (buildings, landmarks,
// woods, water, roads, rails, trees, street furniture) brought back as one
// highlightable tag position, so tapping an object reports what it is.
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Welrelor.Indoor.Game.World.Scenery
{
    public static class ObjectTags
    {
        /// <summary>
        /// One tappable marker: At is the world point the badge sits on, Kind is a key looked up in
        /// Meta, and Detail is optional text added after the label.
        /// </summary>
        public struct Tag
        {
            public Vector3 At;
            public string Kind;
            public string Detail;
        }

        /// <summary>
        /// Maps each kind key to its display label and a hue in degrees (0–360); Describe scales
        /// the hue to Unity's 0–1 range.
        /// </summary>
        static readonly Dictionary<string, (string label, int hue)> Meta =
            new Dictionary<string, (string, int)>
            {
                ["building"] = ("Building", 208), ["wood"] = ("Woods", 140), ["water"] = ("Water", 200),
                ["river"] = ("River", 194), ["road"] = ("Side road", 32), ["rail"] = ("Railway", 18),
                ["land"] = ("Land patch", 96), ["treerow"] = ("Tree row", 120), ["tree1"] = ("Tree", 128),
                ["place"] = ("Place sign", 286), ["fence"] = ("Fence", 46), ["bridge"] = ("Bridge", 12),
                ["signal"] = ("Signal", 4), ["urban"] = ("Street prop", 300), ["landmark"] = ("Landmark", 260)
            };

        /// Display name + the badge swatch's colour.
        public static (string name, Color swatch) Describe(string kind)
        {
            string name; int hue;
            // An unknown kind shows its raw key as the name, or "Object" when the key is null, and
            // gets hue 260, the same as "landmark".
            if (!Meta.TryGetValue(kind ?? "", out var m)) { name = kind ?? "Object"; hue = 260; }
            else { name = m.label; hue = m.hue; }
            // Example: "building" has hue 208, so 208/360 ≈ 0.578 at saturation 0.8 and value 0.9
            // gives a blue swatch.
            return (name, Color.HSVToRGB(hue / 360f, 0.8f, 0.9f));
        }

        /// <summary>
        /// Example: Kind "landmark" with Detail "church" gives "Landmark · church"; a null or empty
        /// Detail gives just "Landmark".
        /// </summary>
        public static string Text(Tag t) =>
            string.IsNullOrEmpty(t.Detail) ? Describe(t.Kind).name : Describe(t.Kind).name + " · " + t.Detail;

        /// <summary>
        /// project turns a coordinate pair into a point on the world x/z plane, and height samples
        /// the ground there; tags come out grouped in the order of the category loops below.
        /// </summary>
        public static List<Tag> From(MapChunk data, System.Func<double, double, Vector2> project, System.Func<float, float, float> height)
        {
            var tags = new List<Tag>();
            // Each tag sits 2 m above the ground height sampled at its projected point.
            void Add(Vector2 p, string kind, string detail = null) =>
                tags.Add(new Tag { At = new Vector3(p.x, height(p.x, p.y) + 2f, p.y), Kind = kind, Detail = detail });
            // A null coordinate, or one with fewer than two values, adds no tag.
            void AtVertex(double[] c, string kind, string detail = null)
            { if (c != null && c.Length >= 2) Add(project(c[0], c[1]), kind, detail); }
            void Mid(List<double[]> line, string kind, string detail = null)
            { if (line != null && line.Count > 0) AtVertex(line[line.Count / 2], kind, detail); }
            void Centroid(List<double[]> ring, string kind, string detail = null)
            {
                // Rings with fewer than three vertices are skipped; the point is the plain average
                // of the usable vertices, not an area-weighted centroid.
                if (ring == null || ring.Count < 3) return;
                var c = Vector2.zero; int n = 0;
                foreach (var v in ring) if (v != null && v.Length >= 2) { c += project(v[0], v[1]); n++; }
                if (n > 0) Add(c / n, kind, detail);
            }

            foreach (var b in data.Buildings) AtVertex(b.Centre, "building", b.Kind);
            foreach (var b in data.Churches) AtVertex(b.Centre, "landmark", "church");
            foreach (var b in data.Castles) AtVertex(b.Centre, "landmark", "castle");
            // Farms with no kind are labelled "farm".
            foreach (var b in data.Farms) AtVertex(b.Centre, "building", b.Kind ?? "farm");
            foreach (var b in data.GasStations) AtVertex(b.Centre, "urban", "fuel station");
            foreach (var b in data.Courts) AtVertex(b.Centre, "land", b.Kind);
            foreach (var b in data.ObjectBatches) AtVertex(b.Centre, "urban", b.Kind);
            foreach (var w in data.Woods) Centroid(w.Ring, "wood");
            foreach (var w in data.Water) Centroid(w.Ring, "water");
            foreach (var l in data.Land) Centroid(l.Ring, "land", l.Kind);
            foreach (var r in data.Rivers) Mid(r.Line, "river");
            // A road is tagged "bridge" whenever SceneryStreamer.Tag returns non-null for its
            // Bridge value, and "road" otherwise; either way its class is the detail.
            foreach (var r in data.Roads) Mid(r.Line, SceneryStreamer.Tag(r.Bridge) != null ? "bridge" : "road", r.Class);
            foreach (var r in data.Rails) Mid(r.Line, "rail", r.Class);
            foreach (var r in data.TreeRows) Mid(r.Line, "treerow");
            foreach (var f in data.Barriers) Mid(f.Line, "fence", f.Kind);
            foreach (var p in data.Props) AtVertex(p.Centre, "urban", p.Kind);
            foreach (var p in data.BusStops) AtVertex(p.Centre, "urban", "bus stop");
            foreach (var p in data.Places) AtVertex(p.Centre, "place", p.Name);
            foreach (var s in data.Signals) AtVertex(s.Centre, "signal", s.Kind);
            // Each tree is a JSON array of x, y and an optional third entry; that entry becomes
            // the detail only when it is a string token.
            foreach (var tree in data.Trees)
                if (tree != null && tree.Count >= 2)
                    Add(project((double)tree[0], (double)tree[1]), "tree1",
                        tree.Count > 2 && tree[2].Type == JTokenType.String ? (string)tree[2] : null);
            return tags;
        }
    }
}
