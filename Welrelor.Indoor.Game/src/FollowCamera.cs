using UnityEngine;
using UnityEngine.InputSystem;
using Welrelor.Indoor.Game.Rider;

namespace Welrelor.Indoor.Game
{
    /// <summary>
    /// A camera that frames the bike without influencing it. Eight fixed
    /// positions, chosen for their angle rather than their distance, and a
    /// free fly mode. Positions are offsets in the bike's own space, so every
    /// view turns with the rider.
    /// </summary>
    public sealed class FollowCamera : MonoBehaviour
    {
        /// <summary>
        /// Shift speeds movement up, Alt gives precision. Multipliers on a base
        /// speed that scroll sets and that is kept across toggles.
        /// </summary>
        public const float FastMultiplier = 20f, PreciseMultiplier = 0.2f;

        /// <summary>
        /// Whether the camera roams freely, following nothing.
        /// </summary>
        public bool Free { get; private set; }

        /// <summary>
        /// The fly-camera speed, metres a second.
        /// </summary>
        public float FreeSpeed { get; private set; } = 12f;
        /// <summary>
        /// The bike body to frame – the one with RiderPose on it.
        /// </summary>
        public Transform target;
        /// <summary>
        /// Keys 1–8 select, in the order of <see cref="View"/>.
        /// </summary>
        public View view;

        /// <summary>
        /// One preset. Offsets are bike-local, so the camera turns with the rider.
        /// </summary>
        private struct Preset
        {
            /// <summary>
            /// Metres along the bike's forward and right axes, and height along world up, before
            /// the bike's position is added.
            /// </summary>
            public float Forward, Right, Height;
            public bool Pov;
            /// <summary>
            /// LookF and LookDrop aim a Pov preset ahead and down from its own position; LookAhead,
            /// when above zero, aims a non-Pov preset ahead of the bike, otherwise it looks one
            /// metre above the bike.
            /// </summary>
            public float LookF, LookDrop, LookAhead;
        }

        /// <summary>
        /// The eight choices, in key order. Numbers are preserved, not renamed –
        /// other code and the Inspector may hold them.
        /// </summary>
        public enum View
        {
            /// <summary>
            /// The cast in ReadKeys maps Digit1 to 0, so this order is also the key order;
            /// inserting or reordering members changes which key picks which view.
            /// </summary>
            Chase, ChaseFar, Cockpit, Pov, Left, Right, Front, FrontFar,
        }

        // Offsets are bike-local on forward / right, with height along world up,
        // so a side camera turns with the rider. Sides show the lean, front
        // positions show the body position.
        private static Preset Of(View v) => v switch
        {
            View.Left => new Preset
            {
                Right = -3.4f, Height = 1.35f,
            },
            View.Right => new Preset
            {
                Right = 3.4f, Height = 1.35f,
            },
            View.Front => new Preset { Forward = 4.6f, Height = 1.7f },
            View.FrontFar => new Preset { Forward = 11f, Height = 3.6f },
            View.Pov => new Preset
            {
                Forward = 0.34f, Height = 1.42f, Pov = true, LookF = 14f, LookDrop = 0.9f,
            },
            // Behind and a little above the seat; used while the rider's head
            // bone is not available.
            View.Cockpit => new Preset { Forward = -0.44f, Height = 1.56f, Pov = true, LookF = 5.5f, LookDrop = 1.25f },
            _ => default,
        };

        /// <summary>
        /// The display name for a view; anything not listed, including Chase, falls to "Chase".
        /// </summary>
        public static string Label(View v) => v switch
        {
            View.ChaseFar => "Chase far",
            View.Pov => "POV",
            View.Cockpit => "Cockpit",
            View.Left => "Left 90°",
            View.Right => "Right 90°",
            View.Front => "Front",
            View.FrontFar => "Front far",
            _ => "Chase",
        };

        /// <summary>
        /// The eased chase position; it only means something while placed is true.
        /// </summary>
        private Vector3 smoothed;
        private bool placed;
        /// <summary>
        /// The view drawn last frame, so a switch can be noticed and the chase snap rather than
        /// glide across.
        /// </summary>
        private View shown;

