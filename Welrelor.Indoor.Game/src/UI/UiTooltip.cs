using UnityEngine;
using UnityEngine.UIElements;

namespace Welrelor.Indoor.Game.UI
{
    /// <summary>
    /// One chip, shown beside the pointer after a short hover, filled from the nearest
    /// element with a tooltip.
    /// </summary>
    public static class UiTooltip
    {
        /// <summary>
        /// Hover time before the chip appears.
        /// </summary>
        private const long DelayMs = 450;

        public static void Attach(UIDocument document)
        {
            var root = document.rootVisualElement;
            // A chip already in the tree means this document was attached before; a second one is
            // not added.
            if (root == null || root.Q<VisualElement>(className: "uitip") != null) return;

            var chip = new Label { pickingMode = PickingMode.Ignore };
            chip.AddToClassList("uitip");
            chip.style.display = DisplayStyle.None;
            root.Add(chip);

            // One controller, not a set of static fields: the panel is the instance.
            VisualElement over = null;
            var at = Vector2.zero;
            IVisualElementScheduledItem pending = null;

            void Hide() { pending?.Pause(); chip.style.display = DisplayStyle.None; }

            System.Action show = () =>
            {
                var tip = TipOf(over);
                // An element losing its tooltip during the delay shows nothing.
                if (string.IsNullOrEmpty(tip)) return;

                chip.text = tip;
                chip.BringToFront();
                chip.style.display = DisplayStyle.Flex;
                chip.style.left = at.x + 12f;
                chip.style.top = at.y + 18f;

                // Clamp only once the layout can say how big the chip is.
                chip.schedule.Execute(() =>
                {
                    var size = chip.layout.size;
                    var bounds = root.layout.size;
                    if (at.x + 12f + size.x > bounds.x) chip.style.left = Mathf.Max(4f, at.x - size.x - 8f);
                    // Flipped chips are kept at least 4 units inside the top-left edge.
                    if (at.y + 18f + size.y > bounds.y) chip.style.top = Mathf.Max(4f, at.y - size.y - 8f);
                });
            };

            root.RegisterCallback<PointerMoveEvent>(e =>
            {
                at = root.WorldToLocal(e.position);
                var element = e.target as VisualElement;
                // Moving within one element neither restarts the delay nor hides the chip.
                if (element == over) return;

                over = element;
                Hide();
                if (string.IsNullOrEmpty(TipOf(over))) return;
                pending = root.schedule.Execute(show).StartingIn(DelayMs);
            }, TrickleDown.TrickleDown);

            // A press or a scroll hides the chip.
            root.RegisterCallback<PointerDownEvent>(_ => Hide(), TrickleDown.TrickleDown);
            root.RegisterCallback<WheelEvent>(_ => Hide(), TrickleDown.TrickleDown);
            root.RegisterCallback<PointerLeaveEvent>(_ => { over = null; Hide(); });
        }

        /// <summary>The nearest tooltip at or above the element.</summary>
        public static string TipOf(VisualElement e)
        {
            // The first non-empty tooltip walking up the parents wins; null if none.
            for (; e != null; e = e.parent)
                if (!string.IsNullOrEmpty(e.tooltip)) return e.tooltip;
            return null;
        }
    }
}
