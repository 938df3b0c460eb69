using System;
using System.Collections.Generic;
using UnityEngine;
using Welrelor.Indoor.Platform;

namespace Welrelor.Indoor.Game.Trainers
{
    /// <summary>
    /// Owns the "which trainer" choice for the whole app. Singleton living in
    /// Bootstrap so the choice survives every View (STAT, routes, riding, results).
    ///
    /// <see cref="Simulated"/> is always wired and is the fallback: <see cref="Current"/> is it until a
    /// smart trainer connects, and it goes back when that trainer disconnects. <see cref="Sample"/>
    /// re-emits whatever the current trainer says — so a consumer subscribes once and survives swaps.
    /// </summary>
    public sealed class TrainerHub
    {
        public ITrainer Current { get; private set; }

        /// <summary>Null unless a HR strap is connected — most trainers carry HR themselves.</summary>
        public HeartRateSensor Strap { get; private set; }
        public SimulatedTrainer Simulated { get; } = new SimulatedTrainer();

        /// <summary>Sample re-emitted from <see cref="Current"/>: power, cadence and HR.</summary>
        public event Action<TrainerSample> Sample;

        /// <summary>Fires when the current trainer or strap changes, so the STAT screen can refresh.</summary>
        public event Action Changed;

        public bool HasRealTrainer => Current != Simulated;
        public bool BluetoothAvailable => PlatformServices.Ble != null;

        /// <summary>Human status line for the STAT screen: "Searching...", "Couldn't connect", … Null when idle/fine.</summary>
        public string Status { get; private set; }
        /// <summary>Last scan's results; non-null while the STAT screen is offering a pick-list.</summary>
        public IReadOnlyList<BleDevice> TrainerChoices { get; private set; }
        public IReadOnlyList<BleDevice> StrapChoices { get; private set; }
        /// <summary>True while a scan or connect is in flight, so the UI can show a spinner.</summary>
        public bool Busy { get; private set; }

        public float Power { get; private set; }
        public float Cadence { get; private set; }
        public float HeartRate { get; private set; }
        /// <summary>Left pedal %, NaN without a power meter that reports it.</summary>
        public float PedalBalanceLeft => Current is SmartTrainer smart ? smart.PedalBalanceLeft : float.NaN;

        float wheelMm = 2105f;
        /// <summary>Rider weight handed to each smart trainer that connects.</summary>
        public float RiderWeightKg = 75f;

        /// <summary>Wheel circumference in mm. The trainer multiplies wheel speed by this to get speed,
        /// so a wrong value makes the whole ride feel faster or slower. Used for trainers connected
        /// afterwards and pushed into a connected one.</summary>
        public float WheelCircumferenceMm
        {
            get => wheelMm;
            set
            {
                // A zero or negative value is ignored and the previous circumference kept, so the
                // setter never pushes a non-positive size into a trainer.
                wheelMm = value > 0 ? value : wheelMm;
                if (Current is SmartTrainer smart) smart.WheelCircumferenceMm = wheelMm;
            }
        }

        public TrainerHub()
        {
            Use(Simulated, keepHealth: false);
        }

        /// <summary>
        /// keepHealth carries the accumulated link health over a reconnect to the same trainer.
        /// </summary>
        void Use(ITrainer next, bool keepHealth = false)
        {
            // Unsubscribing from the outgoing trainer first keeps a swapped-out trainer from
            // feeding Power and Cadence after the swap.
            if (Current != null) Current.SampleReceived -= OnSample;
            Current = next;
            Current.SampleReceived += OnSample;
            if (next is SmartTrainer smart)
            {
                // A reconnect with keepHealth reuses the existing TrainerHealth so the backoff and
                // link history survive; a fresh connect always starts a new one.
                if (!keepHealth || Health == null) Health = new TrainerHealth();
                // The handler checks Current == smart because a replaced trainer keeps this
                // subscription; packets from it must not touch the health of the trainer that
                // replaced it.
                smart.Packet += (ok, watts, cadence) =>
                {
                    if (Current == smart) Health?.NotePacket(NowMs, ok, watts, cadence);
                };
            }
            else
            {
                // Falling back to the simulator clears all watchdog state, so a later smart
                // trainer starts with no pending recover and zero tries.
                Health = null;
                TrainerStale = false;
                recoverAt = 0;
                recoverTries = 0;
            }
            Changed?.Invoke();
        }

