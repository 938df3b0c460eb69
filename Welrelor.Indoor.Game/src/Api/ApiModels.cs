using Welrelor.Indoor.Game.Rider;
using Newtonsoft.Json;

namespace Welrelor.Indoor.Game.Api
{
    /// <summary>The shapes the API sends and takes, as public fields with their
    /// json keys.</summary>
    public sealed class Me
    {
        /// <summary>
        /// Field names follow C# style while the JsonProperty keys carry the server's snake_case.
        /// Renaming a field is safe, but changing a key breaks deserialisation.
        /// </summary>
        [JsonProperty("id")] public long Id;
        [JsonProperty("first_name")] public string FirstName;
        [JsonProperty("next_step")] public string NextStep;
        [JsonProperty("pro")] public bool Pro;
        [JsonProperty("strava_connected")] public bool StravaConnected;
        [JsonProperty("admin")] public bool Admin;
        [JsonProperty("units")] public string Units;
        [JsonProperty("weight_kg")] public float WeightKg;
        [JsonProperty("height_cm")] public float HeightCm;
        [JsonProperty("ftp")] public int Ftp;
        [JsonProperty("wheel_circumference_mm")] public float WheelCircumferenceMm;
        /// <summary>
        /// Carries the rider appearance object as one nested value. Its shape is defined by
        /// RiderLook.
        /// </summary>
        [JsonProperty("rider_appearance")] public RiderLook Look;
        [JsonProperty("sex")] public string Sex;
    }

    /// <summary>One route as the picker lists it — name, length, climb, and the outline
    /// it's drawn with. Lock state is the server's to decide; the client relays it.</summary>
    public sealed class RouteSummary
    {
        /// <summary>
        /// These keys must match the server's route listing. A key that is missing leaves the field
        /// at its default: 0, false or null.
        /// </summary>
        [JsonProperty("id")] public long Id;
        [JsonProperty("name")] public string Name;
        [JsonProperty("distance_km")] public float DistanceKm;
        [JsonProperty("ascent_m")] public float AscentM;
        [JsonProperty("locked")] public bool Locked;

        /// <summary>
        /// The outline and elevation come as encoded strings, not arrays. ElevMin and ElevMax give
        /// the range for scaling the elevation profile.
        /// </summary>
        [JsonProperty("map_points")] public string MapPoints;
        [JsonProperty("elev_points")] public string ElevPoints;
        [JsonProperty("elev_min")] public float ElevMin;
        [JsonProperty("elev_max")] public float ElevMax;
    }
}
