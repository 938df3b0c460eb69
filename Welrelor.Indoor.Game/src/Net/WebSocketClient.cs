using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Welrelor.Indoor.Platform;

namespace Welrelor.Indoor.Game.Net
{
    /// <summary>
    /// The default IWebSocket, for hosts that give none: System.Net.WebSockets underneath. Its
    /// events come from its own I/O thread; ActionCableClient queues them and delivers them on Tick.
    /// </summary>
    public sealed class WebSocketClient : IWebSocket
    {
        readonly ClientWebSocket ws = new ClientWebSocket();
        readonly CancellationTokenSource stop = new CancellationTokenSource();
        readonly object gate = new object();
        /// <summary>Sends and the close run one after another: the socket takes one send at a time.</summary>
        Task sending = Task.CompletedTask;

        public event Action Opened;
        public event Action<string> Received;
        public event Action<string> Closed;

        public void Connect(string url, IReadOnlyList<string> subprotocols, string origin)
        {
            foreach (var p in subprotocols ?? Array.Empty<string>()) ws.Options.AddSubProtocol(p);
            if (origin != null) ws.Options.SetRequestHeader("Origin", origin);
            var connecting = ws.ConnectAsync(new Uri(url), stop.Token);
            lock (gate) sending = connecting.ContinueWith(_ => { }, TaskScheduler.Default);
            _ = Run(connecting);
        }

        /// <summary>Queued behind the connect and earlier sends; dropped once the socket is not open.</summary>
        public void Send(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            Then(() => ws.SendAsync(bytes, WebSocketMessageType.Text, true, stop.Token));
        }

        /// <summary>Closes after what was sent; the Closed event follows the server's reply.</summary>
        public void Close()
        {
            bool open = ws.State == WebSocketState.Open;
            if (open) Then(() => ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None));
            // A socket still connecting is cut off at once, one whose server never answers soon after.
            stop.CancelAfter(open ? 5000 : 0);
        }

        void Then(Func<Task> step)
        {
            lock (gate)
                sending = sending.ContinueWith(_ => ws.State == WebSocketState.Open ? step() : Task.CompletedTask,
                    TaskScheduler.Default).Unwrap().ContinueWith(_ => { }, TaskScheduler.Default);
        }

        async Task Run(Task connecting)
        {
            string detail = "closed";
            try
            {
                await connecting.ConfigureAwait(false);
                Opened?.Invoke();
                var buffer = new byte[8192];
                var message = new MemoryStream();
                while (true)
                {
                    var r = await ws.ReceiveAsync(buffer, stop.Token).ConfigureAwait(false);
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        detail = $"{(int?)ws.CloseStatus} {ws.CloseStatusDescription}".Trim();
                        // The server closed first: answer, so its close handshake completes.
                        if (ws.State == WebSocketState.CloseReceived)
                            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false);
                        break;
                    }
                    message.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    if (r.MessageType == WebSocketMessageType.Text)
                        Received?.Invoke(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                    message.SetLength(0);
                }
            }
            catch (Exception e) { detail = e.Message; }
            stop.Cancel();
            ws.Dispose();
            Closed?.Invoke(detail);
        }
    }
}
