using System.Collections.Generic;
using Welrelor.Indoor.Game.World.Scenery;
using UnityEngine;
using UnityEngine.UIElements;

namespace Welrelor.Indoor.Game.UI
{
    /// <summary>
    /// The world, labelled: the objects the SceneryStreamer has tagged near you, as
    /// small chips on screen at the world position each one holds, nearest first,
    /// each edged in the colour of its kind.
    /// </summary>
    public sealed class ObjectLabels : VisualElement
    {
        // The pool is fixed: the chips are made once and only shown, hidden and moved after that.
        public const int Pool = 26;

        /// <summary>How far out a label is worth writing, in metres.</summary>
        public const float RadiusM = 85;
        /// <summary>
        /// Tags are re-queried four times a second; the chips are still moved every tick.
        /// </summary>
        public const float RefreshS = 0.25f;

        float refreshIn;
        readonly List<Label> chips = new List<Label>();
        readonly List<(ObjectTags.Tag, float)> near = new List<(ObjectTags.Tag, float)>();

        public ObjectLabels()
        {
            AddToClassList("objlabels");
            pickingMode = PickingMode.Ignore;
            for (int i = 0; i < Pool; i++)
            {
                var chip = new Label { pickingMode = PickingMode.Ignore };
                chip.AddToClassList("objlabel");
                chip.style.display = DisplayStyle.None;
                Add(chip);
                chips.Add(chip);
            }
        }

        public void Tick(Camera camera, SceneryStreamer streamer, Vector3 around, float dt)
        {
            if (camera == null || streamer == null || panel == null) { Hide(); return; }
            // An empty list re-queries at once rather than waiting out the timer.
            if ((refreshIn -= dt) <= 0 || near.Count == 0)
            {
                refreshIn = RefreshS;
                streamer.TagsNear(around, RadiusM, near);
                near.Sort((a, b) => a.Item2.CompareTo(b.Item2));
                // Only the nearest Pool tags are kept, one per chip.
                if (near.Count > Pool) near.RemoveRange(Pool, near.Count - Pool);
            }
            for (int i = 0; i < chips.Count; i++)
            {
                var chip = chips[i];
                if (i >= near.Count) { chip.style.display = DisplayStyle.None; continue; }
                var tag = near[i].Item1;
                var viewport = camera.WorldToViewportPoint(tag.At);
                // A 5% margin lets chips near the edge stay shown; z above zero drops points
                // behind the camera.
                bool seen = viewport.z > 0 && viewport.x >= -0.05f && viewport.x <= 1.05f && viewport.y >= -0.05f && viewport.y <= 1.05f;
                if (!seen) { chip.style.display = DisplayStyle.None; continue; }
                var point = RuntimePanelUtils.CameraTransformWorldToPanel(panel, tag.At, camera);
                chip.style.display = DisplayStyle.Flex;
                chip.text = ObjectTags.Text(tag);
                var tone = ObjectTags.Describe(tag.Kind).swatch;
                // The kind's colour goes on the border, not the background.
                chip.style.borderTopColor = chip.style.borderBottomColor =
                    chip.style.borderLeftColor = chip.style.borderRightColor = tone;
                chip.style.left = point.x;
                chip.style.top = point.y;
            }
        }

        public void Hide()
        {
            foreach (var chip in chips) chip.style.display = DisplayStyle.None;
            // Clearing makes the next Tick query again straight away.
            near.Clear();
        }
    }
}