        /// <summary>Live link check for a connected trainer. Null until one is connected.</summary>
        public TrainerHealth Health { get; private set; }
        /// <summary>Reporting has stopped, so <see cref="Power"/> and <see cref="Cadence"/> read zero.</summary>
        public bool TrainerStale { get; private set; }
        public event Action<TrainerHealth.Verdict> HealthChanged;

        public const float WatchEveryMs = 500;
        float nextWatchAt;
        float recoverAt;
        int recoverTries;
        bool recovering;

        static float NowMs => Time.realtimeSinceStartup * 1000f;

        /// <summary>
        /// Backoff before re-reaching: 1s, 2s, 4s, 8s, then every 15s.
        /// </summary>
        public static float RecoverDelayMs(int tries) => Mathf.Min(15000f, 1000f * (1 << Mathf.Min(4, tries)));

        /// <summary>Watch the link while a real trainer is connected. Drives the strip and, once the
        /// trainer has stayed still, reconnects — aiming at the same machine.</summary>
        public void Tick()
        {
            // Only a smart trainer with health is watched; on the simulator Tick is a no-op.
            if (Current is not SmartTrainer smart || Health == null) return;
            float now = NowMs;
            if (now < nextWatchAt) return;
            // The check runs at most every WatchEveryMs, however often Tick is called.
            nextWatchAt = now + WatchEveryMs;
            Health.NoteConnection(smart.Connected);

            var health = Health.Evaluate(now);
            var act = TrainerHealth.ActionFor(health.State);
            TrainerStale = act.Stale;
            // While stale, a zeroed sample is pushed so consumers stop showing the last live power
            // and cadence; heart rate is kept.
            if (act.Stale)
            {
                Power = 0f;
                Cadence = 0f;
                Sample?.Invoke(new TrainerSample(0f, 0f, HeartRate, null));
            }

            // Any healthy evaluation resets the backoff, so the next outage starts again at 1 s.
            if (health.Healthy) { recoverTries = 0; recoverAt = 0; }
            else if (act.Reconnect && !recovering)
            {
                // The first unhealthy tick only schedules a recover; the next tick past that time
                // fires it, and recoverTries grows once per schedule.
                if (recoverAt <= 0) recoverAt = now + RecoverDelayMs(recoverTries++);
                else if (now >= recoverAt) { recoverAt = 0; Recover(smart); }
            }
            if (health.Changed)
            {
                Status = TrainerHealth.StatusLabel(health.State);
                HealthChanged?.Invoke(health);
                Changed?.Invoke();
            }
        }

        /// <summary>
        /// Rebuilds the trainer object around the same device.
        /// </summary>
        async void Recover(SmartTrainer stuck)
        {
            // recovering blocks Tick from starting a second Recover while this one awaits the
            // connect.
            recovering = true;
            try
            {
                var fresh = new SmartTrainer(PlatformServices.Ble, stuck.Device, WheelCircumferenceMm)
                {
                    RiderWeightKg = RiderWeightKg,
                };
                await fresh.ConnectAsync();
                // If the user picked another trainer or disconnected during the await, the rebuilt
                // trainer is not adopted and lets go of its device, unless the user's pick is it.
                if (Current != stuck) // someone connected something else meanwhile
                {
                    if ((Current as SmartTrainer)?.Device.Id != fresh.Device.Id) fresh.Disconnect();
                    return;
                }
                Use(fresh, keepHealth: true);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[trainer] reconnect failed: {e.Message}");
                // Health still holds this station, so the watchdog asks again with a longer backoff.
            }
            finally { recovering = false; }
        }

