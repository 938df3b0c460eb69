using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Welrelor.Indoor.Platform;

/// <summary>A device found by a BLE scan.</summary>
public readonly struct BleDevice
{
    /// <summary>
    /// The value passed to ConnectAsync, Disconnect and the other calls on the transport. The
    /// Disconnected event reports the same kind of value.
    /// </summary>
    public readonly string Id;
    /// <summary>
    /// May be null or empty when the device advertises no name.
    /// </summary>
    public readonly string Name;

    public BleDevice(string id, string name)
    {
        Id = id;
        Name = name;
    }
}

/// <summary>One live reading from the trainer.</summary>
public readonly struct TrainerSample
{
    /// <summary>
    /// In watts, matching the unit SetTargetPower takes.
    /// </summary>
    public readonly float Power;
    public readonly float Cadence;
    public readonly float HeartRate;
    /// <summary>
    /// Nullable because not every trainer reports speed; null means no reading, not zero.
    /// </summary>
    public readonly float? SpeedMs;

    /// <summary>
    /// Speed may be left out, so trainers that report only power, cadence and heart rate can build
    /// a sample.
    /// </summary>
    public TrainerSample(float power, float cadence, float heartRate, float? speedMs = default)
    {
        Power = power;
        Cadence = cadence;
        HeartRate = heartRate;
        SpeedMs = speedMs;
    }
}

/// <summary>
/// An adapter for the indoor trainer. Protocol parsing lives in the adapter
/// (platform-specific).
/// </summary>
public interface ITrainer
{
    string Name { get; }
    bool Connected { get; }

    /// <summary>Live trainer samples.</summary>
    event Action<TrainerSample> SampleReceived;

    /// <summary>
    /// The grade is in percent and the wind in metres per second. The other two are passed through
    /// to the adapter unchanged.
    /// </summary>
    void SetSimulation(float gradePercent, float windMs, float crr, float cw);
    void SetTargetPower(float watts);
}

/// <summary>Scan, connect, subscribe to characteristics, write payloads.
/// Protocol specifics (FTMS frames, CPS flags, HR bytes) stay inside the
/// consumer.</summary>
public interface IBleTransport
{
    bool IsAvailable { get; }
    /// <summary>
    /// The given service UUIDs are handed to the transport, which finds devices that advertise
    /// them.
    /// </summary>
    Task<IReadOnlyList<BleDevice>> ScanAsync(IReadOnlyList<Guid> services);
    Task ConnectAsync(string deviceId);
    void Disconnect(string deviceId);
    event Action<string> Disconnected;
    /// <summary>
    /// onValue receives the raw bytes of each notification; parsing them is the caller's job.
    /// </summary>
    Task SubscribeAsync(string deviceId, Guid service, Guid characteristic, Action<byte[]> onValue);
    Task WriteAsync(string deviceId, Guid service, Guid characteristic, byte[] value, bool withResponse);
}

/// <summary>
/// Key→value persistence with OS-grade protection where available.
/// Writes return nothing, so an adapter can be synchronous.
/// </summary>
public interface ISecureStore
{
    /// <summary>
    /// The interface returns a string and does not say what it gives when the key has never been
    /// set.
    /// </summary>
    string Get(string key);
    void Set(string key, string value);
    void Delete(string key);
}

/// <summary>
/// A data stream between two peers.
/// </summary>
public interface IDataChannel
{
    string Label { get; }
    bool IsOpen { get; }
    /// <summary>Queued-but-unsent bytes. 0 = idle.</summary>
    long BufferedAmount { get; }
    /// <summary>
    /// Check IsOpen before sending; the contract defines no queue for sends made before Opened
    /// fires.
    /// </summary>
    void Send(string text);
    void Close();
    event Action Opened;
    event Action Closed;
    event Action<string> Message;
}

/// <summary>A plain websocket — the coach relay.</summary>
public interface IWebSocket
{
    /// <summary>
    /// Subprotocols and origin are passed through to the handshake.
    /// </summary>
    void Connect(string url, IReadOnlyList<string> subprotocols, string origin);
    void Send(string text);
    void Close();
    event Action Opened;
    event Action<string> Received;
    /// <summary>
    /// The string argument carries the close detail supplied by the implementation.
    /// </summary>
    event Action<string> Closed;
}

/// <summary>A peer connection for one context ("browser" signals, "host"
/// watches): ICE gathering, offer/answer, data channels. Routing stays in
/// the consumer.</summary>
public interface IPeerConnection
{
    /// <summary>The channel's negotiated label.</summary>
    IDataChannel CreateDataChannel(string label, bool ordered, int? maxRetransmits);
    /// <summary>Create the local offer.</summary>
    Task<string> CreateOfferAsync();
    /// <summary>Create the answer to the remote offer (remote must be set first).</summary>
    Task<string> CreateAnswerAsync();

    /// <summary>
    /// The type is an SDP kind such as "offer" or "answer". CreateAnswerAsync depends on this being
    /// called first.
    /// </summary>
    Task SetRemoteDescriptionAsync(string type, string sdp);
    /// <summary>
    /// Candidates are exchanged as JSON text; IceCandidate raises the local ones in the same form
    /// for signalling.
    /// </summary>
    Task AddIceCandidateAsync(string candidateJson);
    bool HasRemoteDescription { get; }

    /// <summary>The connection state as a string, e.g. "failed".</summary>
    string ConnectionState { get; }
    void Close();

    event Action<string> IceCandidate;
    event Action<IDataChannel> DataChannel;
    event Action ConnectionStateChanged;
}

/// <summary>
/// The shell's auto-update seam. The core never references a concrete
/// updater: the native shell registers one, and the game calls through this
/// interface, so a shell may boot with no updater at all
/// (PlatformServices.InAppUpdater == null, and every call site guards on it).
/// </summary>
public interface IInAppUpdater
{
    /// <summary>True when the updater can actually act on this install.</summary>
    bool Available { get; }

    /// <summary>Bind the update feed and the running version.</summary>
    void Configure(string appcastUrl, string version);

    /// <summary>Compare the latest feed with the running version; when newer,
    /// download and stage it. The relaunch happens later — see Tick.</summary>
    void CheckAndInstall();

    /// <summary>Pump once per host-timer turn: when canShutdown is true,
    /// shut down and start the new build. No-op until a check staged
    /// something.</summary>
    void Tick(bool canShutdown);

    /// <summary>The window-close path: shut down without relaunching.</summary>
    void Shutdown();
}
