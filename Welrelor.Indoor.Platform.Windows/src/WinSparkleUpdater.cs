/*
 * Drives WinSparkle updates for the Windows player. Register installs one instance as the platform
 * updater. Configure gives the library its feed, app details and signing key, then sets three
 * callbacks and initialises it. CheckAndInstall opens WinSparkle's own check dialog. The callbacks
 * only flip static volatile flags, which may be written off the Unity main thread, and the app
 * polls them through Tick, which also passes back whether quitting is allowed right now. When an
 * accepted update asks to shut down, Tick calls Shutdown to release the library and then quits so
 * the installer can run.
 */
using System;
using System.Runtime.InteropServices;
using Welrelor.Indoor.Platform;
using UnityEngine;

namespace Welrelor.Indoor.Platform.Windows
{
    /// <summary>
    /// In-app updates through WinSparkle: it fetches the appcast, checks the
    /// EdDSA signature and runs the downloaded installer. The app chooses when
    /// it is safe to close.
    /// </summary>
    public sealed class WinSparkleUpdater : IInAppUpdater
    {
        /// Base64 Ed25519 public key the update signatures are checked against.
        public const string PublicKey = "urGLg6QhpG+AbkgU/KrlBvJN0G+QEuvb7MKoKRO1HJM=";

        const string Dll = "WinSparkle";
        /// <summary>
        /// Holds the last mayQuit value passed to Tick, and CanShutdown reports it to the library
        /// as 1 or 0.
        /// </summary>
        static volatile bool canShutdown;
        /// <summary>
        /// Set by the ShutdownRequested callback and cleared only by Tick once it has acted on it.
        /// Volatile so the main thread sees a write made on another thread.
        /// </summary>
        static volatile bool shutdownRequested;
        /// <summary>
        /// Set by the Errored callback and cleared by Tick after it logs one warning.
        /// </summary>
        static volatile bool errored;
        /// <summary>
        /// True only after win_sparkle_init ran with an accepted key. It gates CheckAndInstall and
        /// Shutdown, and Shutdown sets it back to false.
        /// </summary>
        bool configured;

        // Delegates handed to native code must be kept alive for as long as the
        // library can call them, or the garbage collector frees the stubs.
        static readonly CanShutdownCallback canShutdownCb = CanShutdown;
        static readonly VoidCallback shutdownRequestCb = ShutdownRequested;
        static readonly VoidCallback errorCb = Errored;

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_init();
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_cleanup();
        /// <summary>
        /// The feed URL and key are marshalled as narrow strings, while the app details below go as
        /// UTF-16 strings.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_set_appcast_url([MarshalAs(UnmanagedType.LPStr)] string url);
        /// <summary>
        /// Returns 0 when the library rejects the key, which Configure treats as "updates off".
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern int win_sparkle_set_eddsa_public_key([MarshalAs(UnmanagedType.LPStr)] string pubkey);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_set_app_details(
            [MarshalAs(UnmanagedType.LPWStr)] string company,
            [MarshalAs(UnmanagedType.LPWStr)] string app,
            [MarshalAs(UnmanagedType.LPWStr)] string version);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_set_automatic_check_for_updates(int state);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_check_update_with_ui();
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_set_can_shutdown_callback(CanShutdownCallback cb);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_set_shutdown_request_callback(VoidCallback cb);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_set_error_callback(VoidCallback cb);

        /// <summary>
        /// False until Configure succeeds, and false again after Shutdown.
        /// </summary>
        public bool Available => configured;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            // Only the Windows player gets an updater, so in the editor or on other platforms no
            // updater is set here.
            if (Application.platform != RuntimePlatform.WindowsPlayer) return;
            PlatformServices.InAppUpdater = new WinSparkleUpdater();
        }

        public void Configure(string appcastUrl, string version)
        {
            // A second Configure after success is ignored. After a rejected key or an exception
            // configured stays false, so a later call tries everything again.
            if (configured) return;
            try
            {
                win_sparkle_set_appcast_url(appcastUrl);
                win_sparkle_set_app_details("Welrelor", "Welrelor Indoor", version);
                if (win_sparkle_set_eddsa_public_key(PublicKey) == 0)
                {
                    Debug.LogWarning("[update] WinSparkle rejected the public key — in-app updates off");
                    return;
                }
                // No automatic checks: the app owns when the user hears about an update.
                win_sparkle_set_automatic_check_for_updates(0);
                win_sparkle_set_can_shutdown_callback(canShutdownCb);
                win_sparkle_set_shutdown_request_callback(shutdownRequestCb);
                win_sparkle_set_error_callback(errorCb);
                // Init comes last, after every setting and callback is in place.
                win_sparkle_init();
                configured = true;
                Debug.Log("[update] WinSparkle ready: " + appcastUrl + " as " + version);
            }
            catch (Exception e)
            {
                // A missing DLL or entry point surfaces here as an exception, leaving updates off
                // without stopping the app.
                Debug.LogWarning("[update] WinSparkle unavailable: " + e.GetType().Name + " " + e.Message);
            }
        }

        public void CheckAndInstall()
        {
            if (!configured) return;
            // Opens WinSparkle's own UI. Download and install continue inside the library and
            // report back only through the callbacks.
            try { win_sparkle_check_update_with_ui(); }
            catch (Exception e) { Debug.LogWarning("[update] WinSparkle check failed: " + e.Message); }
        }

        /// <summary>
        /// Called by the library to ask whether the app may close. It answers from the value the
        /// last Tick stored, so before any Tick it answers 0.
        /// </summary>
        [AOT.MonoPInvokeCallback(typeof(CanShutdownCallback))]
        static int CanShutdown() => canShutdown ? 1 : 0;

        [AOT.MonoPInvokeCallback(typeof(VoidCallback))]
        static void ShutdownRequested() => shutdownRequested = true;

        [AOT.MonoPInvokeCallback(typeof(VoidCallback))]
        static void Errored() => errored = true;

        /// Passes on whether the app may quit, reports errors, and quits once an
        /// accepted update asks for it so the installer can run.
        public void Tick(bool mayQuit)
        {
            // Stored on every call so the answer the library gets follows the app's current state.
            canShutdown = mayQuit;
            if (errored)
            {
                // Cleared before logging so one native error gives one warning even when Tick runs
                // every frame.
                errored = false;
                Debug.LogWarning("[update] WinSparkle reported an error (see its own dialog)");
            }
            if (!shutdownRequested) return;
            // Cleared first so a second Tick before the process exits does not repeat the
            // shutdown.
            shutdownRequested = false;
            Debug.Log("[update] installer ready — quitting so it can replace the app");
            // Shutdown runs before the quit request, so the library is cleaned up and configured
            // is false by the time the app quits.
            Shutdown();
            Application.Quit();
        }

        public void Shutdown()
        {
            if (!configured) return;
            // Cleared before the native call, so a repeated or failing Shutdown never calls
            // cleanup a second time.
            configured = false;
            try { win_sparkle_cleanup(); }
            catch (Exception) { }
        }

        /// <summary>
        /// The native can-shutdown query takes no arguments and returns 1 to allow quitting or 0 to
        /// refuse.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int CanShutdownCallback();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void VoidCallback();
    }
}
