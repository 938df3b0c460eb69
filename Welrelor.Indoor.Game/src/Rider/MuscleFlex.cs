/*
 * Flexes thigh and calf blend shapes on each leg while its knee straightens. Start finds thigh,
 * calf and foot bones per side and every skinned mesh with a matching flex shape, and disables the
 * component if neither leg has any. Each LateUpdate measures knee angular speed, eases the thigh
 * value toward it and the calf value toward the thigh, then writes both as weights scaled by
 * effort. The high execution order runs this after default-order scripts, so it reads bone
 * positions they have already set.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Welrelor.Indoor.Game.Rider
{
    /// Drives the rider's thigh and calf flex blend shapes from how fast each knee
    /// extends, easing in faster than out and scaled by the rider's effort.
    [DefaultExecutionOrder(1000)]
    public sealed class MuscleFlex : MonoBehaviour
    {
        const float FullSpeedDegPerSec = 260f;
        const float ThighRise = 14f, ThighFall = 6f, CalfRise = 7f, CalfFall = 3f;

        public RiderPose Pose;

        readonly Leg[] legs = new Leg[2];

        sealed class Leg
        {
            public Transform Thigh;
            public Transform Calf;
            public Transform Foot;
            public float Thigh01;
            public float Calf01;
            public float LastKnee = float.NaN;
            public readonly List<(SkinnedMeshRenderer, int, int)> Shapes = new List<(SkinnedMeshRenderer, int, int)>();
        }

        void Start()
        {
            var bones = new Dictionary<string, Transform>();
            // TryAdd keeps the first transform found for a name, so later duplicates are ignored.
            foreach (var t in GetComponentsInChildren<Transform>(true))
                bones.TryAdd(t.name, t);

            var skins = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            var sides = new[] { "l", "r" };
            for (int s = 0; s < 2; s++)
            {
                string side = sides[s];
                if (!bones.TryGetValue("thigh_" + side, out var thigh) ||
                    !bones.TryGetValue("calf_" + side, out var calf) ||
                    !bones.TryGetValue("foot_" + side, out var foot))
                    continue;

                var leg = new Leg { Thigh = thigh, Calf = calf, Foot = foot };
                foreach (var skin in skins)
                {
                    var mesh = skin.sharedMesh;
                    if (mesh == null)
                        continue;
                    int thighShape = mesh.GetBlendShapeIndex("flex_thigh_" + side);
                    int calfShape = mesh.GetBlendShapeIndex("flex_calf_" + side);
                    // A missing shape has index -1; a skin is kept if it has either shape.
                    if (thighShape >= 0 || calfShape >= 0)
                        leg.Shapes.Add((skin, thighShape, calfShape));
                }
                if (leg.Shapes.Count > 0)
                    legs[s] = leg;
            }

            if (legs[0] == null && legs[1] == null)
                enabled = false;
        }

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f)
                return;

            float effort = Pose != null ? Mathf.Clamp01(Pose.Effort) : 0.3f;
            foreach (var leg in legs)
            {
                if (leg == null)
                    continue;

                // Angle between the thigh and calf segments, 0 when the leg is straight.
                float knee = Vector3.Angle(leg.Calf.position - leg.Thigh.position, leg.Foot.position - leg.Calf.position);
                // Positive while the angle shrinks, that is while the knee extends; the first
                // frame reads zero.
                float speed = float.IsNaN(leg.LastKnee) ? 0f : (leg.LastKnee - knee) / dt;
                leg.LastKnee = knee;

                // Full flex at 260 degrees per second: 130 gives 0.5, and bending gives 0.
                float target = Mathf.Clamp01(speed / FullSpeedDegPerSec);
                leg.Thigh01 = Ease(leg.Thigh01, target, ThighRise, ThighFall, dt);
                // The calf eases toward the thigh value rather than the raw target, so it lags and
                // fades more slowly.
                leg.Calf01 = Ease(leg.Calf01, leg.Thigh01, CalfRise, CalfFall, dt);

                // Ranges from 45 at zero effort to 100 at full effort; with no Pose, effort is
                // 0.3, giving 61.5.
                float scale = 100f * (0.45f + 0.55f * effort);
                foreach (var (skin, thighShape, calfShape) in leg.Shapes)
                {
                    if (thighShape >= 0)
                        skin.SetBlendShapeWeight(thighShape, leg.Thigh01 * scale);
                    if (calfShape >= 0)
                        skin.SetBlendShapeWeight(calfShape, leg.Calf01 * scale);
                }
            }
        }

        /// <summary>
        /// Exponential smoothing that holds at any frame rate: at 60 fps a rise rate of 14 closes
        /// about 21% of the gap per frame.
        /// </summary>
        static float Ease(float current, float target, float rise, float fall, float dt)
        {
            return Mathf.Lerp(current, target, 1f - Mathf.Exp(-(target > current ? rise : fall) * dt));
        }
    }
}
