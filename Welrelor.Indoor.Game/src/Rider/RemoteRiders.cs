using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using UnityEngine.UIElements;
using Welrelor.Indoor.Game.Route;

namespace Welrelor.Indoor.Game.Rider
{
    /// <summary>
    /// Other riders shown on the course (a room's riders, the pace bunch): each one a spawned bike
    /// and body in its kit, placed on the riding line at its distance, with its name over it. The
    /// caller sets every rider it still has each cycle; Update drops the ones it did not set.
    /// </summary>
    public sealed class RemoteRiders
    {
        // A moving rider turns the cranks at a steady cadence; the clip plays one loop a revolution.
        const float Rpm = 85f;
        // The name floats this high over the rider's root when the body has no head bone.
        const float NameHeightM = 2f;

        sealed class Shown
        {
            public GameObject Root;
            public RiderModels.Built Built;
            public PlayableGraph Graph;
            public AnimationClipPlayable Pedal;
            public Label Name;
            public float AtM, SpeedKmh, SideM;
            public bool Set;
        }

        readonly GameObject bikePrefab, male, female;
        readonly AnimationClip pedal;
        readonly float yawDeg;
        readonly Dictionary<string, Shown> riders = new Dictionary<string, Shown>();
        readonly List<string> gone = new List<string>();
        VisualElement ui;
        Camera camera;

        public RemoteRiders(GameObject bikePrefab, GameObject male, GameObject female, AnimationClip pedal, float yawDeg)
        {
            this.bikePrefab = bikePrefab;
            this.male = male;
            this.female = female;
            this.pedal = pedal;
            this.yawDeg = yawDeg;
        }

        public int Count => riders.Count;

        /// <summary>Where the riders' names go and the camera they are seen through.</summary>
        public void AttachUi(VisualElement root, Camera cam)
        {
            ui = root;
            camera = cam;
            foreach (var r in riders.Values)
                if (r.Name != null) ui?.Add(r.Name);
        }

        /// <summary>One rider at a distance along the course, moving at a speed, sideM right of the
        /// line, dressed in the kit's jersey colour; spawned the first time its id is seen.</summary>
        public void Set(string id, float atM, float speedKmh, string name, float sideM, string kit)
        {
            if (!riders.TryGetValue(id, out var r))
            {
                riders[id] = r = new Shown { Root = new GameObject("Remote " + id) };
                r.Built = RiderModels.Spawn(bikePrefab, male, female,
                    RiderLook.Normalize(new RiderLook { Jersey = kit }), r.Root.transform, yawDeg);
                if (pedal != null)
                {
                    var animator = r.Built.Bike.GetComponent<Animator>() ?? r.Built.Bike.AddComponent<Animator>();
                    r.Graph = PlayableGraph.Create("Pedal " + id);
                    r.Pedal = AnimationClipPlayable.Create(r.Graph, pedal);
                    AnimationPlayableOutput.Create(r.Graph, "Pedal", animator).SetSourcePlayable(r.Pedal);
                    r.Graph.Play();
                }
            }
            r.AtM = atM;
            r.SpeedKmh = speedKmh;
            r.SideM = sideM;
            r.Set = true;
            if (name == null) { r.Name?.RemoveFromHierarchy(); r.Name = null; return; }
            if (r.Name == null)
            {
                r.Name = new Label { pickingMode = PickingMode.Ignore };
                r.Name.AddToClassList("remote-name");
                r.Name.style.position = Position.Absolute;
                ui?.Add(r.Name);
            }
            r.Name.text = name;
        }

        /// <summary>Places every rider set since the last update and removes the rest.</summary>
        public void Update(RoutePath path)
        {
            gone.Clear();
            foreach (var pair in riders)
            {
                var r = pair.Value;
                if (!r.Set) { gone.Add(pair.Key); continue; }
                r.Set = false;
                float at = path.WrapDistance(r.AtM);
                Vector3 heading = path.LineHeadingAt(at);
                r.Root.transform.SetPositionAndRotation(
                    path.LinePointAt(at) + Vector3.Cross(Vector3.up, heading).normalized * r.SideM + Vector3.up * 0.05f,
                    Quaternion.LookRotation(heading, Vector3.up));
                float ms = r.SpeedKmh / 3.6f;
                if (r.Built.Wheels != null) r.Built.Wheels.SpeedMs = ms;
                if (r.Pedal.IsValid()) r.Pedal.SetSpeed(ms > 0.3f ? pedal.length * Rpm / 60f : 0);
                PlaceName(r);
            }
            foreach (var id in gone) Remove(id);
        }

        void PlaceName(Shown r)
        {
            if (r.Name == null) return;
            var head = r.Built.Body != null ? r.Built.Body.GetComponent<RiderHead>() : null;
            Vector3 over = head != null && head.Bone != null
                ? head.Bone.position + Vector3.up * 0.35f
                : r.Root.transform.position + Vector3.up * NameHeightM;
            // Behind the camera or without a panel the name has nowhere to go.
            bool seen = camera != null && r.Name.panel != null && camera.WorldToViewportPoint(over).z > 0;
            r.Name.style.display = seen ? DisplayStyle.Flex : DisplayStyle.None;
            if (!seen) return;
            var point = RuntimePanelUtils.CameraTransformWorldToPanel(r.Name.panel, over, camera);
            r.Name.style.left = point.x;
            r.Name.style.top = point.y;
        }

        void Remove(string id)
        {
            var r = riders[id];
            riders.Remove(id);
            if (r.Graph.IsValid()) r.Graph.Destroy();
            r.Name?.RemoveFromHierarchy();
            Object.Destroy(r.Root);
        }

        public void Clear()
        {
            foreach (var id in new List<string>(riders.Keys)) Remove(id);
        }
    }
}
