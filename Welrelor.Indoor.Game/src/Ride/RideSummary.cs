using System;
using System.Linq;

namespace Welrelor.Indoor.Game.Ride
{
    // The finished-ride numbers the dialogs show, worked out once from the ride's per-second record.
    public readonly struct RideSummary
    {
        public readonly int Seconds;
        public readonly float DistanceM;
        public readonly float ClimbM;
        public readonly int AvgWatts, MaxWatts, NormalizedWatts;
        public readonly int AvgHr, MaxHr;   // sensor samples only (0 = no strap paired)

        public RideSummary(RecordedRide ride, float distanceM, float climbM)
        {
            // The duration runs to the end of the last sample's second, so pause gaps count:
            // samples at 0 through 4 and then 20 give 21 s.
            Seconds = ride.Time.Count > 0 ? ride.Time[ride.Time.Count - 1] + 1 : 0;
            DistanceM = distanceM;
            ClimbM = climbM;
            AvgWatts = ride.Watts.Count > 0 ? (int)Math.Round(ride.Watts.Average()) : 0;
            MaxWatts = ride.Watts.Count > 0 ? ride.Watts.Max() : 0;
            NormalizedWatts = Normalized(ride.Watts.ToArray());
            // Zero readings are left out, so the heart-rate average covers only seconds when the
            // strap reported.
            var hrs = ride.HeartRate.Where(h => h > 0).ToArray();
            AvgHr = hrs.Length > 0 ? (int)Math.Round(hrs.Average()) : 0;
            MaxHr = hrs.Length > 0 ? hrs.Max() : 0;
        }

        /// Coggan normalised power — the standard: 30 s rolling average, raised to the 4th power, meaned,
        /// 4th root. Second-by-second values, so the window is seconds; short rides fall back to the plain
        /// average rather than a half-filled window.
        public static int Normalized(int[] watts)
        {
            if (watts.Length == 0) return 0;
            if (watts.Length < 30) return (int)Math.Round(watts.Average());
            double sum = 0, acc = 0; int n = 0;
            for (int i = 0; i < watts.Length; i++)
            {
                sum += watts[i];
                // The first 30 s window is full at index 29, so n counts Length-29 windows and is
                // always at least 1 at this point.
                if (i >= 30) sum -= watts[i - 30];              // trailing 30 s window
                if (i >= 29)
                {
                    var avg = sum / 30.0; acc += avg * avg * avg * avg; n++;
                }
            }
            // The mean of fourth powers favours hard efforts: 30 s at 100 W then 30 s at 300 W
            // comes out well above the 200 W average.
            return (int)Math.Round(Math.Pow(acc / n, 0.25));
        }
    }
}
