using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace Welrelor.Indoor.Game.Rider
{
    /// <summary>
    /// Fits a rider body to its bike and poses it after the pedal animation each frame: hips on the
    /// saddle, feet on the pedals and hands on the hoods by two-bone IK, the torso bent until the arms
    /// reach the bar. Standing lifts the hips off the saddle, a tuck slides them back and bends lower.
    /// </summary>
    public sealed class RiderPose : MonoBehaviour
    {
        /// <summary>How the hands hold the hoods; the admin panel's hand sliders give their meanings.</summary>
        public struct HandSettings
        {
            public float Forward, Down, PalmDown, PalmIn, PalmOffMm, AlongMm, InMm, UpMm;
            public float Natural, Fan, Knuckle, Middle, Tip, ThumbBase, ThumbMid, ThumbTip, WrapExtra, StopMm, ClearMm;

            public static HandSettings Default => new HandSettings
            {
                Forward = 1f, Down = 0.35f, PalmDown = 0.6f, PalmIn = 0.8f, PalmOffMm = 12f,
                Natural = 0.5f, Fan = 1f, Knuckle = 35f, Middle = 50f, Tip = 30f,
                ThumbBase = 20f, ThumbMid = 25f, ThumbTip = 20f, WrapExtra = 30f, StopMm = 3f, ClearMm = 8f,
            };

            // JSON, so a copied note can be sent back through the host's SetHands as it is.
            public override string ToString() => JsonConvert.SerializeObject(this);
        }

        // Bike parts, by the model's names: the bar the hoods hang from, the saddle and the pedals.
        const string BarName = "Handle_05", SaddlePrefix = "Saddle", PedalPrefix = "Pedal";
        static readonly string[] Fingers = { "index", "middle", "ring", "pinky" };
        // In bike metres: the hoods half a bar's width out, ahead of and above the bar's node; the hip
        // joints above the saddle's node. The ankle joint sits this high over the pedal's axle.
        const float HoodOutM = 0.2f, HoodAheadM = 0.07f, HoodUpM = 0.03f, HoodRadiusM = 0.015f, SeatM = 0.08f;
        const float AnkleM = 0.08f;

        public Transform HeadBone { get; private set; }
        public float Effort;
        public float Standing;
        public float Tuck;
        public HandSettings Hands = HandSettings.Default;
        /// <summary>Holds the pose as it is, once it has been fitted.</summary>
        public bool Frozen;
        /// <summary>True after the first solve, when the body sits on the bike.</summary>
        public bool Ready { get; private set; }

        sealed class Limb
        {
            public Transform Root, Mid, End, Pedal;
            public float Side;
            public Vector3 PointLocal, PalmLocal;
            public float PalmM;
            public readonly List<Transform[]> Fingers = new List<Transform[]>();
            public Transform[] Middle;
            public Transform[] Thumb;
        }

        Transform bike, bar, saddle, spine;
        Limb[] arms, legs;
        Quaternion restFrame;
        Transform[] bones;
        Quaternion[] restRotations;
        float stand, tuck;

        /// <summary>Fits the body to the bike, or returns null when either lacks a part the pose needs.</summary>
        public static RiderPose Attach(GameObject bike, GameObject body)
        {
            if (bike == null || body == null) return null;
            var found = new Dictionary<string, Transform>();
            foreach (var t in body.GetComponentsInChildren<Transform>(true)) found.TryAdd(t.name, t);
            Transform Bone(string name) => found.TryGetValue(name, out var t) ? t : null;

            Transform bar = null, saddle = null;
            var pedals = new List<Transform>();
            foreach (var t in bike.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == BarName) bar ??= t;
                else if (t.name.StartsWith(SaddlePrefix)) saddle ??= t;
                else if (t.name.StartsWith(PedalPrefix)) pedals.Add(t);
            }
            var head = Bone("Head");
            var thighL = Bone("thigh_l");
            if (bar == null || saddle == null || pedals.Count < 2 || head == null || thighL == null) return null;

            // The torso bends at the first bone below the head that hangs from the legs' parent.
            var spine = head;
            while (spine.parent != null && spine.parent != thighL.parent) spine = spine.parent;
            if (spine.parent == null) return null;

            var right = Vector3.Cross(bike.transform.up, bar.position - saddle.position);
            pedals.Sort((a, b) => Vector3.Dot(a.position, right).CompareTo(Vector3.Dot(b.position, right)));
            var limbs = new Limb[4];
            for (int i = 0; i < 4; i++)
            {
                string side = i % 2 == 0 ? "_l" : "_r";
                var names = i < 2 ? new[] { "upperarm", "lowerarm", "hand" } : new[] { "thigh", "calf", "foot" };
                limbs[i] = new Limb { Root = Bone(names[0] + side), Mid = Bone(names[1] + side), End = Bone(names[2] + side), Side = i % 2 == 0 ? -1f : 1f };
                if (limbs[i].Root == null || limbs[i].Mid == null || limbs[i].End == null) return null;
                if (i >= 2) limbs[i].Pedal = i == 2 ? pedals[0] : pedals[pedals.Count - 1];
            }

            var pose = body.AddComponent<RiderPose>();
            pose.bike = bike.transform;
            pose.bar = bar;
            pose.saddle = saddle;
            pose.spine = spine;
            pose.HeadBone = head;
            pose.arms = new[] { limbs[0], limbs[1] };
            pose.legs = new[] { limbs[2], limbs[3] };
            pose.bones = body.GetComponentsInChildren<Transform>(true);
            pose.restRotations = System.Array.ConvertAll(pose.bones, t => t.localRotation);

            // The body's own facing at rest (it stands as modelled: upright, palms down), in its space.
            var hips = (limbs[2].Root.position + limbs[3].Root.position) * 0.5f;
            var up = head.position - hips;
            var facing = Quaternion.LookRotation(Vector3.Cross(limbs[3].Root.position - limbs[2].Root.position, up), up);
            pose.restFrame = Quaternion.Inverse(body.transform.rotation) * facing;
            foreach (var arm in pose.arms)
            {
                var hand = arm.End;
                var toHand = Quaternion.Inverse(hand.rotation);
                arm.PointLocal = toHand * (hand.position - arm.Mid.position).normalized;
                arm.PalmLocal = toHand * -up.normalized;
                string side = arm.Side < 0 ? "_l" : "_r";
                foreach (var finger in Fingers)
                {
                    var joints = new[] { Bone(finger + "_01" + side), Bone(finger + "_02" + side), Bone(finger + "_03" + side) };
                    if (System.Array.IndexOf(joints, null) >= 0) continue;
                    arm.Fingers.Add(joints);
                    if (finger == "middle") arm.Middle = joints;
                }
                arm.Thumb = new[] { Bone("thumb_01" + side), Bone("thumb_02" + side), Bone("thumb_03" + side) };
                if (System.Array.IndexOf(arm.Thumb, null) >= 0) arm.Thumb = null;
                var knuckle = Bone("middle_01" + side);
                arm.PalmM = knuckle != null ? Vector3.Distance(hand.position, knuckle.position) * 0.5f : 0.045f;
            }
            return pose;
        }

        void LateUpdate()
        {
            // Frozen holds a fitted pose; one that never fitted still gets its first solve.
            if (Frozen && Ready) return;
            // Standing and tucking ease in over about a quarter of a second rather than jump.
            float ease = 1f - Mathf.Exp(-4f * Time.deltaTime);
            stand = Mathf.Lerp(stand, Mathf.Clamp01(Standing), ease);
            tuck = Mathf.Lerp(tuck, Mathf.Clamp01(Tuck), ease);
            Solve();
        }

        /// <summary>Poses the body on the bike as the bike's parts are now.</summary>
        public void Solve()
        {
            if (bike == null || bar == null || saddle == null) return;
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] != null) bones[i].localRotation = restRotations[i];

            var up = bike.up;
            var forward = Vector3.ProjectOnPlane(bar.position - saddle.position, up).normalized;
            var right = Vector3.Cross(up, forward);
            float scale = bike.lossyScale.x;
            transform.rotation = Quaternion.LookRotation(forward, up) * Quaternion.Inverse(restFrame);
            var seat = saddle.position + (up * (SeatM + 0.12f * stand) + forward * (0.1f * stand - 0.04f * tuck)) * scale;
            transform.position += seat - (legs[0].Root.position + legs[1].Root.position) * 0.5f;

            var hoods = new Vector3[2];
            for (int i = 0; i < 2; i++)
                hoods[i] = bar.position + (right * (arms[i].Side * HoodOutM) + forward * HoodAheadM + up * HoodUpM) * scale;
            Lean((hoods[0] + hoods[1]) * 0.5f, right);

            for (int i = 0; i < 2; i++) Grip(arms[i], hoods[i], forward, up, right);
            foreach (var leg in legs)
            {
                // The foot keeps its rest angle to the body: flat on the pedal.
                var foot = leg.End.rotation;
                Reach(leg.Root, leg.Mid, leg.End, leg.Pedal.position + up * AnkleM, forward + right * (0.15f * leg.Side));
                leg.End.rotation = foot;
            }
            Ready = true;
        }

        // Bends the torso forward until the shoulders are a little less than an arm's length from the
        // hoods (less in a tuck, more with effort), and tips the head back up to look down the road.
        void Lean(Vector3 hoods, Vector3 right)
        {
            var shoulders = (arms[0].Root.position + arms[1].Root.position) * 0.5f;
            float arm = 0f;
            foreach (var a in arms) arm += (Vector3.Distance(a.Root.position, a.Mid.position) + Vector3.Distance(a.Mid.position, a.End.position)) * 0.5f;
            float reach = arm * (0.9f - 0.12f * tuck);
            float lo = -10f, hi = 85f;
            for (int i = 0; i < 16; i++)
            {
                float mid = (lo + hi) * 0.5f;
                var at = spine.position + Quaternion.AngleAxis(mid, right) * (shoulders - spine.position);
                if (Vector3.Distance(at, hoods) > reach) lo = mid; else hi = mid;
            }
            float lean = lo + 5f * Mathf.Clamp01(Effort);
            spine.rotation = Quaternion.AngleAxis(lean, right) * spine.rotation;
            HeadBone.rotation = Quaternion.AngleAxis(-0.7f * lean, right) * HeadBone.rotation;
        }

        // One hand on its hood: the palm set off the hood top, the wrist behind it, the arm reaching it,
        // the hand turned as the settings point it and the fingers curled round the hood.
        void Grip(Limb arm, Vector3 hood, Vector3 forward, Vector3 up, Vector3 right)
        {
            var h = Hands;
            var inward = right * -arm.Side;
            var point = forward * h.Forward - up * h.Down;
            point = point.sqrMagnitude > 1e-6f ? point.normalized : forward;
            var palm = -up * h.PalmDown + inward * h.PalmIn;
            palm = palm.sqrMagnitude > 1e-6f ? palm.normalized : -up;
            var centre = hood + (forward * h.AlongMm + inward * h.InMm + up * h.UpMm - palm * h.PalmOffMm) * 0.001f;
            Reach(arm.Root, arm.Mid, arm.End, centre - point * arm.PalmM, right * (0.6f * arm.Side) - up * 0.6f - forward * 0.4f);
            arm.End.rotation = Quaternion.LookRotation(point, -palm) * Quaternion.Inverse(Quaternion.LookRotation(arm.PointLocal, -arm.PalmLocal));

            var curl = Vector3.Cross(point, palm);
            var middle = arm.Middle;
            foreach (var finger in arm.Fingers)
            {
                // Fan scales each finger's own angle from the middle finger about the palm.
                if (middle != null && finger != middle)
                {
                    Vector3 a = middle[1].position - middle[0].position, b = finger[1].position - finger[0].position;
                    float spread = Vector3.Angle(a, b) * Mathf.Sign(Vector3.Dot(Vector3.Cross(a, b), palm));
                    finger[0].rotation = Quaternion.AngleAxis((h.Fan - 1f) * spread, palm) * finger[0].rotation;
                }
                Curl(finger, curl, h.Knuckle, h.Middle, h.Tip);
                // Short of Natural, a finger left clear of the hood closes on, up to WrapExtra, until
                // it stops just off the hood's surface.
                float gap = Gap(finger, hood, forward), extra = 0f;
                if (gap <= h.ClearMm * 0.001f) continue;
                while (extra + 2f <= h.WrapExtra * (1f - h.Natural) && gap > h.StopMm * 0.001f)
                {
                    Curl(finger, curl, 2f, 2f, 2f);
                    extra += 2f;
                    float next = Gap(finger, hood, forward);
                    // Closing past the hood only opens the gap again.
                    if (next > gap)
                    {
                        Curl(finger, curl, -2f, -2f, -2f);
                        break;
                    }
                    gap = next;
                }
            }
            if (arm.Thumb != null) Curl(arm.Thumb, curl, h.ThumbBase, h.ThumbMid, h.ThumbTip);
        }

        static void Curl(Transform[] joints, Vector3 axis, float a, float b, float c)
        {
            joints[0].rotation = Quaternion.AngleAxis(a, axis) * joints[0].rotation;
            joints[1].rotation = Quaternion.AngleAxis(b, axis) * joints[1].rotation;
            joints[2].rotation = Quaternion.AngleAxis(c, axis) * joints[2].rotation;
        }

        // The fingertip (one joint length past the last joint) off the hood's surface, the hood taken as
        // a round bar running forward through its top.
        static float Gap(Transform[] finger, Vector3 hood, Vector3 forward)
        {
            var tip = finger[2].position * 2f - finger[1].position;
            return Vector3.ProjectOnPlane(tip - hood, forward).magnitude - HoodRadiusM;
        }

        // Two-bone IK: turns root and mid so end lands on target (or as near as the limb reaches), the
        // middle joint bending towards pole.
        static void Reach(Transform root, Transform mid, Transform end, Vector3 target, Vector3 pole)
        {
            float a = Vector3.Distance(root.position, mid.position), b = Vector3.Distance(mid.position, end.position);
            var toTarget = target - root.position;
            float d = Mathf.Clamp(toTarget.magnitude, Mathf.Abs(a - b) + 1e-4f, a + b - 1e-4f);
            var along = toTarget.normalized;
            var bend = Vector3.ProjectOnPlane(pole, along).normalized;
            float x = (a * a - b * b + d * d) / (2f * d);
            var joint = root.position + along * x + bend * Mathf.Sqrt(Mathf.Max(0f, a * a - x * x));
            root.rotation = Quaternion.FromToRotation(mid.position - root.position, joint - root.position) * root.rotation;
            mid.rotation = Quaternion.FromToRotation(end.position - mid.position, target - mid.position) * mid.rotation;
        }
    }
}
