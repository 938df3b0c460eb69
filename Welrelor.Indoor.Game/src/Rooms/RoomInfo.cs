/*
 * Maps the coordinator's JSON room description onto public fields through Newtonsoft attributes.
 * RoomSession reads the host, epoch, status and member list from it once, at construction, and
 * from then on keeps its own copies.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Welrelor.Indoor.Game.Rooms {
public sealed class RoomInfo {
    [JsonProperty("token")]          public string Token;
    [JsonProperty("invite_url")]     public string InviteUrl;
    [JsonProperty("mode")]           public string Mode;
    [JsonProperty("terrain")]        public string Terrain;
    /// <summary>
    /// Nullable, so a missing seed is not confused with a seed of zero.
    /// </summary>
    [JsonProperty("world_seed")]     public long? WorldSeed;
    [JsonProperty("status")]         public string Status;
    [JsonProperty("max_players")]    public int MaxPlayers;
    [JsonProperty("host_id")]        public string HostId;
    [JsonProperty("host_epoch")]     public int HostEpoch;
    [JsonProperty("current_member")] public CurrentMember Me;
    /// <summary>
    /// Starts as an empty list, so RoomSession can loop over it when the JSON has no members key.
    /// </summary>
    [JsonProperty("members")]        public List<RoomMember> Members = new List<RoomMember>();
    [JsonProperty("rtc_configuration")] public JObject RtcConfiguration;
    [JsonProperty("route")]          public RoomRoute Route;
    [JsonProperty("joined")]         public bool? Joined;

    public sealed class CurrentMember {
        [JsonProperty("member_id")]          public string MemberId;
        [JsonProperty("host")]               public bool Host;
        [JsonProperty("connection_version")] public int ConnectionVersion;
    }
}

public sealed class RoomMember {
    [JsonProperty("member_id")]    public string Id;
    [JsonProperty("display_name")] public string Name;
    [JsonProperty("host")]         public bool Host;
    [JsonProperty("ready")]        public bool Ready;
    /// <summary>
    /// Not serialized. RoomSession sets it on unrecognized presence actions, and a later roster
    /// builds new objects that clear it.
    /// </summary>
    [JsonIgnore]                   public bool Disconnected;
}

public sealed class RoomRoute {
    [JsonProperty("id")]          public long Id;
    [JsonProperty("name")]        public string Name;
    [JsonProperty("distance_km")] public float DistanceKm;
    [JsonProperty("payload_url")] public string PayloadUrl;
    [JsonProperty("map_url")]     public string MapUrl;
}

}
