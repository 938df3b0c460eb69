using UnityEngine;

namespace Welrelor.Indoor.Game.Rider
{
    /// <summary>
    /// Turns the bike's wheels about their axles at the road speed, after the pedal animation.
    /// </summary>
    public sealed class WheelSpin : MonoBehaviour
    {
        // The wheel nodes of the bike model, and a 700c wheel's rolling radius with its tyre, in
        // bike metres.
        const string FrontName = "Front_Wheel_06", BackName = "Back_Wheel_01";
        const float RadiusM = 0.335f;

        Transform front, back;

        /// <summary>Road speed, metres a second.</summary>
        public float SpeedMs;

        /// <summary>Null when the bike has no wheel nodes (the capsule that stands in for a missing bike).</summary>
        public static WheelSpin Attach(GameObject bike)
        {
            Transform front = null, back = null;
            foreach (var t in bike.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == FrontName) front ??= t;
                else if (t.name == BackName) back ??= t;
            }
            if (front == null || back == null) return null;
            var spin = bike.AddComponent<WheelSpin>();
            spin.front = front;
            spin.back = back;
            return spin;
        }

        void LateUpdate()
        {
            if (front == null || back == null) return;
            // The axles run across the bike, square to its up and to the line between the wheels;
            // a turn about that right-hand axis rolls the wheel forward.
            var axle = Vector3.Cross(transform.up, front.position - back.position).normalized;
            float degrees = SpeedMs * Time.deltaTime / (RadiusM * transform.lossyScale.x) * Mathf.Rad2Deg;
            front.rotation = Quaternion.AngleAxis(degrees, axle) * front.rotation;
            back.rotation = Quaternion.AngleAxis(degrees, axle) * back.rotation;
        }
    }
}
