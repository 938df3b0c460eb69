using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Welrelor.Indoor.Game.Ride
{
    // The bridge target the host invokes: "<json>"-style single string args via SendMessage(string).
    public sealed class CyclistHost : MonoBehaviour
    {
        public RideController Stage;

        // Called by the host the moment a player is chosen (and again after a re-skin), so the figure
        // never shows the R3F "?" placeholder. Written + applied immediately — not deferred to LateUpdate,
        // because messages arrive after Update has already run, so the rebuild would otherwise wait a frame.
        public void SetLook(string json) => Stage.SetCyclistLook(json);

        /// <summary>
        /// The string argument is ignored; it exists only because SendMessage delivers exactly one
        /// string.
        /// </summary>
        public void TogglePause(string unused) => Stage.TogglePause();

        // Stage camera: '+' zooms in, '−' out. Sent as a string (SendMessage carries one arg).
        public void Zoom(string steps)
        {
            // The parse uses the invariant culture so "1.5" reads the same on a device whose
            // locale writes "1,5"; text that doesn't parse is dropped with no zoom.
            if (float.TryParse(steps, NumberStyles.Float, CultureInfo.InvariantCulture, out var s))
                Stage.ZoomStage(s);
        }

        // Procedural hands, pushed after every change to the positions/hands form.
        public void SetHands(string json) => Stage.SetStageHands(json);

        // The computer's glance-down view (asked for once the hands are bent over the bars).
        public void ComputerView(string unused) => Stage.ToggleComputerView();

        // The chain contact read back so the host can station the crank/hands on it.
        public void ReportChain(string unused) => Stage.ReportStageChain();

        // The fitted computer's corners, so the host can overlay the route picture (and the screen) on it.
        public void ReportComputer(string unused) => Stage.ReportStageComputer();

        // The screen settings as JSON, passed on to BikeComputer.Adjust (SendMessage carries one string).
        public void SetScreen(string json) => Stage.SetStageScreen(json);
    }

    // The cyclist stage's chase camera: orbits Target by drag, zooms by scroll or the host's steps, and can
    // hold a focused view that Home returns from.
    public sealed class CyclistStage : MonoBehaviour
    {
        /// <summary>
        /// FocusMin lets a focused view come in to 0.25 m, while the free chase view stops at 0.9
        /// m.
        /// </summary>
        const float MinDist = 0.9f, MaxDist = 7f, FocusMin = 0.25f;   // zoom range (closer while focused)
        const float MinPitch = -5f, MaxPitch = 55f;                   // orbit pitch range

        /// <summary>
        /// A yaw of 270 with a 6 degree pitch puts the camera slightly to one side of the rider's
        /// back, just above it, at 3.4 m.
        /// </summary>
        float yaw = 270f, pitch = 6f, dist = 3.4f;        // chase orbit (start a touch right of the back) + default zoom
        public Vector3 Target;                            // world point the orbit centres on

        // Computer focus: the glance-down camera held steady on the read mount, and the free chase view's
        // place to get back to. One look at a time; the Home button clears it.
        bool focused;
        Vector3 homeTarget;
        float homeYaw, homePitch, homeDist;

        /// <summary>
        /// Each host step moves the camera 0.25 m, so Zoom(2) at 3.4 m gives 2.9 m, clamped to the
        /// range for the current mode.
        /// </summary>
        public void Zoom(float steps) => dist = Mathf.Clamp(dist - steps * 0.25f, focused ? FocusMin : MinDist, MaxDist);

        public bool Focused => focused;

        public void Focus(Vector3 target, float yawDeg, float pitchDeg, float distM)
        {
            // The home view is saved only on the first Focus, so chaining focused views still
            // returns to the free chase view and not to the previous focus.
            if (!focused) { homeTarget = Target; homeYaw = yaw; homePitch = pitch; homeDist = dist; }
            focused = true;
            Target = target; yaw = yawDeg; pitch = pitchDeg; dist = distM;
        }

        public void Home()
        {
            // Calling Home outside a focus does nothing, so the live chase view is never
            // overwritten by stale saved values.
            if (!focused) return;
            focused = false;
            Target = homeTarget; yaw = homeYaw; pitch = homePitch; dist = homeDist;
        }

        void LateUpdate()
        {
            // Orbit: left-drag (mouse) or one-finger drag (touch); scroll zooms in or out.
            var mouse = UnityEngine.InputSystem.Mouse.current;
            if (mouse != null)
            {
                // A drag subtracts 0.25 degrees of yaw per pixel across and adds 0.2 degrees of
                // pitch per pixel up, and pitch stays within -5 to 55 so the camera cannot flip
                // over.
                if (mouse.leftButton.isPressed) { var md = mouse.delta.ReadValue(); yaw -= md.x * 0.25f; pitch = Mathf.Clamp(pitch + md.y * 0.2f, MinPitch, MaxPitch); }
                var s = mouse.scroll.ReadValue().y;
                // Wheel input uses only the sign of the scroll, so each scroll event is one 0.25 m
                // step whatever the device's scroll magnitude; values under 0.01 count as no
                // scroll.
                if (Mathf.Abs(s) > 0.01f) dist = Mathf.Clamp(dist - Mathf.Sign(s) * 0.25f, focused ? FocusMin : MinDist, MaxDist);
            }
            var touch = UnityEngine.InputSystem.Touchscreen.current;
            // Touch is read as well as the mouse, so on a device with both, the two drags in one
            // frame add together.
            if (touch != null && touch.primaryTouch.press.isPressed)
            { var td = touch.primaryTouch.delta.ReadValue(); yaw -= td.x * 0.25f; pitch = Mathf.Clamp(pitch + td.y * 0.2f, MinPitch, MaxPitch); }

            var q = Quaternion.Euler(pitch, yaw, 0f);
            // The camera sits dist metres behind Target along the orbit's forward axis and faces
            // it; this runs in LateUpdate so it follows a Target moved during Update.
            transform.position = Target - q * Vector3.forward * dist;
            transform.rotation = q;
        }
    }
}
