using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Welrelor.Indoor.Game.Ride;
using Welrelor.Indoor.Platform;
using Newtonsoft.Json;
using UnityEngine;

namespace Welrelor.Indoor.Game.Api
{
    /// <summary>
    /// Rides that didn't make it to the server, kept on disk until they do.
    ///
    /// A finished ride is a rider's whole output, so the failure modes to design
    /// against are: signed out at the end, no signal, or the process dying
    /// mid-save. Each of those used to mean the ride simply didn't exist.
    ///
    /// PlayerPrefs would be simpler, but a long ride of samples is large and
    /// PlayerPrefs persists as one blob that is rewritten whole on every write.
    /// File per ride means one ride failing to save can never take another one
    /// down, and draining the queue can stop early without losing its place.
    ///
    /// One file per ride also lets a batch behave: two can save fine while the
    /// third fails, and the queue keeps the failure and still delivers the
    /// successes.
    /// </summary>
    public sealed class PendingRides
    {
        private readonly string directory;
        private readonly string draftPath;

        public PendingRides(string root = null)
        {
            // Both paths derive from the same root, so tests can pass a temporary folder and keep
            // clear of the real data path.
            directory = Path.Combine(root ?? Application.persistentDataPath, "pending-rides");
            draftPath = Path.Combine(root ?? Application.persistentDataPath, "unfinished-ride.json");
            Directory.CreateDirectory(directory);
        }

        // --- unfinished ride: not a save target, a recovery one ---

        /// <summary>Keeps the ride being recorded, so a crash or a force-quit loses
        /// only what came after the last keep rather than everything.</summary>
        public void KeepDraft(RecordedRide ride)
        {
            // A ride too short to save is never kept as a draft. Such a draft would only be
            // discarded on load anyway.
            if (ride == null || !ride.Saveable) return;
            File.WriteAllText(draftPath, JsonConvert.SerializeObject(ride));
            // Each write is followed by a flush, because on some platforms a write isn't durable
            // until storage syncs.
            PlatformServices.FlushStorage();
        }

        /// <summary>The ride that was in progress when this process died, or null.
        /// Worth clearing the draft the moment it's been read — otherwise the next
        /// launch asks about it again.</summary>
        public RecordedRide Draft()
        {
            if (!File.Exists(draftPath)) return null;
            try
            {
                var ride = JsonConvert.DeserializeObject<RecordedRide>(File.ReadAllText(draftPath));
                // A draft that parses but is no longer saveable reads as null. Callers cannot tell
                // it apart from there being no draft at all.
                return ride != null && ride.Saveable ? ride : null;
            }
            catch (JsonException) { return null; }
        }

        public void ForgetDraft()
        {
            if (!File.Exists(draftPath)) return;
            File.Delete(draftPath);
            PlatformServices.FlushStorage();
        }

        /// <summary>The ride's name, length and start. A continue-or-discard prompt
        /// that won't name the ride isn't asking a question anyone can answer.</summary>
        public static string Describe(RecordedRide ride)
        {
            string name = string.IsNullOrWhiteSpace(ride.Name) ? "Welrelor Indoor ride" : ride.Name.Trim();
            // Rounded to whole minutes with a floor of 1: 20 s shows as 1 min, and 150 s as 2 min
            // (Math.Round takes 2.5 to the even 2).
            int minutes = System.Math.Max(1, (int)System.Math.Round(ride.Seconds / 60.0));
            string read = $"“{name}” — {minutes} min";
            // StartedAt is read as UTC, then converted to local time for display. A start that
            // can't be parsed is simply left out of the text.
            if (System.DateTime.TryParse(ride.StartedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var at))
                read += $", {at.ToLocalTime():dddd H:mm}";
            return read;
        }

        public void Keep(RecordedRide ride)
        {
            // Files are keyed by ClientRideId, so keeping the same ride again overwrites its file
            // instead of adding a duplicate.
            File.WriteAllText(PathFor(ride.ClientRideId), JsonConvert.SerializeObject(ride));
            // A pending ride has to survive a crash too, not just wait for the
            // browser to decide to sync its storage.
            PlatformServices.FlushStorage();
        }

        public void Forget(RecordedRide ride)
        {
            string path = PathFor(ride.ClientRideId);
            if (!File.Exists(path)) return;
            File.Delete(path);
            PlatformServices.FlushStorage();
        }

        public List<RecordedRide> All()
        {
            var rides = new List<RecordedRide>();
            // Only *.json files are read. A file that parses to null (empty, or a save cut off
            // mid-write) holds no ride and is left out, so no caller receives a null entry.
            foreach (string file in Directory.GetFiles(directory, "*.json"))
            {
                try { if (JsonConvert.DeserializeObject<RecordedRide>(File.ReadAllText(file)) is { } ride) rides.Add(ride); }
                // One corrupt file (a half-written save before the process died,
                // or a schema we no longer read) shouldn't wedge the queue behind
                // it. Leave it in place rather than deleting, so a future
                // migration can still pick it up.
                catch (JsonException) { Debug.LogWarning("[rides] unreadable pending ride " + Path.GetFileName(file) + " left in place"); }
            }
            return rides;
        }

        private string PathFor(string id)
        {
            // Still worth not trusting the id as a path component.
            foreach (char c in Path.GetInvalidFileNameChars()) id = id.Replace(c, '_');
            return Path.Combine(directory, id + ".json");
        }
    }
}
