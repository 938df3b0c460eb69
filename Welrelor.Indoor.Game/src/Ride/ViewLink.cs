using System;
using System.Globalization;
using UnityEngine;

namespace Welrelor.Indoor.Game.Ride
{
    // Author-to-viewer sharing: the camera you were looking through travels to anyone who opens the link.
    //   <site>/?route=<id>&at=<metres>&cam=x,y,z&quat=x,y,z,w[&mood=<m>]
    // camPos is /boot's local ENU convention (start at origin, +x east, +y up, -z north) — game-frame,
    // not world, so the link survives the start basis collapsing; the rig adds the route start itself.
    public sealed class ViewLink
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public long Route;
        public float At;                          // metres along the course
        public Vector3 Cam;                       // camPos
        public Quaternion Rotation = Quaternion.identity;
        public string Mood;                       // seed the rider's mood
        public bool Live;                         // live=1
        // The terrain pair: with it, a link is understood even without a route.
        public string Terrain;                    // TerrainGeneration.ProfileFeed
        public uint Seed;
        // hud=0: the viewer sees the picture without the HUD.
        public bool NoHud;

        public string Format(string pageUrl)
        {
            string F(float v, string fmt) => v.ToString(fmt, Inv);
            // Any existing query string on the page URL is dropped, so old view parameters don't
            // pile up.
            var queryAt = pageUrl.IndexOf('?');
            var baseUrl = queryAt >= 0 ? pageUrl.Substring(0, queryAt) : pageUrl;
            // Position is written to 2 decimals and the quaternion to 4, which keeps the link
            // short.
            var s = $"{baseUrl}?route={Route}&at={Mathf.RoundToInt(At)}" +   // whole metres — the WebGL build can't parse a fractional `at` (parse_fail at 1262.89s)
                    $"&cam={F(Cam.x, "0.##")},{F(Cam.y, "0.##")},{F(Cam.z, "0.##")}" +
                    $"&quat={F(Rotation.x, "0.####")},{F(Rotation.y, "0.####")},{F(Rotation.z, "0.####")},{F(Rotation.w, "0.####")}";
            if (!string.IsNullOrEmpty(Mood)) s += $"&mood={Uri.EscapeDataString(Mood)}";
            return s;
        }

        /// null = the URL carries no view (the common case) or not one this build understands.
        public static ViewLink Parse(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            var q = url.IndexOf('?');
            if (q < 0) return null;
            var v = new ViewLink();
            var hasRoute = false;
            var hasAt = false;
            // Splitting on '#' as well keeps a fragment from being stuck onto the last value.
            foreach (var pair in url.Substring(q + 1).Split('&', '#'))
            {
                var kv = pair.Split('=');
                // Pairs that are not a single key=value are skipped; a value containing '=' must
                // be escaped to be read.
                if (kv.Length != 2) continue;
                var d = Uri.UnescapeDataString(kv[1]);
                switch (kv[0])
                {
                    case "route":
                        // A route id of zero or below counts as no route.
                        hasRoute = long.TryParse(d, NumberStyles.Integer, Inv, out v.Route) && v.Route > 0;
                        break;
                    case "at":
                        hasAt = float.TryParse(d, NumberStyles.Float, Inv, out v.At);
                        break;
                    case "cam":
                        var c = Numbers(d);
                        if (c == null || c.Length != 3) continue;
                        v.Cam = new Vector3(c[0], c[1], c[2]);
                        break;
                    case "quat":
                        var q4 = Numbers(d);
                        if (q4 == null || q4.Length != 4) continue;
                        // The rotation is normalised because the 4-decimal rounding in Format
                        // leaves it slightly off unit length.
                        v.Rotation = new Quaternion(q4[0], q4[1], q4[2], q4[3]).normalized;
                        break;
                    case "mood":
                        v.Mood = d;
                        break;
                    case "terrain":
                        v.Terrain = d;
                        break;
                    case "seed":
                        // A seed that fails to parse stays 0, which the check below treats as no
                        // seed.
                        uint.TryParse(d, NumberStyles.Integer, Inv, out v.Seed);
                        break;
                    case "hud":
                        v.NoHud = d == "0";
                        break;
                    case "live":
                        v.Live = d == "1";
                        break;
                }
            }
            // A view needs a route (or a terrain + seed pair) and a moment.
            return (hasRoute || (v.Terrain != null && v.Seed != 0)) && hasAt ? v : null;
        }

        static float[] Numbers(string s)
        {
            var parts = s.Split(',');
            var res = new float[parts.Length];
            for (var i = 0; i < parts.Length; i++)
                if (!float.TryParse(parts[i], NumberStyles.Float, Inv, out res[i])) return null;
            return res;
        }

        /// <summary>
        /// A camera exactly at the origin cannot be told apart from one the link left out.
        /// </summary>
        public bool HasCamera => Cam != Vector3.zero;
    }
}
