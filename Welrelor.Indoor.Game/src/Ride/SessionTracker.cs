using System;
using System.Threading.Tasks;
using Welrelor.Indoor.Game.Api;
using Newtonsoft.Json;
using UnityEngine;

namespace Welrelor.Indoor.Game.Ride
{
    /// <summary>
    /// The live-session heartbeat: while a ride is on, its state goes to the server every so often,
    /// and the reply carries a free rider's ride allowance. The server keeps the count, so the
    /// limit holds whatever this build believes; a beat that fails is only logged and tried again,
    /// because a lost signal must never cost the rider their ride.
    /// </summary>
    public sealed class SessionTracker
    {
        /// <summary>What a beat tells the server; RideController.Snapshot makes one.</summary>
        public sealed class Snapshot
        {
            public string RouteName;
            public long? RouteId;
            public string TrainerName;
            public bool TrainerConnected;
            public bool Demo;
            public float DistanceM;
            public float ClimbM;
            public float CurrentWatts;
            public RecordedRide Ride;
        }

        private const float BeatSeconds = 30f;

        private readonly WelrelorApi api;
        private readonly Func<Snapshot> snapshot;
        private float nextBeatAt;
        private bool sending;

        /// <summary>Raised on each reply that says the allowance is used up: the ride must end.</summary>
        public event Action Reached;

        /// <summary>Ridden seconds left as the last reply counted them; null with no limit (pro) or
        /// before any reply.</summary>
        public int? LeftSeconds { get; private set; }

        public SessionTracker(WelrelorApi api, Func<Snapshot> snapshot)
        {
            this.api = api;
            this.snapshot = snapshot;
        }

        /// <summary>Call each frame with Time.unscaledTime; beats when one is due and a ride is on.
        /// Signed out there is no account to count against, so nothing is sent.</summary>
        public void Tick(float now)
        {
            if (sending || now < nextBeatAt || !api.SignedIn) return;
            Snapshot s = snapshot();
            if (s?.Ride == null) return;
            nextBeatAt = now + BeatSeconds;
            _ = Beat(s, now);
        }

        private async Task Beat(Snapshot s, float sentAt)
        {
            sending = true;
            try
            {
                string json = JsonConvert.SerializeObject(new
                {
                    client_ride_id = s.Ride.ClientRideId,
                    elapsed_s = s.Ride.Seconds,
                    route_id = s.RouteId,
                    route_name = s.RouteName,
                    trainer = s.TrainerName,
                    trainer_connected = s.TrainerConnected,
                    demo = s.Demo,
                    distance_m = Mathf.Round(s.DistanceM),
                    climb_m = Mathf.Round(s.ClimbM),
                    watts = Mathf.Round(s.CurrentWatts),
                });
                WelrelorApi.BeatReply.RideAllowance ride = (await api.BeatAsync(json))?.Ride;
                LeftSeconds = ride?.LeftSeconds;
                // The end comes when the allowance does, not up to a whole beat later.
                if (LeftSeconds != null) nextBeatAt = Mathf.Min(nextBeatAt, sentAt + Mathf.Max(1, LeftSeconds.Value));
                if (ride != null && ride.Reached) Reached?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[session] beat failed: {e.Message}");
            }
            finally
            {
                sending = false;
            }
        }
    }
}
