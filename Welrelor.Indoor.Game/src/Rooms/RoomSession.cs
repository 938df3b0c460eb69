/*
 * Mirrors room membership, host authority, status and endpoint state from messages on one
 * ActionCable subscription, which is opened in the constructor. Receive dispatches on each
 * message's type, updates Members and the host fields, and raises Changed, Notice or Ended.
 * Control, telemetry and signaling messages are passed on through their own events. Tick must be
 * called regularly: it drives the cable and sends a heartbeat every twelve seconds once the
 * subscription is confirmed. Ready, control, telemetry and heartbeat messages carry a version
 * field, while signal envelopes are sent as given.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json.Linq;
using Welrelor.Indoor.Game.Net;

namespace Welrelor.Indoor.Game.Rooms {

// The room's online life: its membership snapshot and the
// channel carrying it (heartbeats and roster updates over one socket),
// the ready toggle, and the WebRTC signaling the coordinator relays.
public sealed class RoomSession {
    public RoomInfo Room { get; }
    public string MemberId { get; private set; }
    public string HostId { get; private set; }
    public int HostEpoch { get; private set; }
    public bool Connected => subscription.Confirmed;
    public event Action Changed;
    public event Action<string> Notice;
    public event Action<string> Ended;
    public event Action<JObject> SignalReceived;
    public event Action<JObject> ControlReceived;
    public event Action<string, JObject> TelemetryRelayed;

    public const float HeartbeatSeconds = 12f;
    const int Version = 1;

    public RoomSession(ActionCableClient cable, RoomInfo room, string endpointId = null) {
        this.cable = cable;
        Room = room;
        MemberId = room.Me?.MemberId;
        HostId = room.HostId;
        HostEpoch = room.HostEpoch;
        Status = room.Status;
        foreach (var m in room.Members) Members[m.Id] = m;
        // Without a caller-supplied endpoint id, a fresh GUID identifies this session's endpoint.
        subscription = cable.Subscribe(new { channel = "IndoorRoomChannel", token = room.Token, endpointId = endpointId ?? Guid.NewGuid().ToString() });
        subscription.Confirm += () => {
            // Sends a heartbeat as soon as the subscription is confirmed and schedules the next
            // one. Until then nextHeartbeat stays at infinity, so Tick sends nothing.
            Heartbeat();
            nextHeartbeat = ActionCableClient.Clock() + HeartbeatSeconds;
            Changed?.Invoke();
        };
        subscription.Rejected += () => Ended?.Invoke("This room is no longer available.");
        subscription.Received += Receive;
    }

    /// <summary>
    /// now must come from the same clock as ActionCableClient.Clock, because the first deadline is
    /// taken from it.
    /// </summary>
    public void Tick(float now) {
        cable.Tick(now);
        if (subscription.Confirmed && now >= nextHeartbeat) { Heartbeat(); nextHeartbeat = now + HeartbeatSeconds; }
    }

    public void SetReady(bool ready) => cable.Perform(subscription, "control",
        new JObject { ["version"] = Version, ["kind"] = "ready", ["payload"] = new JObject { ["ready"] = ready } });

    // WebRTC signaling to the whole room.
    public void Signal(JObject envelope) => cable.Perform(subscription, "signal", envelope);
    // Arbitrary room control: kind plus payload; "to" names one rider, omitted means all.
    public void Control(string kind, JObject payload, string to = null) {
        // A null payload is sent as an empty object, and the to field is added only for a single
        // recipient.
        var data = new JObject { ["version"] = Version, ["kind"] = kind, ["payload"] = payload ?? new JObject() };
        if (to != null) data["to"] = to;
        cable.Perform(subscription, "control", data);
    }

    // Live telemetry share, numbered in sequence.
    public void RelayTelemetry(JObject telemetry) => cable.Perform(subscription, "telemetry",
        new JObject { ["version"] = Version, ["sequence"] = ++relaySequence, ["telemetry"] = telemetry });

    public void Close() => cable.Unsubscribe(subscription);

    void Heartbeat() => cable.Perform(subscription, "heartbeat", new JObject { ["version"] = Version });

    // Follow room authority forward only, so a late broadcast cannot hand
    // host back to a rider who has since left.
    void AcceptAuthority(JObject data) {
        // A missing or non-integer epoch becomes -1 and is rejected whenever HostEpoch is
        // nonnegative. An equal epoch is accepted, so epoch 3 against HostEpoch 3 reapplies
        // hostId.
        int epoch = data["hostEpoch"]?.Type == JTokenType.Integer ? (int)data["hostEpoch"] : -1;
        if (epoch < HostEpoch || data["hostId"] == null) return;
        HostEpoch = epoch;
        HostId = (string)data["hostId"];
        // Only a member whose id matches the new host keeps Host set. If the host is not listed,
        // no member is marked.
        foreach (var m in Members.Values) m.Host = m.Id == HostId;
    }

    static RoomMember Member(JToken t) => t?.ToObject<RoomMember>();

    public void Receive(JObject data) {
        switch ((string)data["type"]) {
            case "roster":
                // Adopts the member id from the roster when RoomInfo had no current member.
                if (MemberId == null) MemberId = (string)data["memberId"];
                AcceptAuthority(data);
                // The roster replaces the dictionary wholesale. Entries without an id are dropped,
                // and a duplicate id keeps the last entry.
                Members.Clear();
                foreach (var m in data["members"] ?? new JArray()) {
                    var member = Member(m);
                    if (member?.Id != null) Members[member.Id] = member;
                }
                // Absence from the roster means this client is out, so Ended fires and Changed is
                // skipped.
                if (MemberId != null && !Members.ContainsKey(MemberId)) { Ended?.Invoke("You left the room."); return; }
                // Updated only when the roster carries a real boolean.
                if (data["endpointActive"] is { Type: JTokenType.Boolean }) EndpointActive = (bool)data["endpointActive"];
                Changed?.Invoke();
                break;
            case "presence": {
                AcceptAuthority(data);
                var m = Member(data["member"]);
                if (m == null || m.Id == null) return;
                string action = (string)data["action"];
                if (action == "connected") Members[m.Id] = m;
                else if (action == "left") {
                    if (m.Id == MemberId) { Ended?.Invoke("You left the room."); return; }
                    Members.Remove(m.Id);
                }
                else if (action == "endpoint_changed") Members[m.Id] = m;
                else if (m.Id != MemberId && Members.TryGetValue(m.Id, out var known)) known.Disconnected = true;
                Changed?.Invoke();
                break;
            }
            case "endpoint":
                // A missing active flag counts as inactive and also raises the notice.
                EndpointActive = data["active"]?.Value<bool>() ?? false;
                if (!EndpointActive) Notice?.Invoke("This room is open on another device.");
                Changed?.Invoke();
                break;
            case "control": {
                string from = (string)data["from"] ?? "";
                string kind = (string)data["kind"];
                // A missing sender becomes an empty id, so its ready update finds no member. Every
                // control message still reaches ControlReceived.
                if (kind == "ready" && Members.TryGetValue(from, out var member))
                { member.Ready = data["payload"]?["ready"]?.Value<bool>() ?? false; Changed?.Invoke(); }
                else if (kind == "ride_finished") Notice?.Invoke((Members.TryGetValue(from, out var rider) ? rider.Name : "A rider") + " finished their ride");
                ControlReceived?.Invoke(data);
                break;
            }
            case "error":
                var code = (string)data["code"] ?? "";
                if (code == "membership_inactive") Ended?.Invoke("You're no longer in this room.");
                else if (code == "too_many_tabs") Notice?.Invoke("This room is already open on too many devices.");
                else if (code != "subscription_stale") Debug.LogWarning($"[room] {code}");
                break;
            case "telemetry": {
                string from = (string)data["from"];
                // Discards echoes of this client's own telemetry and any payload that is not an
                // object.
                if (from != null && from != MemberId && data["telemetry"] is JObject telemetry)
                    TelemetryRelayed?.Invoke(from, telemetry);
                break;
            }
            case "room_status":
                // A missing status keeps the previous one, so a repeated message while finished
                // notifies again.
                Status = (string)data["status"] ?? Status;
                if (Status == "finished") Notice?.Invoke("The shared ride has ended");
                Changed?.Invoke();
                break;
            default:
                // Messages of any other type that carry a kind are treated as WebRTC signaling.
                if (data["kind"] != null) SignalReceived?.Invoke(data);
                break;
        }
    }

    /// <summary>
    /// False while the member id is unknown, even if HostId is null too.
    /// </summary>
    public bool IsHost => MemberId != null && MemberId == HostId;
    public string Status { get; private set; }
    /// <summary>
    /// Starts true until the server reports otherwise.
    /// </summary>
    public bool EndpointActive { get; private set; } = true;

    /// <summary>
    /// Keyed by member id. The objects are changed in place by ready, host and disconnect updates.
    /// </summary>
    public readonly Dictionary<string, RoomMember> Members = new Dictionary<string, RoomMember>();

    readonly ActionCableClient cable;
    readonly ActionCableClient.Subscription subscription;
    long relaySequence;
    float nextHeartbeat = float.PositiveInfinity;
}

}