        void OnSample(TrainerSample s)
        {
            Power = s.Power;
            Cadence = s.Cadence;
            // A connected strap owns HeartRate; trainer HR is used only without one.
            if (Strap == null) HeartRate = s.HeartRate;
            Sample?.Invoke(s);
        }

        void Set(string status, bool busy = false)
        {
            Status = status;
            Busy = busy;
            Changed?.Invoke();
        }

        /// <summary>Scans for smart trainers and offers them as a pick-list.</summary>
        public async void ScanTrainers()
        {
            TrainerChoices = null;
            Set("Searching...", true);
            try
            {
                // ScanTrainers and ScanStraps share Status and Busy, so running both at once lets
                // whichever finishes last set them.
                TrainerChoices = await PlatformServices.Ble.ScanAsync(SmartTrainer.Services);
                Set(TrainerChoices.Count == 0 ? "No trainer found" : null);
            }
            catch (Exception e) { Debug.LogWarning($"[trainer] scan failed: {e.Message}"); Set("Bluetooth unavailable"); }
        }

        // --- Auto-connect to the last-used devices -----------------------------------------------

        const string TrainerKey = "welrelor.indoor.device.trainer";
        const string StrapKey = "welrelor.indoor.device.strap";
        const string AutoKey = "welrelor.indoor.device.auto";

        /// <summary>On by default; turn off if two riders share one device.</summary>
        public bool AutoConnectOn
        {
            // Any stored value other than "off", including none, counts as on.
            get => PlayerPrefs.GetString(AutoKey, "on") != "off";
            set { PlayerPrefs.SetString(AutoKey, value ? "on" : "off"); PlayerPrefs.Save(); Changed?.Invoke(); }
        }

        static void Remember(string key, BleDevice d)
        {
            // The id and name are stored on one line split by a newline; Remembered cuts at the
            // first newline.
            PlayerPrefs.SetString(key, $"{d.Id}\n{d.Name}");
            PlayerPrefs.Save();
        }

        /// <summary>The last device that connected, for this role ("trainer" or "strap").</summary>
        public static BleDevice? Remembered(string kind)
        {
            var raw = PlayerPrefs.GetString(kind == "strap" ? StrapKey : TrainerKey, "");
            var cut = raw.IndexOf('\n');
            // A missing entry, or one with an empty id, yields null, so AutoConnect skips that
            // role.
            return cut <= 0 ? (BleDevice?)null : new BleDevice(raw.Substring(0, cut), raw.Substring(cut + 1));
        }

        /// <summary>Quiet reconnect to whatever we paired last time. Silent on failure — the device may
        /// simply be off. Picking a different device later just means connecting to it.</summary>
        public void AutoConnect()
        {
            if (!AutoConnectOn || !BluetoothAvailable) return;
            // Each role is reconnected only if it is not already connected, so calling AutoConnect
            // again does not replace a live device.
            if (!HasRealTrainer) { var t = Remembered("trainer"); if (t != null) ConnectTrainer(t.Value, quiet: true); }
            if (Strap == null) { var s = Remembered("strap"); if (s != null) ConnectStrap(s.Value, quiet: true); }
        }

        public void ConnectTrainer(BleDevice device) => ConnectTrainer(device, quiet: false);

        async void ConnectTrainer(BleDevice device, bool quiet)
        {
            TrainerChoices = null;
            Set(quiet ? $"Reconnecting {device.Name}..." : $"Connecting {device.Name}...", true);
            var trainer = new SmartTrainer(PlatformServices.Ble, device, WheelCircumferenceMm) { RiderWeightKg = RiderWeightKg };
            try
            {
                await trainer.ConnectAsync();
                // The trainer it replaces lets go of its device, unless it is the same one.
                if (Current is SmartTrainer previous && previous.Device.Id != device.Id) previous.Disconnect();
                Use(trainer);
                Remember(TrainerKey, device);
                Set(null);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[trainer] connect failed: {e.Message}");
                // A quiet auto-connect that fails clears the status instead of showing an error.
                Set(quiet ? null : "Couldn't connect"); // Bluetooth timeouts are not user-friendly; say what happened
            }
        }

