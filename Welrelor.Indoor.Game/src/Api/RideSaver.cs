using System;
using System.Threading.Tasks;
using Welrelor.Indoor.Game.Ride;

namespace Welrelor.Indoor.Game.Api
{
    /// <summary>
    /// Saves a ride to the server, and queues it for the next signed-in moment
    /// if it can't.
    ///
    /// A ride is the rider's whole output, so "couldn't save it just now" must
    /// not end in discard. One that didn't make it stays on disk
    /// (<see cref="PendingRides"/>) until it does, and this reports that honestly
    /// alongside the result rather than announcing a save that didn't happen.
    /// </summary>
    public sealed class RideSaver
    {
        /// <summary>
        /// TooShort is returned before anything touches the disk or the network. All the other
        /// outcomes come after the ride is kept.
        /// </summary>
        public enum Outcome { Saved, KeptForLater, Rejected, TooShort }

        private readonly WelrelorApi api;
        private readonly PendingRides pending;

        public RideSaver(WelrelorApi api, PendingRides pending)
        {
            this.api = api;
            this.pending = pending;
        }

        /// <summary>The id of the most recent ride this saver saved. <c>null</c>
        /// until a ride makes it to the server.</summary>
        public long? LastSavedId { get; private set; }

        public async Task<(Outcome outcome, string message)> SaveAsync(RecordedRide ride)
        {
            if (!ride.Saveable)
                return (Outcome.TooShort, "Ride a little longer to save it.");

            // Persisted before the attempt, not after it fails: the whole point
            // is that nothing between here and the server can lose the ride.
            pending.Keep(ride);

            if (!api.SignedIn)
                return (Outcome.KeptForLater, "Sign in and this ride uploads to your account.");

            try
            {
                var saved = await api.SaveRideAsync(ride);
                pending.Forget(ride);
                LastSavedId = saved.Id;
                // Only the reply value "uploading" gets the Strava wording. Any other value reads
                // as a plain save.
                return (Outcome.Saved, saved.Strava == "uploading" ? "Ride saved. Uploading to Strava." : "Ride saved.");
            }
            catch (ApiException e) when (e.Status == 422)
            {
                // The server saw it and refused it. Retrying the same payload can
                // never succeed, so holding it would just mean retrying forever.
                pending.Forget(ride);
                return (Outcome.Rejected, e.Message);
            }
            catch (ApiException)
            {
                // Any other failure, whether offline, a timeout, a 5xx or a 401, leaves the file
                // in place for a later retry.
                return (Outcome.KeptForLater, "Couldn't reach Welrelor — the ride is kept and uploads next time.");
            }
        }

        /// <summary>
        /// Retries queued rides from a previous session. Stops at the first failure
        /// — if it's signal, the rest would only confirm the point at the cost of
        /// another round of waiting. A server rejection, by contrast, is the ride's
        /// own problem and must not hold up the rest of the queue behind it.
        /// </summary>
        public async Task<int> RetryPendingAsync()
        {
            if (!api.SignedIn) return 0;

            int saved = 0;
            // The order follows the directory listing, so no particular ride is guaranteed to go
            // first.
            foreach (RecordedRide ride in pending.All())
            {
                try
                {
                    await api.SaveRideAsync(ride);
                    pending.Forget(ride);
                    saved++;
                }
                catch (ApiException e) when (e.Status == 422)
                {
                    pending.Forget(ride);
                }
                catch (ApiException) { break; }
            }
            return saved;
        }

        /// <summary>
        /// This reads and parses every pending file each time it is called, so it costs as much as
        /// a full load.
        /// </summary>
        public int PendingCount => pending.All().Count;
    }
}
