using Newtonsoft.Json;

namespace Welrelor.Indoor.Game.Route
{
    /// <summary>
    /// One elevation-profile sample; JSON keys are the single letters "d" and "g".
    /// </summary>
    public struct ProfilePoint
    {
        /// <summary>Cumulative distance in metres.</summary>
        [JsonProperty("d")]
        public float D;

        /// <summary>Grade in percent.</summary>
        [JsonProperty("g")]
        public float G;
    }
}
