using System;
using System.Threading.Tasks;
using UnityEngine;

namespace Welrelor.Indoor.Game.Updates
{
    /// <summary>Announces; it never installs. Opening the download page is left to the caller.</summary>
    public sealed class AppUpdater
    {
        const string
            SkippedKey = "welrelor.indoor.update.skipped",
            MinimumKey = "welrelor.indoor.update.minimum";

        /// <summary>Six hours between regular checks.</summary>
        public const float DefaultEveryS = 21600f;
        /// <summary>Throttle for coming back to the foreground and seeing it again.</summary>
        public const float FocusMinGapS = 1800f;

        public UpdateInfo Latest { get; private set; }
        public UpdateLevel Level { get; private set; }
        public event Action Changed;

        readonly Func<string, string, Task<UpdateInfo>> fetch;
        readonly string version;
        readonly string platform;
        bool checking;
        /// <summary>
        /// Negative infinity makes the first Due and DueOnFocus return true.
        /// </summary>
        float lastCheckAt = float.NegativeInfinity;
        float everyS = DefaultEveryS;

        public AppUpdater(Func<string, string, Task<UpdateInfo>> fetch, string version, string platform)
        {
            this.fetch = fetch;
            this.version = version;
            this.platform = platform;
            // Whatever we last learned locally is good enough until a connection says otherwise.
            Level = UpdatePolicy.DecideOffline(version, PlayerPrefs.GetString(MinimumKey, ""));
        }

        public string Version => version;
        public string DownloadUrl => Latest?.DownloadFor(platform);

        /// <summary>Every frame must be free, so the caller asks and only then starts the request.</summary>
        public bool Due(float now) => now - lastCheckAt >= everyS;

        /// <summary>A regular refresh on top of the time gate — same logic plus a minimum distance, so coming
        /// back often does not cost a request.</summary>
        public bool DueOnFocus(float now) => now - lastCheckAt >= FocusMinGapS;

        /// <summary>
        /// async void: exceptions must be caught inside, which the catch does; callers cannot await
        /// the result.
        /// </summary>
        public async void Check(float now)
        {
            // Guards against overlapping requests when Due is still true before lastCheckAt is set
            // elsewhere.
            if (checking) return;
            checking = true;
            lastCheckAt = now;   // a miss waits a full interval too, never one request per frame
            try
            {
                var info = await fetch(version, platform);
                if (info == null) return;   // the old banner stays meanwhile
                Latest = info;
                // A zero or negative interval keeps the previous one.
                if (info.CheckEveryS > 0) everyS = info.CheckEveryS;   // the server tunes it without a release
                if (VersionCompare.Parseable(info.Minimum))
                {
                    // Only a parseable minimum is stored, so a bad reply cannot erase the
                    // remembered one.
                    PlayerPrefs.SetString(MinimumKey, info.Minimum);   // remembered for the offline case
                    PlayerPrefs.Save();
                }
                var level = UpdatePolicy.Decide(info.Status, info.Latest, PlayerPrefs.GetString(SkippedKey, null));
                Debug.Log($"[update] {version} on {platform}: {info.Status} (latest {info.Latest}, minimum {info.Minimum}) → {level}");
                // Changed fires only on a real change of level, though Latest is replaced on every
                // reply.
                if (level != Level) { Level = level; Changed?.Invoke(); }
            }
            catch (Exception e) { Debug.Log("[update] check failed: " + e.Message); }
            finally { checking = false; }
        }

        /// <summary>A 426 while the banner was still deferring to an optional update: the gate has the word.</summary>
        public void RequiredByServer()
        {
            // Skips a redundant Changed when already required.
            if (Level == UpdateLevel.Required) return;
            Level = UpdateLevel.Required;
            Changed?.Invoke();
        }

        /// <summary>Not now: an optional update returns when a newer one exists.</summary>
        public void Dismiss()
        {
            // Only dismissing an optional update records a skip; other levels are hidden until the
            // next check decides again.
            if (Level == UpdateLevel.Optional && Latest?.Latest != null)
            {
                PlayerPrefs.SetString(SkippedKey, Latest.Latest);
                PlayerPrefs.Save();
            }
            Level = UpdateLevel.None;
            Changed?.Invoke();
        }
    }
}