        // The cockpit view's own field of view.
        private const float CockpitFov = 88f;
        // How far below level the cockpit view looks.
        private const float CockpitPitchDeg = 38f;
        // The eyes, relative to the head bone: a little above it and a touch behind.
        private const float CockpitEyeUpM = 0.08f, CockpitEyeForwardM = -0.02f;

        /// <summary>
        /// Captured from the camera the first time it is seen, so the Inspector's value comes back
        /// after leaving the cockpit; zero means not yet captured.
        /// </summary>
        private float defaultFov;

        /// <summary>
        /// Follow a rider-built body.
        /// </summary>
        public void Follow(Transform t)
        {
            target = t;
            // The old head belongs to the previous body, so it is looked up again for the new one.
            head = null;
            placed = false;   // snap, do not swim in from where another rider stood
        }

        private RiderHead head;

        /// <summary>
        /// A camera that moves under its own control: mouse buttons turn it,
        /// the wheel sets its speed, W/A/S/D and R/F move it.
        /// </summary>
        public void SetFree(bool on)
        {
            if (on == Free) return;
            Free = on;
            // Leaving free mode clears placed so the chase snaps to the bike instead of easing
            // from wherever the fly camera was.
            if (!on) { placed = false; return; }
            // The free camera flies with the Inspector's field of view, not the cockpit's.
            var cam = GetComponent<Camera>();
            if (cam != null && defaultFov > 0f) cam.fieldOfView = defaultFov;
            // Taking over from wherever the last view left it, so toggling it on
            // is not a jump to somewhere unrelated.
            var e = transform.rotation.eulerAngles;
            yaw = e.y;
            // eulerAngles gives x in 0..360; folding it to -180..180 keeps the pitch clamp in
            // FreeUpdate meaningful, e.g. 350 becomes -10.
            pitch = e.x > 180f ? e.x - 360f : e.x;
        }

        public void PlaceFree(Vector3 position, Quaternion rotation)
        {
            // SetFree first, so its own yaw and pitch pickup runs before they are overwritten from
            // the given rotation.
            SetFree(true);
            transform.SetPositionAndRotation(position, rotation);
            var e = rotation.eulerAngles;
            yaw = e.y;
            pitch = e.x > 180f ? e.x - 360f : e.x;
        }

        private float yaw, pitch;

        private void LateUpdate()
        {
            if (target == null) return;

            // Free mode still needs a target, because this early return comes first.
            if (Free) { FreeUpdate(); return; }
            ReadKeys();

            // The rider's own head, if it has one. Found by need, not by order,
            // because the bike is built after this is wired.
            if (head == null) head = target.GetComponentInChildren<RiderHead>();
            // Hidden in the two first-person views so the camera does not see the inside of the
            // rider's head; shown in every other view.
            if (head != null) head.SetVisible(view != View.Pov && view != View.Cockpit);

            var origin = target.position;
            var fwd = target.forward;
            var right = target.right;

            // A view change clears placed, so a chase view entered from another view snaps into
            // place.
            if (view != shown) { shown = view; placed = false; }

            // The cockpit has its own field of view; elsewhere the Inspector's
            // value stands.
            var cam = GetComponent<Camera>();
            if (cam != null)
            {
                if (defaultFov <= 0f) defaultFov = cam.fieldOfView;
                cam.fieldOfView = view == View.Cockpit ? CockpitFov : defaultFov;
            }

            if (view is View.Chase or View.ChaseFar)
            {
                // Chase views trail the bike and ease in rather than snapping.
                var far = view == View.ChaseFar;
                var desired = origin + fwd * (far ? -7.6f : -3.2f) + Vector3.up * (far ? 3f : 1.9f);
                smoothed = placed
                    ? Vector3.Lerp(smoothed, desired, Mathf.Min(1f, Time.deltaTime * 4f))
                    : desired;
                placed = true;
                transform.position = smoothed;
                transform.LookAt(origin + fwd * (far ? 7f : 14f) + Vector3.up * (far ? 1.45f : 1.2f));
                return;
            }

            // A debug focus, when set, takes over the cockpit view and looks
            // down at that point from close by.
            if (view == View.Cockpit && BikeComputer.DebugFocus != null)
            {
                var focus = BikeComputer.DebugFocus();
                // 0.22 m behind and 0.2 m above the focus point, looking straight down onto it
                // with a narrow 40° field of view.
                transform.position = focus - fwd * 0.22f + Vector3.up * 0.2f;
                transform.LookAt(focus, Vector3.up);
                if (cam != null) cam.fieldOfView = 40f;
                placed = false;
                return;
            }
            // First person from the rider's head bone.
            if (view == View.Cockpit && head != null && head.Bone != null)
            {
                var up = Vector3.up;
                var eyes = head.Bone.position + up * CockpitEyeUpM + fwd * CockpitEyeForwardM;
                transform.position = eyes;
                // Pitched down about the bike's own lateral axis, so the view
                // tilts without turning away from the road.
                var look = Quaternion.LookRotation(fwd, up);
                // The axis Cross(up, fwd) is the bike's right on the level, so a positive angle
                // tilts the view downward by CockpitPitchDeg.
                transform.rotation = Quaternion.AngleAxis(CockpitPitchDeg, Vector3.Cross(up, fwd).normalized) * look;
                placed = false;
                return;
            }

            var p = Of(view);
            var position = origin + fwd * p.Forward + right * p.Right + Vector3.up * p.Height;
            transform.position = position;
            // Chase views are the only ones that smooth, so clearing this makes a later switch to
            // chase snap.
            placed = false;   // these change instantly, so no smoothing to contend with
            transform.LookAt(p.Pov
                ? position + fwd * p.LookF + Vector3.down * p.LookDrop
                : p.LookAhead > 0f ? origin + fwd * p.LookAhead + Vector3.up * 1.1f : origin + Vector3.up);
        }

