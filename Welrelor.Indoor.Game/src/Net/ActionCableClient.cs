using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Welrelor.Indoor.Platform;

namespace Welrelor.Indoor.Game.Net
{
    /// <summary>
    /// A client for the server's Action Cable socket (Rails' JSON protocol) over one IWebSocket.
    /// Nothing happens on its own: Tick opens and reopens the socket and raises every event, so
    /// handlers run on the thread that ticks, whichever thread the socket reports on.
    /// </summary>
    public sealed class ActionCableClient
    {
        /// <summary>One channel subscription, named by its identifier's JSON text.</summary>
        public sealed class Subscription
        {
            internal string Identifier;
            /// <summary>False again whenever the socket drops, until the server re-confirms.</summary>
            public bool Confirmed { get; internal set; }
            /// <summary>Fires on every confirmation, the ones after a reconnect included.</summary>
            public event Action Confirm;
            /// <summary>The server refused it; it is dropped and never sent again.</summary>
            public event Action Rejected;
            public event Action<JObject> Received;

            internal void OnConfirm() => Confirm?.Invoke();
            internal void OnRejected() => Rejected?.Invoke();
            internal void OnReceived(JObject message) => Received?.Invoke(message);
        }

        const string Protocol = "actioncable-v1-json";
        /// <summary>The server pings every 3 s, so two missed pings mean the socket is dead.</summary>
        const float StaleS = 6f;
        const float RetryMinS = 1f, RetryMaxS = 30f;

        static readonly Stopwatch clock = Stopwatch.StartNew();

        readonly string url;
        readonly string origin;
        readonly List<Subscription> subscriptions = new List<Subscription>();
        /// <summary>What the socket reported, from any thread; Tick takes it in order.</summary>
        readonly ConcurrentQueue<(IWebSocket from, string text, bool closed)> inbox =
            new ConcurrentQueue<(IWebSocket, string, bool)>();
        IWebSocket socket;
        bool welcomed;
        /// <summary>Set when the server disconnects us and says not to come back.</summary>
        bool stopped;
        float lastHeardAt;
        float retryAt;
        float retryS;

        /// <summary>
        /// The socket is the API's /cable (ws:// for http://, wss:// for https://) with the token
        /// as a query parameter; the API's origin goes with it, since Rails checks the origin.
        /// </summary>
        public ActionCableClient(string baseUrl, string token)
        {
            baseUrl = baseUrl.TrimEnd('/');
            url = "ws" + baseUrl.Substring("http".Length) + "/cable" +
                (string.IsNullOrEmpty(token) ? "" : "?token=" + Uri.EscapeDataString(token));
            origin = new Uri(baseUrl).GetLeftPart(UriPartial.Authority);
        }

        /// <summary>Seconds on a monotonic clock: what Tick expects as now.</summary>
        public static float Clock() => (float)clock.Elapsed.TotalSeconds;

        /// <summary>The identifier is sent as its JSON text, as the server expects.</summary>
        public Subscription Subscribe(object identifier)
        {
            var s = new Subscription { Identifier = JsonConvert.SerializeObject(identifier) };
            subscriptions.Add(s);
            // Before the welcome it waits: the welcome sends every subscription.
            if (welcomed) Command("subscribe", s.Identifier);
            return s;
        }

        /// <summary>Dropped while the socket is down, as the server would not know the subscription.</summary>
        public void Perform(Subscription subscription, string action, JObject data)
        {
            if (!welcomed || !subscriptions.Contains(subscription)) return;
            var payload = (JObject)(data?.DeepClone() ?? new JObject());
            payload["action"] = action;
            Command("message", subscription.Identifier, payload.ToString(Formatting.None));
        }

        /// <summary>With no subscription left the socket is closed; a new one opens it again.</summary>
        public void Unsubscribe(Subscription subscription)
        {
            if (!subscriptions.Remove(subscription)) return;
            subscription.Confirmed = false;
            if (welcomed) Command("unsubscribe", subscription.Identifier);
            if (subscriptions.Count == 0) Drop();
        }

        /// <summary>Delivers what the socket reported, then checks for silence and reconnects.</summary>
        public void Tick(float now)
        {
            while (inbox.TryDequeue(out var e))
            {
                // Reports from a socket already given up are stale.
                if (e.from != socket) continue;
                lastHeardAt = now;
                if (e.closed) Lost(now);
                else if (e.text != null) Handle(e.text, now);
            }
            if (socket != null && now - lastHeardAt > StaleS) Lost(now);
            if (socket == null && !stopped && subscriptions.Count > 0 && now >= retryAt) Open(now);
        }

        void Open(float now)
        {
            var s = socket = PlatformServices.WebSocket?.Invoke() ?? new WebSocketClient();
            welcomed = false;
            lastHeardAt = now;
            s.Opened += () => inbox.Enqueue((s, null, false));
            s.Received += text => inbox.Enqueue((s, text, false));
            s.Closed += detail => inbox.Enqueue((s, detail, true));
            try { s.Connect(url, new[] { Protocol }, origin); }
            catch (Exception) { Lost(now); }
        }

        void Handle(string text, float now)
        {
            JObject m;
            try { m = JObject.Parse(text); }
            catch (JsonException) { return; }
            var type = (string)m["type"];
            var s = subscriptions.FirstOrDefault(x => x.Identifier == (string)m["identifier"]);
            switch (type)
            {
                case "welcome":
                    welcomed = true;
                    retryS = 0;
                    foreach (var x in subscriptions.ToList()) Command("subscribe", x.Identifier);
                    break;
                case "ping":
                    break;
                case "disconnect":
                    if (m["reconnect"]?.Type == JTokenType.Boolean && !(bool)m["reconnect"]) stopped = true;
                    Lost(now);
                    break;
                case "confirm_subscription":
                    if (s == null) break;
                    s.Confirmed = true;
                    s.OnConfirm();
                    break;
                case "reject_subscription":
                    if (s == null) break;
                    subscriptions.Remove(s);
                    s.Confirmed = false;
                    s.OnRejected();
                    if (subscriptions.Count == 0) Drop();
                    break;
                case null:
                    if (s != null && m["message"] is JObject message) s.OnReceived(message);
                    break;
            }
        }

        void Command(string command, string identifier, string data = null)
        {
            var o = new JObject { ["command"] = command, ["identifier"] = identifier };
            if (data != null) o["data"] = data;
            // A send on a dying socket may throw; its Closed report follows.
            try { socket?.Send(o.ToString(Formatting.None)); }
            catch (Exception) { }
        }

        /// <summary>The socket is gone: every subscription waits for a re-confirmation.</summary>
        void Lost(float now)
        {
            Drop();
            // 1 s after the first failure, doubling to 30 s; a welcome starts it again.
            retryS = retryS <= 0 ? RetryMinS : Math.Min(RetryMaxS, retryS * 2);
            retryAt = now + retryS;
        }

        void Drop()
        {
            var old = socket;
            socket = null;
            welcomed = false;
            foreach (var s in subscriptions) s.Confirmed = false;
            try { old?.Close(); }
            catch (Exception) { }
        }
    }
}
