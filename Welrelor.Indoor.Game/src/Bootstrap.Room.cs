using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Welrelor.Indoor.Game.Api;
using Welrelor.Indoor.Game.Net;
using Welrelor.Indoor.Game.Ride;
using Welrelor.Indoor.Game.Rooms;
using Welrelor.Indoor.Platform;
using Newtonsoft.Json.Linq;

namespace Welrelor.Indoor.Game
{
    /// <summary>
    /// Riding in a room: the room's session over the cable, the peer links between its riders,
    /// the roster, and the other riders placed on the course from their telemetry.
    /// </summary>
    public sealed partial class Bootstrap
    {
        /// <summary>How far apart, sideways, the other riders of a room ride.</summary>
        const float RoomLaneM = 1.2f;

        RoomSession room;
        PeerMesh mesh;
        RoomRoster roster;
        float rosterAt;
        readonly Dictionary<string, PeerMesh.Telemetry> heard = new Dictionary<string, PeerMesh.Telemetry>();

        IEnumerable<JObject> RoomMembers => room.Members.Values.Select(m => JObject.FromObject(m));

        /// <summary>Creates (room=new, on the URL's terrain) or joins the room the URL names and
        /// rides its course, held until the host starts it; false when there is no room to enter.</summary>
        async Task<bool> EnterRoom(string url)
        {
            string token = Query(url, "room");
            if (token == null) return false;
            RoomInfo info;
            try { info = token == "new" ? await api.CreateRoomAsync(Query(url, "terrain") ?? "mixed") : await api.JoinRoomAsync(token); }
            catch (ApiException e)
            {
                Debug.LogWarning("[room] can't enter: " + e.Message);
                return false;
            }
            Debug.Log($"[room] {info.Token} ({info.Status}): invite {info.InviteUrl}");

            room = new RoomSession(api.Cable(), info);
            var makePeer = PlatformServices.PeerConnection;
            mesh = new PeerMesh(info.Token, room.MemberId, room.HostId, room.HostEpoch,
                makePeer == null ? null : () => makePeer("browser"), room.Signal);
            room.SignalReceived += signal => _ = mesh.HandleSignal(signal);
            room.Changed += OnRoomChanged;
            room.Notice += notice => Debug.Log("[room] " + notice);
            room.Ended += why =>
            {
                Debug.Log("[room] " + why);
                LeaveRoom();
            };
            mesh.TelemetryReceived += t => heard[t.PeerId] = t;
            mesh.HostClaim += (id, epoch) => room.Control("host_claim", new JObject { ["epoch"] = epoch });
            mesh.Start(RoomMembers);

            document.rootVisualElement.Add(roster = new RoomRoster());
            BeginRide(Generated(info.Terrain, (uint)info.WorldSeed.GetValueOrDefault()), null);
            ride.Holding = info.Status != "started";
            return true;
        }

        void OnRoomChanged()
        {
            mesh.UpdateParticipants(RoomMembers, room.HostId, room.HostEpoch, authoritativeHost: true);
            if (room.Status == "started" && ride.Holding)
            {
                ride.Holding = false;
                Debug.Log("[room] the ride is on");
            }
        }

        /// <summary>The room's lobby: this rider is ready (or not) to go.</summary>
        public void SetReady(bool ready)
        {
            if (room != null) room.SetReady(ready);
        }

        /// <summary>The room's lobby: the host starts the shared ride.</summary>
        public async void StartRoom()
        {
            if (room == null || !room.IsHost)
            {
                Debug.LogWarning("[room] only the room's host starts it");
                return;
            }
            try { await api.StartRoomAsync(room.Room.Token, room.HostEpoch); }
            catch (ApiException e) { Debug.LogWarning("[room] not started: " + e.Message); }
        }

        async void LeaveRoom()
        {
            if (room == null) return;
            string token = room.Room.Token;
            mesh.Stop();
            room.Close();
            roster.RemoveFromHierarchy();
            ride.Remotes.Clear();
            room = null;
            heard.Clear();
            try { await api.LeaveRoomAsync(token); }
            catch (ApiException e) { Debug.LogWarning("[room] leaving: " + e.Message); }
        }

        /// <summary>Where a rider is now by their last telemetry, ridden on at its speed since unless
        /// they dropped out.</summary>
        static float ProgressOf(PeerMesh.Telemetry t, bool away) =>
            ((float?)t.Values["progressM"] ?? 0) + (away ? 0 : ((float?)t.Values["speedKmh"] ?? 0) / 3.6f
            * (System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - t.ReceivedAt) / 1000f);

        /// <summary>Each frame: the socket and the peer links, this rider's telemetry out, the others
        /// placed on the course, and the roster twice a second.</summary>
        void TickRoom()
        {
            room.Tick(ActionCableClient.Clock());
            if (room == null) return;
            mesh.Tick();
            mesh.BroadcastTelemetry(new JObject
            {
                ["progressM"] = ride.ProgressM, ["speedKmh"] = ride.SpeedKmh, ["courseLengthM"] = ride.CourseLengthM,
                ["distanceM"] = ride.DistanceM, ["watts"] = ride.Watts, ["cadence"] = ride.Rpm,
                ["status"] = ride.Paused ? "paused" : "riding",
            });

            var rows = new List<RoomRoster.Row>
            {
                new RoomRoster.Row { Name = room.Members.TryGetValue(room.MemberId, out var me) ? me.Name : "You", You = true, Connected = true, Watts = ride.Watts },
            };
            int lane = 0;
            foreach (var member in room.Members.Values)
            {
                if (member.Id == room.MemberId) continue;
                heard.TryGetValue(member.Id, out var t);
                var row = new RoomRoster.Row { Name = member.Name, Connected = !member.Disconnected };
                if (t != null)
                {
                    float at = ProgressOf(t, member.Disconnected);
                    // A rider who dropped out keeps the place last heard in the roster, off the course.
                    if (!member.Disconnected)
                        ride.Remotes.Set(member.Id, at, (float?)t.Values["speedKmh"] ?? 0, member.Name,
                            (lane % 2 == 0 ? 1 : -1) * RoomLaneM * (1 + lane / 2), PaceGroup.Kits[lane % PaceGroup.Kits.Length]);
                    row.GapM = RoomRoster.CircularGap(at, ride.ProgressM, ride.CourseLengthM);
                    row.Watts = (float?)t.Values["watts"] ?? 0;
                }
                lane++;
                rows.Add(row);
            }
            if (Time.unscaledTime < rosterAt) return;
            rosterAt = Time.unscaledTime + 0.5f;
            roster.Show(rows);
        }
    }
}
