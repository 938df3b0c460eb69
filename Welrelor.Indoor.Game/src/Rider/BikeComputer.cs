using System;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UIElements;

namespace Welrelor.Indoor.Game.Rider
{
    /// <summary>
    /// The head unit on the bars: a screen ahead of the bar's mount showing the ride's live numbers on
    /// a panel of its own (the player draws that panel into the screen's texture).
    /// </summary>
    public sealed class BikeComputer : MonoBehaviour
    {
        /// <summary>Where the screen sits: moved from its mount, scaled, and the depth of the unit's
        /// slab around the screen's plane that shows it (the admin panel's screen sliders).</summary>
        public struct ScreenSettings
        {
            public float AlongMm, AcrossMm, UpMm, Scale, DepthMm;

            public static ScreenSettings Default => new ScreenSettings { Scale = 1f, DepthMm = 6f };

            // JSON, so a copied note can be sent back through the host's SetScreen as it is.
            public override string ToString() => JsonConvert.SerializeObject(this);
        }

        /// <summary>The placement every computer takes, live.</summary>
        public static ScreenSettings Adjust = ScreenSettings.Default;

        /// <summary>When set, the cockpit camera looks down at this point instead of from the rider's eyes.</summary>
        public static Func<Vector3> DebugFocus;

        // The bike's nodes: the bar the unit is mounted on and the wheels that give the bike's forward.
        const string MountName = "Handle_05", FrontName = "Front_Wheel_06", BackName = "Back_Wheel_01";
        // In bike metres: the screen's centre ahead of and above the mount, its size, and how far its
        // face tips back towards the rider.
        const float AheadM = 0.125f, UpM = 0.045f, WidthM = 0.058f, HeightM = 0.037f, TiltDeg = 20f;
        // Set's readings in order; the units the numbers always have are fixed labels beside them.
        static readonly string[] Readings = { "power", "speed", "speed-unit", "cadence", "heart-rate", "time", "distance", "distance-unit", "climb", "climb-unit", "grade" };
        static readonly string[] Units = { "W", null, null, "rpm", "bpm", null, null, null, null, null, null };

        Transform bike, mount, front, back;
        readonly Label[] labels = new Label[Readings.Length];

        /// <summary>Mounts a computer on the bike's bar, hidden until shown; null on a bike without one.</summary>
        public static BikeComputer Attach(GameObject bike, PanelSettings panelSettings)
        {
            var parts = bike.GetComponentsInChildren<Transform>(true);
            Transform Part(string name) => parts.FirstOrDefault(t => t.name == name);
            var mount = Part(MountName);
            var front = Part(FrontName);
            var back = Part(BackName);
            if (mount == null || front == null || back == null) return null;

            var screen = new GameObject("bike computer");
            screen.transform.SetParent(bike.transform, false);
            var computer = screen.AddComponent<BikeComputer>();
            computer.bike = bike.transform;
            computer.mount = mount;
            computer.front = front;
            computer.back = back;
            // A copy of the settings gives the screen a panel of its own, apart from the HUD's.
            var document = screen.AddComponent<UIDocument>();
            document.panelSettings = Instantiate(panelSettings);
            var root = document.rootVisualElement;
            root.AddToClassList("bike-computer");
            VisualElement row = null;
            for (int i = 0; i < Readings.Length; i++)
            {
                // Rows: power; speed and cadence; heart rate and time; distance, climb and grade.
                if (i == 0 || i == 1 || i == 4 || i == 6)
                {
                    row = new VisualElement();
                    row.AddToClassList("bike-computer-row");
                    root.Add(row);
                }
                computer.labels[i] = new Label("–") { name = Readings[i] };
                row.Add(computer.labels[i]);
                if (Units[i] != null) row.Add(new Label(Units[i]));
            }
            computer.Place();
            screen.SetActive(false);
            return computer;
        }

        public void Show(bool show)
        {
            if (gameObject.activeSelf != show) gameObject.SetActive(show);
        }

        public void Set(string power, string speed, string speedUnit, string cadence, string heartRate, string time,
            string distance, string distanceUnit, string climb, string climbUnit, string grade)
        {
            var values = new[] { power, speed, speedUnit, cadence, heartRate, time, distance, distanceUnit, climb, climbUnit, grade };
            for (int i = 0; i < labels.Length; i++) labels[i].text = values[i] ?? "";
        }

        /// <summary>Whether it shows, the screen's centre and corners in the world, then what the screen reads.</summary>
        public string Report()
        {
            var (centre, across, up) = Frame();
            var corners = new[] { -across + up, across + up, across - up, -across - up }.Select(c => (centre + c).ToString());
            var text = string.Join(" ", labels.Select((l, i) => Units[i] != null ? l.text + " " + Units[i] : l.text));
            return (gameObject.activeSelf ? "shown" : "hidden") + "; centre " + centre
                + "; corners " + string.Join(" ", corners) + "; " + text;
        }

        /// <summary>The screen's centre, or null once the bike's mount is gone.</summary>
        public Vector3? ScreenCentreWorld => mount != null ? Frame().centre : null;

        void LateUpdate() => Place();

        void Place()
        {
            if (mount == null) return;
            var (centre, across, up) = Frame();
            var s = Adjust;
            transform.SetPositionAndRotation(centre, Quaternion.LookRotation(-Vector3.Cross(across, up), up));
            transform.localScale = new Vector3(WidthM * s.Scale, HeightM * s.Scale, s.DepthMm * 0.001f);
        }

        // The screen's centre, and half its width and height as world vectors (across to the right,
        // up along the face towards the front wheel).
        (Vector3 centre, Vector3 across, Vector3 up) Frame()
        {
            var s = Adjust;
            float scale = bike.lossyScale.x;
            var bikeUp = bike.up;
            var forward = Vector3.ProjectOnPlane(front.position - back.position, bikeUp).normalized;
            var right = Vector3.Cross(bikeUp, forward);
            var centre = mount.position + (forward * (AheadM + s.AlongMm * 0.001f) + right * (s.AcrossMm * 0.001f)
                + bikeUp * (UpM + s.UpMm * 0.001f)) * scale;
            float tilt = TiltDeg * Mathf.Deg2Rad;
            var top = forward * Mathf.Cos(tilt) + bikeUp * Mathf.Sin(tilt);
            return (centre, right * (0.5f * WidthM * s.Scale * scale), top * (0.5f * HeightM * s.Scale * scale));
        }
    }
}
