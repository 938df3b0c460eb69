/*
 * Bridges the native BLE plugin to the IBleTransport interface. Register captures the main
 * thread's SynchronizationContext and passes six static callbacks to the plugin once. Each
 * callback posts its work to that context, so every update a callback makes runs on the main
 * thread. Public calls return tasks backed by TaskCompletionSource objects: connects are keyed by
 * device id, subscribes and writes by an increasing request id, and OnConnected or OnResult
 * completes or faults them. Scans and connects first wait until the adapter has reported power on.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Welrelor.Indoor.Platform;
using UnityEngine;

namespace Welrelor.Indoor.Platform.Windows
{
    /// <summary>
    /// Bluetooth LE through the WelrelorBle native plugin. The plugin's threads call
    /// back into Unity, which only the main thread may touch, so every event is
    /// posted to it before anything runs.
    /// </summary>
    public sealed class WindowsBleTransport : IBleTransport
    {
        const string Lib = "WelrelorBle";
        /// <summary>
        /// ScanAsync always waits this full window, whether or not any device turns up.
        /// </summary>
        const int ScanSeconds = 5;

        delegate void StateCallback(int poweredOn);
        delegate void DiscoveredCallback(string deviceId, string name, int rssi);
        delegate void ConnectedCallback(string deviceId, string error);
        delegate void DisconnectedCallback(string deviceId);
        /// <summary>
        /// Values arrive as a native pointer plus length, and OnValue copies them into a managed
        /// array.
        /// </summary>
        delegate void ValueCallback(string deviceId, string characteristic, IntPtr bytes, int length);
        delegate void ResultCallback(int requestId, string error);

        /// <summary>
        /// The one instance the static callbacks reach. It is set in Register before init so early
        /// callbacks have a target.
        /// </summary>
        static WindowsBleTransport instance;
        /// <summary>
        /// Main-thread context captured in Register, and Post depends on it.
        /// </summary>
        static SynchronizationContext main;

        /// <summary>
        /// Devices seen in the current scan, keyed by id, so repeated adverts from one device
        /// overwrite a single entry.
        /// </summary>
        readonly Dictionary<string, BleDevice> found = new Dictionary<string, BleDevice>();
        /// <summary>
        /// One pending connect per device id, removed once the plugin reports the outcome.
        /// </summary>
        readonly Dictionary<string, TaskCompletionSource<bool>> connecting =
            new Dictionary<string, TaskCompletionSource<bool>>();
        /// <summary>
        /// Pending subscribe and write requests by id, removed when OnResult answers.
        /// </summary>
        readonly Dictionary<int, TaskCompletionSource<bool>> requests =
            new Dictionary<int, TaskCompletionSource<bool>>();
        /// <summary>
        /// Keyed by device id and full characteristic UUID. The service is not part of the key, so
        /// one characteristic id under two services on a device shares one handler.
        /// </summary>
        readonly Dictionary<(string, Guid), Action<byte[]>> subscribers =
            new Dictionary<(string, Guid), Action<byte[]>>();
        /// <summary>
        /// Completed when the adapter reports power on, and replaced with a fresh pending source
        /// when it reports off after that.
        /// </summary>
        TaskCompletionSource<bool> poweredOn = new TaskCompletionSource<bool>();
        /// <summary>
        /// Last request id issued. Track pre-increments it, so the first id is 1 and ids are never
        /// reused.
        /// </summary>
        int nextRequest;

        /// <summary>
        /// Held in static fields so the delegates handed to native code stay reachable for the life
        /// of the process.
        /// </summary>
        static readonly StateCallback stateCallback = OnState;
        static readonly DiscoveredCallback discoveredCallback = OnDiscovered;
        static readonly ConnectedCallback connectedCallback = OnConnected;
        static readonly DisconnectedCallback disconnectedCallback = OnDisconnected;
        static readonly ValueCallback valueCallback = OnValue;
        static readonly ResultCallback resultCallback = OnResult;

        [DllImport(Lib)] static extern void welrelor_ble_init(
            StateCallback s, DiscoveredCallback d, ConnectedCallback c,
            DisconnectedCallback x, ValueCallback v, ResultCallback r);
        [DllImport(Lib)] static extern void welrelor_ble_scan_start(string servicesCsv);
        [DllImport(Lib)] static extern void welrelor_ble_scan_stop();
        [DllImport(Lib)] static extern void welrelor_ble_connect(string deviceId);
        [DllImport(Lib)] static extern void welrelor_ble_disconnect(string deviceId);
        [DllImport(Lib)] static extern void welrelor_ble_subscribe(int requestId, string deviceId, string service, string characteristic);
        [DllImport(Lib)] static extern void welrelor_ble_write(int requestId, string deviceId, string service, string characteristic, byte[] bytes, int length, int withResponse);

        public bool IsAvailable { get; private set; }
        public event Action<string> Disconnected;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            if (Application.platform != RuntimePlatform.WindowsPlayer) return;
            // Captured during startup initialisation, which runs on Unity's main thread, so Post
            // can send callback work back to it.
            main = SynchronizationContext.Current;
            // The instance exists before init so callbacks fired during init find it. If init
            // throws, it is created but never published.
            instance = new WindowsBleTransport();
            try
            {
                welrelor_ble_init(stateCallback, discoveredCallback, connectedCallback,
                                disconnectedCallback, valueCallback, resultCallback);
                // Published only after init succeeds, so a missing plugin leaves
                // PlatformServices.Ble unset.
                PlatformServices.Ble = instance;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                // Only a missing DLL or entry point is caught here, and any other exception
                // propagates.
                Debug.LogWarning("[ble] native plugin missing (" + e.Message + "); trainer connections disabled");
            }
        }

        public async Task<IReadOnlyList<BleDevice>> ScanAsync(IReadOnlyList<Guid> services)
        {
            await WhenPoweredOn();
            found.Clear();
            // Service GUIDs are joined with commas in their default hyphenated form, and an empty
            // list sends an empty string.
            welrelor_ble_scan_start(string.Join(",", services));
            // While this delay runs, OnDiscovered fills found on the main thread.
            await Task.Delay(TimeSpan.FromSeconds(ScanSeconds));
            welrelor_ble_scan_stop();
            // Returns a copy, so the next scan clearing found does not change a list already
            // handed out.
            return new List<BleDevice>(found.Values);
        }

        public async Task ConnectAsync(string deviceId)
        {
            await WhenPoweredOn();
            // A second connect to a device still connecting waits for the same result.
            if (!connecting.TryGetValue(deviceId, out var tcs))
            {
                // The entry is stored before the native call so even an immediate OnConnected
                // finds it.
                connecting[deviceId] = tcs = new TaskCompletionSource<bool>();
                welrelor_ble_connect(deviceId);
            }
            // Faults with InvalidOperationException carrying the plugin's message when the connect
            // fails.
            await tcs.Task;
        }

        /// <summary>
        /// Returns no task, and the drop is reported later through the Disconnected event.
        /// </summary>
        public void Disconnect(string deviceId) => welrelor_ble_disconnect(deviceId);

        public Task SubscribeAsync(string deviceId, Guid service, Guid characteristic, Action<byte[]> onValue)
        {
            // The handler is stored before subscribing so values arriving right away are
            // delivered. Subscribing again replaces the earlier handler.
            subscribers[(deviceId, characteristic)] = onValue;
            // Unlike scan and connect, this does not wait for power on. The task completes when
            // OnResult reports this request id.
            welrelor_ble_subscribe(Track(out var tcs), deviceId, service.ToString(), characteristic.ToString());
            return tcs;
        }

        public Task WriteAsync(string deviceId, Guid service, Guid characteristic, byte[] value, bool withResponse)
        {
            // The whole array is written, and withResponse travels as 1 or 0.
            welrelor_ble_write(Track(out var tcs), deviceId, service.ToString(),
                             characteristic.ToString(), value, value.Length, withResponse ? 1 : 0);
            return tcs;
        }

        int Track(out Task task)
        {
            int id = ++nextRequest;
            var tcs = new TaskCompletionSource<bool>();
            // Removed again in OnResult when the plugin answers this id.
            requests[id] = tcs;
            task = tcs.Task;
            return id;
        }

        Task WhenPoweredOn() => poweredOn.Task;

        /// <summary>
        /// Queues the action on the main-thread context and returns without waiting for it to run.
        /// </summary>
        static void Post(Action action) => main.Post(_ => action(), null);

        [AOT.MonoPInvokeCallback(typeof(StateCallback))]
        static void OnState(int on) => Post(() =>
        {
            // IsAvailable follows every state report, on or off.
            instance.IsAvailable = on == 1;
            // Power on releases all waiters. Power off after that swaps in a new pending source so
            // later scans and connects wait again, while power off before the first on keeps the
            // existing pending source.
            if (on == 1) instance.poweredOn.TrySetResult(true);
            else if (instance.poweredOn.Task.IsCompleted)
                instance.poweredOn = new TaskCompletionSource<bool>();
        });

        /// <summary>
        /// Null or empty names become "Unnamed trainer", and rssi is not kept.
        /// </summary>
        [AOT.MonoPInvokeCallback(typeof(DiscoveredCallback))]
        static void OnDiscovered(string id, string name, int rssi)
            => Post(() => instance.found[id] = new BleDevice(id, string.IsNullOrEmpty(name) ? "Unnamed trainer" : name));

        [AOT.MonoPInvokeCallback(typeof(ConnectedCallback))]
        static void OnConnected(string id, string error) => Post(() =>
        {
            // A report for a device with no pending connect is dropped.
            if (!instance.connecting.TryGetValue(id, out var tcs)) return;
            // Removed before completing, so a later ConnectAsync for the same device starts a new
            // native connect.
            instance.connecting.Remove(id);
            // A null error means success, and any string faults the task with that message.
            if (error == null) tcs.TrySetResult(true);
            else tcs.TrySetException(new InvalidOperationException(error));
        });

        [AOT.MonoPInvokeCallback(typeof(DisconnectedCallback))]
        static void OnDisconnected(string id) => Post(() => instance.Disconnected?.Invoke(id));

        [AOT.MonoPInvokeCallback(typeof(ValueCallback))]
        static void OnValue(string id, string characteristic, IntPtr bytes, int length)
        {
            // The bytes are copied inside the callback itself, before posting, so the queued
            // action holds its own array rather than the native pointer.
            var copy = new byte[length];
            Marshal.Copy(bytes, copy, 0, length);
            Post(() =>
            {
                // FullUuid turns a short id such as "1a2b" into
                // 00001a2b-0000-1000-8000-00805f9b34fb to match the Guid key SubscribeAsync
                // stored. Values with no matching subscriber are dropped.
                if (instance.subscribers.TryGetValue((id, FullUuid(characteristic)), out var onValue))
                    onValue(copy);
            });
        }

        [AOT.MonoPInvokeCallback(typeof(ResultCallback))]
        static void OnResult(int requestId, string error) => Post(() =>
        {
            // Answers for unknown or already answered ids are ignored.
            if (!instance.requests.TryGetValue(requestId, out var tcs)) return;
            instance.requests.Remove(requestId);
            if (error == null) tcs.TrySetResult(true);
            else tcs.TrySetException(new InvalidOperationException(error));
        });

        // Short 16-bit UUIDs are expanded to the Bluetooth base UUID; subscribers are keyed by the full UUID.
        static Guid FullUuid(string uuid)
            => uuid.Length == 4 ? new Guid("0000" + uuid.ToLowerInvariant() + "-0000-1000-8000-00805f9b34fb") : new Guid(uuid);
    }
}
