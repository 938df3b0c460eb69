/*
 * Swaps the mouse cursor to a pointing hand while it is over something tappable. Each frame Update
 * picks the UI element under the mouse and walks up its ancestors to decide. The cursor is only
 * switched when that answer changes. A platform hook, where set, takes the change instead of
 * Unity's cursor. Otherwise a 24 x 24 hand texture is built on first use and kept in a static
 * field shared by every instance.
 */
using Welrelor.Indoor.Platform;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Welrelor.Indoor.Game.UI
{
    /// <summary>
    /// A click-hand over anything tappable. The platform's own pointer cursor is used
    /// when it has one, else a hand drawn here.
    /// </summary>
    public sealed class UiCursor : MonoBehaviour
    {
        /// <summary>
        /// Set by Attach; while it or its panel is missing, Update treats the pointer as off.
        /// </summary>
        private UIDocument document;
        /// <summary>
        /// The state last applied, compared each frame so the cursor is set only on a change.
        /// </summary>
        private bool pointer;
        private static Texture2D hand;

        /// <summary>
        /// A second call reuses the existing component and only rebinds its document.
        /// </summary>
        public static void Attach(UIDocument document)
        {
            (document.GetComponent<UiCursor>() ?? document.gameObject.AddComponent<UiCursor>()).document = document;
        }

        private void Update()
        {
            var mouse = Mouse.current;
            var panel = document != null ? document.rootVisualElement?.panel : null;
            var on = false;

            if (mouse != null && panel != null)
            {
                var position = mouse.position.ReadValue();
                // Input System positions count up from the bottom, while panel coordinates count
                // down from the top: with a screen height of 1080, a mouse y of 1000 becomes 80.
                position.y = Screen.height - position.y;
                on = Clickable(panel.Pick(RuntimePanelUtils.ScreenToPanel(panel, position)));
            }

            if (on == pointer) return;
            pointer = on;

            if (PlatformServices.PointerCursor != null)
            {
                // The platform hook alone handles the change; Unity's cursor is left untouched.
                PlatformServices.PointerCursor(on);
                return;
            }

            if (on)
                Cursor.SetCursor(Hand(), new Vector2(6f, 1f), CursorMode.Auto); // the fingertip
            else
                Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
        }

        /// <summary>
        /// Walks from the picked element up through its parents; a null pick is not clickable, and
        /// a disabled element on the way ends the walk with false.
        /// </summary>
        private static bool Clickable(VisualElement element)
        {
            for (var e = element; e != null; e = e.parent)
            {
                if (!e.enabledInHierarchy) return false;
                if (e is Button || e is Toggle || e is Slider || e.ClassListContains("clickable"))
                    return true;
            }
            return false;
        }

        // A hand, white on a dark rim, so it reads on either background. Drawn once,
        // 24 x 24.
        private static Texture2D Hand()
        {
            if (hand != null) return hand;

            var map = new[] {
                "......##................",
                ".....#WW#...............",
                ".....#WW#...............",
                ".....#WW#...............",
                ".....#WW###.............",
                ".....#WW#WW###..........",
                ".....#WW#WW#WW##........",
                ".###.#WW#WW#WW#W#.......",
                "#WWW##WWWWWWWWWWW#......",
                "#WWWW#WWWWWWWWWWW#......",
                ".#WWWWWWWWWWWWWWW#......",
                "..#WWWWWWWWWWWWWW#......",
                "..#WWWWWWWWWWWWWW#......",
                "...#WWWWWWWWWWWWW#......",
                "...#WWWWWWWWWWWW#.......",
                "....#WWWWWWWWWWW#.......",
                "....#WWWWWWWWWW#........",
                ".....#WWWWWWWWW#........",
                ".....##########.........",
                "........................",
                "........................",
                "........................",
                "........................",
                "........................",
            };

            // Point filtering keeps the pixel edges hard when the cursor is drawn.
            hand = new Texture2D(24, 24, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            for (var y = 0; y < 24; y++)
            for (var x = 0; x < 24; x++)
            {
                var c = map[y][x];
                // Map row 0 is the top but texture row 0 is the bottom, hence 23 - y; any
                // character other than W or # is transparent.
                hand.SetPixel(x, 23 - y, c == 'W' ? Color.white : c == '#' ? new Color(0.08f, 0.08f, 0.1f, 1f) : Color.clear);
            }
            hand.Apply();
            return hand;
        }
    }
}
