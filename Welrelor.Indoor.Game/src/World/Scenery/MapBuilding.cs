using System.Collections.Generic;
using Newtonsoft.Json;

namespace Welrelor.Indoor.Game.World.Scenery
{
    // A footprint: a building, church, castle, farm, fuel station, court or object batch.
    public sealed class MapBuilding
    {
        /// <summary>
        /// Latitude/longitude of the footprint's centre.
        /// </summary>
        [JsonProperty("c")] public double[] Centre;
        /// <summary>
        /// The mapped outline as metre offsets from the centre; without one the footprint is the
        /// W × D box turned by A.
        /// </summary>
        [JsonProperty("ring")] public List<float[]> Ring;
        [JsonProperty("w")] public float W;
        [JsonProperty("d")] public float D;
        /// <summary>
        /// Yaw in radians.
        /// </summary>
        [JsonProperty("a")] public float A;
        [JsonProperty("h")] public float H;
        [JsonProperty("kind")] public string Kind;
        [JsonProperty("roof")] public string Roof;
        [JsonProperty("roof_height")] public float RoofHeight;
        [JsonProperty("wall_colour")] public string WallColour;
        [JsonProperty("roof_colour")] public string RoofColour;
    }
}