        private void FreeUpdate()
        {
            // Outside the first-person views the head is always wanted visible.
            if (head != null) head.SetVisible(true);
            var mouse = Mouse.current;
            if (mouse != null)
            {
                if (mouse.leftButton.isPressed || mouse.rightButton.isPressed)
                {
                    var d = mouse.delta.ReadValue();
                    // Mouse delta in pixels times 0.003 gives radians, then degrees: 100 px turns
                    // about 17°.
                    yaw += d.x * 0.003f * Mathf.Rad2Deg;
                    // Kept short of ±90° so Euler(pitch, yaw, 0) never looks straight up or down
                    // and flips.
                    pitch = Mathf.Clamp(pitch - d.y * 0.003f * Mathf.Rad2Deg, -89f, 89f);
                }
                var s = mouse.scroll.ReadValue().y;
                // Exponential so each scroll notch scales speed by the same factor; a 120-unit
                // notch gives e^0.18 ≈ 1.2×, held within 0.25–250 m/s.
                if (s != 0f) FreeSpeed = Mathf.Clamp(FreeSpeed * Mathf.Exp(s * 0.0015f), 0.25f, 250f);
            }
            transform.rotation = Quaternion.Euler(pitch, yaw, 0f);

            var k = Keyboard.current;
            if (k == null) return;
            // Shift wins if both are held, as is conventional for "modifier".
            var m = k.shiftKey.isPressed ? FastMultiplier : k.altKey.isPressed ? PreciseMultiplier : 1f;
            var dir = Vector3.zero;
            if (k.wKey.isPressed) dir += transform.forward;
            if (k.sKey.isPressed) dir -= transform.forward;
            // Right comes from the camera's own yaw, not the bike, so A and D
            // move sideways on screen from wherever the view is looking.
            var right = Vector3.Cross(Vector3.up, transform.forward).normalized;
            if (k.dKey.isPressed) dir += right;
            if (k.aKey.isPressed) dir -= right;
            if (k.rKey.isPressed) dir += Vector3.up;
            if (k.fKey.isPressed) dir -= Vector3.up;
            // No keys, or opposing keys cancelling out, would otherwise normalise a zero vector.
            if (dir.sqrMagnitude == 0f) return;
            // Unscaled time keeps flying while the game is paused or slowed; capping at 0.05 s
            // stops a hitch from throwing the camera far.
            transform.position += dir.normalized * (FreeSpeed * m * Mathf.Min(Time.unscaledDeltaTime, 0.05f));
        }

        private void ReadKeys()
        {
            var k = Keyboard.current;
            if (k == null) return;
            Key[] keys = { Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5, Key.Digit6, Key.Digit7, Key.Digit8 };
            for (int i = 0; i < keys.Length; i++)
                if (k[keys[i]].wasPressedThisFrame) view = (View)i;
        }
    }
}
