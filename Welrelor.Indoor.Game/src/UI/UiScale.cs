using Welrelor.Indoor.Platform;
using UnityEngine;
using UnityEngine.UIElements;

namespace Welrelor.Indoor.Game.UI
{
    /// <summary>
    /// Scales the UI panel to the device's pixel density, so one UI unit is one CSS
    /// pixel. Where a viewport is set (the web), the UI and the main camera are fitted
    /// into a centred frame of that size and the bands around it are cleared to black.
    /// The root also gets "narrow" and "medium" classes by its CSS width.
    /// </summary>
    public sealed class UiScale : MonoBehaviour
    {
        private UIDocument document;
        private float next;
        private bool copied;

        /// <summary>Below this CSS width the root gets the "narrow" class.</summary>
        public const float NarrowWidth = 900f;

        /// <summary>From NarrowWidth up to this CSS width the root gets the "medium"
        /// class.</summary>
        public const float MediumWidth = 1100f;

        public static void Attach(UIDocument document)
        {
            (document.GetComponent<UiScale>() ?? document.gameObject.AddComponent<UiScale>()).document = document;
        }

        private static Vector2? viewport;
        private static bool viewportChanged;

        /// <summary>
        /// The frame the game is drawn in, in CSS pixels, where the platform sets one;
        /// null fills the screen. Setting it re-fits on the next frame.
        /// </summary>
        public static Vector2? Viewport
        {
            get => viewport;
            set
            {
                viewport = value;
                viewportChanged = true;
            }
        }

        /// <summary>
        /// Device pixels per CSS pixel: the platform's ratio where it has one, else
        /// estimated from Screen.dpi in quarter steps.
        /// </summary>
        public static float PixelsPerUnit()
        {
            if (PlatformServices.DevicePixelRatio != null)
                return Mathf.Max(1f, PlatformServices.DevicePixelRatio());

            var dpi = Screen.dpi > 0 ? Screen.dpi : 96f;
            var mobile = Application.isMobilePlatform;
            // Quarter steps, clamped 1 to 4: 240 dpi on mobile gives 240/160 = 1.5; 120 dpi on
            // desktop gives 1.25.
            return Mathf.Clamp(Mathf.Round(dpi / (mobile ? 160f : 96f) * 4f) / 4f, 1f, 4f);
        }

        /// <param name="marginPx">the clear border kept around the frame, in screen
        /// pixels.</param>
        public static (Rect frame, float pixelsPerUnit) Fit(Vector2 size, Vector2 screen, float pixelsPerUnit, float marginPx = 24f)
        {
            // The largest scale at which the scene fits, never magnified beyond native.
            var scale = Mathf.Min(1f,
                (screen.x - marginPx * 2f) / (size.x * pixelsPerUnit),
                (screen.y - marginPx * 2f) / (size.y * pixelsPerUnit));
            // A floor of 5% keeps the frame from collapsing to zero or going negative on a tiny
            // screen.
            scale = Mathf.Max(0.05f, scale);
            var rendered = pixelsPerUnit * scale;
            var w = size.x * rendered;
            var h = size.y * rendered;
            // Centred: a 1280 x 720 frame at ratio 1 on a 1920 x 1080 screen sits at (320, 180).
            return (new Rect((screen.x - w) / 2f, (screen.y - h) / 2f, w, h), rendered);
        }

        private void Update()
        {
            if (document == null || document.panelSettings == null) return;
            // Re-fits at most once a second unless the viewport was set, which forces the next
            // frame.
            if (Time.unscaledTime < next && !viewportChanged) return;
            next = Time.unscaledTime + 1f;
            viewportChanged = false;

            // One PanelSettings per document, not the shared asset.
            if (!copied)
            {
                // Changing scale on the shared asset would rescale every document using it.
                document.panelSettings = Instantiate(document.panelSettings);
                copied = true;
            }

            var panel = document.panelSettings;
            var ppu = PixelsPerUnit();
            var root = document.rootVisualElement;
            var width = Screen.width / ppu;   // CSS width of the screen, for the layout cuts

            // With a viewport set, the root fills a centred frame of that size and the
            // camera is fitted into the same frame.
            if (viewport is Vector2 vp)
            {
                var (frame, rendered) = Fit(vp, new Vector2(Screen.width, Screen.height), ppu);
                // From here ppu is the fitted scale, so frame offsets below divide into panel
                // units.
                ppu = rendered;
                // With a viewport the breakpoints use the frame's own CSS width, not the screen's.
                width = vp.x;
                if (root != null)
                {
                    root.style.position = new StyleEnum<Position>(Position.Absolute);
                    root.style.left = frame.x / ppu;
                    root.style.top = frame.y / ppu;
                    root.style.width = vp.x;
                    root.style.height = vp.y;
                    root.style.overflow = new StyleEnum<Overflow>(Overflow.Hidden);
                }
                Frame(new Rect(frame.x / Screen.width, frame.y / Screen.height,
                    frame.width / Screen.width, frame.height / Screen.height));
            }
            else
            {
                if (root != null)
                {
                    // Without a viewport every inline style set above is cleared back to the
                    // stylesheet's values.
                    root.style.position = new StyleEnum<Position>(StyleKeyword.Null);
                    root.style.left = root.style.top = root.style.width = root.style.height = new StyleLength(StyleKeyword.Null);
                    root.style.overflow = new StyleEnum<Overflow>(StyleKeyword.Null);
                }
                Frame(new Rect(0, 0, 1, 1));
            }

            // Layout cuts on the same CSS width the framework scales by, so breakpoints
            // are the same measure on every platform.

            root?.EnableInClassList("narrow", width < NarrowWidth);
            root?.EnableInClassList("medium", width >= NarrowWidth && width < MediumWidth);

            // Only touch the panel when the scale has changed.
            if (panel.scaleMode == PanelScaleMode.ConstantPixelSize && Mathf.Approximately(panel.scale, ppu)) return;
            panel.scaleMode = PanelScaleMode.ConstantPixelSize;
            panel.scale = ppu;
        }

        // The main camera is fitted into the frame; the bands around it are cleared to
        // black by a camera of its own that draws nothing else.
        private Camera letterbox;

        private void Frame(Rect normalised)
        {
            var cam = Camera.main;
            if (cam != null && cam.rect != normalised) cam.rect = normalised;

            // The letterbox camera is only needed when the main camera no longer covers the whole
            // screen.
            var cropped = normalised.width < 0.999f || normalised.height < 0.999f;
            if (cropped && letterbox == null)
            {
                letterbox = new GameObject("Letterbox").AddComponent<Camera>();
                letterbox.clearFlags = CameraClearFlags.SolidColor;
                letterbox.backgroundColor = Color.black;
                letterbox.cullingMask = 0; // draws nothing of its own: it is the clear
                letterbox.depth = -100;    // renders before the other cameras
                // Kept across scene loads so the black bands survive a scene change; it is made
                // once and then only toggled.
                DontDestroyOnLoad(letterbox.gameObject);
            }
            if (letterbox != null) letterbox.enabled = cropped;
        }
    }
}
