using Newtonsoft.Json;

namespace Welrelor.Indoor.Game
{
    /// <summary>The shared JSON settings, so that every file is read and
    /// written in ONE dialect. Null values are left out when writing.</summary>
    public static class ServerJson
    {
        /// <summary>
        /// Shared and mutable; any change here alters every reader and writer that uses it.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
        };

        /// <summary>Deserialise with the shared settings, so a file that
        /// carries a field this build does not know is still read rather than
        /// thrown away.</summary>
        public static T Read<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);
    }
}
