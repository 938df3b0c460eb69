using System.Collections.Generic;
using Newtonsoft.Json;

namespace Welrelor.Indoor.Game.World.Scenery
{
    // A closed area: water, a wood or a marina, as latitude/longitude pairs.
    public sealed class MapRing
    {
        [JsonProperty("ring")] public List<double[]> Ring;
        /// <summary>
        /// "needleleaved" for conifer woods; null otherwise.
        /// </summary>
        [JsonProperty("leaf")] public string Leaf;
    }
}