        /// <summary>Drops the trainer without dropping the strap. Distance then continues from the simulator.</summary>
        public void DisconnectTrainer()
        {
            if (!HasRealTrainer) return;
            (Current as SmartTrainer)?.Disconnect();
            // Use fires Changed and Set fires it again; Use also clears health and backoff state.
            Use(Simulated);
            Set(null);
        }

        public void DisconnectStrap()
        {
            if (Strap == null) return;
            Strap.Disconnect();
            Strap = null;
            HeartRate = 0;
            Set(null);
        }

        public async void ScanStraps()
        {
            StrapChoices = null;
            Set("Searching...", busy: true);
            try
            {
                StrapChoices = await PlatformServices.Ble.ScanAsync(new[] { Sensors.HeartRate });
                Set(StrapChoices.Count == 0 ? "No heart-rate strap found" : null);
            }
            catch (Exception e) { Debug.LogWarning($"[hr] scan failed: {e.Message}"); Set("Bluetooth unavailable"); }
        }

        public void ConnectStrap(BleDevice device) => ConnectStrap(device, quiet: false);

        async void ConnectStrap(BleDevice device, bool quiet)
        {
            StrapChoices = null;
            Set(quiet ? $"Reconnecting {device.Name}..." : $"Connecting {device.Name}...", busy: true);
            var strap = new HeartRateSensor(PlatformServices.Ble, device);
            try
            {
                await strap.ConnectAsync();
                // The Beat handler is attached only after ConnectAsync succeeds, so a failed strap
                // never writes HeartRate.
                strap.Beat += bpm => HeartRate = bpm;
                // The strap it replaces lets go of its device, so only one sensor writes HeartRate.
                if (Strap != null && Strap.Device.Id != device.Id) Strap.Disconnect();
                Strap = strap;
                Remember(StrapKey, device);
                Set(null);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[hr] connect failed: {e.Message}");
                Set(quiet ? null : "Couldn't connect");
            }
        }
    }

    /// <summary>
    /// Wheel circumferences. The trainer multiplies wheel speed by this to get km/h, so a wrong value makes
    /// the whole ride feel faster or slower. The names mirror tyre labels;
    /// anything not covered is "Custom", typed in millimetres.
    /// </summary>
    public static class WheelSizes
    {
        public const string Custom = "custom";
        public const int MinMm = 800;
        public const int MaxMm = 3500;

        // width class is loose (23/25c, 1.75/2.00), so these are centres rather than exact matches
        public static readonly (string key, int mm)[] All =
        {
            ("700x23c", 2096), ("700x25c", 2105), ("700x28c", 2136), ("700x30c", 2146), ("700x32c", 2155),
            ("700x35c", 2168), ("700x38c", 2180), ("700x40c", 2200),
            ("650x23c", 1944), ("650x38b", 2105),
            ("26x1.75", 2015), ("26x2.00", 2050), ("26x2.10", 2068),
            ("27.5x2.00", 2130), ("27.5x2.25", 2168),
            ("29x2.00", 2264), ("29x2.20", 2288),
        };

        /// <summary>
        /// Keys are shown with × instead of x; KeyOfLabel reverses this by comparing against the
        /// same Label output.
        /// </summary>
        public static string Label(string key) => key == Custom ? "Custom (mm)…" : key.Replace("x", "×");

        /// <summary>The key whose circumference matches this one rounded, or <see cref="Custom"/>.</summary>
        public static string KeyFor(float mm)
        {
            foreach (var (key, size) in All)
                if (size == (int)System.Math.Round(mm)) return key;
            return Custom;
        }

        /// <summary>Row content for the size picker — the sizes, then an entry for a number of your own.</summary>
        public static List<string> Choices()
        {
            var rows = new List<string>();
            foreach (var (key, _) in All) rows.Add(Label(key));
            rows.Add(Label(Custom));
            return rows;
        }

        public static string KeyOfLabel(string label)
        {
            foreach (var (key, _) in All)
                if (Label(key) == label) return key;
            return Custom;
        }
    }
}
