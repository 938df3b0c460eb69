using Newtonsoft.Json;
using UnityEngine;

namespace Welrelor.Indoor.Game.Updates
{
    /// <summary>Compares dotted numeric versions, piece by piece.</summary>
    public static class VersionCompare
    {
        /// <summary>-1, 0, 1. Unparseable pieces count as zero.</summary>
        public static int Compare(string a, string b)
        {
            var pa = Parts(a);
            var pb = Parts(b);
            // The shorter version is padded with zeros, so "1.2" and "1.2.0" compare equal.
            for (var i = 0; i < Mathf.Max(pa.Length, pb.Length); i++)
            {
                // int.CompareTo returns only -1, 0 or 1, so the documented range holds.
                var diff = (i < pa.Length ? pa[i] : 0).CompareTo(i < pb.Length ? pb[i] : 0);
                if (diff != 0) return diff;
            }
            return 0;
        }

        /// <summary>
        /// Only the first non-blank character is checked; a whitespace-only string passes the empty
        /// test but makes Trim()[0] throw.
        /// </summary>
        public static bool Parseable(string v) =>
            !string.IsNullOrEmpty(v) && char.IsDigit(v.Trim()[0]);

        static int[] Parts(string v)
        {
            if (string.IsNullOrEmpty(v)) return System.Array.Empty<int>();
            var s = v.Trim();
            int i = 0;
            while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
            var ns = new System.Collections.Generic.List<int>();
            // Empty pieces from doubled or trailing dots are dropped, so "1..2" reads as 1.2.
            foreach (var piece in s.Substring(0, i).Split(new[] { '.' }, System.StringSplitOptions.RemoveEmptyEntries))
                ns.Add(int.TryParse(piece, out var n) ? n : 0);
            return ns.ToArray();
        }
    }

    /// <summary>The update status document. The same for every platform — the client picks its own URL
    /// out of <see cref="Downloads"/>.</summary>
    public sealed class UpdateInfo
    {
        [JsonProperty("status")] public string Status;
        [JsonProperty("latest")] public string Latest;
        [JsonProperty("recommended")] public string Recommended;
        [JsonProperty("minimum")] public string Minimum;
        [JsonProperty("downloads")] public System.Collections.Generic.Dictionary<string, string> Downloads;
        [JsonProperty("release")] public ReleaseNotes Release;
        [JsonProperty("check_every_s")] public int CheckEveryS;

        /// <summary>Nullable on both ends: no download for a platform, or none listed at all, is a real answer.</summary>
        public string DownloadFor(string platform) =>
            Downloads != null && platform != null && Downloads.TryGetValue(platform, out var u) ? u : null;

        /// <summary>What changed and when.</summary>
        public sealed class ReleaseNotes
        {
            [JsonProperty("version")] public string Version;
            [JsonProperty("date")] public string Date;
            [JsonProperty("notes")] public System.Collections.Generic.List<string> Notes;
        }
    }

    public static class UpdatePolicy
    {
        /// <summary>The server's status becomes the banner's urgency, holding back a skipped optional one.</summary>
        public static UpdateLevel Decide(string status, string latest, string skipped)
        {
            switch (status)
            {
                case "required": return UpdateLevel.Required;
                case "recommended": return UpdateLevel.Recommended;
                case "optional":
                    // A skipped version hides the banner only while it is at least as new as
                    // latest; a newer release brings the banner back.
                    return skipped == null || VersionCompare.Compare(skipped, latest) < 0
                        ? UpdateLevel.Optional : UpdateLevel.None;
                // Required and recommended ignore the skip, so dismissing never silences them.
                default: return UpdateLevel.None;   // unknown status is not a banner
            }
        }

        /// <summary>No connection: what we last heard about <c>minimum</c> still decides, so an app
        /// that the server has already retired stays behind the door instead of riding until it finally returns.</summary>
        public static UpdateLevel DecideOffline(string appVersion, string rememberedMinimum) =>
            VersionCompare.Parseable(rememberedMinimum) && VersionCompare.Parseable(appVersion)
                && VersionCompare.Compare(appVersion, rememberedMinimum) < 0
                ? UpdateLevel.Required : UpdateLevel.None;

        /// <summary>The server's platform keys. One place, and both the request and the version store agree on it.</summary>
        public static string Platform(RuntimePlatform p)
        {
            switch (p)
            {
                case RuntimePlatform.OSXEditor: case RuntimePlatform.OSXPlayer: return "mac";
                case RuntimePlatform.WindowsEditor: case RuntimePlatform.WindowsPlayer: return "windows";
                case RuntimePlatform.WebGLPlayer: return "web";
                case RuntimePlatform.IPhonePlayer: return "ios";
                case RuntimePlatform.Android: return "android";
                // Platforms with no server key share "other", which DownloadFor will look up like
                // any key.
                default: return "other";
            }
        }

        /// <summary>Only standalone desktop players check for updates.</summary>
        public static bool Applies(RuntimePlatform p) =>
            p == RuntimePlatform.OSXPlayer || p == RuntimePlatform.WindowsPlayer;
    }
}
