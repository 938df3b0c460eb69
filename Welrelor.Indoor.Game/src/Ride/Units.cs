using UnityEngine;

namespace Welrelor.Indoor.Game.Ride
{
    // The display unit system — the same two a cyclist buys a computer in: km/h, or mph. The ride is
    // RECORDED in metres either way; only the drawn numbers change.
    public readonly struct Units
    {
        public readonly string Dist;      // "km" | "mi"
        public readonly string Speed;     // "km/h" | "mph"
        public readonly string Elev;      // "m" | "ft"
        public readonly float PerKm;      // km factor (km→mi = 0.621371)
        public readonly float PerM;       // m factor  (m→ft = 3.28084)

        Units(string dist, string speed, string elev, float perKm, float perM)
        { Dist = dist; Speed = speed; Elev = elev; PerKm = perKm; PerM = perM; }

        public static readonly Units Metric = new("km", "km/h", "m", 1f, 1f);
        public static readonly Units Imperial = new("mi", "mph", "ft", 0.621371f, 3.28084f);

        /// The currently applied system. Metric when nothing has been applied yet.
        public static Units Current = Metric;

        /// <summary>
        /// Any value other than the exact string "imperial", including null, gives metric.
        /// </summary>
        public static Units For(string units) => units == "imperial" ? Imperial : Metric;

        // Formatted readouts (unit suffix included — the HUD composes speed as value + unit).
        public string Distance(float metres) => $"{metres / 1000f * PerKm:0.0} {Dist}";
        /// <summary>
        /// The value is rounded before formatting, so 10 m comes out as "33 ft".
        /// </summary>
        public string Climb(float metres) => $"{Mathf.Round(metres * PerM):0} {Elev}";
        public float SpeedOf(float ms) => ms * 3.6f * PerKm;

        // The unit-sensitive readouts passed back to the named RideHUD render hooks, in the active
        // system: (distanceText, remainText, circuitText, circuitSubText). DistanceM is along the ride,
        // TotalM the measured route length (0 = not measured), closed whether the route is a loop — only
        // then are laps counted.
        public (string dist, string remain, string circuit, string circuitSub) DistanceReadout(float distanceM, float totalM, bool closed)
        {
            var d = Mathf.Max(0f, distanceM) / 1000f * PerKm;
            // A route of 100 m or less counts as unmeasured, and only the distance is shown.
            if (totalM <= 100f) return ($"{d:0.0}", null, null, null);
            var total = totalM / 1000f * PerKm;
            if (!closed) return ($"{d:0.0}", null, null, $"Route length {total:0.0} {Dist}");
            // Laps start from zero internally and are shown from one: 25 km on a 10 km loop reads
            // "Lap 3".
            var lap = Mathf.FloorToInt(Mathf.Max(0, distanceM) / totalM);
            return ($"{d:0.0}", null, null, $"Lap {lap + 1} · lap length {total:0.0} {Dist}");
        }
    }
}
