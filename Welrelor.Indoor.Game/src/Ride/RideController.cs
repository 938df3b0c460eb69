/*
 * Runs two scenes from one MonoBehaviour. The first is the start-screen stage: one spawned cyclist
 * on a floor disc, with a bike computer fed by made-up readings. The second is the ride: Begin
 * builds a world from a route and then the HUD; each Update steps the ride physics, drives the
 * trainer, places the rider and refreshes the HUD; Finish raises Finished and End tears it all
 * down. A non-null stageRoot sends Update to StageTick and pause to the stage pause, and a
 * non-null path marks a ride in progress. Attach must run before Begin, because the HUD and each
 * ride frame read the trainer hub.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.InputSystem;
using UnityEngine.Playables;
using UnityEngine.UIElements;
using Welrelor.Indoor.Game.Admin;
using Welrelor.Indoor.Game.Api;
using Welrelor.Indoor.Game.Rider;
using Welrelor.Indoor.Game.Route;
using Welrelor.Indoor.Game.Trainers;
using Welrelor.Indoor.Game.UI;
using Welrelor.Indoor.Game.Workouts;
using Welrelor.Indoor.Game.World;
using Welrelor.Indoor.Game.World.Scenery;
using Welrelor.Indoor.Platform;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Welrelor.Indoor.Game.Ride
{
    /// <summary>
    /// One component serves both the stage and the ride, so both sets of state live here side by
    /// side and Update decides which to tick from stageRoot and path.
    /// </summary>
    public sealed class RideController : MonoBehaviour
    {
        /// <summary>
        /// The same yaw offset goes to every rider model spawned here: the stage rider, the ride's
        /// rider, the pace bunch and the remote riders.
        /// </summary>
        const float ModelYawDegrees = 90;

        /// <summary>
        /// The cyclist now on the stage. It is replaced on a body change, and RevealWhenFitted
        /// compares it by reference to spot that a newer spawn has taken over.
        /// </summary>
        RiderModels.Built stageRider;
        /// <summary>
        /// The stage's own pedal graph and clip. DestroyStage frees the graph before each respawn
        /// and again in OnDestroy.
        /// </summary>
        PlayableGraph stageGraph;
        AnimationClipPlayable stagePedal;
        GameObject stageRoot;
        /// <summary>
        /// False until the first spawn. The first reveal is started by ShowCyclistStage so it can
        /// announce; later respawns start their own silent reveal.
        /// </summary>
        bool stageSpawned;
        BikeComputer stageComputer;
        CyclistStage stageCamera;
        /// <summary>
        /// Clock and distance behind the stage computer's readings. StageTick advances them only
        /// while the stage is unpaused and the rider has been revealed.
        /// </summary>
        float stageClock;
        float stageDistanceM;
        /// <summary>
        /// Hand settings that outlive respawns; SetStageHands merges JSON into them and each new
        /// spawn's pose receives them.
        /// </summary>
        RiderPose.HandSettings stageHands = RiderPose.HandSettings.Default;

        /// <summary>
        /// Materials from the inspector. roadMaterial is dressed into roadSurface once, and
        /// sceneryMaterial falls back to terrainMaterial for the streamer.
        /// </summary>
        [SerializeField] Material roadMaterial;
        [SerializeField] Material terrainMaterial;
        [SerializeField] Material landMaterial;
        [SerializeField] Material wayMaterial;
        [SerializeField] GameObject riderPrefab;
        [SerializeField] AnimationClip pedalClip;
        [SerializeField] GameObject maleRider;
        [SerializeField] GameObject femaleRider;
        [SerializeField] Material sceneryMaterial;
        [SerializeField] Material foliageMaterial;
        [SerializeField] Font signFont;
        [SerializeField] Shader signTextShader;
        [SerializeField] Mesh[] broadleafTrees;
        [SerializeField] Mesh[] coniferTrees;
        /// <summary>
        /// The camera used on the ride and for photos. The stage turns it off, and many calls fall
        /// back to Camera.main when it is unset.
        /// </summary>
        [SerializeField] FollowCamera followCamera;
        /// <summary>
        /// The UI document. Both bike computers attach only when it and its panelSettings are
        /// present; without them the computers stay null and their updates are skipped.
        /// </summary>
        [SerializeField] UIDocument document;

        /// <summary>
        /// The Start screen's view of the bike: the chosen cyclist on a floor
        /// under a fixed camera, with his own bike computer switched on.
        /// </summary>
        public void ShowCyclistStage(string lookJson)
        {
            // The follow camera must let go or it drags the view back.
            if (followCamera != null) followCamera.enabled = false;
            // The stage camera is the follow camera's own Camera when there is one, otherwise
            // Camera.main; with neither, the stage gets no CyclistStage and zoom or focus calls do
            // nothing.
            var cam = followCamera != null ? followCamera.GetComponent<Camera>() : Camera.main;
            if (cam != null)
            {
                // A solid backdrop and a narrow 32° field of view frame the single rider; the 0.05
                // m near plane lets close views reach the bike without clipping.
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0.16f, 0.18f, 0.26f);
                cam.fieldOfView = 32;
                cam.nearClipPlane = 0.05f;
                // The CyclistStage aims at a point 0.85 m up. It is kept so ZoomStage and
                // ToggleComputerView can steer it later.
                var staging = cam.gameObject.AddComponent<CyclistStage>();
                staging.Target = new Vector3(0, 0.85f, 0);
                stageCamera = staging;
            }

            // Flat ambient light plus whatever Light the scene finds first, turned to a fixed
            // angle, light the stage without a sky.
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.62f, 0.64f, 0.72f);
            var sun = FindAnyObjectByType<Light>();
            if (sun != null)
            {
                sun.transform.rotation = Quaternion.Euler(48, -32, 0);
                sun.intensity = 1.15f;
            }

            // Once stageRoot exists, Update ticks the stage computer and TogglePause pauses the
            // cyclist instead of a ride.
            stageRoot = new GameObject("CyclistStage");
            var floor = new GameObject("Floor", typeof(MeshFilter), typeof(MeshRenderer));
            floor.transform.SetParent(stageRoot.transform, false);
            floor.transform.localPosition = new Vector3(0, -0.005f, 0);
            // The floor is a 1.6 m disc with 64 segments, set 5 mm below the origin so the rider,
            // lifted 5 cm further down this file, stands clear of it.
            floor.GetComponent<MeshFilter>().sharedMesh = DiscMesh(1.6f, 64);
            if (sceneryMaterial != null)
            {
                // The floor gets its own Material instance, so tinting _BaseColor leaves the
                // shared scenery material alone. Shaders without that property keep their colour,
                // and with no scenery material the floor has none assigned.
                var floorMat = new Material(sceneryMaterial);
                if (floorMat.HasProperty("_BaseColor")) floorMat.SetColor("_BaseColor", new Color(0.24f, 0.26f, 0.36f));
                floor.GetComponent<MeshRenderer>().sharedMaterial = floorMat;
            }

            // A separate host object gets this controller through its Stage field.
            new GameObject("WelrelorHost").AddComponent<CyclistHost>().Stage = this;

            // SetCyclistLook spawns the first rider. stageSpawned is still false, so it starts no
            // reveal of its own; the reveal started here is the one that announces HostReady.
            SetCyclistLook(lookJson);
            StartCoroutine(RevealWhenFitted(true));
        }

        /// <summary>
        /// Holds the rider hidden until its pose is ready (or 8 s have
        /// passed), then shows it and, once, tells the host the stage is
        /// ready.
        /// </summary>
        IEnumerator RevealWhenFitted(bool announce)
        {
            // The model is captured now so that, after the waits, a respawn in between can be
            // detected by comparing against stageRider.
            var model = stageRider;
            // The rider stays unseen while its pose settles, so no half-fitted frame is shown.
            SetStageVisible(false);

            // Without a body or a RiderPose there is nothing to wait for, and the loop below is
            // skipped.
            var pose = model.Body != null ? model.Body.GetComponent<RiderPose>() : null;
            float waited = 0;
            // Waits in unscaled time, so a zero time scale does not stall it. It gives up after 8
            // s even if the pose never reports Ready.
            while (pose != null && !pose.Ready && waited < 8)
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }

            // Four more frames pass after the pose is ready before the rider is shown.
            for (int i = 0; i < 4; i++) yield return null;

            // A newer outfit may have replaced the model while we waited; it
            // has its own reveal going.
            if (model != stageRider) yield break;

            // stageFitted lets StageTick start feeding the computer; until then the stage clock
            // and distance stay put.
            stageFitted = true;
            SetStageVisible(true);

            // Only the reveal started by ShowCyclistStage passes announce, so HostReady fires once
            // per stage and not on each outfit change.
            if (announce) PlatformServices.HostReady?.Invoke();
        }

        /// <summary>
        /// Reset to false by every respawn and set by that spawn's reveal; StageTick does nothing
        /// while it is false.
        /// </summary>
        bool stageFitted;

        /// <summary>
        /// Hides by setting forceRenderingOff on every renderer under the rider's mount, inactive
        /// ones included, so the objects stay active while unseen. With no rider or bike it returns
        /// at once.
        /// </summary>
        void SetStageVisible(bool visible)
        {
            if (stageRider?.Bike == null) return;
            var riderRoot = stageRider.Bike.transform.parent;
            foreach (var r in riderRoot.GetComponentsInChildren<Renderer>(true)) r.forceRenderingOff = !visible;
        }

        /// <summary>
        /// The body of the spawned stage rider. SetCyclistLook compares it to choose between a
        /// repaint and a respawn.
        /// </summary>
        string stageBody;
        /// <summary>
        /// Survives respawns, so a rider spawned while paused starts with still legs, still wheels
        /// and a frozen pose.
        /// </summary>
        bool stagePaused;

        /// <summary>
        /// Push a look into the shown rider: repaint if it is the same body,
        /// respawn if it is not.
        /// </summary>
        public void SetCyclistLook(string json)
        {
            // The body comes from BodyOf rather than the parsed look, so malformed JSON still
            // yields "male" instead of throwing there.
            var look = RiderLook.FromJson(json);
            look.Body = BodyOf(json);

            // Same body and a live bike: the new look is applied to the existing bike and body,
            // and the pedal graph, computer and reveal are left as they are.
            if (stageRider != null && stageRider.Bike != null && stageBody == look.Body)
            {
                stageRider.Bike.GetComponent<RiderAppearance>()?.Apply(look);
                stageRider.Body?.GetComponent<RiderAppearance>()?.Apply(look);
                return;
            }

            // Body change: the pedal graph and the old meshes must go too.
            DestroyStage();

            // Destroy is deferred to the end of the frame, so the old meshes may still render for
            // the rest of this frame.
            if (stageRider != null)
            {
                Destroy(stageRider.Bike);
                if (stageRider.Body != null) Destroy(stageRider.Body);
            }

            // The new rider hangs off a fresh mount under stageRoot, which must already exist, so
            // ShowCyclistStage has to run before any look is pushed.
            var mount = new GameObject("Rider").transform;
            mount.SetParent(stageRoot.transform, false);
            stageRider = RiderModels.Spawn(riderPrefab, maleRider, femaleRider, look,
                mount, ModelYawDegrees);
            stageBody = look.Body;
            stageFitted = false;
            // Each respawn attaches a new bike computer to the new bike; without a UI document it
            // stays null and StageTick stays idle.
            stageComputer = document != null && document.panelSettings != null
                ? BikeComputer.Attach(stageRider.Bike, document.panelSettings)
                : null;

            // Without a pedal clip there is no graph, and the pause and hand code below skip their
            // graph steps.
            if (pedalClip != null)
            {
                var animator = stageRider.Bike.GetComponent<Animator>()
                               ?? stageRider.Bike.AddComponent<Animator>();
                stageGraph = PlayableGraph.Create("StagePedal");
                var pedalPlayable = AnimationClipPlayable.Create(stageGraph, pedalClip);
                stagePedal = pedalPlayable;
                AnimationPlayableOutput.Create(stageGraph, "Pedal", animator)
                       .SetSourcePlayable(pedalPlayable);
                // The speed multiplies clip time, so length × 70 / 60 plays 70/60 loops a second,
                // that is 70 a minute. A 0.5 s clip gets speed 0.583 and advances 0.583 s per
                // second, which is 1.17 loops.
                pedalPlayable.SetSpeed(stagePaused ? 0 : pedalClip.length * 70f / 60f); // 70 rpm
                stageGraph.Play();
            }

            // 7 m/s of wheel spin goes with the 70 rpm legs; a paused stage keeps the wheels
            // still.
            if (stageRider.Wheels != null) stageRider.Wheels.SpeedMs = stagePaused ? 0 : 7f;
            var posed = stageRider.Body != null ? stageRider.Body.GetComponent<RiderPose>() : null;
            if (posed != null)
            {
                // A seated, light-effort pose using the shared hand settings; Frozen carries the
                // current pause state into the new spawn.
                posed.Effort = 0.25f;
                posed.Standing = 0;
                posed.Hands = stageHands;
                posed.Frozen = stagePaused;
            }

            // The mount is lifted 5 cm, the same offset the ride applies when it places its rider
            // on the road line.
            stageRider.Bike.transform.parent.position = new Vector3(0, 0.05f, 0);

            // Only respawns after the first start a reveal here, and they pass announce false.
            if (stageRoot != null && stageSpawned) StartCoroutine(RevealWhenFitted(false));
            stageSpawned = true;
        }

        /// <summary>
        /// Feeds the stage's bike computer with invented readings each frame, once a computer
        /// exists and the rider has been revealed.
        /// </summary>
        void StageTick()
        {
            if (stageComputer == null || !stageFitted) return;
            if (!stagePaused)
            {
                stageClock += Time.deltaTime;
                // 7.5 m/s is 27 km/h, the centre of the speed reading below, so distance and speed
                // agree.
                stageDistanceM += 7.5f * Time.deltaTime;
            }
            float t = stageClock;
            // Each reading is a base plus sines of the stage clock, so pausing freezes them all.
            // Watts stay within 230 ± 30 (16 + 9 + 5), rpm within 85.5–90.5, bpm within 146–150
            // and km/h within 26.2–27.8.
            float watts = 230f + 16f * Mathf.Sin(t * 0.9f) + 9f * Mathf.Sin(t * 2.3f + 1f) + 5f * Mathf.Sin(t * 5.1f + 2f);
            float rpm = 88f + 2.5f * Mathf.Sin(t * 0.5f + 0.5f);
            float bpm = 148f + 2f * Mathf.Sin(t * 0.13f);
            float kmh = 27f + 0.8f * Mathf.Sin(t * 0.7f + 3f);
            // Time shows as h:mm:ss from an hour on: 3725 s reads 01:02:05 and 125 s reads 02:05.
            int s = (int)t;
            stageComputer.Show(true);
            // The climb and grade fields are fixed at 0 m and +0.0%, since the stage has no road.
            stageComputer.Set($"{watts:0}", $"{kmh:0.0}", "km/h", $"{rpm:0}", $"{bpm:0}",
                s >= 3600 ? $"{s / 3600:00}:{(s / 60) % 60:00}:{s % 60:00}" : $"{s / 60:00}:{s % 60:00}",
                $"{stageDistanceM / 1000f:0.00}", "km", "0", "m", "+0.0%");
        }

        /// <summary>
        /// Merges a JSON patch into the stage's hand settings, then re-solves the pose against the
        /// first pedal frame so the hands fit a known crank position.
        /// </summary>
        public void SetStageHands(string json)
        {
            // Keys present in the JSON overwrite the current settings and the rest keep their
            // values. On a JsonException the method returns before touching the pose.
            object boxed = stageHands;
            try
            {
                JsonConvert.PopulateObject(json, boxed);
                stageHands = (RiderPose.HandSettings)boxed;
            }
            catch (JsonException)
            {
                return;
            }
            var posed = stageRider?.Body != null ? stageRider.Body.GetComponent<RiderPose>() : null;
            if (posed == null) return;
            // With a live pedal graph, the clip time is saved, rewound to 0, evaluated without
            // advancing, solved against, then restored and evaluated again, so pedalling carries
            // on from where it was.
            if (stageGraph.IsValid() && stagePedal.IsValid())
            {
                // Solve against the clip's first frame, then put the clip back.
                double time = stagePedal.GetTime();
                stagePedal.SetTime(0);
                stageGraph.Evaluate(0);
                posed.Hands = stageHands;
                posed.Solve();
                stagePedal.SetTime(time);
                stageGraph.Evaluate(0);
                return;
            }
            // With no pedal graph the settings are only handed over; no Solve runs here.
            posed.Hands = stageHands;
        }

        /// <summary>
        /// Forwards zoom steps to the stage camera; with no stage camera it does nothing.
        /// </summary>
        public void ZoomStage(float steps)
        {
            stageCamera?.Zoom(steps);
        }

        public void ReportStageComputer()
        {
            // Writes the stage computer's report to the log, or a fixed line when no stage
            // computer exists.
            Debug.Log("[bike computer] " + (stageComputer != null ? stageComputer.Report() : "no stage computer"));
        }

        /// <summary>
        /// Merges a JSON patch into BikeComputer.Adjust, a static setting shared by every bike
        /// computer. Bad JSON is ignored, and for admins the ride HUD overwrites it from the admin
        /// panel on every HUD tick.
        /// </summary>
        public void SetStageScreen(string json)
        {
            object boxed = BikeComputer.Adjust;
            try
            {
                JsonConvert.PopulateObject(json, boxed);
                BikeComputer.Adjust = (BikeComputer.ScreenSettings)boxed;
            }
            catch (JsonException)
            {
            }
        }

        public void ReportStageChain()
        {
            // Logs the chain travel of the stage bike's ChainDrive, if the bike has one.
            var chain = stageRider?.Bike != null ? stageRider.Bike.GetComponentInChildren<ChainDrive>() : null;
            Debug.Log(chain != null ? $"[chain] travel {chain.Travel:0.000} m" : "[chain] none");
        }

        /// <summary>
        /// Flips the stage camera between its home view and a close view of the head unit on the
        /// handlebar.
        /// </summary>
        public void ToggleComputerView()
        {
            // Searches every transform under the bike, inactive ones included, and returns the
            // first with that exact name.
            Transform Find(string name)
            {
                foreach (var t in stageRider.Bike.GetComponentsInChildren<Transform>(true))
                    if (t.name == name) return t;
                return null;
            }

            if (stageCamera == null) return;
            // A second call while focused goes back home.
            if (stageCamera.Focused) { stageCamera.Home(); return; }

            // All three named parts are needed to find the bike's forward direction; if any is
            // missing the camera stays where it is.
            var handle = Find("Handle_05");
            var front = Find("Front_Wheel_06");
            var back = Find("Back_Wheel_01");
            if (handle == null || front == null || back == null) return;

            // Forward runs from the rear wheel to the front, flattened onto the ground so a tilted
            // bike does not tilt the offset.
            Vector3 forward = front.position - back.position;
            forward.y = 0;
            forward.Normalize();
            float scale = stageRider.Bike.transform.lossyScale.x;
            // The head unit is estimated 0.125 m ahead of and 0.045 m above the handle, times the
            // bike's scale; at scale 2 that is 0.25 m ahead and 0.09 m up.
            Vector3 estimate = handle.position + (forward * 0.125f + Vector3.up * 0.045f) * scale;
            var screen = stageComputer?.ScreenCentreWorld;
            // The computer's reported screen centre is trusted only within 0.25 m of the estimate;
            // otherwise, or when there is no screen, the estimate is used.
            Vector3 head = screen.HasValue && Vector3.Distance(screen.Value, estimate) < 0.25f ? screen.Value : estimate;
            Debug.Log($"[stage] head unit at {head} (screen {screen}, estimate {estimate})");
            stageCamera.Focus(head, 270f, 55f, 0.55f);
        }

        /// <summary>
        /// Builds a flat, upward-facing fan of triangles: vertex 0 is the centre, and vertices
        /// 1..segments form the ring.
        /// </summary>
        static Mesh DiscMesh(float radius, int segments)
        {
            var vertices = new Vector3[segments + 1];
            var normals = new Vector3[segments + 1];
            var triangles = new int[segments * 3];
            normals[0] = Vector3.up;
            for (int i = 0; i < segments; i++)
            {
                // Ring vertex i+1 sits at angle i × 2π / segments; with 64 segments each step is
                // about 5.6°.
                float angle = i * Mathf.PI * 2f / segments;
                vertices[i + 1] = new Vector3(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius);
                normals[i + 1] = Vector3.up;
                // Triangles go centre, next, current, which is clockwise seen from above, Unity's
                // front face, so the disc shows from above. The modulo closes the ring: with 64
                // segments the last one is (0, 1, 64).
                triangles[i * 3] = 0;
                triangles[i * 3 + 1] = (i + 1) % segments + 1;
                triangles[i * 3 + 2] = i + 1;
            }
            // The mesh has no UVs, so textures on the floor material get no mapping.
            return new Mesh { name = "StageDisc", vertices = vertices, normals = normals, triangles = triangles };
        }

        /// <summary>
        /// Reads only the "body" key. Null JSON is parsed as "{}", so BodyFor receives null; a
        /// JsonException falls back to "male".
        /// </summary>
        static string BodyOf(string json)
        {
            try
            {
                return RiderLook.BodyFor(JObject.Parse(json ?? "{}")["body"]?.ToString());
            }
            catch (JsonException)
            {
                return "male";
            }
        }

        /// <summary>
        /// Frees only the stage pedal graph; the callers destroy the rider meshes themselves.
        /// </summary>
        void DestroyStage()
        {
            if (stageGraph.IsValid()) stageGraph.Destroy();
        }

        /// <summary>
        /// The start screen's pause: stops the cyclist's legs, wheels and
        /// pose, and the stage computer's clock with them.
        /// </summary>
        public bool StagePaused => stagePaused;

        /// <summary>
        /// Stops or restarts the stage cyclist's legs, wheels and pose together, with the same 70
        /// rpm and 7 m/s used when spawning.
        /// </summary>
        void ToggleStagePause()
        {
            stagePaused = !stagePaused;

            // A valid stagePedal exists only when a pedal clip was set, so reading
            // pedalClip.length here is covered by that check.
            if (stagePedal.IsValid())
                stagePedal.SetSpeed(stagePaused ? 0 : pedalClip.length * 70f / 60f);
            if (stageRider?.Wheels != null) stageRider.Wheels.SpeedMs = stagePaused ? 0 : 7f;

            Debug.Log("[stage] " + (stagePaused ? "paused" : "running"));

            var posed = stageRider?.Body != null ? stageRider.Body.GetComponent<RiderPose>() : null;
            if (posed != null) posed.Frozen = stagePaused;
        }

        /// <summary>
        /// trainer and simulated read the hub on every access, so both need Attach to have run
        /// first.
        /// </summary>
        TrainerHub hub;
        ITrainer trainer => hub.Current;
        SimulatedTrainer simulated => hub.Simulated;

        /// <summary>
        /// Non-null only while a ride is built; Update returns after the shared work when it is
        /// null, and End clears it.
        /// </summary>
        RoutePath path;
        RouteData route;
        Transform riderTransform;
        RiderPose riderPose;
        WheelSpin wheelSpin;
        BikeComputer bikeComputer;
        // Cached: a course's road paint is the same shared material, so it dresses once.
        Material roadSurface;
        /// <summary>
        /// The scenery streamer exists only when Begin was given a scenery feed; the loading
        /// properties report ready when it is absent.
        /// </summary>
        SceneryStreamer streamer;
        /// <summary>
        /// The ride's pedal graph. Update sets its speed from cadence every riding frame.
        /// </summary>
        PlayableGraph graph;
        AnimationClipPlayable pedal;

        /// <summary>
        /// Reference profile until Begin supplies the rider's own.
        /// </summary>
        RiderProfile rider = RiderProfile.Reference;
        /// <summary>
        /// Power, cadence and sensor speed are written by the hub's Sample handler set up in
        /// Attach; speed and distance come from the physics steps in Update.
        /// </summary>
        float power;
        float cadence;
        float heartRate;
        float speedMs;
        float distanceM;
        float gradePercent;
        float elapsedS;
        /// <summary>
        /// NaN marks "no previous altitude", so the first frame after Begin, End or JumpTo adds no
        /// climb.
        /// </summary>
        float lastAltitude = float.NaN;
        /// <summary>
        /// Scales the grade sent to a simulating trainer: at the default 0.6, a 10% road asks the
        /// trainer for 6%. The settings panel changes it.
        /// </summary>
        float climbResistance = 0.6f;
        int powerAverageS = 3;          // moving average over this many seconds
        /// <summary>
        /// Timestamped power samples taken at each HUD tick; UpdateHud drops those older than
        /// powerAverageS before averaging.
        /// </summary>
        readonly Queue<(float t, float w)> powerWindow = new Queue<(float, float)>();

        /// <summary>
        /// Used for the manual ERG starting wattage, the TSS figure and the power trace.
        /// </summary>
        public int Ftp { get; set; } = 250;
        /// <summary>
        /// Smoothed frame rate; it also feeds GraphicsQuality.Tick and the device rows.
        /// </summary>
        float fps;
        RideRecorder recorder;
        /// <summary>
        /// Set by Finish and cleared by Resume or End; while set, Update only refreshes the HUD.
        /// </summary>
        bool finished;
        float climbM;
        bool paused;
        VisualElement pausedOverlay;
        SettingsPanel settingsPanel;
        /// <summary>
        /// Backing field of Holding, which also hides the rider and hurries the streamer.
        /// </summary>
        bool holding;
        Label wattsPerKgLabel;
        VisualElement moreMenu;
        VisualElement moreCell;
        Label balanceLabel;
        Label torqueLabel;
        Label effectivenessLabel;
        Label smoothnessLabel;
        VisualElement rideStats;
        Label statNp, statAvg, statTss, statKcal;
        /// <summary>
        /// Running state for the ride stats: statsIdx counts the watt samples folded in, statsWin
        /// sums the last 30, statsSum4 adds up the fourth powers of each 30-sample mean, and
        /// statsN4 counts those means.
        /// </summary>
        int statsIdx;
        double statsSum, statsWin, statsSum4;
        int statsN4;

        /// <summary>
        /// The live power trace beside the HUD, shown until toggled off; the
        /// choice is kept in its own PlayerPrefs key.
        /// </summary>
        const string PowerTraceKey = "welrelor.indoor.powerTrace";
        /// <summary>
        /// The trace gets one point per second of ride time; traceClock collects the partial second
        /// between pushes.
        /// </summary>
        PowerTrace powerTrace;
        float traceClock;

        // The pace group ridden alongside.
        float paceSpeedMs;
        /// <summary>
        /// The pace group's avatars, created on the first JoinPace.
        /// </summary>
        RemoteRiders bunch;
        Label paceHud;
        /// <summary>
        /// Counts distance in both directions without sign, so an out-and-back reading keeps
        /// growing on the way home.
        /// </summary>
        float travelledM;
        /// <summary>
        /// Invoked by the brand tab when there is no unfinished recorded ride to finish.
        /// </summary>
        public Action ExitToStart;
        string carryCoach;   // the coach line carried into the next Begin
        string pendingCoach; // shown once the new world is up
        // Distance already ridden on earlier courses of a carried ride.
        float rodeM;
        /// <summary>
        /// Offered in settings only on a real route and only when set.
        /// </summary>
        public Action LeaveRoute;
        Button settingsToggle;
        VisualElement hud;
        VisualElement controls;
        MiniMap miniMap;
        Label powerLabel;
        Label speedLabel;
        Label gradeLabel;
        Label distanceLabel;
        Label altitudeLabel;
        Label timeLabel;
        Label heartLabel;
        Label fpsLabel;
        Label cadenceLabel;
        /// <summary>
        /// Throttles the slow half of UpdateHud to ten times a second; setting it to 0 forces the
        /// next call through.
        /// </summary>
        float nextHudAt;
        bool recordingShown;
        Light sunLight;
        AdminPanel adminPanel;
        Label freeHelp;
        Button adminToggle;
        /// <summary>
        /// lineDirty is raised by AdminChanged and Begin; UpdateRidingLine rebuilds the ribbon at
        /// most every 0.25 s and keeps it in lineRibbon.
        /// </summary>
        bool lineDirty;
        float lineAt;
        GameObject lineRibbon;
        /// <summary>
        /// Set only when a trainer health verdict paused the ride, so only that pause is lifted
        /// when the trainer recovers.
        /// </summary>
        bool pausedByTrainer;
        float pausedSince;
        /// <summary>
        /// PlayerPrefs key; 1 hides the admin controls and closes the admin panel.
        /// </summary>
        const string AdminHiddenKey = "welrelor.indoor.admin.hidden";
        /// <summary>
        /// Lean actually shown, eased toward the lean the curve calls for in PlaceRider.
        /// </summary>
        float leanDeg;
        /// <summary>
        /// When the trainer reports a speed, it replaces the physics model's speed in every step.
        /// </summary>
        float? sensorSpeedMs;
        Workout workout;
        Label targetLabel;
        WorkoutGraph workoutGraph;
        VisualElement workoutStrip;
        VisualElement targetCell;
        VisualElement meterMark;
        Label stripBlock;
        Label stripLeft;
        Label stripNext;
        WorkoutList workoutList;
        Label coachLabel;
        float coachUntil;
        /// <summary>
        /// Manual ERG starts at 65% of a known FTP, or at 175 W otherwise; the − / + buttons keep
        /// it within 50–600 W. An FTP of 300 starts at 195 W.
        /// </summary>
        const float ManualErgFtpShare = 0.65f;
        const int ManualErgFallbackW = 175;
        const int ManualErgMinW = 50;
        const int ManualErgMaxW = 600;
        int? manualErgW;
        VisualElement ergPanel;
        Label ergValue;
        GameObject world;
        TerrainField ground;
        TerrainTiles terrainTiles;
        MiniBackdrop miniShapes;
        ObjectLabels objectLabels;
        /// <summary>
        /// Next unscaled times for the device readout, the lab log line and the mini-map backdrop.
        /// </summary>
        float deviceAt;
        float labLogAt;
        float backdropAt;
        /// <summary>
        /// Bumped whenever the terrain is resurfaced and passed to the backdrop rasteriser along
        /// with the coast test.
        /// </summary>
        int coastVersion;
        /// <summary>
        /// Bounds of the mini-map route samples on x and z, used as the extent of the backdrop
        /// raster.
        /// </summary>
        Vector2 routeMin;
        Vector2 routeMax;
        /// <summary>
        /// Set by a view link without HUD; every HUD item, the trace and the fps label stay hidden
        /// until End.
        /// </summary>
        bool cleanFrame;
        readonly PaceGroup pace = new PaceGroup();
        readonly PaceGroup.Def[] paceDefs = PaceGroup.Defaults();
        /// <summary>
        /// +1 riding out, −1 riding back on an open route; it flips grade, distance and lean signs,
        /// and the pace bunch hides while it is −1.
        /// </summary>
        int travelDir = 1;
        readonly AdminSettings admin = new AdminSettings();
        /// <summary>
        /// −1 means "nothing sent", which forces the next ERG target out; ergSentAt holds sends to
        /// one per second.
        /// </summary>
        int ergTarget = -1;
        float ergSentAt = float.NegativeInfinity;
        WorkoutCoach coach = new WorkoutCoach();
        /// <summary>
        /// The whole second last handed to the workout coach, so coaching runs once per second of
        /// ride time.
        /// </summary>
        float coachedSecond = -1;
        /// <summary>
        /// The ERG switch. Without a workout it counts only once a manual wattage exists.
        /// </summary>
        bool ergOn = true;
        /// <summary>
        /// Everything added through AddHud; End removes each from the UI.
        /// </summary>
        readonly List<VisualElement> hudItems = new List<VisualElement>();

        public bool Paused => paused;

        /// <summary>
        /// Hides the ride's rider with forceRenderingOff on every renderer, inactive ones included,
        /// leaving the objects active.
        /// </summary>
        void HideRider(bool hidden)
        {
            if (riderTransform == null) return;
            foreach (var r in riderTransform.GetComponentsInChildren<Renderer>(true)) r.forceRenderingOff = hidden;
        }

        /// <summary>
        /// Holding hides the rider and tells the streamer to hurry; Update refreshes only the HUD
        /// while it is set.
        /// </summary>
        public bool Holding
        {
            get => holding;
            set
            {
                holding = value;
                HideRider(value);
                if (streamer != null) streamer.Hurry = value;
            }
        }

        public ViewLink PendingView { get; set; }

        /// <summary>
        /// Applies a pending view link once: position along the course, then, for admins only,
        /// freeze, mood and a free camera placement.
        /// </summary>
        void ApplyView()
        {
            var view = PendingView;
            PendingView = null;
            // Distances are clamped to [0, Length − 1] m, so a link past the end lands a metre
            // short of it.
            distanceM = Mathf.Clamp(view.At, 0, path.Length - 1);
            if (view.NoHud)
            {
                cleanFrame = true;
                foreach (var e in hudItems) e.style.display = DisplayStyle.None;
                if (hud != null) hud.style.display = DisplayStyle.None;
            }
            // Non-admins get only the position and the clean frame; the camera and mood in the
            // link are ignored.
            if (!IsAdmin) return;
            admin.Freeze = !view.Live;
            if (!string.IsNullOrEmpty(view.Mood)) admin.Mood = view.Mood;
            if (view.HasCamera && followCamera != null)
            {
                admin.FreeCamera = true;
                followCamera.PlaceFree(view.Cam, view.Rotation);
            }
            AdminChanged();
            adminPanel?.Refresh();
        }

        /// <summary>
        /// Moves the rider to a distance on the course, clamped like a view link. Admins also get
        /// frozen there with the follow camera.
        /// </summary>
        public void JumpTo(float distance)
        {
            if (path == null) return;
            distanceM = Mathf.Clamp(distance, 0, path.Length - 1);
            // Cleared so the height jump between old and new places is not counted as climbing.
            lastAltitude = float.NaN;
            if (IsAdmin)
            {
                admin.Freeze = true;
                admin.FreeCamera = false;
                AdminChanged();
                adminPanel?.Refresh();
            }
        }

        public Action<string> SwitchTo { get; set; }
        public Action<VisualQa.Scenario> OpenQa { get; set; }
        public float WeightKg { get; set; }

        /// <summary>
        /// Defaults to on; only the stored value "off" turns the trace off. Setting it saves at
        /// once and repaints.
        /// </summary>
        bool PowerTraceOn
        {
            get => PlayerPrefs.GetString(PowerTraceKey, "on") != "off";
            set
            {
                PlayerPrefs.SetString(PowerTraceKey, value ? "on" : "off");
                PlayerPrefs.Save();
                ShowTrace();
            }
        }

        /// <summary>
        /// The trace shows only when it is switched on and the frame is not a clean view.
        /// </summary>
        void ShowTrace()
        {
            if (powerTrace != null)
                powerTrace.style.display = PowerTraceOn && !cleanFrame ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Joining is refused while remote riders are present, so the bunch and real riders never
        /// share the road.
        /// </summary>
        public void JoinPace(PaceGroup.Def def)
        {
            if (remotes != null && remotes.Count > 0) return;
            pace.Join(def);
            if (bunch == null) bunch = new RemoteRiders(riderPrefab, maleRider, femaleRider, pedalClip, ModelYawDegrees);
            settingsPanel?.Refresh();
        }

        /// <summary>
        /// Leaving clears the bunch avatars and the pace line, and refreshes settings so the pace
        /// choice reads as free.
        /// </summary>
        public void LeavePace()
        {
            pace.Leave();
            bunch?.Clear();
            if (paceHud != null) paceHud.style.display = DisplayStyle.None;
            settingsPanel?.Refresh();
        }

        /// <summary>
        /// Places each bunch slot relative to the rider and writes the gap line. It runs from
        /// PlaceRider every riding frame.
        /// </summary>
        void PlaceBunch()
        {
            if (pace.Active == null || bunch == null || path == null) return;
            // On the way back the bunch is cleared and its line hidden.
            if (travelDir < 0)
            {
                bunch.Clear();
                if (paceHud != null) paceHud.style.display = DisplayStyle.None;
                return;
            }
            // Slot i sits (row + Lag) × RowM metres from the rider's distance, moves at the pace
            // speed in km/h, and is spread sideways by spread × 2.2.
            for (int i = 0; i < PaceGroup.Bunch.Length; i++)
            {
                var (row, spread, kit) = PaceGroup.Bunch[i];
                bunch.Set($"pace{i}", distanceM + (row + pace.Lag) * PaceGroup.RowM, paceSpeedMs * 3.6f, null,
                    spread * 2.2f, PaceGroup.Kits[kit]);
            }
            bunch.Update(path);
            if (paceHud == null) return;
            paceHud.style.display = DisplayStyle.Flex;
            int gap = Mathf.RoundToInt(pace.GapM);
            // Gaps over 2 m read "behind" and under −2 m read "ahead"; a gap of 5 reads "5 m
            // behind" and one of 1 reads "in the bunch".
            string where = gap > 2 ? $"{gap} m behind" : gap < -2 ? $"{-gap} m ahead" : "in the bunch";
            // Your W/kg divides power by the profile weight, floored at 30 kg so a missing weight
            // gives no huge figure.
            paceHud.text = $"{pace.Active.Id} · {PaceGroup.FormatWkg(pace.Active.Wkg)} w/kg · you {power / Mathf.Max(30f, rider.WeightKg):0.0} · {where}";
        }

        public void SetCameraView(FollowCamera.View view)
        {
            if (followCamera != null) followCamera.view = view;
        }

        /// <summary>
        /// Builds a link to this spot and view, copies it and logs it. It returns the status text
        /// the admin panel shows.
        /// </summary>
        string CopyViewLink()
        {
            // Only saved routes, with a positive Id, can be linked.
            if (route == null || route.Id <= 0) return "routes only";
            var cam = followCamera != null ? followCamera.transform : Camera.main.transform;
            // On WebGL the link points at the current page; elsewhere it points at the indoor page
            // under the API's base URL.
            string page = Application.platform == RuntimePlatform.WebGLPlayer
                ? Application.absoluteURL
                : WelrelorApi.DefaultBaseUrl().TrimEnd('/') + "/indoor-unity/index.html";
            // The position is wrapped onto the course, so a lapped distance on a closed route
            // still lands on the road.
            string link = new ViewLink
            {
                Route = route.Id,
                At = path.WrapDistance(distanceM),
                Cam = cam.position,
                Rotation = cam.rotation,
                Mood = admin.Mood
            }.Format(page);
            // The host's copy hook wins; without one the system clipboard is used.
            if (PlatformServices.CopyText != null) PlatformServices.CopyText.Invoke(link);
            else GUIUtility.systemCopyBuffer = link;
            Debug.Log("[ride] view link: " + link);
            return "copied";
        }

        /// <summary>
        /// With no streamer, loading counts as done.
        /// </summary>
        public bool SceneryReady => streamer == null || streamer.Ready;
        public float LoadFraction => streamer == null ? 1f : streamer.LoadFraction;
        public string LoadStage => streamer == null ? "" : streamer.Stage;
        public float Watts => power;
        public float Rpm => cadence;

        /// <summary>
        /// A one-line state dump for logs.
        /// </summary>
        public string DebugState()
        {
            return $"power {power:0} W cadence {cadence:0} speed {speedMs * 3.6f:0.0} km/h distance {distanceM:0} m paused {paused} holding {Holding} finished {finished} dir {travelDir} sensorSpeed {(sensorSpeedMs.HasValue ? sensorSpeedMs.Value.ToString("0.0") : "none")} grade {gradePercent:0.0} trainer {(hub != null ? hub.Current?.GetType().Name : "no hub")} admin freeze {admin.Freeze} drive {admin.DriveItself} weight {rider.WeightKg:0}";
        }

        /// <summary>
        /// Includes what earlier courses of a carried ride added, so the figure keeps growing
        /// across courses.
        /// </summary>
        public float DistanceM => rodeM + distanceM;
        public bool CarryingRide { get; private set; }
        public RidePhotos Photos { get; private set; }
        public event Action<byte[], int> PhotoTaken;
        public bool OnRoute => route != null && route.Id > 0;

        /// <summary>
        /// Marks the recording to carry into the next Begin along with a coach line. It does
        /// nothing with no recording or once finished.
        /// </summary>
        public void CarryRideIntoNextCourse(string coachLine)
        {
            if (recorder == null || finished) return;
            CarryingRide = true;
            carryCoach = coachLine;
        }
        public float ClimbM => climbM;
        /// <summary>
        /// Pauses or resumes the ride; on the start screen it pauses the stage cyclist instead.
        /// </summary>
        public void TogglePause()
        {
            // On Start there is no ride to pause — it freezes the cyclist
            // on the stage instead.
            if (stageRoot != null) { ToggleStagePause(); return; }
            // A finished ride cannot be paused or resumed from here.
            if (finished) return;
            // Any toggle clears the trainer flag, so a manual pause is never lifted by a trainer
            // recovering.
            pausedByTrainer = false;
            paused = !paused;
            // Speed drops to zero on both pause and resume, so the ride restarts from standstill.
            speedMs = 0;
            if (paused)
            {
                // Resuming does not restart the legs or wheels here; Update sets both from cadence
                // and speed on the next riding frame.
                if (pedal.IsValid()) pedal.SetSpeed(0);
                if (wheelSpin != null) wheelSpin.SpeedMs = 0;
            }
            if (riderPose != null) riderPose.Frozen = paused;
            // The pause is timed in real time and handed to the recorder on resume, so it is not
            // counted as riding.
            if (paused) pausedSince = Time.realtimeSinceStartup;
            else recorder?.AddPause(Time.realtimeSinceStartup - pausedSince);
            pausedOverlay.style.display = paused ? DisplayStyle.Flex : DisplayStyle.None;
            // Stop a smart trainer holding an effort while you're off it.
            if (paused && trainer != simulated) trainer.SetTargetPower(0);
            // Clearing the sent target makes DriveWorkout or DriveManualErg resend it after the
            // pause.
            ergTarget = -1; // re-send the target
            RenderControls();
        }
        /// <summary>
        /// Undoes Finish only: it shows again the HUD pieces RenderControls hid and resends the ERG
        /// target.
        /// </summary>
        public void Resume()
        {
            if (!finished) return;
            finished = false;
            hud.style.display = DisplayStyle.Flex;
            miniMap.style.display = DisplayStyle.Flex;
            gradeLabel.style.display = DisplayStyle.Flex;
            hudButtons.style.display = DisplayStyle.Flex;
            if (workoutList != null) workoutList.style.display = DisplayStyle.Flex;
            ergTarget = -1; // re-send the target
            PaintErg();
            RenderControls();
        }

        public event Action<RecordedRide> Finished;

        /// <summary>
        /// FPS shows in debug builds, with "fps=1" in the page URL, or with the "-fps" command-line
        /// flag.
        /// </summary>
        static bool ShowFps()
        {
            return Debug.isDebugBuild || Application.absoluteURL.Contains("fps=1")
                || Array.IndexOf(Environment.GetCommandLineArgs(), "-fps") >= 0;
        }

        /// <summary>
        /// Frame pacing by platform: WebGL runs uncapped, mobile turns vsync off and aims for the
        /// display's refresh rate but at least 60, and the rest sync to every vertical blank.
        /// </summary>
        void Awake()
        {
            if (Application.platform == RuntimePlatform.WebGLPlayer)
            {
                Application.targetFrameRate = -1;
                return;
            }
            if (Application.isMobilePlatform)
            {
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = Mathf.Max(60, Mathf.RoundToInt((float)Screen.currentResolution.refreshRateRatio.value));
                return;
            }
            QualitySettings.vSyncCount = 1;
            Application.targetFrameRate = -1;
        }

        public bool IsAdmin { get; set; }

        /// <summary>Close whatever is open on top of the HUD; false when
        /// nothing was.</summary>
        public bool CloseTopPopup()
        {
            // Closes one layer per call, from the top: a settings sub-page, then settings itself,
            // then the admin panel, then the pause card. It returns false only when none was open.
            if (settingsPanel != null && settingsPanel.style.display != DisplayStyle.None)
            {
                if (!settingsPanel.CloseSub()) settingsPanel.style.display = DisplayStyle.None;
                return true;
            }
            if (adminPanel != null && admin.Visible)
            {
                admin.Visible = false;
                AdminChanged();
                return true;
            }
            if (paused && !finished) { TogglePause(); return true; }
            return false;
        }

        /// <summary>
        /// Reapplies every admin setting: quality, device preview size, detail share, panel and fps
        /// label visibility, riding line and hands. Any change in the admin panel ends here.
        /// </summary>
        void AdminChanged()
        {
            GraphicsQuality.Apply(admin.Quality);
            var preset = DeviceLab.ById(admin.Device);
            Vector2? viewport = preset == null ? (Vector2?)null : new Vector2(preset.W, preset.H);
            if (UiScale.Viewport != viewport) UiScale.Viewport = viewport;
            // Detail range drops to the mobile share on mobile or when a touch preset is
            // previewed, and is full otherwise.
            DetailRange.Share = Application.isMobilePlatform || preset != null && preset.Touch ? DetailRange.MobileShare : 1f;
            if (adminPanel != null) adminPanel.style.display = admin.Visible ? DisplayStyle.Flex : DisplayStyle.None;
            // The fps label needs admin, the fps option or ShowFps, admin controls not hidden, and
            // no clean frame.
            if (fpsLabel != null)
                fpsLabel.style.display = IsAdmin && (admin.ShowFps || ShowFps()) && !AdminHidden && !cleanFrame
                    ? DisplayStyle.Flex : DisplayStyle.None;
            if (path != null)
            {
                // The line is rebuilt when the chosen line differs or when the ribbon's presence
                // no longer matches ShowLine; the rebuild itself waits for UpdateRidingLine.
                if (!path.Line.Equals(admin.Line) || admin.ShowLine != (lineRibbon != null)) lineDirty = true;
            }
            if (riderPose != null && IsAdmin) riderPose.Hands = admin.Hands;
        }

        /// <summary>
        /// Rebuilds the magenta riding-line ribbon from the path's line, at most every 0.25 s. It
        /// also applies a new line to the path even when the ribbon is off.
        /// </summary>
        void UpdateRidingLine()
        {
            if (!lineDirty || path == null || Time.unscaledTime < lineAt) return;
            lineDirty = false;
            lineAt = Time.unscaledTime + 0.25f;
            if (!path.Line.Equals(admin.Line)) path.SetLine(admin.Line);
            if (lineRibbon != null)
            {
                // The runtime mesh is destroyed on its own, since destroying its GameObject leaves
                // a runtime-created mesh in memory.
                Destroy(lineRibbon.GetComponent<MeshFilter>().sharedMesh);
                Destroy(lineRibbon);
                lineRibbon = null;
            }
            // With the line hidden, no way material or no world, the old ribbon is simply gone.
            if (!admin.ShowLine || wayMaterial == null || world == null) return;

            var vertices = new List<Vector3>();
            var colours = new List<Color32>();
            var normals = new List<Vector3>();
            var triangles = new List<int>();
            var colour = new Color32(236, 72, 200, 255);
            // A sample every 2 m from 0 to the end adds a left and right vertex, 0.12 m apart and
            // 7 cm above the line.
            for (float d = 0; d <= path.Length; d += 2f)
            {
                Vector3 centre = path.LinePointAt(d) + Vector3.up * 0.07f;
                Vector3 side = Vector3.Cross(Vector3.up, path.LineHeadingAt(d)).normalized * 0.06f;
                vertices.Add(centre - side);
                vertices.Add(centre + side);
                colours.Add(colour);
                colours.Add(colour);
                normals.Add(Vector3.up);
                normals.Add(Vector3.up);
                int n = vertices.Count;
                // From the second pair on, two triangles join the previous pair to the new one: at
                // n = 4 they are (0, 2, 1) and (1, 2, 3).
                if (n >= 4)
                {
                    triangles.Add(n - 4);
                    triangles.Add(n - 2);
                    triangles.Add(n - 3);
                    triangles.Add(n - 3);
                    triangles.Add(n - 2);
                    triangles.Add(n - 1);
                }
            }
            // 32-bit indices are needed on long routes: 70 km at 2 m steps gives about 70,000
            // vertices, past the 65,535 that 16-bit indices allow.
            var mesh = new Mesh { name = "Riding line", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(vertices);
            mesh.SetColors(colours);
            mesh.SetNormals(normals);
            mesh.SetTriangles(triangles, 0);
            lineRibbon = new GameObject("Riding line", typeof(MeshFilter), typeof(MeshRenderer));
            lineRibbon.transform.SetParent(world.transform, false);
            lineRibbon.GetComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = lineRibbon.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = wayMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>
        /// Hooks the hub's events: samples copy power, cadence and sensor speed into the ride,
        /// device changes re-render, and health verdicts may pause.
        /// </summary>
        public void Attach(TrainerHub devices)
        {
            hub = devices;
            hub.Sample += s =>
            {
                power = s.Power;
                cadence = s.Cadence;
                sensorSpeedMs = s.SpeedMs;
            };
            hub.Changed += RenderControls;
            // A trainer that becomes current gets the target in force.
            ITrainer current = hub.Current;
            // The closure keeps its own "current" trainer, so a change of trainer (not every
            // Changed event) clears ergTarget and the new trainer gets the target in force.
            hub.Changed += () => { if (hub.Current != current) { current = hub.Current; ergTarget = -1; } };
            hub.HealthChanged += OnTrainerHealth;
        }

        static bool AdminHidden => PlayerPrefs.GetInt(AdminHiddenKey, 0) == 1;

        /// <summary>
        /// Reacts only during an unfinished recording. A healthy verdict resumes only a pause the
        /// trainer itself caused; an unhealthy one warns or pauses as TrainerHealth decides.
        /// </summary>
        void OnTrainerHealth(TrainerHealth.Verdict verdict)
        {
            if (recorder == null || finished) return;
            if (verdict.Healthy)
            {
                Coach("Trainer is back — carry on.", 3.5f);
                if (pausedByTrainer && paused) TogglePause();
                pausedByTrainer = false;
                return;
            }
            var action = TrainerHealth.ActionFor(verdict.State);
            if (action.Warn) Coach(action.Message, 6f);
            if (action.Pause && !paused)
            {
                TogglePause();
                pausedByTrainer = true;
            }
        }

        public bool WorkoutCompleted { get; private set; }

        /// <summary>
        /// Shows a coach line for some seconds; Update hides it once coachUntil passes. A null line
        /// leaves the current line as it is.
        /// </summary>
        void Coach(string line, float seconds)
        {
            if (line == null || coachLabel == null) return;
            coachLabel.text = line;
            coachLabel.style.display = DisplayStyle.Flex;
            coachUntil = Time.unscaledTime + seconds;
        }

        /// <summary>
        /// Runs the workout for this frame and returns true when ERG holds the trainer, so Update
        /// skips the road simulation; false means no workout, workout done, or ERG off.
        /// </summary>
        bool DriveWorkout()
        {
            if (workout == null) return false;
            // At gives completion, the target watts, the segment index and the whole seconds left
            // in the segment.
            var (done, target, _, left) = workout.At(elapsedS);
            if (done)
            {
                // The label still showing a target marks the first frame past the end, so completion
                // is shown and coached only once, with ERG on or off.
                if (targetLabel.text != "Workout done")
                {
                    ergTarget = -1;
                    targetLabel.text = "Workout done";
                    targetLabel.RemoveFromClassList("off-target");
                    workoutList?.Show(workout.Segments.Count, 0f);
                    WorkoutCompleted = true;
                    Coach("Workout complete - outstanding work!", 8f);
                }
                return false;
            }
            // Coaching, the on-target marking, the list progress and the meter move once per whole
            // second of ride time, not every frame.
            if (Mathf.Floor(elapsedS) != coachedSecond)
            {
                coachedSecond = Mathf.Floor(elapsedS);
                Coach(coach.Tick(workout, coachedSecond, power), 6f);
                targetLabel?.EnableInClassList("off-target", coach.Current != default);
                int index = workout.At(elapsedS).Item3;
                var segment = workout.Segments[Mathf.Clamp(index, 0, workout.Segments.Count - 1)];
                // Progress within a segment is 1 − left / length: a 300 s segment with 120 s left
                // shows 0.6. A zero-length segment shows as full.
                workoutList?.Show(index, segment.Seconds > 0 ? 1f - (float)left / segment.Seconds : 1f);
                if (meterMark != null)
                {
                    // The meter reads the recorded watts against the target and places its mark as
                    // a percentage across the band.
                    var (at, on) = OnTargetMeter.Read(recorder.Ride.Watts, target);
                    meterMark.style.left = Length.Percent(at);
                    meterMark.style.backgroundColor = new StyleColor(on ? OnTargetMeter.On : OnTargetMeter.Off);
                }
            }
            // A new target goes out only when it differs from the last sent one and a second has
            // passed since the last send.
            if (ErgOn && target != ergTarget && Time.unscaledTime - ergSentAt >= 1f)
            {
                trainer.SetTargetPower(target);
                ergTarget = target;
                ergSentAt = Time.unscaledTime;
            }
            // The seconds left show as m:ss: 95 reads 1:35.
            if (targetLabel != null) targetLabel.text = $"Target {target} W   {left / 60}:{left % 60:00}";
            workoutGraph?.SetElapsed(elapsedS);
            if (workoutStrip != null)
            {
                var (block, remaining, next) = workout.Strip(elapsedS);
                stripBlock.text = "Block " + block;
                stripLeft.text = remaining + " left";
                stripNext.text = "Next " + next;
            }
            return ErgOn;
        }

        /// <summary>Whether the user has set an FTP of their own; until then
        /// the manual ERG starts from a fixed wattage.</summary>
        public bool FtpKnown { get; set; }

        /// <summary>
        /// With a workout the switch alone decides; without one a manual wattage must also exist.
        /// </summary>
        public bool ErgOn => workout == null ? manualErgW.HasValue && ergOn : ergOn;

        /// <summary>
        /// With a workout this flips ERG. Without one, off becomes on (setting the wattage the
        /// first time) and on becomes off, keeping the wattage for next time.
        /// </summary>
        public void ToggleErg()
        {
            if (workout != null)
            {
                ergOn = !ergOn;
                ergTarget = -1;
            }
            else if (!manualErgW.HasValue || !ergOn)
            {
                if (!manualErgW.HasValue)
                    manualErgW = FtpKnown && Ftp > 0 ? Mathf.RoundToInt(Ftp * ManualErgFtpShare) : ManualErgFallbackW;
                ergOn = true;
                ergTarget = -1;
            }
            else ergOn = false;
            Coach(ErgOn
                ? (workout != null
                    ? "ERG on — the trainer holds the target for you ⚡"
                    : $"ERG on — holding {manualErgW} W. Use − / + to change it ⚡")
                : "ERG off — back on your own gears", 4f);
            PaintErg();
            settingsPanel?.Refresh();
        }

        /// <summary>
        /// Steps the manual wattage by the given delta within 50–600 W: 598 + 5 gives 600. The new
        /// value goes out on the next DriveManualErg.
        /// </summary>
        void AdjustErg(int delta)
        {
            manualErgW = Mathf.Clamp(manualErgW.GetValueOrDefault(ManualErgFallbackW) + delta, ManualErgMinW, ManualErgMaxW);
            ergTarget = -1;
            PaintErg();
        }

        /// <summary>
        /// Drops the workout and its HUD pieces mid-ride and brings back the power trace the
        /// workout had replaced.
        /// </summary>
        void EndWorkout()
        {
            if (workout == null) return;
            workout = null;
            ergTarget = -1;
            targetCell?.RemoveFromHierarchy();
            targetCell = null;
            targetLabel = null;
            workoutGraph?.RemoveFromHierarchy();
            workoutGraph = null;
            workoutList?.RemoveFromHierarchy();
            workoutList = null;
            meterMark = null;
            workoutStrip?.RemoveFromHierarchy();
            workoutStrip = null;
            if (hud != null && powerTrace == null)
            {
                AddHud(powerTrace = new PowerTrace { Ftp = Ftp });
                powerTrace.SendToBack();
                ShowTrace();
            }
            Coach("Workout ended — ride on", 4f);
            settingsPanel?.Refresh();
        }

        /// <summary>
        /// Holds the manual wattage when there is no workout and ERG is on, sending at most once a
        /// second and only on change. It returns true whenever it is holding.
        /// </summary>
        bool DriveManualErg()
        {
            if (workout != null || !ErgOn) return false;
            if (manualErgW.Value != ergTarget && Time.unscaledTime - ergSentAt >= 1f)
            {
                trainer.SetTargetPower(manualErgW.Value);
                ergTarget = manualErgW.Value;
                ergSentAt = Time.unscaledTime;
            }
            return true;
        }

        /// <summary>
        /// The − / + panel shows only for manual ERG, with the wattage on it.
        /// </summary>
        void PaintErg()
        {
            if (ergPanel == null) return;
            bool show = workout == null && ErgOn;
            ergPanel.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            if (show) ergValue.text = $"{manualErgW} W";
        }

        /// <summary>
        /// Starts a ride on a route, tearing down any previous one first. A carried ride keeps its
        /// recorder, photos, clock, climb and distance.
        /// </summary>
        public void Begin(RouteData routeData, RiderLook look, RiderProfile riderProfile,
            ISceneryFeed scenery = null, Workout plannedWorkout = null)
        {
            // A carried ride keeps its recorder, clock, climb and distance
            // into the next course.
            (RideRecorder recorder, float at, float climb, float rode, string coachLine) carried =
                CarryingRide && recorder != null
                    ? (recorder, elapsedS, climbM, rodeM + distanceM, carryCoach)
                    : default;
            // The carry is used up by this Begin, whatever happens next.
            CarryingRide = false;
            carryCoach = null;
            // End clears Holding, so the value is kept here and put back after.
            var wasHolding = Holding;

            // Carried photos are set aside so End's clearing of Photos does not wipe them.
            var preservedPhotos = carried.recorder != null ? Photos : null;
            if (preservedPhotos != null) Photos = null;
            if (path != null) End();
            Holding = wasHolding;
            Photos?.Clear();
            if (preservedPhotos == null)
            {
                Photos = new RidePhotos();
                Photos.Taken += p => PhotoTaken?.Invoke(p.Jpeg, p.AtS);
            }
            else Photos = preservedPhotos;

            pendingCoach = carried.coachLine; // shown once the new world is up
            route = routeData;
            workout = plannedWorkout;
            // A new ride gets a fresh recorder named after the route; routes without a positive Id
            // are recorded without one.
            recorder = carried.recorder ?? new RideRecorder(
                route.Name, route.Id > 0 ? route.Id : (long?)null);
            if (carried.recorder != null)
            {
                elapsedS = carried.at;
                climbM = carried.climb;
                rodeM = carried.rode;
            }
            rider = riderProfile;
            path = new RoutePath(route);

            // The admin's riding line is the one the course is built over.
            if (IsAdmin && !admin.Line.Equals(path.Line)) path.SetLine(admin.Line);

            // The old ribbon went with the old world in End, so only the reference is dropped;
            // admins with the line on get it rebuilt.
            lineRibbon = null;
            lineDirty = IsAdmin && admin.ShowLine;
            BuildWorld(look, scenery);
        }

        /// <summary>
        /// Triangle counts by source, in thousands, for the device lab log and rows.
        /// </summary>
        string TriangleBreakdown()
        {
            long trees = streamer != null ? streamer.TreeTris : 0;
            long statics = streamer != null ? streamer.StaticTris : 0;
            long terrain = terrainTiles != null ? terrainTiles.Tris : 0;
            return $"Per frame, from the renderer. Main pass: trees {trees / 1000}k · foliage {Foliage.Tris / 1000}k · scenery {statics / 1000}k · terrain {terrain / 1000}k · sea {(streamer != null ? streamer.SeaTris : 0) / 1000}k; shadows add more. Scenery: {(streamer != null ? streamer.StaticBreakdown() : "-")}.";
        }

        /// <summary>
        /// Re-rasterises the mini-map backdrop when its shapes are dirty, at most every 4 s, and
        /// never while holding.
        /// </summary>
        void UpdateBackdrop()
        {
            if (miniShapes == null || miniMap == null || !miniShapes.Dirty || Holding
                || Time.unscaledTime < backdropAt) return;
            backdropAt = Time.unscaledTime + 4;
            // Capture the locals: the ride clears ground when it ends.
            var tf = ground; var sea = tf.Sea;
            // Heights outside the terrain come back null, and the sea test is passed only when
            // there is sea.
            miniMap.SetBackdrop(miniShapes.Rasterise(routeMin, routeMax,
                (x, z) => tf.Contains(x, z) ? tf.HeightAt(x, z) : (float?)null,
                sea != null ? new Func<float, float, bool>(sea.Covers) : null, coastVersion));
        }

        /// <summary>
        /// Every HUD element goes through here so End can remove it and a clean frame can keep it
        /// hidden.
        /// </summary>
        void AddHud(VisualElement e)
        {
            document.rootVisualElement.Add(e);
            hudItems.Add(e);
            if (cleanFrame) e.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Tears down the ride: graph, riders, world, HUD references and every ride counter. Begin
        /// calls it before each new ride.
        /// </summary>
        public void End()
        {
            // After this, pedal is reset to default so the IsValid checks in Update and
            // TogglePause skip it.
            if (graph.IsValid()) graph.Destroy();
            pedal = default;
            remotes?.Clear();
            bunch?.Clear();
            pace.Leave();
            // The riding line's mesh is not a child of the world, so it goes on its own.
            if (lineRibbon != null) Destroy(lineRibbon.GetComponent<MeshFilter>().sharedMesh);
            if (world != null) Destroy(world);
            world = null;
            streamer = null;
            ground = null;
            miniShapes = null;
            backdropAt = 0;
            riderTransform = null;
            riderPose = null;
            wheelSpin = null;
            bikeComputer = null;
            foreach (var e in hudItems) e.RemoveFromHierarchy();
            hudItems.Clear();
            hud = controls = pausedOverlay = ergPanel = hudButtons = null;
            avgMenu = null;
            miniMap = null;
            heartCell = null;
            profile = null;
            climbHud = null;
            climbs = null;
            settingsPanel = null;
            adminPanel = null;
            powerTrace = null;
            workoutGraph = null;
            workoutList = null;
            meterMark = null;
            objectLabels = null;
            workoutStrip = null;
            targetCell = null;
            stripBlock = stripLeft = stripNext = null;
            fpsLabel = null;
            paceHud = coachLabel = targetLabel = null;
            freeHelp = gradeLabel = null;
            path = null;
            route = null;
            recorder = null;
            workout = null;
            PendingView = null;
            rodeM = 0;
            cleanFrame = false;
            Photos?.Clear();
            Photos = null;
            // Setting Holding through its property also switches the streamer's hurry, but both
            // the rider and streamer are already gone.
            finished = paused = Holding = false;
            power = cadence = speedMs = distanceM = gradePercent = elapsedS = climbM = traceClock = profileAt = 0;
            travelDir = 1;
            travelledM = 0;
            lastAltitude = float.NaN;
            powerWindow.Clear();
            ergTarget = -1;
            ergSentAt = float.NegativeInfinity;
            coachUntil = 0;
            coachedSecond = -1;
            // A fresh coach so the next workout starts with none of this one's coaching state.
            coach = new WorkoutCoach();
            if (IsAdmin)
            {
                admin.Freeze = false;
                admin.FreeCamera = false;
                admin.Visible = false;
            }
            // The follow camera leaves free mode and stops following the destroyed rider.
            if (followCamera != null) { followCamera.SetFree(false); followCamera.Follow(null); }
        }

        /// <summary>
        /// Builds the ride's world under one root: terrain tiles, road, curbs, streamed scenery and
        /// the rider with its pedal graph, then the HUD.
        /// </summary>
        void BuildWorld(RiderLook look, ISceneryFeed scenery)
        {
            world = new GameObject("World");
            if (Application.isMobilePlatform) DetailRange.Share = DetailRange.MobileShare;

            // One proximity index serves both the terrain and the scenery streamer.
            var proximity = new RouteProximity(path);
            var ground = new TerrainField(path, route.Dem, proximity);
            this.ground = ground;
            miniShapes = new MiniBackdrop();
            coastVersion = 0;
            // Each resurfacing bumps coastVersion and marks the backdrop dirty, so the mini-map is
            // re-rasterised on the next allowed pass.
            ground.Resurfaced += _ => { coastVersion++; miniShapes?.Touch(); };

            terrainTiles = TerrainTiles.Build(ground, terrainMaterial);
            terrainTiles.transform.SetParent(world.transform, false);

            // The road paint is dressed once per controller and reused by every later course; if
            // dressing gives null, the plain road material is used.
            if (roadSurface is null) roadSurface = RoadSurface.Dress(roadMaterial);
            Spawn("Road", WorldBuilder.Road(path), roadSurface != null ? roadSurface : roadMaterial);
            // Curb heights outside the terrain come back as float.MaxValue.
            Spawn("Curbs", WorldBuilder.Curbs(path, (x, z) => ground.Contains(x, z) ? ground.HeightAt(x, z) : float.MaxValue), terrainMaterial);

            // Scenery streaming starts only with a feed. The streamer takes the current Holding
            // state and the mini-map shapes it should fill.
            if (scenery != null)
            {
                streamer = world.AddComponent<SceneryStreamer>();
                streamer.Hurry = holding;
                streamer.MiniMapShapes = miniShapes;
                streamer.VertexColourMaterial = terrainMaterial;
                streamer.SignFont = signFont;
                streamer.FoliageMaterial = foliageMaterial;
                PlaceSigns.TextShader = signTextShader;
                streamer.Begin(scenery, path, ground, proximity,
                    sceneryMaterial != null ? sceneryMaterial : terrainMaterial, landMaterial, wayMaterial, broadleafTrees, coniferTrees);
            }

            riderTransform = new GameObject("Rider").transform;
            riderTransform.SetParent(world.transform, false);
            var built = RiderModels.Spawn(riderPrefab, maleRider, femaleRider, look, riderTransform, ModelYawDegrees);
            var bike = built.Bike;
            riderPose = built.Body != null ? built.Body.GetComponent<RiderPose>() : null;
            wheelSpin = built.Wheels;
            if (riderPose != null && IsAdmin) riderPose.Hands = admin.Hands;
            bikeComputer = document != null && document.panelSettings != null
                ? BikeComputer.Attach(bike, document.panelSettings)
                : null;

            // The ride's pedal graph starts at the clip's default speed; Update sets it from
            // cadence once riding.
            if (pedalClip != null)
            {
                var animator = bike.GetComponent<Animator>() ?? bike.AddComponent<Animator>();
                graph = PlayableGraph.Create("Pedal");
                pedal = AnimationClipPlayable.Create(graph, pedalClip);
                AnimationPlayableOutput.Create(graph, "Pedal", animator)
                       .SetSourcePlayable(pedal);
                graph.Play();
            }

            // The rider is placed before the first frame and hidden if holding, so it never
            // appears at the origin.
            PlaceRider();
            HideRider(Holding);
            if (followCamera != null) followCamera.Follow(riderTransform);
            BuildHud();
        }

        /// <summary>
        /// Adds a mesh under the world root with a shared material.
        /// </summary>
        void Spawn(string name, Mesh mesh, Material material)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(world.transform, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            go.GetComponent<MeshRenderer>().sharedMaterial = material;
        }

        /// <summary>
        /// A press outside any open menu closes it. A press on the menu
        /// button row or inside an open card stays with that control.
        /// </summary>
        void CloseMenusOnOutsideClick()
        {
            bool Open(VisualElement e) => e != null && e.resolvedStyle.display != DisplayStyle.None;
            // Only a press on this frame counts, and only while the UI has a panel.
            var pointer = Pointer.current;
            if (pointer == null || !pointer.press.wasPressedThisFrame || document == null
                || document.rootVisualElement.panel == null) return;
            var position = pointer.position.ReadValue();
            // Screen y counts from the bottom and panel y from the top, so y is flipped before
            // mapping.
            var at = RuntimePanelUtils.ScreenToPanel(document.rootVisualElement.panel,
                new Vector2(position.x, Screen.height - position.y));
            // A card is its first child when it has children, so a press on the dimmed area around
            // a panel still counts as outside.
            bool OverCard(VisualElement e) => Open(e) && (e.childCount > 0 ? e[0] : e).worldBound.Contains(at);
            if (Open(hudButtons) && hudButtons.worldBound.Contains(at)) return;
            if (OverCard(settingsPanel) || OverCard(adminPanel)) return;
            if (Open(settingsPanel)) settingsPanel.style.display = DisplayStyle.None;
            // Outside every card, open menus close: settings, the admin panel, and the slid-out
            // button row.
            if (adminPanel != null && admin.Visible) { admin.Visible = false; AdminChanged(); }
            hudButtons?.RemoveFromClassList("open");
        }

        /// <summary>
        /// Runs every frame. Input, the coach timer, the simulated trainer, the stage and fps run
        /// even with no ride; everything after the path check needs a ride.
        /// </summary>
        void Update()
        {
            CloseMenusOnOutsideClick();
            ReadInput();
            if (coachLabel != null && coachUntil > 0 && Time.unscaledTime > coachUntil)
            {
                coachLabel.style.display = DisplayStyle.None;
                coachUntil = 0;
            }
            // The simulated trainer ticks whenever a hub is attached, on the stage too.
            if (hub != null) simulated.Tick();
            if (stageRoot != null) StageTick();

            // Frame rate eases 5% toward each frame's value.
            if (Time.unscaledDeltaTime > 0)
                fps = Mathf.Lerp(fps, 1f / Time.unscaledDeltaTime, 0.05f);

            if (path == null) return;

            // The streamer follows the rider even while paused or finished, so scenery keeps
            // loading.
            if (streamer != null) streamer.Follow(distanceM);
            UpdateRidingLine();
            UpdateBackdrop();

            // The device readout refreshes every 0.5 s and the lab line logs every 5 s while a
            // device preset's admin panel is open.
            if (adminPanel != null && admin.Device != null && admin.Visible && Time.unscaledTime >= deviceAt)
            {
                deviceAt = Time.unscaledTime + 0.5f;
                adminPanel.UpdateDevice();
                if (Time.unscaledTime >= labLogAt)
                {
                    labLogAt = Time.unscaledTime + 5f;
                    Debug.Log($"[lab] {admin.Device}: {RenderStats.DrawCalls} calls, {RenderStats.Triangles / 1000}k tris · {TriangleBreakdown()}");
                }
            }
            if (objectLabels != null)
            {
                if (IsAdmin && admin.ObjectLabels)
                {
                    // Anchored at the free camera when it is out and at the rider otherwise.
                    Vector3 at = followCamera != null && followCamera.Free
                        ? followCamera.transform.position : riderTransform.position;
                    objectLabels.Tick(Camera.main, streamer, at, Time.unscaledDeltaTime);
                }
                else objectLabels.Hide();
            }

            if (PendingView != null) ApplyView();
            // Paused, finished or holding rides only refresh the HUD: no physics, recording or
            // trainer commands.
            if (finished || paused || Holding) { UpdateHud(); return; }

            // A carried coach line shows on the first riding frame of the new course.
            if (pendingCoach != null) { Coach(pendingCoach, 4f); pendingCoach = null; }

            // The frame is capped at 1 s and split into steps of at most 0.1 s: 0.35 s becomes 4
            // steps of 0.0875 s.
            float deltaTime = Mathf.Min(Time.deltaTime, 1f);
            int steps = Mathf.Max(1, Mathf.CeilToInt(deltaTime / 0.1f));
            float stepTime = deltaTime / steps;

            // Grade flips sign on the way back, so a climb out is a descent home.
            gradePercent = path.GradePercentAt(distanceM) * travelDir;
            // Height above sea level is the route's base altitude plus the
            // local height.
            var baseAlt = path.BaseAltM;
            // Conditions use the absolute altitude, the route's base height plus the local height,
            // and the mood's temperature.
            var conditions = RidePhysics.Conditions(rider, null,
                baseAlt + path.PointAt(distanceM).y,
                WorldMood.TemperatureC(admin.Mood));
            WorldMood.Apply(admin, sunLight, Time.time);
            GraphicsQuality.Tick(admin.Quality, fps);
            // An admin driving with held watts overrides the trainer's power.
            if (IsAdmin && admin.DriveItself && admin.HoldWatts) power = admin.Watts;

            // Riding in the pace group takes some of the wind off.
            conditions.DraftFactor = pace.DraftFactor();

            for (int i = 0; i < steps; i++)
            {
                // A sensor speed replaces the physics model outright; otherwise the model steps
                // from the last speed.
                speedMs = sensorSpeedMs ?? RidePhysics.Step(speedMs, power, gradePercent, conditions, stepTime);
                // Admin freeze pins the rider; admin driving without held watts sets the speed
                // from km/h.
                if (IsAdmin && admin.Freeze) speedMs = 0;
                else if (IsAdmin && admin.DriveItself && !admin.HoldWatts) speedMs = admin.SpeedKmh / 3.6f;
                distanceM += speedMs * stepTime * travelDir;
                travelledM += Mathf.Abs(speedMs * stepTime);
                // End checks run every step, so a fast frame cannot skip past the end of an open
                // route.
                TurnAtTheEnd();
                paceSpeedMs = pace.Update(speedMs * stepTime, stepTime, gradePercent, conditions, rider.WeightKg);
                // Grade is re-read between steps and clamped on open routes; the last step leaves
                // it for the frame's trainer command.
                if (i + 1 < steps)
                    gradePercent = path.GradePercentAt(path.Closed ? distanceM : Mathf.Clamp(distanceM, 0, path.Length)) * travelDir;
            }
            // The rest of the frame counts the whole frame time once.
            stepTime = deltaTime;

            float altitude = path.PointAt(distanceM).y;
            // Only rises add to climb, so descents never subtract.
            if (!float.IsNaN(lastAltitude) && altitude > lastAltitude) climbM += altitude - lastAltitude;
            lastAltitude = altitude;

            // Open routes clamp the distance; closed ones let it grow and wrap it wherever it is
            // read.
            if (!path.Closed) distanceM = Mathf.Clamp(distanceM, 0, path.Length);
            // The ride clock only counts while pedalling or moving.
            if (power > 0 || speedMs > 0.1f) elapsedS += stepTime;
            if (powerTrace != null)
            {
                // A point is pushed each full second of ride time, carrying the remainder to the
                // next.
                if ((traceClock += stepTime) >= 1) { traceClock -= 1; powerTrace.Push(power, heartRate); ShowTrace(); }
            }
            // Heart rate is recorded only with a strap or a real trainer, otherwise 0.
            recorder.Tick(stepTime, power, cadence, speedMs,
                hub.Strap != null || hub.HasRealTrainer ? heartRate : 0,
                DateTime.UtcNow);
            // Photos come due by recorded ride seconds and are captured from the follow camera in
            // a coroutine.
            if (Photos != null && Photos.Due(recorder.Ride.Seconds))
                StartCoroutine(Photos.Capture(followCamera != null ? followCamera.GetComponent<Camera>() : Camera.main,
                    recorder.Ride.Seconds));
            // A workout or manual ERG owns the trainer; otherwise it simulates the road.
            if (!DriveWorkout() && !DriveManualErg())
                trainer.SetSimulation(gradePercent * climbResistance, conditions.HeadwindMs, conditions.Crr,
                    RidePhysics.TrainerCw(conditions));
            PlaceRider();
            UpdateHud();

            // Pedal speed is clip length × cadence / 60, so 90 rpm plays 1.5 loops a second.
            if (pedal.IsValid()) pedal.SetSpeed(pedalClip.length * cadence / 60f);
            if (wheelSpin != null) wheelSpin.SpeedMs = speedMs;
            // Effort ramps from 1.5 W/kg (0) to 5.0 W/kg (1), weight floored at 40 kg: 250 W at 75
            // kg is 3.33 W/kg, giving 0.52.
            if (riderPose != null) riderPose.Effort = Mathf.Clamp01((power / Mathf.Max(40f, rider.WeightKg) - 1.5f) / 3.5f);
            if (riderPose != null)
            {
                float wkg = power / Mathf.Max(40f, rider.WeightKg);
                // Standing only above 7% grade, and only when pushing over 3.6 W/kg or grinding
                // under 62 rpm.
                riderPose.Standing = gradePercent > 7 && (wkg > 3.6f || cadence < 62) ? 1 : 0;
                // Tuck ramps in from 32 to 52 km/h, or from −2% to −7% grade, whichever is
                // greater.
                riderPose.Tuck = Mathf.Max(
                    Mathf.Clamp01((speedMs * 3.6f - 32f) / 20f),
                    Mathf.Clamp01((-gradePercent - 2f) / 5f));
            }
        }

        /// <summary>
        /// Null with no recording. The demo flag is set on the simulated trainer or when an admin
        /// drives the rider.
        /// </summary>
        public SessionTracker.Snapshot Snapshot()
        {
            if (recorder == null) return null;
            return new SessionTracker.Snapshot
            {
                RouteName = route.Name,
                RouteId = recorder.Ride.RouteId,
                TrainerName = trainer.Name,
                TrainerConnected = trainer != simulated,
                Demo = trainer == simulated || IsAdmin && admin.DriveItself,
                DistanceM = DistanceM,
                ClimbM = climbM,
                CurrentWatts = power,
                Ride = recorder.Ride
            };
        }

        /// <summary>
        /// Ends a recording once: stops a real trainer's target, hides the HUD and hands the ride
        /// to Finished. The world stays until End.
        /// </summary>
        public void Finish()
        {
            if (finished || recorder == null) return;
            finished = true;
            speedMs = 0;
            if (trainer != simulated) trainer.SetTargetPower(0);
            RenderControls();
            Finished?.Invoke(recorder.Ride);
        }

        /// <summary>Other riders in the session, shown as posed avatars on
        /// the route.</summary>
        public RemoteRiders Remotes => remotes ?? (remotes = new RemoteRiders(riderPrefab, maleRider, femaleRider,
            pedalClip, ModelYawDegrees));
        /// <summary>
        /// Created on first use through Remotes; End clears its riders.
        /// </summary>
        RemoteRiders remotes;

        public float SpeedKmh => speedMs * 3.6f;
        public float CourseLengthM => path?.Length ?? 0f;
        public float ProgressM => path == null ? 0f : path.WrapDistance(distanceM);

        /// <summary>
        /// Open routes bounce at either end with a coach line; closed routes never turn, since
        /// distance is wrapped.
        /// </summary>
        void TurnAtTheEnd()
        {
            if (path.Closed) return;
            if (travelDir > 0 && distanceM >= path.Length)
            {
                distanceM = path.Length;
                travelDir = -1;
                Coach("End of the road - turning back", 4f);
                return;
            }
            if (travelDir < 0 && distanceM <= 0)
            {
                distanceM = 0;
                travelDir = 1;
                Coach("Back at the start - off you go again", 4f);
            }
        }

        /// <summary>
        /// Moves remote riders and the bunch first, then sets the rider on the path's line with a
        /// lean that eases toward the target.
        /// </summary>
        void PlaceRider()
        {
            if (path != null) remotes?.Update(path);
            PlaceBunch();
            if (riderTransform == null) return;
            float at = path.WrapDistance(distanceM);
            bool reverse = travelDir < 0;
            // The point and heading follow the reverse line on the way back, 5 cm above it.
            riderTransform.position = path.LinePointAt(at, reverse) + Vector3.up * 0.05f;
            Vector3 heading = path.LineHeadingAt(at, reverse);
            // Curvature flips sign with direction, so the lean leans into the bend both ways.
            float lean = RoutePath.LeanDegrees(speedMs, path.LineCurvatureAt(at) * travelDir);
            // Easing with a 0.35 s time constant: at 60 fps each frame covers about 4.7% of the
            // remaining gap.
            leanDeg = Mathf.Lerp(leanDeg, lean, 1f - Mathf.Exp(-Time.deltaTime / 0.35f));
            // The lean rolls the rider about its heading after it is turned to face along it.
            riderTransform.rotation = Quaternion.AngleAxis(leanDeg, heading) * Quaternion.LookRotation(heading, Vector3.up);
        }

        /// <summary>
        /// Reads the keyboard: space pauses, Tab toggles the admin free camera, and the arrows
        /// change the simulated power.
        /// </summary>
        void ReadInput()
        {
            var keyboard = Keyboard.current;
            if (keyboard == null) return;
            if (keyboard.spaceKey.wasPressedThisFrame) TogglePause();
            if (IsAdmin && keyboard.tabKey.wasPressedThisFrame)
            {
                admin.FreeCamera = !admin.FreeCamera;
                adminPanel?.Refresh();
            }
            // Set every frame, so non-admins can never leave the camera free.
            if (followCamera != null) followCamera.SetFree(IsAdmin && admin.FreeCamera);
            if (freeHelp != null)
            {
                bool free = followCamera != null && followCamera.Free;
                freeHelp.style.display = free ? DisplayStyle.Flex : DisplayStyle.None;
                if (free)
                    freeHelp.text = "Free camera · " + (followCamera.FreeSpeed < 10f
                        ? followCamera.FreeSpeed.ToString("0.0") : followCamera.FreeSpeed.ToString("0")) + " m/s";
            }
            // Arrows move the simulated power at 150 W per second, clamped to 0–1500 W.
            if (keyboard.upArrowKey.isPressed) simulated.Power += 150f * Time.deltaTime;
            if (keyboard.downArrowKey.isPressed) simulated.Power -= 150f * Time.deltaTime;
            simulated.Power = Mathf.Clamp(simulated.Power, 0, 1500);
        }

        /// <summary>
        /// Frees both pedal graphs; the graphs are not freed by destroying the scene objects.
        /// </summary>
        void OnDestroy()
        {
            DestroyStage();
            if (graph.IsValid()) graph.Destroy();
        }

        Label climbLabel;
        Label unitDistanceLabel, totalDistanceLabel, avgTagLabel, gradeHudLabel, lapLabel;
        VisualElement distanceCell, heartCell;
        Button pauseButton, stopButton;
        VisualElement avgMenu;
        ElevationProfile profile;
        ClimbHud climbHud;
        List<Climbs.Climb> climbs;
        /// <summary>
        /// Next time the profile and climb readouts refresh, four times a second.
        /// </summary>
        float profileAt;
        VisualElement hudButtons;

        /// <summary>
        /// A telemetry tile with caption, value and unit. Classes default to "tele", which is
        /// always added anyway.
        /// </summary>
        static VisualElement Tele(string label, out Label value, string unit, out Label unitLabel, params string[] classes)
        {
            var box = Ui.Box(classes.Length != 0 ? classes : new[] { "tele" });
            box.AddToClassList("tele");
            var caption = Ui.Box("tele-caption");
            caption.Add(Ui.Text(label, "tele-label"));
            box.Add(caption);
            var row = Ui.Box("tele-value-row");
            row.Add(value = Ui.Text("", "tele-value"));
            row.Add(unitLabel = Ui.Text(unit, "tele-unit"));
            box.Add(row);
            return box;
        }

        /// <summary>
        /// Normalises the window to an allowed option and saves it for later rides.
        /// </summary>
        void ChoosePowerAverage(int seconds)
        {
            powerAverageS = PowerAverage.Normalize(seconds);
            PowerAverage.Save(powerAverageS);
        }

        /// <summary>
        /// Toggles the pedalling-detail menu under the MORE tile; it refreshes at once when opened.
        /// </summary>
        void ToggleMoreMenu()
        {
            if (hud == null) return;
            if (moreMenu != null && moreMenu.parent != null) { moreMenu.RemoveFromHierarchy(); return; }

            // Each row appends itself to moreMenu, which is assigned just below before any row is
            // made.
            Label Row(string name, string tip)
            {
                var r = Ui.Box("more-row");
                r.tooltip = tip;
                r.Add(Ui.Text(name, "more-name"));
                Label val = Ui.Text("–", "more-val");
                r.Add(val);
                moreMenu.Add(r);
                return val;
            }

            moreMenu = Ui.Box("moremenu");
            moreMenu.Add(Ui.Text("PEDALLING", "avgmenu-title"));
            balanceLabel = Row("BALANCE", "Left / right share of your power — needs a power meter that reports pedal balance.");
            torqueLabel = Row("TORQUE", "How hard you turn the cranks: power ÷ angular speed, in newton-metres.");
            effectivenessLabel = Row("TORQUE EFFECT.", "How much of each pedal stroke's torque is driving the bike forwards — needs a power meter that reports it.");
            smoothnessLabel = Row("PEDAL SMOOTH.", "How evenly power is spread through each pedal stroke — needs a power meter that reports it.");

            // The menu, 190 wide, is right-aligned to the MORE tile but kept at least 8 px from
            // the hud's left edge, and sits 6 px below the tile.
            Rect hudRect = hud.WorldToLocal(moreCell.worldBound);
            moreMenu.style.position = Position.Absolute;
            moreMenu.style.left = Mathf.Max(8f, hudRect.xMax - 190f);
            moreMenu.style.top = hudRect.yMax + 6f;
            hud.Add(moreMenu);
            nextHudAt = 0;
            UpdateHud();
        }

        /// <summary>
        /// Updates NP, average, TSS and energy from the recorded watts, folding in only samples not
        /// yet seen.
        /// </summary>
        void UpdateRideStats()
        {
            var samples = recorder?.Ride?.Watts;
            if (samples == null) return;
            // Running sums: only the new seconds are folded in each time.
            if (samples.Count < statsIdx) { statsIdx = 0; statsSum = statsWin = statsSum4 = 0; statsN4 = 0; }
            for (; statsIdx < samples.Count; statsIdx++)
            {
                int w = samples[statsIdx];
                statsSum += w;
                statsWin += w;
                // statsWin keeps the sum of the last 30 samples by dropping the one 30 back.
                if (statsIdx >= 30) statsWin -= samples[statsIdx - 30];
                // From the 30th sample on, each 30-sample mean adds its fourth power.
                if (statsIdx >= 29)
                {
                    double m = statsWin / 30;
                    statsSum4 += m * m * m * m;
                    statsN4++;
                }
            }
            if (statsIdx == 0) { statNp.text = statAvg.text = statTss.text = statKcal.text = "–"; return; }
            double avg = statsSum / statsIdx;
            // NP is the fourth root of the mean of those fourth powers; under 30 samples it falls
            // back to the average.
            double np = statsN4 > 0 ? Math.Pow(statsSum4 / statsN4, 0.25) : avg;
            int d = Mathf.Max(1, Ftp);
            // TSS = hours × (NP / FTP)² × 100, with FTP floored at 1: an hour at NP equal to FTP
            // gives 100.
            double tss = statsIdx / 3600.0 * (np / d) * (np / d) * 100;
            statNp.text = $"{np:0}";
            statAvg.text = $"{avg:0}";
            statTss.text = $"{tss:0}";
            // The KCAL tile shows the summed watt samples divided by 1000, the kilojoules of work,
            // not a separate energy estimate.
            statKcal.text = $"{statsSum / 1000:0}";
        }

        /// <summary>
        /// Opens a list of averaging windows under the power tile; picking one saves it, closes the
        /// list and refreshes at once.
        /// </summary>
        void TogglePowerAverageMenu(VisualElement cell)
        {
            if (hud == null) return;
            if (avgMenu != null && avgMenu.parent != null) { avgMenu.RemoveFromHierarchy(); return; }

            avgMenu = Ui.Box("avgmenu");
            avgMenu.Add(Ui.Text("AVERAGE", "avgmenu-title"));
            foreach (int seconds in PowerAverage.Options)
            {
                var b = Ui.Action($"{seconds} s", () =>
                {
                    ChoosePowerAverage(seconds);
                    avgMenu.RemoveFromHierarchy();
                    nextHudAt = 0;
                    UpdateHud();
                }, "avgopt");
                if (seconds == powerAverageS) b.AddToClassList("on");
                avgMenu.Add(b);
            }
            Rect hudRect = hud.WorldToLocal(cell.worldBound);
            avgMenu.style.position = Position.Absolute;
            avgMenu.style.left = hudRect.x;
            avgMenu.style.top = hudRect.yMax + 6f;
            hud.Add(avgMenu);
        }

        /// <summary>
        /// Stacks two tiles in one tele box.
        /// </summary>
        static VisualElement TeleStack(VisualElement top, VisualElement bottom)
        {
            var box = Ui.Box("tele", "tele-stack");
            box.Add(top);
            box.Add(bottom);
            return box;
        }

        /// <summary>
        /// A one-line tile: label left, value and unit right, with extra classes added as given.
        /// </summary>
        static VisualElement TeleRow(string label, out Label value, string unit, out Label unitLabel, params string[] classes)
        {
            var box = Ui.Box("tele-row");
            foreach (var c in classes) box.AddToClassList(c);
            var caption = Ui.Text(label, "tele-label");
            caption.AddToClassList("tele-row-label");
            box.Add(caption);
            var row = Ui.Box("tele-value-row");
            row.Add(value = Ui.Text("", "tele-value"));
            row.Add(unitLabel = Ui.Text(unit, "tele-unit"));
            box.Add(row);
            return box;
        }

        /// <summary>
        /// Builds every HUD element for the current ride: telemetry tiles, workout pieces, trace,
        /// mini-map, profile, stats, menus, admin tools, pause card, settings and the ERG panel.
        /// </summary>
        void BuildHud()
        {
            powerAverageS = PowerAverage.Load();
            hud = Ui.Box("topbar");
            hud.pickingMode = PickingMode.Position;
            var cluster = Ui.Box("cluster");
            var units = Units.Current;

            var timeCell = TeleRow("TIME", out timeLabel, "", out _, "tele-time");
            distanceCell = TeleRow("DIST", out distanceLabel, units.Dist, out unitDistanceLabel);
            var distanceRight = Ui.Box("tele-row-left");
            // The DIST label moves into a left column that also carries the total and lap text.
            distanceRight.Add(distanceCell.Q(null, "tele-row-label"));
            distanceRight.Add(totalDistanceLabel = Ui.Text("", "tele-total"));
            distanceRight.Add(lapLabel = Ui.Text("", "tele-lap"));
            distanceCell.Insert(0, distanceRight);
            cluster.Add(TeleStack(timeCell, distanceCell));

            cluster.Add(Tele("SPEED", out speedLabel, units.Speed, out _));

            // Power is the one tile the display average rides on; tap it to
            // change the window.
            var powerCell = Tele("POWER", out powerLabel, "W", out _, "tele", "tele-power");
            powerCell.Q(null, "tele-caption").Add(avgTagLabel = Ui.Text("", "tele-avgtag"));
            powerCell.Add(wattsPerKgLabel = Ui.Text("", "tele-wkg"));
            // W/kg stays hidden unless the weight is above zero; a NaN weight also hides it.
            if (!(WeightKg > 0f)) wattsPerKgLabel.style.display = DisplayStyle.None;
            powerCell.AddToClassList("clickable");
            powerCell.RegisterCallback<ClickEvent>(_ => TogglePowerAverageMenu(powerCell));
            cluster.Add(powerCell);

            if (workout != null)
            {
                cluster.Add(targetCell = Tele("TARGET", out targetLabel, "", out _, "tele", "tele-target"));
                // A little track under the target marks where you sit within it.
                var meter = Ui.Box("meter");
                meter.Add(Ui.Box("meter-band"));
                meterMark = Ui.Box("meter-mk");
                meter.Add(meterMark);
                targetCell.Add(meter);
            }

            cluster.Add(Tele("CADENCE", out cadenceLabel, "rpm", out _));
            cluster.Add(heartCell = Tele("HEART", out heartLabel, "bpm", out _, "tele", "tele-hr"));
            var climbStack = TeleStack(
                TeleRow("ELEVATION", out climbLabel, units.Elev, out _),
                TeleRow("GRADE", out gradeHudLabel, "%", out _));
            cluster.Add(climbStack);
            // Pedalling detail lives under one MORE menu.
            moreCell = Ui.Box("tele", "tele-more");
            moreCell.AddToClassList("clickable");
            moreCell.Add(Ui.Text("MORE", "tele-label"));
            moreCell.Add(Ui.Icon("chevron-down", "tele-more-arrow"));
            moreCell.tooltip = "Balance, torque, effectiveness, smoothness";
            moreCell.RegisterCallback<ClickEvent>(_ => ToggleMoreMenu());
            cluster.Add(moreCell);
            // On a narrow root the elevation stack and MORE tile move to positions 1 and 2; wide
            // puts them back at the end. It only reorders when the state changes.
            bool phoneOrder = false;
            cluster.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                bool narrow = document.rootVisualElement.ClassListContains("narrow");
                if (narrow == phoneOrder) return;
                phoneOrder = narrow;
                if (narrow) { cluster.Insert(1, climbStack); cluster.Insert(2, moreCell); }
                else { cluster.Add(climbStack); cluster.Add(moreCell); }
            });
            hud.Add(cluster);

            if (workout != null)
            {
                hud.Add(workoutGraph = new WorkoutGraph(workout));
                workoutList = new WorkoutList(workout);
                AddHud(workoutList);
                workoutStrip = Ui.Box("wostrip");
                workoutStrip.Add(Ui.Text(workout.Name ?? "Workout", "wo-name"));
                workoutStrip.Add(stripBlock = Ui.Text("", "wo-item"));
                workoutStrip.Add(stripLeft = Ui.Text("", "wo-item"));
                workoutStrip.Add(stripNext = Ui.Text("", "wo-item"));
                var end = Ui.Action("", EndWorkout, "wo-end");
                end.Add(Ui.Icon("x"));
                end.tooltip = "End workout";
                workoutStrip.Add(end);
                hud.Add(workoutStrip);
            }

            AddHud(hud);
            if (workout == null)
            {
                // Power trace beside the HUD; not while a workout's own graph shows effort.
                AddHud(powerTrace = new PowerTrace { Ftp = Ftp });
                powerTrace.SendToBack(); // under the pause card / windows, never over them
                ShowTrace();
            }
            coachLabel = Ui.Text("", "coach"); coachLabel.style.display = DisplayStyle.None; AddHud(coachLabel);
            Remotes.AttachUi(document.rootVisualElement,
                followCamera != null ? followCamera.GetComponent<Camera>() : Camera.main);

            miniMap = new MiniMap();
            // The sample argument is 15 until the route passes 22.5 km and Length / 1500 beyond
            // that.
            var samples = new List<Vector3>(path.Samples(Mathf.Max(15, path.Length / 1500)));
            miniMap.SetRoute(samples);
            // The sample bounds start inverted so the first sample sets both corners.
            routeMin = new Vector2(float.MaxValue, float.MaxValue);
            routeMax = new Vector2(float.MinValue, float.MinValue);
            foreach (var s in samples)
            {
                routeMin = Vector2.Min(routeMin, new Vector2(s.x, s.z));
                routeMax = Vector2.Max(routeMax, new Vector2(s.x, s.z));
            }
            AddHud(miniMap);
            bool closed = path.Closed;
            float length = path.Length;
            // The profile samples wrap on closed routes and clamp 1 cm short of the end on open
            // ones.
            profile = new ElevationProfile(d => path.PointAt(closed ? path.WrapDistance(d) : Mathf.Clamp(d, 0, length - 0.01f)).y, length, closed);
            AddHud(profile);
            rideStats = Ui.Box("ridestats");
            Label StatTile(string name)
            {
                var t = Ui.Box("ridestat");
                t.Add(Ui.Text(name, "ridestat-name"));
                var value = Ui.Text("–", "ridestat-value");
                t.Add(value);
                rideStats.Add(t);
                return value;
            }
            statNp = StatTile("NP");
            statAvg = StatTile("AVG");
            statTss = StatTile("TSS");
            statKcal = StatTile("KCAL");
            rideStats.tooltip = "This ride so far: normalised power, average power, training stress, energy";
            AddHud(rideStats);
            climbs = Climbs.Of(path);
            climbHud = new ClimbHud();
            AddHud(climbHud);
            gradeLabel = profile.GradeLabel;
            // The logo tab finishes the ride (or goes back to the start);
            // hidden on the web and where the host draws its own brand.
            var brandTab = Ui.Box("brand-tab", "clickable");
            brandTab.tooltip = "Back to the start";
            if (Application.platform == RuntimePlatform.WebGLPlayer || PlatformServices.HostBrand?.Invoke() == true)
                brandTab.style.display = DisplayStyle.None;
            PlatformServices.HudLive?.Invoke(true);
            brandTab.RegisterCallback<ClickEvent>(_ =>
            {
                // During a recorded ride the tab finishes it; otherwise, or once it is finished, it
                // goes straight back to the start.
                if (recorder != null && !finished) Finish();
                else ExitToStart?.Invoke();
            });
            brandTab.Add(Ui.Logo(15));
            AddHud(brandTab);

            if (IsAdmin)
                AddHud(objectLabels = new ObjectLabels());
            fpsLabel = Ui.Text("", "fps");
            AddHud(fpsLabel);
            sunLight = FindAnyObjectByType<Light>();

            // One menu button the other HUD buttons slide out of.
            var buttons = Ui.Box("hudbtns");
            // The is-admin class lets styles show admin-only buttons.
            document.rootVisualElement.EnableInClassList("is-admin", IsAdmin);
            if (IsAdmin)
            {
                admin.ShowFps = true;
                adminPanel = new AdminPanel(admin, AdminChanged);
                adminPanel.CopyView = CopyViewLink;
                // Each copy hook copies a one-line note, through the host if it can, and returns
                // the status text.
                adminPanel.CopyLine = () =>
                {
                    string note = $"riding line: {admin.Line}";
                    if (PlatformServices.CopyText != null) PlatformServices.CopyText.Invoke(note);
                    else GUIUtility.systemCopyBuffer = note;
                    return "copied";
                };
                adminPanel.CopyHands = () =>
                {
                    string note = $"hands: {admin.Hands}";
                    if (PlatformServices.CopyText != null) PlatformServices.CopyText.Invoke(note);
                    else GUIUtility.systemCopyBuffer = note;
                    return "copied";
                };
                adminPanel.CopyScreen = () =>
                {
                    string note = $"screen: {admin.Screen}";
                    if (PlatformServices.CopyText != null) PlatformServices.CopyText.Invoke(note);
                    else GUIUtility.systemCopyBuffer = note;
                    return "copied";
                };
                // The host starts the scenario when it can; otherwise the
                // scene reloads with it pending.
                adminPanel.StartQa = scenario =>
                {
                    if (OpenQa != null) { OpenQa(scenario); return; }
                    VisualQa.Pending = scenario;
                    UnityEngine.SceneManagement.SceneManager.LoadScene(
                        UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex);
                };
                adminPanel.JumpTo = JumpTo;
                adminPanel.DeviceRows = () => DeviceLab.Rows(DeviceLab.ById(admin.Device), fps,
                    RenderStats.DrawCalls, RenderStats.Triangles, GraphicsQuality.Quality,
                    TriangleBreakdown());
                adminPanel.Refresh();
                adminPanel.Briefing = () => RouteBriefing.Build(route,
                    streamer != null ? streamer.FeatureCounts : null,
                    streamer != null ? streamer.BuiltChunks : 0,
                    streamer != null ? streamer.ChunkCount : 0);
                adminPanel.style.display = DisplayStyle.None;
                AddHud(adminPanel);

                // Opens the admin panel when it is hidden, closing settings first; a second press
                // closes it.
                adminToggle = IconButton("tool", () =>
                {
                    admin.Visible = adminPanel.style.display == DisplayStyle.None;
                    if (admin.Visible) settingsPanel.style.display = DisplayStyle.None;
                    AdminChanged();
                }, "icbtn-admin", "icbtn-adminmap");
                buttons.Add(adminToggle);
                admin.Visible = false;
                freeHelp = Ui.Text("", "freecam");
                freeHelp.style.display = DisplayStyle.None;
                AddHud(freeHelp);
            }

            // Opening settings refreshes it and closes the admin panel.
            buttons.Add(settingsToggle = IconButton("settings", () =>
            {
                bool opening = settingsPanel.style.display == DisplayStyle.None;
                settingsPanel.style.display = opening ? DisplayStyle.Flex : DisplayStyle.None;
                if (opening) settingsPanel.Refresh();
                if (opening && adminPanel != null)
                {
                    admin.Visible = false;
                    AdminChanged();
                }
            }, "icbtn-gear"));

            // The admin eye toggle sits right after settings, just before ADMIN.
            if (adminToggle != null)
            {
                // The admin button is taken out and put back after the eye, both just after
                // settings.
                buttons.Remove(adminToggle);
                int adminAt = buttons.IndexOf(settingsToggle) + 1;
                Button eye = null;
                // Applies the stored hidden state to the root's class and the eye icon, closing
                // the admin panel when hidden.
                void RefreshAdminEye()
                {
                    bool hidden = PlayerPrefs.GetInt(AdminHiddenKey, 0) == 1;
                    document.rootVisualElement.EnableInClassList("admin-hidden", hidden);
                    if (eye != null)
                    {
                        eye.Clear();
                        eye.Add(Ui.Icon(hidden ? "eye-off" : "eye"));
                        eye.tooltip = hidden ? "Show admin controls" : "Hide admin controls";
                    }
                    // Hiding the row closes the admin panel too.
                    if (hidden) admin.Visible = false;
                    AdminChanged();
                }
                // Each press flips and saves the stored state, then reapplies it.
                eye = IconButton("eye", () =>
                {
                    PlayerPrefs.SetInt(AdminHiddenKey,
                        PlayerPrefs.GetInt(AdminHiddenKey, 0) == 1 ? 0 : 1);
                    PlayerPrefs.Save();
                    RefreshAdminEye();
                }, "icbtn-admin", "icbtn-eye");
                buttons.Insert(adminAt, eye);
                buttons.Insert(adminAt + 1, adminToggle);
                RefreshAdminEye();
            }

            buttons.Add(pauseButton = IconButton("player-pause", TogglePause, "icbtn", "pause-btn"));
            buttons.Add(stopButton = IconButton("power", Finish, "icbtn-stop"));
            // Any button press closes the row again.
            foreach (var child in buttons.Children())
            {
                child.AddToClassList("hudbtn-item");
                child.RegisterCallback<ClickEvent>(_ => buttons.RemoveFromClassList("open"));
            }
            // The menu button goes first and toggles "open" on the row, which the other buttons
            // slide out of.
            Button menu = IconButton("menu-2", () => buttons.ToggleInClassList("open"), "icbtn", "hud-menu");
            menu.tooltip = "Menu";
            buttons.Insert(0, menu);
            AddHud(buttons);
            hudButtons = buttons;

            pausedOverlay = Ui.Box("screen", "center");
            pausedOverlay.pickingMode = PickingMode.Position;
            var card = Ui.Box("panel", "centred", "pausecard");
            card.Add(Ui.Text("PAUSED", "eyebrow"));
            card.Add(Ui.Text("Catch your breath.", "headline"));
            card.Add(Ui.Text("Recording is on hold - your ride (and workout) pick up exactly where you stopped.", "lede"));
            Button resume = Ui.Action("player-play", "Resume", TogglePause, "primary");
            resume.AddToClassList("centre-btn");
            card.Add(resume);
            pausedOverlay.Add(card);
            pausedOverlay.style.display = DisplayStyle.None;
            AddHud(pausedOverlay);

            // Every getter and action here reads or changes the live ride state, so the panel
            // shows current values whenever it refreshes.
            settingsPanel = new SettingsPanel(new SettingsPanel.Model
            {
                Paused = () => paused,
                TogglePause = TogglePause,
                View = () => followCamera.view,
                SetView = v => followCamera.view = v,
                ClimbResistance = () => climbResistance,
                SetClimbResistance = v => climbResistance = v,
                PowerAverage = () => powerAverageS,
                SetPowerAverage = ChoosePowerAverage,
                OpenDevices = hub.BluetoothAvailable
                    ? () => document.rootVisualElement.Add(new DevicesPanel(hub)) : (Action)null,
                Trainer = () => hub.HasRealTrainer ? hub.Current.Name : "connect",
                HeartRate = () => hub.HeartRate > 0 && (hub.Strap != null || hub.HasRealTrainer)
                    ? $"{hub.HeartRate:0} bpm" : "connect",
                Erg = () => ErgOn,
                ToggleErg = ToggleErg,
                Status = () => !hub.HasRealTrainer ? ("No trainer", false)
                    : !hub.TrainerStale ? (hub.Current.Name, true)
                    : (hub.Status ?? "Trainer problem", false),
                ResistanceNote = () => hub.HasRealTrainer
                    ? (hub.Current is SmartTrainer { AcceptsResistance: true }
                        ? (ErgOn
                            ? "ERG is on — it controls resistance during a workout."
                            : "The trainer gets harder on climbs and easier downhill.")
                        : "This trainer doesn't accept resistance control over Bluetooth.")
                    : "Demo trainer — connect a real trainer to feel this.",
                SwitchRoute = () => { if (remotes == null || remotes.Count == 0) SwitchTo?.Invoke("routes"); },
                SwitchWorkout = () => { if (remotes == null || remotes.Count == 0) SwitchTo?.Invoke("workouts"); },
                LeaveRoute = OnRoute && LeaveRoute != null ? () =>
                {
                    settingsPanel.style.display = DisplayStyle.None;
                    LeaveRoute();
                } : (Action)null,
                PowerTrace = () => PowerTraceOn,
                TogglePowerTrace = () => PowerTraceOn = !PowerTraceOn,
                PaceGroups = paceDefs,
                ActivePace = () => pace.Active,
                JoinPace = JoinPace,
                LeavePace = LeavePace,
                StepPace = (d, delta) => PaceGroup.Step(d, delta),
                PaceKmh = d =>
                {
                    // How fast the pack rides, from the same model that drives them.
                    float watts = d.Wkg * rider.WeightKg;
                    // The pack's speed uses the current grade and altitude with the pack's own
                    // technique.
                    float grade = gradePercent / 100f;
                    float? altitude = path != null ? path.BaseAltM + path.PointAt(distanceM).y : 0f;
                    var conditions = RidePhysics.Conditions(rider, null, altitude, null);
                    return PaceGroup.EstimateSpeed(watts, grade, PaceGroup.PackTechnique, conditions) * 3.6f;
                }
            });

            // The steppers move the manual wattage by 5 W.
            ergPanel = Ui.Box("ergpanel");
            ergPanel.Add(Ui.Action("−", () => AdjustErg(-5), "ergpanel-step"));
            ergPanel.Add(ergValue = Ui.Text("", "ergpanel-value"));
            ergPanel.Add(Ui.Action("+", () => AdjustErg(5), "ergpanel-step"));
            ergPanel.style.display = DisplayStyle.None;
            AddHud(ergPanel);

            paceHud = new Label { pickingMode = PickingMode.Position };
            paceHud.AddToClassList("pacehud");
            paceHud.style.display = DisplayStyle.None;
            AddHud(paceHud);

            settingsPanel.style.display = DisplayStyle.None;
            AddHud(settingsPanel);
            // The initial admin state and controls are applied once all the pieces exist.
            AdminChanged();
            RenderControls();
        }

        /// <summary>
        /// Updates the mini-map every frame and the rest of the HUD ten times a second; the profile
        /// and climb readouts update four times a second.
        /// </summary>
        void UpdateHud()
        {
            if (hud == null) return;
            miniMap.SetPosition(path.PointAt(path.WrapDistance(distanceM)));
            miniMap.SetHeading(path.LineHeadingAt(path.WrapDistance(distanceM), travelDir < 0), Time.unscaledDeltaTime);

            // The position and heading above stay smooth, while the text work below is throttled.
            if (Time.unscaledTime < nextHudAt) return;
            nextHudAt = Time.unscaledTime + 0.1f;

            // Average wattage over the configured window.
            powerWindow.Enqueue((Time.unscaledTime, power));
            while (powerWindow.Count > 0 && Time.unscaledTime - powerWindow.Peek().t > powerAverageS) powerWindow.Dequeue();
            float sum = 0; foreach (var (_, w) in powerWindow) sum += w;
            float displayedW = powerWindow.Count > 0 ? sum / powerWindow.Count : power;
            powerLabel.text = $"{displayedW:0}";
            // W/kg settles with the same average; hidden until a weight is set.
            if (WeightKg > 0f) wattsPerKgLabel.text = $"{displayedW / WeightKg:0.0} W/kg";
            UpdateRideStats();
            if (moreMenu != null && moreMenu.parent != null)
            {
                // A NaN balance means no pedal balance is reported, shown as a dash.
                float balance = hub.PedalBalanceLeft;
                balanceLabel.text = float.IsNaN(balance) ? "–" : $"L {balance:0} · R {100 - balance:0} %";
                // Torque is power ÷ (2π × rpm / 60): 250 W at 90 rpm gives 26.5 N·m. It shows a
                // dash below 6 rpm or with no power.
                torqueLabel.text = cadence > 5 && displayedW > 0 ? $"{displayedW / (2 * Mathf.PI * cadence / 60f):0.0} N·m" : "–";
                effectivenessLabel.text = "–";
                smoothnessLabel.text = "–";
            }
            avgTagLabel.text = $"{powerAverageS}s";
            var units = Units.Current;
            speedLabel.text = $"{units.SpeedOf(speedMs):0.0}";
            cadenceLabel.text = $"{cadence:0}";
            // The grade always carries a sign, with zero as "0.0", and a smaller grey label.
            gradeLabel.text = $"{gradePercent:+0.0;-0.0;0.0}%<size=62%><color=#9aa0b4>  GRADE</color></size>";
            string dist, tot, lapStr, tip;
            (dist, tot, lapStr, tip) = units.DistanceReadout(path.Closed ? distanceM : travelledM, path.Length, path.Closed);
            distanceLabel.text = dist;
            totalDistanceLabel.text = tot ?? "";
            lapLabel.text = lapStr ?? "";
            lapLabel.style.display = lapStr == null ? DisplayStyle.None : DisplayStyle.Flex;
            distanceCell.tooltip = tip;
            climbLabel.text = $"{Mathf.Round(climbM * units.PerM):0}";
            gradeHudLabel.text = $"{gradePercent:+0.0;-0.0;0.0}";

            int s = (int)elapsedS;
            timeLabel.text = s >= 3600
                ? $"{s / 3600:00}:{(s / 60) % 60:00}:{s % 60:00}"
                : $"{s / 60:00}:{s % 60:00}";
            // Heart rate is taken from the hub here, so the recorder logs the value from the last
            // HUD tick.
            heartRate = hub.HeartRate;
            heartLabel.text = $"{heartRate:0}";
            heartCell.style.display = heartRate > 0 ? DisplayStyle.Flex : DisplayStyle.None;

            if (bikeComputer != null)
            {
                // The admin's screen adjustment applies live.
                if (IsAdmin) BikeComputer.Adjust = admin.Screen;
                // The screen waits until the rider's pose is ready.
                bikeComputer.Show(riderPose == null || riderPose.Ready);
                // The bike computer shows the same strings as the HUD tiles, with a dash for heart
                // rate when there is none.
                bikeComputer.Set(powerLabel.text, speedLabel.text, units.Speed,
                    cadenceLabel.text, heartRate > 0 ? heartLabel.text : "–",
                    timeLabel.text, distanceLabel.text, unitDistanceLabel != null ? unitDistanceLabel.text : units.Dist,
                    climbLabel.text, units.Elev, $"{gradePercent:+0.0;-0.0;0.0}%");
            }
            if (fpsLabel != null) fpsLabel.text = $"{fps:0} fps";

            // The stop button follows the recording state, re-rendered only when that state
            // changes.
            if (recorder.Recording != recordingShown) { recordingShown = recorder.Recording; RenderControls(); }
            // The profile and climb readouts only refresh four times a second.
            if (Time.unscaledTime >= profileAt)
            {
                profileAt = Time.unscaledTime + 0.25f;
                if (profile != null) profile.style.display = finished || cleanFrame ? DisplayStyle.None : DisplayStyle.Flex;
                profile?.SetProgress(distanceM);
                // The climb readout hides when finished, in a clean frame or on the way back;
                // otherwise it takes the climb within 600 m at the wrapped position.
                climbHud?.Show(finished || cleanFrame || travelDir < 0
                    ? null : Climbs.At(climbs, path.WrapDistance(distanceM), 600));
            }
        }

        /// <summary>
        /// An icon button with the base "icbtn" class plus extras.
        /// </summary>
        Button IconButton(string icon, Action onClick, params string[] classes)
        {
            var b = Ui.Action("", onClick, "icbtn");
            foreach (var c in classes) b.AddToClassList(c);
            b.Add(Ui.Icon(icon));
            return b;
        }

        /// <summary>
        /// Finished hides the HUD and every panel. Otherwise it sets the stop button by recording
        /// state and the pause icon by pause state.
        /// </summary>
        void RenderControls()
        {
            if (hud == null) return;
            if (finished)
            {
                hud.style.display = DisplayStyle.None;
                miniMap.style.display = DisplayStyle.None;
                gradeLabel.style.display = DisplayStyle.None;
                hudButtons.style.display = DisplayStyle.None;
                if (workoutList != null) workoutList.style.display = DisplayStyle.None;
                if (paceHud != null) paceHud.style.display = DisplayStyle.None;
                if (adminPanel != null) adminPanel.style.display = DisplayStyle.None;
                settingsPanel.style.display = DisplayStyle.None;
                ergPanel.style.display = DisplayStyle.None;
                return;
            }
            // StyleKeyword.Null hands display back to the stylesheet rather than forcing Flex.
            stopButton.style.display = recordingShown ? new StyleEnum<DisplayStyle>(StyleKeyword.Null) : DisplayStyle.None;
            // The icon's glyph label is found by its "ti" class; if there is none, the icon is
            // left unchanged.
            var glyph = pauseButton.Q<Label>(null, "ti");
            // The icon is repainted from the glyph so it tracks the pause state.
            if (glyph != null) glyph.text = TablerIcons.Glyphs[paused ? "player-play" : "player-pause"].ToString();
        }
    }
}
