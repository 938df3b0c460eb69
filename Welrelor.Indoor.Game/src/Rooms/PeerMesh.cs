/*
 * Keeps a full mesh of peer connections for one indoor room of at most six riders, with signaling
 * sent through an injected callback and two data channels per peer, "state" and "telemetry".
 * Members arrive through UpdateParticipants, AddParticipant or an inbound signal, and EnsurePeer
 * builds one Peer per allowed remote member. The member whose id sorts lower creates the channels
 * and sends the offer, and HandleSignal answers it or applies ICE candidates tied to the same
 * attempt id. Inbound channel messages pass size, rate, version, sender, connection-id and
 * sequence checks before any event fires. The host pushes snapshots, and Tick drives heartbeats,
 * stale detection, jittered reconnects and host claims; Start must run first, because HandleSignal
 * and Tick do nothing until then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Welrelor.Indoor.Platform;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Welrelor.Indoor.Game.Rooms
{
    /// <summary>
    /// Every piece of mutable state is a field of this instance. It is read and written from public
    /// calls, channel callbacks and async continuations with no locking, so each callback and
    /// continuation first checks that its Peer is still the registered one.
    /// </summary>
    public sealed class PeerMesh
    {
        /// <summary>
        /// A parsed signal attempt string, either "connectionId.sequence" or the legacy
        /// "memberId:sequence". For the legacy form, Legacy is set and ConnectionId comes from
        /// LegacyConnectionId.
        /// </summary>
        private struct AttemptInfo
        {
            public string Value;
            public string ConnectionId;
            public long Sequence;
            public bool Legacy;
        }

        /// <summary>
        /// A validated signal. Offers and answers fill Sdp, and ICE messages fill Candidate with
        /// the sanitized JSON that NormalizeCandidate produced.
        /// </summary>
        private struct SignalPayload
        {
            public AttemptInfo Attempt;
            public string Sdp;
            public string Candidate;
        }

        /// <summary>
        /// The argument of TelemetryReceived. SentAt is on the sender's clock and ReceivedAt on the
        /// local now(), so their difference mixes two clocks.
        /// </summary>
        public sealed class Telemetry
        {
            public string PeerId;
            public JObject Values;
            public long Sequence;
            public long SentAt;
            public long ReceivedAt;
        }

        /// <summary>
        /// A fixed one-second window counter that AcceptRawInbound uses to limit inbound messages
        /// per channel kind.
        /// </summary>
        private sealed class Rate
        {
            public long WindowStartedAt;
            public int Count;
        }

        /// <summary>
        /// Per-remote-member connection state. A reconnect replaces the whole object, so callbacks
        /// compare identity with peers[Id] to ignore events from an older instance.
        /// </summary>
        private sealed class Peer
        {
            public string Id;
            public IPeerConnection Pc;
            public IDataChannel StateChannel;
            public IDataChannel TelemetryChannel;
            /// <summary>
            /// The attempt id now being negotiated. An offer with a different attempt forces
            /// renegotiation, and an answer or ICE message with a different attempt is dropped.
            /// </summary>
            public string Attempt;
            /// <summary>
            /// An attempt id learned from ICE candidates that arrived before any offer. A later
            /// offer for the same attempt keeps the buffered candidates.
            /// </summary>
            public string PendingAttempt;
            /// <summary>
            /// Candidates held until a remote description exists. FlushCandidates applies them.
            /// </summary>
            public readonly List<string> PendingCandidates = new List<string>();
            /// <summary>
            /// Counts candidates for the current attempt, whether buffered or applied, so one
            /// attempt cannot exceed MaxPendingIceCandidates in total.
            /// </summary>
            public int IceCandidatesSeen;
            public long CreatedAt;
            public long LastSeenAt;
            /// <summary>
            /// Set only by state traffic, through MarkPeerSeen with state true. It stays null until
            /// the first such message, and HealthTick treats null as a connection that never became
            /// established.
            /// </summary>
            public long? LastStateSeenAt;
            public long? DisconnectedAt;
            public string ConnectionState = "connecting";
            /// <summary>
            /// The connection id the peer is currently speaking from. ObserveRemoteConnection
            /// replaces it and resets the sequence counters below.
            /// </summary>
            public string RemoteConnectionId;
            /// <summary>
            /// Stays true until the peer sends an explicit connectionId or a modern attempt. After
            /// that, messages without a connectionId are dropped.
            /// </summary>
            public bool LegacyConnectionAllowed = true;
            /// <summary>
            /// Records which connection already sent a hello, so a repeated hello does not trigger
            /// another snapshot.
            /// </summary>
            public string HelloConnectionId;
            /// <summary>
            /// Up to four earlier connection ids of this peer. Signals and messages from them are
            /// rejected.
            /// </summary>
            public readonly List<string> RetiredConnectionIds = new List<string>();
            public long LastTelemetrySequence;
            public long LastStateSequence;
            /// <summary>
            /// Starts at -1 so that a snapshot with revision 0 passes the strict greater-than
            /// check.
            /// </summary>
            public long LastSnapshotRevision = -1;
            /// <summary>
            /// Halving long.MinValue keeps now() minus this value inside the long range. The first
            /// snapshot request therefore sees a huge elapsed time rather than an overflow.
            /// </summary>
            public long LastSnapshotRequestAt = long.MinValue / 2;
            public Rate TelemetryRate;
            public Rate StateRate;
            /// <summary>
            /// Any label other than "state" maps to the telemetry channel. Callers pass only the
            /// two known labels.
            /// </summary>
            public IDataChannel Channel(string label) => label == "state" ? StateChannel : TelemetryChannel;
        }

        /// <summary>
        /// The reconnect schedule for one peer. A null NextAttemptAt means no attempt is scheduled
        /// yet, and Attempts keeps growing until a healthy connection removes the entry.
        /// </summary>
        private sealed class Retry
        {
            public int Attempts;
            public long? NextAttemptAt;
        }

        public const int Version = 1;
        public const int MaxRoomPlayers = 6;
        public const long TelemetryIntervalMs = 250;
        public const long HeartbeatIntervalMs = 3000;
        public const long PeerTimeoutMs = 10000;
        private const int MaxPendingIceCandidates = 64;
        private const int MaxInboundTelemetryPerSecond = 8;
        private const int MaxInboundStatePerSecond = 30;
        /// <summary>
        /// Both delays double per attempt up to a cap. Reconnects run 2000, 4000, 8000, 16000 and
        /// then 30000 ms, and host claims run 2000, 4000, 8000 and then 15000 ms, each before
        /// jitter.
        /// </summary>
        private const long ReconnectBaseMs = 2000,
            ReconnectMaxMs = 30000,
            HostClaimBaseMs = 2000,
            HostClaimMaxMs = 15000;
        /// <summary>
        /// These limits are compared with string Length, so they count UTF-16 characters, not
        /// bytes.
        /// </summary>
        private const int StateMessageLimit = 64 * 1024;
        private const int TelemetryMessageLimit = 16 * 1024;
        private const int SdpLimit = 48 * 1024;
        private const int IceCandidateLimit = 4 * 1024;
        private const int SignalAttemptLimit = 96;
        /// <summary>
        /// SendEncoded compares these with BufferedAmount plus the message length. A send over the
        /// limit is refused, not queued.
        /// </summary>
        private const int StateBufferLimit = 512 * 1024;
        private const int TelemetryBufferLimit = 64 * 1024;
        /// <summary>
        /// Jittered scales a delay by a factor between 0.8 and 1.2.
        /// </summary>
        private const double ReconnectJitter = 0.2;
        /// <summary>
        /// A default GUID string, 36 hex digits and hyphens, matches this pattern, and so does the
        /// 23-character legacy id "legacy_" plus 16 hex digits.
        /// </summary>
        private static readonly Regex ConnectionIdPattern = new Regex("^[A-Za-z0-9_-]{16,80}$");
        /// <summary>
        /// Captures the connection id and a 1 to 10 digit sequence with no leading zero. A sequence
        /// of 0 is rejected, and 10 digits always fits in long.Parse.
        /// </summary>
        private static readonly Regex AttemptPattern = new Regex("^([A-Za-z0-9_-]{16,80})\\.([1-9][0-9]{0,9})$");
        /// <summary>
        /// The prefix cannot contain a colon, so the split is unambiguous. ParseAttempt further
        /// requires the prefix to equal the sender's id.
        /// </summary>
        private static readonly Regex LegacyAttemptPattern = new Regex("^([^:]{1,80}):([1-9][0-9]{0,9})$");
        private static readonly HashSet<string> SignalKinds = new HashSet<string> { "offer", "answer", "ice" };
        private static readonly HashSet<string> ReliableEvents =
            new HashSet<string> { "ready", "ride_start", "ride_finished", "rider_status" };
        private static readonly HashSet<string> TelemetryStatuses =
            new HashSet<string> { "riding", "paused" };
        /// <summary>
        /// Inclusive bounds. NormalizeTelemetry requires progressM and speedKmh, and the other keys
        /// are optional.
        /// </summary>
        private static readonly (string key, double min, double max)[] TelemetryRanges =
        {
            ("progressM", 0, 10000000), ("speedKmh", 0, 150), ("courseLengthM", 0, 10000000),
            ("distanceM", 0, 10000000), ("watts", 0, 3000), ("cadence", 0, 300),
        };

        /// <summary>
        /// A null factory makes Supported false. The mesh then tracks participants but never opens
        /// connections.
        /// </summary>
        private readonly Func<IPeerConnection> rtcFactory;
        private readonly Action<JObject> sendSignal;
        /// <summary>
        /// The host calls this before every SendSnapshotTo, and falls back to the stored snapshot
        /// when it is null or throws.
        /// </summary>
        private readonly Func<JToken> getSnapshot;
        /// <summary>
        /// Expected to return a value in [0,1]. Jittered clamps it and treats NaN as 0.5.
        /// </summary>
        private readonly Func<double> random;
        /// <summary>
        /// Milliseconds. Every timer and timeout in the class reads this clock.
        /// </summary>
        private readonly Func<long> now;
        /// <summary>
        /// Maps member id to merged member JSON. The local member is inserted by the constructor,
        /// kept by UpdateParticipants and refused by RemoveParticipant and AddParticipant.
        /// </summary>
        private readonly Dictionary<string, JObject> participants = new Dictionary<string, JObject>();
        /// <summary>
        /// Holds at most one Peer per remote id. Removing an entry is what makes that Peer's
        /// pending callbacks stale.
        /// </summary>
        private readonly Dictionary<string, Peer> peers = new Dictionary<string, Peer>();
        private readonly Dictionary<string, Retry> reconnects = new Dictionary<string, Retry>();
        /// <summary>
        /// Holds the epoch being claimed (HostEpoch + 1), the claims made for it so far and the
        /// earliest time of the next claim. The reset value is (null, 0, 0).
        /// </summary>
        private (int? epoch, int attempts, long nextAt) hostClaim;
        private JToken snapshot;
        private long snapshotRevision;
        private long startedAt;
        private long lastHealthAt;
        /// <summary>
        /// Incremented for each offer, so attempt ids from this ConnectionId never repeat within
        /// the instance.
        /// </summary>
        private long signalSequence;
        private long stateSequence;
        private long telemetrySequence;
        /// <summary>
        /// Starts far in the past, so the first BroadcastTelemetry passes the interval check
        /// without overflow.
        /// </summary>
        private long lastTelemetrySentAt = long.MinValue / 2;
        public string RoomId { get; }
        public string MemberId { get; }
        public string ConnectionId { get; }
        public string HostId { get; private set; }
        public int HostEpoch { get; private set; }
        public bool IsHost => HostId == MemberId;
        public bool Started { get; private set; }
        public bool Supported => rtcFactory != null;
        public event Action<Telemetry> TelemetryReceived;
        public event Action<string, string, JToken> StateEvent;
        public event Action<JToken> SnapshotReceived;
        /// <summary>
        /// Raised with the local id and the proposed epoch. This class never changes HostId on a
        /// claim; only AcceptAuthoritativeHost does, through UpdateParticipants with
        /// authoritativeHost set.
        /// </summary>
        public event Action<string, int> HostClaim;
        /// <summary>
        /// Carries the peer id and the new state. The peer id is null only for the "unsupported"
        /// notice from Start.
        /// </summary>
        public event Action<string, string> ConnectionChanged;
        public event Action<string> Error;

        public PeerMesh(string roomId, string memberId, string hostId, int hostEpoch, Func<IPeerConnection> rtcFactory,
            Action<JObject> sendSignal, Func<JToken> getSnapshot = null, string connectionId = null,
            Func<double> random = null, Func<long> now = null)
        {
            // A blank room or member id throws, and a valid one is trimmed.
            RoomId = string.IsNullOrWhiteSpace(roomId) ? throw new ArgumentException(nameof(roomId)) : roomId.Trim();
            MemberId = string.IsNullOrWhiteSpace(memberId) ? throw new ArgumentException(nameof(memberId)) : memberId.Trim();
            // A supplied connection id must match the same pattern that receivers enforce.
            // Otherwise remote peers would drop every message from this member.
            if (connectionId != null && !ConnectionIdPattern.IsMatch(connectionId))
                throw new ArgumentException(nameof(connectionId));
            this.rtcFactory = rtcFactory;
            this.sendSignal = sendSignal ?? (_ => { });
            this.getSnapshot = getSnapshot;
            // The default GUID string satisfies ConnectionIdPattern.
            ConnectionId = connectionId ?? Guid.NewGuid().ToString();
            this.random = random ?? new Random().NextDouble;
            this.now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            // Seeds the local participant so that participants[MemberId] always exists for hello
            // messages and merges.
            participants[MemberId] = new JObject { ["id"] = MemberId };
            // With no host given, the local member starts as host.
            HostId = string.IsNullOrWhiteSpace(hostId) ? MemberId : hostId;
            // A negative epoch is clamped to 0.
            HostEpoch = Math.Max(0, hostEpoch);
            ResetHostClaim();
        }

        /// <summary>
        /// Compares ordinally, sorts null after every non-null id and returns only -1, 0 or 1. For
        /// example, "Z" sorts before "a" because 90 &lt; 97.
        /// </summary>
        public static int CompareMemberIds(string a, string b)
        {
            if (a == b) return 0;
            if (a == null) return 1;
            if (b == null) return -1;
            return string.CompareOrdinal(a, b) < 0 ? -1 : 1;
        }
        /// <summary>
        /// For two distinct non-null ids, exactly one side returns true. For "alice" and "bob",
        /// alice makes the offer and bob answers.
        /// </summary>
        public static bool DeterministicInitiator(string local, string remote)
            => local != null && remote != null && local != remote && CompareMemberIds(local, remote) < 0;
        /// <summary>
        /// Returns the ordinally lowest non-empty id, or null when none is left.
        /// </summary>
        public static string SelectHostCandidate(IEnumerable<string> ids)
            => ids.Where(i => !string.IsNullOrEmpty(i)).Distinct()
                .OrderBy(i => i, Comparer<string>.Create(CompareMemberIds)).FirstOrDefault();

        /// <summary>
        /// Lists only peers whose state channel is open, in CompareMemberIds order.
        /// </summary>
        public IReadOnlyList<string> ConnectedPeerIds => peers.Values.Where(p => p.StateChannel?.IsOpen == true)
            .Select(p => p.Id).OrderBy(i => i, Comparer<string>.Create(CompareMemberIds)).ToList();
        /// <summary>
        /// Returns "waiting" for members that have no Peer object yet.
        /// </summary>
        public string PeerState(string id) => peers.TryGetValue(id, out var p) ? p.ConnectionState : "waiting";

        /// <summary>
        /// Calling Start again only returns Supported, without reprocessing members. After Stop it
        /// runs in full again.
        /// </summary>
        public bool Start(IEnumerable<JObject> members = null)
        {
            if (Started) return Supported;
            Started = true;
            startedAt = lastHealthAt = now();
            // Started is already true here. When supported, UpdateParticipants therefore creates
            // peers for every allowed member, including ones recorded before Start. A null host
            // leaves the host unchanged.
            UpdateParticipants(members ?? Enumerable.Empty<JObject>(), null, null);
            if (!Supported)
            {
                ConnectionChanged?.Invoke(null, "unsupported");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Closes and removes every peer and clears reconnect state, but keeps participants and the
        /// host, so a later Start reconnects to the same members.
        /// </summary>
        public void Stop()
        {
            Started = false;
            foreach (var id in peers.Keys.ToList()) ClosePeer(id, true, "room-stopped");
            reconnects.Clear();
            ResetHostClaim();
        }

        /// <summary>
        /// Callers may call this often. Work happens at most once per HeartbeatIntervalMs: with
        /// Start at 0, a Tick at 2999 does nothing and a Tick at 3000 runs HealthTick.
        /// </summary>
        public void Tick()
        {
            if (!Started || !Supported) return;
            var t = now();
            if (t - lastHealthAt < HeartbeatIntervalMs) return;
            lastHealthAt = t;
            HealthTick();
        }

        /// <summary>
        /// Treats members as the complete roster. Entries without an id are dropped, and the local
        /// entry is merged from its old fields plus any server copy, with the id forced back to
        /// MemberId.
        /// </summary>
        public void UpdateParticipants(IEnumerable<JObject> members, string hostId = null,
            int? hostEpoch = null, bool authoritativeHost = false)
        {
            var next = new Dictionary<string, JObject>();
            foreach (var m in members)
            {
                var x = Normalize(m);
                if (x != null) next[(string)x["id"]] = x;
            }
            var local = (JObject)participants[MemberId].DeepClone();
            if (next.TryGetValue(MemberId, out var remote)) local.Merge(remote);
            local["id"] = MemberId;
            next[MemberId] = local;
            var others = next.Keys.Where(id => id != MemberId)
                .OrderBy(i => i, Comparer<string>.Create(CompareMemberIds)).ToList();
            // Keeps the five lowest other ids plus the local member. With seven others, the sixth
            // and seventh by ordinal order are dropped and Error is raised.
            var allowed = new HashSet<string>(others.Take(MaxRoomPlayers - 1)) { MemberId };
            if (others.Count > MaxRoomPlayers - 1) Error?.Invoke("Indoor room is limited to six riders");
            // Members no longer allowed lose their participant entry and reconnect schedule, and
            // their peer is closed.
            foreach (var old in participants.Keys.ToList())
                if (!allowed.Contains(old))
                {
                    participants.Remove(old);
                    reconnects.Remove(old);
                    ClosePeer(old, true, "participant-left");
                }
            foreach (var id in allowed)
            {
                // Merges onto the previous copy, so fields missing from the new data are retained.
                var merged = participants.TryGetValue(id, out var old) ? (JObject)old.DeepClone() : new JObject();
                merged.Merge(next[id]);
                participants[id] = merged;
            }
            // Runs after the merge, because AcceptAuthoritativeHost accepts only a host already in
            // participants.
            if (authoritativeHost && hostId != null) AcceptAuthoritativeHost(hostId, hostEpoch ?? 0);
            if (Started && Supported)
                foreach (var id in allowed) if (id != MemberId) EnsurePeer(id);
        }

        /// <summary>
        /// Adds or updates one remote member. It returns false for invalid input, the local id, or
        /// a new member once participants holds six entries, the local member included.
        /// </summary>
        public bool AddParticipant(JObject member)
        {
            var x = Normalize(member);
            var id = (string)x?["id"];
            if (id == null || id == MemberId) return false;
            // An existing member always passes, so updates still work when the room is full.
            if (!participants.ContainsKey(id) && participants.Count >= MaxRoomPlayers) return false;
            var old = participants.TryGetValue(id, out var p) ? (JObject)p.DeepClone() : new JObject();
            old.Merge(x);
            participants[id] = old;
            if (Started && Supported) EnsurePeer(id);
            return true;
        }

        /// <summary>
        /// Refuses the local member and unknown ids. Otherwise it clears the reconnect schedule and
        /// closes the peer.
        /// </summary>
        public bool RemoveParticipant(string id, string reason = "participant-left")
        {
            if (id == null || id == MemberId || !participants.Remove(id)) return false;
            reconnects.Remove(id);
            ClosePeer(id, true, reason);
            return true;
        }

        /// <summary>
        /// Without an explicit revision, the counter advances by one, so a revision of 4 becomes 5.
        /// </summary>
        public void SetSnapshot(JToken value, long? revision = null)
        {
            snapshot = value;
            snapshotRevision = revision ?? snapshotRevision + 1;
        }

        /// <summary>
        /// Host only. It returns true when at least one peer with an open state channel accepted
        /// the message.
        /// </summary>
        public bool BroadcastSnapshot(JToken value, long? revision = null)
        {
            if (!IsHost || value == null) return false;
            SetSnapshot(value, revision);
            return BroadcastState(new JObject
            {
                ["kind"] = "snapshot", ["hostEpoch"] = HostEpoch, ["revision"] = snapshotRevision, ["snapshot"] = snapshot,
            }) > 0;
        }

        /// <summary>
        /// Only a non-host sends this, and the call fails when there is no Peer for HostId or its
        /// state channel cannot send.
        /// </summary>
        public bool RequestSnapshot() => IsHost ? false : SendState(HostId, new JObject { ["kind"] = "snapshot_request" });
        /// <summary>
        /// Sends one of the four reliable events. "ride_start" is host only, a "ready" payload is
        /// cut down to its boolean, and a "rider_status" payload must pass NormalizeTelemetry.
        /// </summary>
        public bool SendReliable(string evt, JToken payload, string to = null)
        {
            if (!ReliableEvents.Contains(evt)) return false;
            if (evt == "ride_start" && !IsHost) return false;
            if (evt == "ready")
            {
                if (!(payload is JObject r) || !(r["ready"] is { Type: JTokenType.Boolean }))
                    return false;
                payload = new JObject { ["ready"] = r["ready"] };
            }
            else if (evt == "rider_status")
            {
                payload = NormalizeTelemetry(payload);
                if (payload == null) return false;
            }
            // The sequence is taken before sending, so a failed send still uses up a number.
            // Receivers require only that each sequence is higher than the last.
            var message = new JObject { ["kind"] = "event", ["event"] = evt, ["payload"] = payload, ["sequence"] = ++stateSequence };
            // Sends to every open state channel when to is null, otherwise to that one peer.
            return to == null ? BroadcastState(message) > 0 : SendState(to, message);
        }

        /// <summary>
        /// Throttles to one message per TelemetryIntervalMs. After a send at 1000, a call at 1200
        /// returns false and one at 1250 proceeds.
        /// </summary>
        public bool BroadcastTelemetry(JObject telemetry)
        {
            var t = now();
            if (t - lastTelemetrySentAt < TelemetryIntervalMs) return false;
            var normalized = NormalizeTelemetry(telemetry);
            if (normalized == null) return false;
            var msg = new JObject
            {
                ["version"] = Version, ["kind"] = "telemetry", ["from"] = MemberId, ["connectionId"] = ConnectionId,
                ["sequence"] = ++telemetrySequence, ["sentAt"] = t, ["telemetry"] = normalized,
            };
            var encoded = Encode(msg, TelemetryMessageLimit);
            if (encoded == null) return false;
            // The throttle moves only after the message passes normalization and the size limit.
            // It moves even when no channel accepts the message.
            lastTelemetrySentAt = t;
            int sent = 0;
            foreach (var p in peers.Values) if (SendEncoded(p.TelemetryChannel, encoded)) sent++;
            return sent > 0;
        }

        /// <summary>
        /// Applies one inbound signal. The version must equal Version, a present roomId must match,
        /// "to" must be this member and "from" must be another member using a known kind.
        /// </summary>
        public async Task<bool> HandleSignal(JObject message)
        {
            if (!Started || message?["version"] is not JToken version ||
                version.Value<int?>() != Version) return false;
            if (message["roomId"] != null && ((string)message["roomId"])?.Trim() != RoomId) return false;
            if (((string)message["to"])?.Trim() != MemberId) return false;
            var from = ((string)message["from"])?.Trim();
            var kind = (string)message["kind"];
            if (string.IsNullOrEmpty(from) || from == MemberId || kind == null || !SignalKinds.Contains(kind)) return false;
            var normalized = NormalizeSignalPayload(kind, message["payload"] as JObject, from);
            if (normalized == null) return false;
            // An unknown sender becomes a provisional participant, subject to the six-rider limit.
            // This happens even when WebRTC is unsupported.
            if (!participants.ContainsKey(from) && !AddParticipant(new JObject
            { ["id"] = from, ["provisional"] = true })) return false;
            if (!Supported) return false;
            Peer peer = null;
            try
            {
                // Passing false means this path never starts an offer. Only MakeOffer, reached
                // through EnsurePeer or a reconnect, does.
                peer = EnsurePeer(from, false);
                if (peer == null) return false;
                var a = normalized.Value.Attempt;
                if (kind == "offer")
                {
                    // The initiator ignores offers from the other side, which settles the case
                    // where both sides offer at once.
                    if (DeterministicInitiator(MemberId, from)) return false;
                    // The peer is rebuilt when the offer names an attempt other than the current
                    // or pending one, or repeats a legacy attempt after a remote description was
                    // already applied. The rebuilt Peer starts with no buffered candidates.
                    if ((peer.Attempt != null && peer.Attempt != a.Value) ||
                        (peer.PendingAttempt != null && peer.PendingAttempt != a.Value) ||
                        (a.Legacy && peer.Attempt == a.Value && peer.Pc.HasRemoteDescription))
                    {
                        ClosePeer(from, true, "renegotiating");
                        peer = EnsurePeer(from, false);
                    }
                    if (peer == null) return false;
                    peer.Attempt = a.Value;
                    peer.PendingAttempt = null;
                    // Restarts the per-attempt candidate cap from whatever is still buffered for
                    // this attempt.
                    peer.IceCandidatesSeen = peer.PendingCandidates.Count;
                    // A modern attempt proves the peer sends explicit connection ids, so legacy
                    // fallback stops for it.
                    if (!a.Legacy) peer.LegacyConnectionAllowed = false;
                    if (!ObserveRemoteConnection(peer, a.ConnectionId)) return false;
                    await peer.Pc.SetRemoteDescriptionAsync("offer", normalized.Value.Sdp);
                    // The mesh may have been stopped, or this Peer replaced, during the await.
                    // Each await is therefore followed by this check.
                    if (!IsCurrentPeer(peer)) return false;
                    if (!await FlushCandidates(peer)) return false;
                    var answer = await peer.Pc.CreateAnswerAsync();
                    if (!IsCurrentPeer(peer)) return false;
                    // Throwing sends the failure to the catch below, which reports it through
                    // Error.
                    if (string.IsNullOrEmpty(answer) || answer.Length > SdpLimit)
                        throw new InvalidOperationException("WebRTC generated an invalid answer");
                    SendSignal("answer", from, new JObject
                    {
                        ["attempt"] = peer.Attempt,
                        ["description"] = new JObject { ["type"] = "answer", ["sdp"] = answer },
                    });
                }
                else if (kind == "answer")
                {
                    // Only the initiator accepts an answer, and only for the attempt its own
                    // MakeOffer recorded.
                    if (!DeterministicInitiator(MemberId, from)) return false;
                    if (peer.Attempt == null || a.Value != peer.Attempt) return false;
                    await peer.Pc.SetRemoteDescriptionAsync("answer", normalized.Value.Sdp);
                    if (!IsCurrentPeer(peer)) return false;
                    if (!await FlushCandidates(peer)) return false;
                }
                else
                {
                    // An ICE message for a different attempt is dropped rather than forcing
                    // renegotiation.
                    if ((peer.Attempt != null && peer.Attempt != a.Value) ||
                        (peer.PendingAttempt != null && peer.PendingAttempt != a.Value))
                        return false;
                    // The first candidate fixes the pending attempt, so later candidates and a
                    // matching offer must agree with it.
                    peer.PendingAttempt ??= a.Value;
                    if (peer.IceCandidatesSeen >= MaxPendingIceCandidates) return false;
                    peer.IceCandidatesSeen++;
                    // Candidates are applied at once when a remote description exists. Otherwise
                    // they wait in PendingCandidates for FlushCandidates.
                    if (peer.Pc.HasRemoteDescription)
                    {
                        await peer.Pc.AddIceCandidateAsync(normalized.Value.Candidate);
                        if (!IsCurrentPeer(peer)) return false;
                    }
                    else
                    {
                        if (peer.PendingCandidates.Count >= MaxPendingIceCandidates) return false;
                        peer.PendingCandidates.Add(normalized.Value.Candidate);
                    }
                }
                return true;
            }
            catch (Exception e) { if (peer == null || IsCurrentPeer(peer)) Error?.Invoke($"signal-{kind} {from}: {e.Message}"); return false; }
        }

        /// <summary>
        /// Returns the existing Peer or creates one. A null offer lets DeterministicInitiator
        /// decide who offers, and false suppresses the offer.
        /// </summary>
        private Peer EnsurePeer(string id, bool? offer = null)
        {
            if (string.IsNullOrEmpty(id) || id == MemberId) return null;
            if (peers.TryGetValue(id, out var existing)) return existing;
            IPeerConnection pc;
            // A factory exception is reported and yields null, and no Peer is registered.
            try { pc = rtcFactory(); } catch (Exception e) { Error?.Invoke($"create-peer {id}: {e.Message}"); return null; }
            var start = now();
            var p = new Peer { Id = id, Pc = pc, CreatedAt = start, LastSeenAt = start,
                TelemetryRate = new Rate { WindowStartedAt = start }, StateRate = new Rate { WindowStartedAt = start } };
            peers[id] = p;
            // Local candidates are sanitized and sent only once an attempt id exists. A candidate
            // raised while Attempt is null is not sent.
            pc.IceCandidate += json => { if (!IsCurrentPeer(p)) return; var c = NormalizeCandidate(json); if (p.Attempt != null && c != null) SendSignal("ice", id, new JObject { ["attempt"] = p.Attempt, ["candidate"] = JObject.Parse(c) }); };
            pc.DataChannel += channel => InstallChannel(p, channel);
            pc.ConnectionStateChanged += () => HandlePeerConnectionState(p);
            SetPeerState(p, "connecting");
            // Only the offering side creates the channels. The answering side receives them
            // through the DataChannel event.
            if (offer ?? DeterministicInitiator(MemberId, id))
            {
                InstallChannel(p, pc.CreateDataChannel("state", true, null));
                InstallChannel(p, pc.CreateDataChannel("telemetry", false, 0));
                MakeOffer(p);
            }
            return p;
        }

        /// <summary>
        /// Exceptions are caught here, because async void would otherwise let them escape.
        /// </summary>
        private async void MakeOffer(Peer peer)
        {
            try
            {
                if (!IsCurrentPeer(peer)) return;
                // Forms a new attempt, such as "<ConnectionId>.3", and clears ICE state before the
                // await. Candidates raised during offer creation then carry the new id.
                peer.Attempt = $"{ConnectionId}.{++signalSequence}";
                peer.PendingAttempt = null;
                peer.PendingCandidates.Clear();
                peer.IceCandidatesSeen = 0;
                var sdp = await peer.Pc.CreateOfferAsync();
                if (!IsCurrentPeer(peer)) return;
                if (string.IsNullOrEmpty(sdp) || sdp.Length > SdpLimit)
                    throw new InvalidOperationException("WebRTC generated an invalid offer");
                SendSignal("offer", peer.Id, new JObject
                {
                    ["attempt"] = peer.Attempt,
                    ["description"] = new JObject { ["type"] = "offer", ["sdp"] = sdp },
                });
            }
            catch (Exception e) { if (IsCurrentPeer(peer)) Error?.Invoke($"offer {peer.Id}: {e.Message}"); }
        }

        /// <summary>
        /// Channels with an unknown label, or that arrive for a superseded Peer, are closed and
        /// ignored.
        /// </summary>
        private void InstallChannel(Peer peer, IDataChannel channel)
        {
            if (!peers.TryGetValue(peer.Id, out var current) || current != peer ||
                channel == null || (channel.Label != "state" && channel.Label != "telemetry"))
            {
                try { channel?.Close(); } catch { }
                return;
            }
            var existing = peer.Channel(channel.Label);
            // Replacing a channel with the same label means a new connection. The remote identity
            // and sequence counters are reset so its fresh numbering is accepted.
            if (existing != null && existing != channel)
            {
                try { existing.Close(); } catch { }
                peer.RemoteConnectionId = null;
                peer.LastTelemetrySequence = 0;
                peer.LastStateSequence = 0;
                peer.LastSnapshotRevision = -1;
                peer.HelloConnectionId = null;
            }
            if (channel.Label == "state") peer.StateChannel = channel;
            else peer.TelemetryChannel = channel;
            // Handlers act only while this exact channel is registered on the registered Peer.
            bool Current() => peers.TryGetValue(peer.Id, out var registered) && registered == peer &&
                peer.Channel(channel.Label) == channel;
            // Either channel opening marks the peer seen and connected. Only the state channel
            // starts the hello exchange.
            Action opened = () =>
            {
                if (!Current()) return;
                MarkPeerSeen(peer, channel.Label == "state");
                SetPeerState(peer, "connected");
                if (channel.Label == "state") StateChannelReady(peer);
            };
            channel.Opened += opened;
            channel.Closed += () =>
            {
                if (!Current()) return;
                if (channel.Label == "state") peer.StateChannel = null;
                else peer.TelemetryChannel = null;
                // A closed telemetry channel alone does not mark the peer disconnected; only a
                // missing or closed state channel does.
                if (peer.StateChannel == null || !peer.StateChannel.IsOpen)
                {
                    peer.DisconnectedAt ??= now();
                    SetPeerState(peer, "disconnected");
                }
            };
            channel.Message += raw => { if (!Current()) return; if (channel.Label == "telemetry") HandleTelemetry(peer, raw); else HandleState(peer, raw); };
            // Runs the open path directly for a channel that is already open when installed.
            if (channel.IsOpen) opened();
        }

        /// <summary>
        /// Also false after Stop, so continuations stop once the mesh stops.
        /// </summary>
        private bool IsCurrentPeer(Peer peer)
        { return peer != null && Started && peers.TryGetValue(peer.Id, out var x) && x == peer; }
        /// <summary>
        /// Sends hello with the local participant and host view, then a heartbeat. The host pushes
        /// a snapshot, and a non-host asks for one only when this peer is the host.
        /// </summary>
        private void StateChannelReady(Peer peer)
        {
            SendState(peer.Id, new JObject { ["kind"] = "hello", ["participant"] = participants[MemberId],
                ["hostId"] = HostId, ["hostEpoch"] = HostEpoch });
            SendHeartbeat(peer.Id);
            if (IsHost) SendSnapshotTo(peer.Id);
            else if (peer.Id == HostId) SendState(peer.Id, new JObject { ["kind"] = "snapshot_request" });
        }

        /// <summary>
        /// Rate counting happens before decoding, so malformed messages also use up the per-second
        /// budget.
        /// </summary>
        private void HandleTelemetry(Peer peer, string raw)
        {
            if (!AcceptRawInbound(raw, TelemetryMessageLimit, peer.TelemetryRate, MaxInboundTelemetryPerSecond)) return;
            var message = Decode(raw, TelemetryMessageLimit);
            // The version must be a JSON integer, so 1.0 or "1" is rejected.
            if (message?["version"] is not { Type: JTokenType.Integer } || (int)message["version"] != Version ||
                (string)message["kind"] != "telemetry")
                return;
            if (((string)message["from"])?.Trim() != peer.Id) return;
            var connection = MessageConnectionId(peer, message["connectionId"]);
            if (connection == null || !ObserveRemoteConnection(peer, connection)) return;
            var sequence = PositiveInteger(message["sequence"]);
            // Gaps are allowed, but repeats and reordering are not. With a last sequence of 5, a 7
            // is accepted and a later 6 is dropped.
            if (sequence == null || sequence <= peer.LastTelemetrySequence) return;
            if (message["sentAt"] is not { Type: JTokenType.Integer } || (long)message["sentAt"] < 0) return;
            var values = NormalizeTelemetry(message["telemetry"]);
            if (values == null) return;
            peer.LastTelemetrySequence = sequence.Value;
            MarkPeerSeen(peer);
            TelemetryReceived?.Invoke(new Telemetry { PeerId = peer.Id, Values = values, Sequence = sequence.Value,
                SentAt = (long)message["sentAt"], ReceivedAt = now() });
        }

        /// <summary>
        /// Uses the same prelude as telemetry. Unknown kinds are ignored, after the connection id
        /// has been observed.
        /// </summary>
        private void HandleState(Peer peer, string raw)
        {
            if (!AcceptRawInbound(raw, StateMessageLimit, peer.StateRate, MaxInboundStatePerSecond)) return;
            var message = Decode(raw, StateMessageLimit);
            if (message?["version"] is not { Type: JTokenType.Integer } || (int)message["version"] != Version ||
                ((string)message["from"])?.Trim() != peer.Id)
                return;
            var connection = MessageConnectionId(peer, message["connectionId"]);
            if (connection == null || !ObserveRemoteConnection(peer, connection)) return;
            switch ((string)message["kind"])
            {
                case "hello":
                    // Only the first hello per remote connection id triggers a snapshot.
                    if (peer.HelloConnectionId == connection) break;
                    peer.HelloConnectionId = connection;
                    MarkPeerSeen(peer, true);
                    if (IsHost) SendSnapshotTo(peer.Id);
                    break;
                case "heartbeat":
                // A claim only proves the peer is alive. The host changes only through
                // UpdateParticipants.
                case "host_claim":
                    MarkPeerSeen(peer, true);
                    break;
                case "snapshot_request":
                    MarkPeerSeen(peer, true);
                    // Requests are throttled to one per second per peer, but still count as
                    // activity.
                    if (now() - peer.LastSnapshotRequestAt < 1000)
                        break;
                    peer.LastSnapshotRequestAt = now();
                    if (IsHost) SendSnapshotTo(peer.Id);
                    break;
                case "snapshot":
                    // A snapshot is accepted only from the current host, at the current epoch,
                    // with a revision above the last seen from that connection. A -1 lets 0 in
                    // once, and a second 0 is dropped.
                    var epoch = StrictNonNegative(message["hostEpoch"]);
                    if (peer.Id == HostId &&
                        epoch == HostEpoch &&
                        StrictNonNegative(message["revision"]) is { } revision &&
                        revision > peer.LastSnapshotRevision)
                    {
                        MarkPeerSeen(peer, true);
                        snapshot = message["snapshot"];
                        snapshotRevision = revision;
                        peer.LastSnapshotRevision = revision;
                        SnapshotReceived?.Invoke(snapshot);
                    }
                    break;
                case "event":
                    // Sequence must strictly increase. A rejected payload leaves LastStateSequence
                    // unchanged, so the same number can still be accepted later.
                    var sequence = PositiveInteger(message["sequence"]);
                    if (sequence != null && sequence > peer.LastStateSequence)
                    {
                        var evt = (string)message["event"];
                        if (evt != null && ReliableEvents.Contains(evt) &&
                            (evt != "ride_start" || peer.Id == HostId))
                        {
                            var payload = message["payload"];
                            if (evt == "ready")
                            {
                                if (!(payload is JObject r) ||
                                    !(r["ready"] is { Type: JTokenType.Boolean }))
                                    break;
                                payload = new JObject { ["ready"] = r["ready"] };
                            }
                            else if (evt == "rider_status")
                            {
                                payload = NormalizeTelemetry(payload);
                                if (payload == null) break;
                            }
                            peer.LastStateSequence = sequence.Value;
                            MarkPeerSeen(peer, true);
                            StateEvent?.Invoke(peer.Id, evt, payload);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Each send bumps the revision through SetSnapshot. At revision 3, sending to two peers in
        /// turn gives them revisions 4 and 5.
        /// </summary>
        private void SendSnapshotTo(string peerId)
        {
            if (!IsHost) return;
            var current = snapshot;
            if (getSnapshot != null)
                try { current = getSnapshot(); }
                catch (Exception e) { Error?.Invoke($"get-snapshot: {e.Message}"); }
            if (current == null) return;
            SetSnapshot(current);
            SendState(peerId, new JObject { ["kind"] = "snapshot", ["hostEpoch"] = HostEpoch,
                ["revision"] = snapshotRevision, ["snapshot"] = current });
        }
        private void SendHeartbeat(string peerId = null)
        {
            var message = new JObject { ["kind"] = "heartbeat", ["hostId"] = HostId, ["hostEpoch"] = HostEpoch };
            if (peerId != null) SendState(peerId, message); else BroadcastState(message);
        }

        /// <summary>
        /// Wraps a message with version, sender, connection id and send time. A message property
        /// with the same name overrides the envelope field.
        /// </summary>
        private JObject Envelope(JObject message)
        {
            var o = new JObject { ["version"] = Version, ["from"] = MemberId, ["connectionId"] = ConnectionId, ["sentAt"] = now() };
            foreach (var p in message.Properties()) o[p.Name] = p.Value;
            return o;
        }
        private bool SendState(string peerId, JObject message)
        {
            if (peerId == null || !peers.TryGetValue(peerId, out var p)) return false;
            var encoded = Encode(Envelope(message), StateMessageLimit);
            return encoded != null && SendEncoded(p.StateChannel, encoded);
        }
        /// <summary>
        /// Encodes once and returns how many peers accepted the message.
        /// </summary>
        private int BroadcastState(JObject message)
        {
            var encoded = Encode(Envelope(message), StateMessageLimit);
            if (encoded == null) return 0;
            int sent = 0;
            foreach (var p in peers.Values) if (SendEncoded(p.StateChannel, encoded)) sent++;
            return sent;
        }
        /// <summary>
        /// Applies backpressure. A telemetry channel with 60000 buffered refuses a 6000-character
        /// message, because 66000 exceeds 65536.
        /// </summary>
        private bool SendEncoded(IDataChannel channel, string encoded)
        {
            if (channel == null || !channel.IsOpen) return false;
            int limit = channel.Label == "telemetry" ? TelemetryBufferLimit : StateBufferLimit;
            if (channel.BufferedAmount + encoded.Length > limit) return false;
            try { channel.Send(encoded); return true; }
            catch (Exception e) { Error?.Invoke($"send-data {channel.Label}: {e.Message}"); return false; }
        }
        /// <summary>
        /// Raises Error and returns null when the compact JSON is longer than limit characters.
        /// </summary>
        private string Encode(JObject message, int limit)
        {
            var encoded = message.ToString(Formatting.None);
            if (encoded.Length <= limit) return encoded;
            Error?.Invoke($"Multiplayer message exceeds its size limit ({message["kind"]}, {encoded.Length})");
            return null;
        }
        /// <summary>
        /// Returns null for null, oversized or unparsable input, or when the JSON is not an object.
        /// </summary>
        private static JObject Decode(string raw, int limit)
        {
            if (raw == null || raw.Length > limit) return null;
            try { return JToken.Parse(raw) as JObject; } catch { return null; }
        }

        /// <summary>
        /// Exceptions from the signaling callback are reported through Error, not rethrown.
        /// </summary>
        private void SendSignal(string kind, string to, JObject payload)
        {
            try { sendSignal(new JObject { ["version"] = Version, ["roomId"] = RoomId, ["from"] = MemberId, ["to"] = to, ["kind"] = kind, ["payload"] = payload }); }
            catch (Exception e) { Error?.Invoke($"send-signal {kind} {to}: {e.Message}"); }
        }

        /// <summary>
        /// The buffer is copied and cleared before awaiting, so each candidate is applied at most
        /// once even when the flush stops partway. It returns false once the Peer is no longer
        /// current.
        /// </summary>
        private async Task<bool> FlushCandidates(Peer peer)
        {
            var candidates = peer.PendingCandidates.ToList();
            peer.PendingCandidates.Clear();
            foreach (var c in candidates)
            {
                if (!IsCurrentPeer(peer)) return false;
                await peer.Pc.AddIceCandidateAsync(c);
                if (!IsCurrentPeer(peer)) return false;
            }
            return IsCurrentPeer(peer);
        }
        /// <summary>
        /// "completed" counts as connected, which also clears the reconnect schedule. "closed" is
        /// reported as "disconnected", and other states leave the peer unchanged.
        /// </summary>
        private void HandlePeerConnectionState(Peer peer)
        {
            if (!peers.TryGetValue(peer.Id, out var current) || current != peer) return;
            var s = peer.Pc.ConnectionState ?? "connecting";
            if (s == "connected" || s == "completed")
            { peer.DisconnectedAt = null; MarkPeerSeen(peer); reconnects.Remove(peer.Id); SetPeerState(peer, "connected"); }
            else if (s == "failed" || s == "disconnected" || s == "closed")
            { peer.DisconnectedAt ??= now(); SetPeerState(peer, s == "closed" ? "disconnected" : s); }
        }
        /// <summary>
        /// With state set, the traffic proves a working state channel: the disconnection mark and
        /// the reconnect schedule are cleared. The time is also written into the participant JSON.
        /// </summary>
        private void MarkPeerSeen(Peer peer, bool state = false)
        {
            peer.LastSeenAt = now();
            if (state)
            {
                peer.LastStateSeenAt = peer.LastSeenAt;
                peer.DisconnectedAt = null;
                reconnects.Remove(peer.Id);
            }
            if (participants.TryGetValue(peer.Id, out var member)) member["lastSeenAt"] = peer.LastSeenAt;
        }
        /// <summary>
        /// An explicit id must be a valid string and turns off legacy fallback. A missing or null
        /// id falls back to the derived legacy id only while legacy is still allowed.
        /// </summary>
        private string MessageConnectionId(Peer peer, JToken supplied)
        {
            if (supplied != null && supplied.Type != JTokenType.Null)
            {
                var connection = supplied.Type == JTokenType.String ? (string)supplied : null;
                if (connection == null || !ConnectionIdPattern.IsMatch(connection)) return null;
                peer.LegacyConnectionAllowed = false;
                return connection;
            }
            return peer.LegacyConnectionAllowed ? LegacyConnectionId(peer.Id) : null;
        }
        /// <summary>
        /// Switching connection ids resets the counters so the new connection's numbering starts
        /// fresh. The retired list keeps four: after A through F in turn it holds B, C, D and E.
        /// </summary>
        private static bool ObserveRemoteConnection(Peer peer, string connectionId)
        {
            if (connectionId == null || !ConnectionIdPattern.IsMatch(connectionId)) return false;
            if (peer.RetiredConnectionIds.Contains(connectionId)) return false;
            if (peer.RemoteConnectionId == connectionId) return true;
            if (peer.RemoteConnectionId != null)
            {
                peer.RetiredConnectionIds.Add(peer.RemoteConnectionId);
                while (peer.RetiredConnectionIds.Count > 4) peer.RetiredConnectionIds.RemoveAt(0);
            }
            peer.RemoteConnectionId = connectionId;
            peer.LastTelemetrySequence = 0;
            peer.LastStateSequence = 0;
            peer.LastSnapshotRevision = -1;
            peer.HelloConnectionId = null;
            return true;
        }
        /// <summary>
        /// If the clock has gone backwards, or a second has passed, a new window starts. With a
        /// maximum of 8, the ninth message in one window is rejected.
        /// </summary>
        private bool AcceptRawInbound(string raw, int limit, Rate rate, int maximum)
        {
            if (raw == null || raw.Length > limit) return false;
            var t = now();
            if (t < rate.WindowStartedAt || t - rate.WindowStartedAt >= 1000)
            {
                rate.WindowStartedAt = t;
                rate.Count = 0;
            }
            return ++rate.Count <= maximum;
        }
        /// <summary>
        /// With a base of 2000, a sample of 0 gives 1600, 0.5 gives 2000 and 1 gives 2400.
        /// </summary>
        private long Jittered(long baseMs)
        {
            var sample = random();
            var unit = double.IsNaN(sample) ? .5 : Math.Max(0, Math.Min(1, sample));
            return (long)Math.Round(baseMs * (1 - ReconnectJitter + unit * ReconnectJitter * 2));
        }
        /// <summary>
        /// Broadcasts a heartbeat, marks stale peers, schedules reconnects on the initiating side
        /// and decides whether to claim the host role.
        /// </summary>
        private void HealthTick()
        {
            var t = now();
            SendHeartbeat();
            foreach (var p in peers.Values.ToList())
            {
                // After PeerTimeoutMs from creation, a peer counts as stale when its state channel
                // is not open or it sent no state traffic within the timeout.
                bool missingFirstState =
                    t - p.CreatedAt > PeerTimeoutMs &&
                    (p.StateChannel?.IsOpen != true || p.LastStateSeenAt == null ||
                     t - p.LastStateSeenAt > PeerTimeoutMs);
                if (missingFirstState || t - p.LastSeenAt > PeerTimeoutMs)
                { p.DisconnectedAt ??= t; SetPeerState(p, "stale"); }
                // Only the initiator reconnects, because it makes the offer. The other side waits
                // for a new offer.
                if (DeterministicInitiator(MemberId, p.Id) && p.DisconnectedAt != null)
                {
                    if (!reconnects.TryGetValue(p.Id, out var retry)) reconnects[p.Id] = retry = new Retry();
                    if (retry.NextAttemptAt == null)
                    {
                        retry.Attempts++;
                        // For example, a third attempt gives 2000 × 4 = 8000 ms before jitter. The
                        // shift is capped at 10 and the result at ReconnectMaxMs.
                        var backoff = Math.Min(ReconnectMaxMs, ReconnectBaseMs * (1 << Math.Min(10, retry.Attempts - 1)));
                        retry.NextAttemptAt = t + Jittered(backoff);
                    }
                    // The Retry entry outlives ClosePeer, so the backoff keeps growing until state
                    // traffic or a "connected" state removes it.
                    if (t >= retry.NextAttemptAt)
                    {
                        retry.NextAttemptAt = null;
                        ClosePeer(p.Id, true, "reconnecting");
                        if (participants.ContainsKey(p.Id)) EnsurePeer(p.Id);
                    }
                }
            }
            // A claim is considered only after PeerTimeoutMs since Start and while the host is
            // silent. Otherwise any claim in progress is reset.
            if (HostId != MemberId && HostTimedOut(t) && t - startedAt > PeerTimeoutMs) RequestHostClaim(t);
            else ResetHostClaim();
        }
        private bool HostTimedOut(long t)
        {
            if (HostId == MemberId) return false;
            // The host counts as alive only with an open state channel and state traffic within
            // PeerTimeoutMs.
            return !(peers.TryGetValue(HostId, out var p) && p.StateChannel?.IsOpen == true &&
                     p.LastStateSeenAt != null && t - p.LastStateSeenAt <= PeerTimeoutMs);
        }
        /// <summary>
        /// Gathers this member and every peer with fresh state traffic, and prefers members marked
        /// ready. Only the lowest id among them claims. For example, if carol is local and only bob
        /// is ready, bob is the candidate and carol stays silent.
        /// </summary>
        private void RequestHostClaim(long t)
        {
            var alive = new List<string>
            {
                MemberId,
            };
            foreach (var p in peers.Values)
                if (p.StateChannel?.IsOpen == true && p.LastStateSeenAt != null &&
                    t - p.LastStateSeenAt <= PeerTimeoutMs)
                    alive.Add(p.Id);
            var ready = alive.Where(id => participants.TryGetValue(id, out var p) && p["ready"] is { Type: JTokenType.Boolean } && (bool)p["ready"]).ToList();
            if (SelectHostCandidate(ready.Count > 0 ? ready : alive) != MemberId) { ResetHostClaim(); return; }
            var epoch = HostEpoch + 1;
            // A new target epoch starts the attempt count over.
            if (hostClaim.epoch != epoch) hostClaim = (epoch, 0, 0);
            if (t < hostClaim.nextAt) return;
            int attempts = hostClaim.attempts + 1;
            // Repeated claims for one epoch wait 2000, 4000, 8000 and then 15000 ms, each
            // jittered.
            var delay = Math.Min(HostClaimMaxMs, HostClaimBaseMs * (1 << Math.Min(10, attempts - 1)));
            hostClaim = (epoch, attempts, t + Jittered(delay));
            HostClaim?.Invoke(MemberId, epoch);
        }
        private void ResetHostClaim() => hostClaim = (null, 0, 0);
        /// <summary>
        /// The host must be a known participant, and the same host with the same epoch changes
        /// nothing. A new host clears the stored snapshot and every peer's revision, so the new
        /// host's revisions are accepted from the start.
        /// </summary>
        private bool AcceptAuthoritativeHost(string hostId, int epoch)
        {
            if (string.IsNullOrEmpty(hostId) || !participants.ContainsKey(hostId)) return false;
            epoch = Math.Max(0, epoch);
            if (hostId == HostId && epoch == HostEpoch) return true;
            ResetHostClaim();
            HostId = hostId;
            HostEpoch = epoch;
            snapshot = null;
            snapshotRevision = 0;
            foreach (var p in peers.Values) p.LastSnapshotRevision = -1;
            if (!IsHost) RequestSnapshot();
            return true;
        }
        /// <summary>
        /// Raises ConnectionChanged only when the state actually changes.
        /// </summary>
        private void SetPeerState(Peer peer, string state)
        { if (peer.ConnectionState == state) return; peer.ConnectionState = state; ConnectionChanged?.Invoke(peer.Id, state); }
        /// <summary>
        /// Removing the entry first makes the Peer non-current, so its remaining callbacks and
        /// continuations drop out. The "disconnected" event is raised directly, whatever the
        /// previous state.
        /// </summary>
        private void ClosePeer(string id, bool remove, string reason)
        {
            if (id == null || !peers.TryGetValue(id, out var p)) return;
            if (remove) peers.Remove(id);
            try { p.StateChannel?.Close(); } catch { }
            try { p.TelemetryChannel?.Close(); } catch { }
            try { p.Pc.Close(); } catch { }
            ConnectionChanged?.Invoke(id, "disconnected");
        }
        /// <summary>
        /// Takes "id", or "member_id" when "id" is missing, trims it and returns a deep copy. The
        /// caller's object is never modified.
        /// </summary>
        private static JObject Normalize(JObject member)
        {
            var id = ((string)member?["id"] ?? (string)member?["member_id"])?.Trim();
            if (string.IsNullOrEmpty(id)) return null;
            var o = (JObject)member.DeepClone(); o["id"] = id; return o;
        }
        /// <summary>
        /// Only JSON integers qualify, so 3.0 is rejected as a sequence or revision.
        /// </summary>
        private static long? PositiveInteger(JToken t) => t is { Type: JTokenType.Integer } && (long)t > 0 ? (long?)(long)t : null;
        private static long? StrictNonNegative(JToken t) => t is { Type: JTokenType.Integer } && (long)t >= 0 ? (long?)(long)t : null;
        /// <summary>
        /// Keeps only the listed keys and status, and any present key that is invalid rejects the
        /// whole object. {"progressM":120,"speedKmh":30,"watts":4000} gives null, and
        /// {"progressM":0,"speedKmh":0,"foo":1} keeps the two numbers.
        /// </summary>
        public static JObject NormalizeTelemetry(JToken value)
        {
            if (!(value is JObject o) || o["progressM"] == null || o["speedKmh"] == null) return null;
            var result = new JObject();
            foreach (var (key, min, max) in TelemetryRanges)
            {
                var token = o[key];
                if (token == null) continue;
                // A key present with a JSON null counts as present and fails this check.
                if (token.Type != JTokenType.Integer && token.Type != JTokenType.Float) return null;
                var number = (double)token;
                if (double.IsNaN(number) || double.IsInfinity(number) || number < min || number > max) return null;
                result[key] = token;
            }
            if (o["status"] != null)
            {
                string status = o["status"].Type == JTokenType.String ? (string)o["status"] : null;
                if (status == null || !TelemetryStatuses.Contains(status)) return null;
                result["status"] = status;
            }
            return result;
        }
        /// <summary>
        /// The modern form is tried first. The legacy form is accepted only when its prefix is the
        /// sender's id, so "alice:3" passes from alice and fails from bob.
        /// </summary>
        private static AttemptInfo? ParseAttempt(JToken value, string authenticatedMemberId)
        {
            var attempt = value != null && value.Type == JTokenType.String ? (string)value : null;
            if (attempt == null || attempt.Length > SignalAttemptLimit) return null;
            var modern = AttemptPattern.Match(attempt);
            if (modern.Success)
                return new AttemptInfo
                {
                    Value = attempt,
                    ConnectionId = modern.Groups[1].Value,
                    Sequence = long.Parse(modern.Groups[2].Value),
                };
            var legacy = LegacyAttemptPattern.Match(attempt);
            if (!legacy.Success || legacy.Groups[1].Value != authenticatedMemberId) return null;
            return new AttemptInfo
            {
                Value = attempt,
                ConnectionId = LegacyConnectionId(authenticatedMemberId),
                Sequence = long.Parse(legacy.Groups[2].Value),
                Legacy = true,
            };
        }
        /// <summary>
        /// Offers and answers need a description whose type equals the kind and a non-empty SDP
        /// within SdpLimit. ICE needs a candidate object that survives NormalizeCandidate.
        /// </summary>
        private static SignalPayload? NormalizeSignalPayload(string kind, JObject value, string from)
        {
            if (value == null) return null;
            var attempt = ParseAttempt(value["attempt"], from);
            if (attempt == null) return null;
            if (kind == "offer" || kind == "answer")
            {
                if (!(value["description"] is JObject d) || (string)d["type"] != kind) return null;
                var sdp = d["sdp"] is { Type: JTokenType.String } ? (string)d["sdp"] : null;
                if (string.IsNullOrEmpty(sdp) || sdp.Length > SdpLimit) return null;
                return new SignalPayload { Attempt = attempt.Value, Sdp = sdp };
            }
            var candidateObject = value["candidate"] as JObject;
            var candidate = candidateObject == null ? null : NormalizeCandidate(
                candidateObject.ToString(Formatting.None));
            return candidate == null ? null : new SignalPayload { Attempt = attempt.Value, Candidate = candidate };
        }
        /// <summary>
        /// Rebuilds the candidate with four known fields at most. sdpMid and sdpMLineIndex are
        /// always written, as null when absent, and usernameFragment only when given.
        /// </summary>
        private static string NormalizeCandidate(string json)
        {
            JObject o;
            try { o = JObject.Parse(json); } catch { return null; }
            var candidate = o["candidate"] is { Type: JTokenType.String } ? (string)o["candidate"] : null;
            if (string.IsNullOrEmpty(candidate) || candidate.Length > IceCandidateLimit) return null;
            var mid = o["sdpMid"]; if (mid != null && mid.Type != JTokenType.Null && (mid.Type != JTokenType.String || ((string)mid).Length > 128)) return null;
            var index = o["sdpMLineIndex"]; if (index != null && index.Type != JTokenType.Null && (index.Type != JTokenType.Integer || (long)index < 0 || (long)index > 65535)) return null;
            var fragment = o["usernameFragment"]; if (fragment != null && fragment.Type != JTokenType.Null && (fragment.Type != JTokenType.String || ((string)fragment).Length > 256)) return null;
            var sanitized = new JObject { ["candidate"] = candidate, ["sdpMid"] = mid == null || mid.Type == JTokenType.Null ? JValue.CreateNull() : mid, ["sdpMLineIndex"] = index == null || index.Type == JTokenType.Null ? JValue.CreateNull() : index };
            if (fragment != null && fragment.Type != JTokenType.Null) sanitized["usernameFragment"] = fragment;
            return sanitized.ToString(Formatting.None);
        }
        /// <summary>
        /// Derives a stable connection id for peers that send none. An empty id is hashed as
        /// "unknown", and the two differently seeded xor-multiply passes over the UTF-16 characters
        /// wrap modulo 2^32 in the default unchecked context.
        /// </summary>
        public static string LegacyConnectionId(string memberId)
        {
            var value = string.IsNullOrEmpty(memberId) ? "unknown" : memberId;
            uint first = 2166136261, second = 2246822519;
            foreach (var character in value)
            {
                first ^= character; first *= 16777619;
                second ^= character; second *= 3266489917;
            }
            // The result has 23 characters, "legacy_" plus 16 hex digits, so it satisfies
            // ConnectionIdPattern.
            return $"legacy_{first:x8}{second:x8}";
        }
    }
}
