using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Welrelor.Indoor.Game.Ride
{
    // The upload body for a recorded ride: 1 Hz Time/Watts/Cadence/Velocity/HeartRate streams, with an
    // idempotent client id so a retry never double-records.
    public sealed class RecordedRide
    {
        /// <summary>
        /// The id is made once when the object is created, so sending the same object again carries
        /// the same id.
        /// </summary>
        [JsonProperty("client_ride_id")] public string ClientRideId = Guid.NewGuid().ToString("N");
        [JsonProperty("name")] public string Name;
        [JsonProperty("started_at")] public string StartedAt;      // ISO 8601 UTC
        [JsonProperty("route_id")] public long? RouteId;
        [JsonProperty("time")] public List<int> Time = new();      // seconds from _start_
        [JsonProperty("watts")] public List<int> Watts = new();
        [JsonProperty("cadence")] public List<int> Cadence = new();
        [JsonProperty("velocity")] public List<float> Velocity = new();
        [JsonProperty("heartrate")] public List<int> HeartRate = new();
        [JsonProperty("share_to_strava")] public bool ShareToStrava;

        /// <summary>
        /// This counts samples, not elapsed time; paused seconds are missing, so it can be less
        /// than the span the timeline covers.
        /// </summary>
        public int Seconds => Time.Count;
        public const int MinSamples = 10;
        public bool Saveable => Time.Count >= MinSamples;
    }

    // Turns the per-frame trainer readings into 1 Hz samples: at every whole-second boundary the current
    // watts/cadence/speed/heart rate are clamped and stored. Standing still (no power, barely rolling)
    // records nothing, so those seconds are simply missing from the timeline.
    public sealed class RideRecorder
    {
        const float PauseBelowMs = 0.3f;      // speed under this with no power ⇒ paused (at a standstill)
        double clock;                         // elapsed seconds of the recorded timeline
        double nextSampleAt;                  // next whole-second boundary to close
        bool started;

        public RecordedRide Ride { get; }

        public RideRecorder(string name, long? routeId)
        {
            Ride = new RecordedRide { Name = name, RouteId = routeId };
        }

        public bool Recording => started;     // false until the first rolling second (ride start)

        /// Take one 1 Hz sample for every elapsed whole second, each holding the readings of this frame.
        public void Tick(float dt, float watts, float cadence, float speedMs, float heartRate, DateTime nowUtc)
        {
            // Any power counts as moving, even at zero speed, so pedalling against a stopped
            // trainer still records.
            var moving = watts > 0f || speedMs > PauseBelowMs;
            if (!started)
            {
                if (!moving) return;                      // nothing until the ride actually starts
                started = true;
                // The start time is the first moving frame, and Time values count from this
                // moment.
                Ride.StartedAt = nowUtc.ToString("o");
            }

            clock += dt;
            // Paused seconds record nothing but still advance the boundary.
            if (!moving)
            {
                // During a pause the next boundary moves past the current second, so when riding
                // resumes, the missed seconds are skipped instead of filled with the new readings.
                nextSampleAt = Math.Max(nextSampleAt, Math.Floor(clock) + 1d);
                return;
            }
            // A long frame can cross several boundaries; each one gets a sample with this frame's
            // readings.
            while (clock >= nextSampleAt)
            {
                // Time entries are whole seconds and only increase, with gaps where the rider
                // paused.
                Ride.Time.Add((int)Math.Floor(nextSampleAt));
                Ride.Watts.Add(Clamp(watts, 0, 3000));
                Ride.Cadence.Add(Clamp(cadence, 0, 300));
                Ride.Velocity.Add((float)Math.Round(Math.Clamp(speedMs, 0f, 60f), 2));
                Ride.HeartRate.Add(Clamp(heartRate, 0, 260));
                nextSampleAt += 1d;
            }
        }

        /// A deliberate stop: move the clock forward without recording so recording resumes a real 1 Hz
        /// later. Has to be fed by the rider, never guessed — a pause is something they did.
        public void AddPause(double seconds)
        {
            if (!started || seconds <= 0d) return;
            clock += seconds;
            // For example, with clock at 12.4 and a 30 s pause, the clock goes to 42.4 and the
            // next sample is at second 43.
            nextSampleAt = Math.Max(nextSampleAt, Math.Floor(clock) + 1d);
        }

        static int Clamp(float value, int min, int max) => Math.Clamp((int)Math.Round(value), min, max);
    }
}
