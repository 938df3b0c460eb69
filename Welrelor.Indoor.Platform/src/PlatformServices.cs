using System;

namespace Welrelor.Indoor.Platform;

/// <summary>
/// What the hosting shell tells the engine about its browser, before it
/// even starts. Present only on web; null on native / headless shells.
/// </summary>
public sealed class BrowserInfo
{
    /// <summary>
    /// Null when the first field is empty, so callers never see an empty name.
    /// </summary>
    public string Name;                // "Chrome" / "Safari" / "Firefox" / … or null
    public bool IOS;                   // iPhone OR iPad
    /// <summary>
    /// Set only from the host's third field; this type never derives it from Name.
    /// </summary>
    public bool Chromium;              // Blink-based — the Web Bluetooth family

    /// <summary>
    /// Parses the host's "name|ios|chromium" report. The name is its own
    /// field so a version string can never be mistaken for it.
    /// </summary>
    public static BrowserInfo Parse(string raw)
    {
        // A null report parses as empty, giving a null Name and both flags false. Fields missing
        // from the end read as absent rather than failing, and only the exact text "1" sets a
        // flag. For example, "Safari|1" gives Name "Safari", IOS true and Chromium false.
        var d = (raw ?? "").Split('|');
        return new BrowserInfo
        {
            Name = d.Length > 0 && d[0].Length > 0 ? d[0] : null,
            IOS = d.Length > 1 && d[1] == "1",
            Chromium = d.Length > 2 && d[2] == "1",
        };
    }
}

/// <summary>
/// Static seam for platform implementations. Two kinds of thing live here:
///   - Single capabilities (BLE, storage) — the shell sets ONE.
///   - Per-load boot facts — callbacks rather than primitives: a headless
///     shell must be able to leave them null.
/// </summary>
public static class PlatformServices
{
    /// <summary>
    /// Hosts set these once at startup. They stay null until then, so readers must check for null
    /// before use.
    /// </summary>
    public static IBleTransport Ble { get; set; }
    /// <summary>
    /// A single store serves the whole process; assigning again replaces it for every caller.
    /// </summary>
    public static ISecureStore SecureStore { get; set; }

    /// <summary>
    /// Browser identity, supplied once by the host before the engine starts.
    /// Native leaves it null.
    /// </summary>
    public static BrowserInfo Browser { get; set; }

    /// <summary>
    /// Real-time cadence: the host runs the given action on its own clock
    /// at the given interval in seconds, supplying the timer the engine
    /// lacks. Null on a headless shell.
    /// </summary>
    public static Action<float, Action> Every { get; set; }

    /// <summary>Shows or hides the pointer cursor. Null elsewhere.</summary>
    public static Action<bool> PointerCursor { get; set; }

    /// <summary>The display's device pixel ratio. Null on a headless shell.</summary>
    public static Func<float> DevicePixelRatio { get; set; }

    // ---- Factories: a host can supply its own implementations. Null =
    // the default boundary class. -------------------------------------------

    /// <summary>Plain websocket (the coach relay).</summary>
    public static Func<IWebSocket> WebSocket { get; set; }

    /// <summary>Peer connection for the context ("browser"/"host").</summary>
    public static Func<string, IPeerConnection> PeerConnection { get; set; }

    // ---- The bridged clipboard + share sheet. Headless leaves them null.

    /// <summary>Write the text to the real clipboard.</summary>
    public static Action<string> CopyText { get; set; }

    /// <summary>Open the system share sheet on a URL. Null where the
    /// platform has no share sheet.</summary>
    public static Action<string> ShareUrl { get; set; }

    // ---- The vessel's identity + standing page state, all through the host.

    /// <summary>A browse/share token that arrived in the page URL.
    /// Null = none.</summary>
    public static Func<string> BootToken { get; set; }

    /// <summary>"?brand=1" as booted. Null = false.</summary>
    public static Func<bool> HostBrand { get; set; }

    /// <summary>The host watches on this page. Null = false.</summary>
    public static Func<bool> HostRevealed { get; set; }

    /// <summary>The riding page's intro ended: the standing HUD may now
    /// appear. Null = nothing to show (headless).</summary>
    public static Action<bool> HudLive { get; set; }

    /// <summary>A ride has begun: the page's stray overlays get cleared.
    /// Null = nothing to clear.</summary>
    public static Action<bool> Riding { get; set; }

    /// <summary>The boot's route mode, as reported by the host.
    /// Null = nothing to report (headless or native).</summary>
    public static Func<string> BootMode { get; set; }

    /// <summary>"?look=..." as booted. Same availability as BootMode.
    /// Null = nothing declared.</summary>
    public static Func<string> BootLook { get; set; }

    /// <summary>The engine is about to start a ride and hands the page
    /// back to the host. Null = nothing to do.</summary>
    public static Action HostReady { get; set; }

    // ---- Desktop installer download, offered only where the host says so.

    /// <summary>The desktop installer offered by this host. Null where the
    /// host can't say.</summary>
    public static Func<string, string> DesktopInstaller { get; set; }

    /// <summary>Begin that download.</summary>
    public static Action<string> DownloadDesktopInstaller { get; set; }

    /// <summary>Hand the page back to the website it came from.
    /// Null = no natural browser home (native, headless).</summary>
    public static Action GoHome { get; set; }

    /// <summary>Save bytes under a name in the user's Downloads folder.
    /// Returns a one-line note for the toast. Null on native/headless.</summary>
    public static Func<string, byte[], string> SaveFile { get; set; }

    /// <summary>The native shell's updater. Null on web and in the headless
    /// runner. See IInAppUpdater.</summary>
    public static IInAppUpdater InAppUpdater { get; set; }

    /// <summary>The storage flush flows through the host as a call — the
    /// host alone knows what its storage is. The default is a no-op.</summary>
    public static Action FlushStorage { get; set; } = static () => { };
}
