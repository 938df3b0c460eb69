using System;
using System.Globalization;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;
using Welrelor.Indoor.Game.Api;
using Welrelor.Indoor.Game.Ride;
using Welrelor.Indoor.Game.Rider;
using Welrelor.Indoor.Game.Route;
using Welrelor.Indoor.Game.Trainers;
using Welrelor.Indoor.Game.UI;
using Welrelor.Indoor.Game.Updates;
using Welrelor.Indoor.Game.Workouts;
using Welrelor.Indoor.Game.World.Scenery;
using Welrelor.Indoor.Platform;
using Newtonsoft.Json;

namespace Welrelor.Indoor.Game
{
    /// <summary>
    /// The game's start, beside the RideController in the scene: creates the app-wide pieces (the
    /// trainer choice, the API client, the ride saver, the session heartbeat, the update check),
    /// joins them to the ride, and picks what to show from the page URL: a server route, a
    /// generated course, or the start screen's cyclist.
    /// </summary>
    public sealed partial class Bootstrap : MonoBehaviour
    {
        /// <summary>How often the ride in progress is kept on disk as a draft.</summary>
        const float DraftEveryS = 30f;

        [SerializeField] RideController ride;
        [SerializeField] UIDocument document;

        TrainerHub hub;
        WelrelorApi api;
        PendingRides pending;
        RideSaver saver;
        SessionTracker session;
        AppUpdater updater;
        RiderLook look;
        RiderProfile profile = RiderProfile.Reference;
        bool riding;
        bool booted;
        bool updateHandedOn;
        VisualElement wall;
        float draftAt;

        /// <summary>The rider's look as JSON, for the start screen's cyclist.</summary>
        string LookJson => PlatformServices.BootLook?.Invoke() ?? JsonConvert.SerializeObject(look);

        void Start()
        {
            UiScale.Attach(document);
            UiCursor.Attach(document);
            UiTooltip.Attach(document);

            hub = new TrainerHub();
            ride.Attach(hub);

            api = new WelrelorApi(WelrelorApi.DefaultBaseUrl(), PlatformServices.SecureStore ?? new PreferencesStore());
            api.AdoptToken(PlatformServices.BootToken?.Invoke());
            DevicesPanel.SaveWheel = api.SaveWheelSizeAsync;
            pending = new PendingRides();
            saver = new RideSaver(api, pending);
            session = new SessionTracker(api, ride.Snapshot);
            session.Reached += () =>
            {
                Debug.Log("[session] the free ride allowance is used up — the ride ends here");
                ride.Finish();
            };

            updater = new AppUpdater(api.VersionAsync, Application.version, UpdatePolicy.Platform(Application.platform));
            api.UpdateRequired += updater.RequiredByServer;
            updater.Changed += OnUpdateLevel;

            ride.Finished += OnFinished;
            ride.PhotoTaken += OnPhoto;
            ride.ExitToStart = ExitToStart;
            ride.SwitchTo = view =>
            {
                // The route and workout pickers are the host's; the game hands back to the start.
                Debug.Log("[boot] " + view + " are chosen on the start screen");
                ExitToStart();
            };
            ride.LeaveRoute = () =>
            {
                ride.CarryRideIntoNextCourse("Off the route — riding on");
                BeginRide(Generated("mixed", 1), null);
            };
            ride.OpenQa = scenario =>
            {
                VisualQa.Active = scenario;
                ride.JumpTo(scenario.Frames[0].DistanceM);
            };

            look = RiderLook.FromJson(PlatformServices.BootLook?.Invoke());
            KeepUnfinishedRide();
            Boot();
        }

        /// <summary>The draft of a ride whose process died is queued to save like any other.</summary>
        void KeepUnfinishedRide()
        {
            var draft = pending.Draft();
            if (draft == null) return;
            pending.Keep(draft);
            pending.ForgetDraft();
            Debug.Log("[boot] the unfinished ride is kept to save: " + PendingRides.Describe(draft));
        }

        async void Boot()
        {
            if (UpdatePolicy.Applies(Application.platform)) updater.Check(Time.unscaledTime);
            if (api.SignedIn)
            {
                try { Apply(await api.MeAsync()); }
                catch (ApiException e) { Debug.LogWarning("[boot] rider not read: " + e.Message); }
                Retry();
            }
            else Debug.Log("[boot] not signed in: rides are kept on this device until you sign in");

            string url = Application.absoluteURL;
            Workout workout = await WorkoutOf(url);
            if (updater.Level == UpdateLevel.Required) { booted = true; OnUpdateLevel(); return; }
            // The remembered devices connect once the rider is known, so a trainer is set up with their weight.
            hub.AutoConnect();
            if (await EnterRoom(url)) { booted = true; return; }
            if (long.TryParse(Query(url, "route"), NumberStyles.Integer, CultureInfo.InvariantCulture, out long routeId) && routeId > 0)
            {
                try { BeginRide(await api.RouteAsync(routeId), new ApiSceneryFeed(api, routeId), workout); }
                catch (ApiException e)
                {
                    Debug.LogWarning($"[boot] route {routeId} can't be ridden ({e.Message}) — riding a generated course");
                    BeginRide(Generated("mixed", 1), null, workout);
                }
            }
            else if (Query(url, "terrain") is string terrain
                && uint.TryParse(Query(url, "seed"), NumberStyles.Integer, CultureInfo.InvariantCulture, out uint seed))
                BeginRide(Generated(terrain, seed), null, workout);
            else ride.ShowCyclistStage(LookJson);
            // A view link places the first frame of the ride it names.
            if (riding) ride.PendingView = ViewLink.Parse(url);
            booted = true;
        }

        /// <summary>The workout or planned workout the URL names; null when it names none or it
        /// can't be had.</summary>
        async Task<Workout> WorkoutOf(string url)
        {
            bool planned = long.TryParse(Query(url, "planned"), out long id);
            if (!planned && !long.TryParse(Query(url, "workout"), out id)) return null;
            try { return planned ? await api.PlannedWorkoutAsync(id) : await api.WorkoutAsync(id); }
            catch (ApiException e)
            {
                Debug.LogWarning($"[boot] workout {id} can't be had: {e.Message}");
                return null;
            }
        }

        /// <summary>The unescaped value of one query key of a URL, or null.</summary>
        static string Query(string url, string key)
        {
            int q = url.IndexOf('?');
            if (q < 0) return null;
            foreach (var pair in url.Substring(q + 1).Split('&', '#'))
            {
                var kv = pair.Split('=');
                if (kv.Length == 2 && kv[0] == key) return Uri.UnescapeDataString(kv[1]);
            }
            return null;
        }

        /// <summary>The generated course of this terrain and seed; a seed the generator can't lay a
        /// loop for gives way to the next one, so every rider given the pair rides the same.</summary>
        static RouteData Generated(string terrain, uint seed)
        {
            RouteData route;
            while ((route = RouteData.Generated(terrain, seed)) == null) seed++;
            return route;
        }

        void BeginRide(RouteData route, ISceneryFeed scenery, Workout workout = null)
        {
            ride.Begin(route, look, profile, scenery ?? new SyntheticSceneryFeed(route), workout);
            riding = true;
            PlatformServices.Riding?.Invoke(true);
            Debug.Log($"[boot] riding {route.Name}" + (workout != null ? " with the workout " + workout.Name : ""));
        }

        /// <summary>The signed-in rider's settings go into the ride before it begins.</summary>
        void Apply(Me me)
        {
            if (me == null) return;
            ride.IsAdmin = me.Admin;
            ride.FtpKnown = me.Ftp > 0;
            if (me.Ftp > 0) ride.Ftp = me.Ftp;
            ride.WeightKg = me.WeightKg;
            Units.Current = Units.For(me.Units);
            if (me.WeightKg > 0) profile.WeightKg = hub.RiderWeightKg = me.WeightKg;
            if (me.HeightCm > 0) profile.HeightCm = me.HeightCm;
            if (me.WheelCircumferenceMm > 0) profile.WheelCircumferenceMm = hub.WheelCircumferenceMm = me.WheelCircumferenceMm;
            if (me.Look != null && PlatformServices.BootLook?.Invoke() == null) look = RiderLook.Normalize(me.Look);
            Debug.Log($"[boot] signed in as {me.FirstName}" + (me.Admin ? " (admin)" : ""));
        }

        async void Retry()
        {
            int sent = await saver.RetryPendingAsync();
            if (sent > 0) Debug.Log($"[rides] {sent} kept ride(s) saved");
        }

        /// <summary>The shell's sign-in form.</summary>
        public async void SignIn(string email, string password)
        {
            try
            {
                Apply(await api.SignInAsync(email, password));
                Retry();
            }
            catch (ApiException e) { Debug.LogWarning("[boot] sign-in failed: " + e.Message); }
        }

        public async void SignOut()
        {
            await api.SignOutAsync();
            Debug.Log("[boot] signed out");
        }

        async void OnFinished(RecordedRide recorded)
        {
            riding = false;
            room?.Control("ride_finished", null);
            pending.ForgetDraft();
            var (outcome, message) = await saver.SaveAsync(recorded);
            Debug.Log($"[rides] {outcome}: {message}");
        }

        async void OnPhoto(byte[] jpeg, int atS)
        {
            var recorded = ride.Snapshot()?.Ride;
            if (recorded == null || !api.SignedIn) return;
            try { await api.UploadSessionPhotoAsync(recorded.ClientRideId, atS, jpeg); }
            catch (ApiException e) { Debug.LogWarning("[photos] not uploaded: " + e.Message); }
        }

        void ExitToStart()
        {
            LeaveRoom();
            ride.End();
            riding = false;
            ride.ShowCyclistStage(LookJson);
        }

        /// <summary>A retired build keeps the rider from riding: the ride ends and the way to the
        /// new build is shown instead, until the server says this build may ride after all.</summary>
        void OnUpdateLevel()
        {
            if (updater.Level != UpdateLevel.Required && wall != null)
            {
                wall.RemoveFromHierarchy();
                wall = null;
                // The second boot is a start like the first: the update waits until it has chosen.
                booted = false;
                Boot();
            }
            if (updater.Level != UpdateLevel.Required || wall != null) return;
            if (riding) ride.Finish();
            wall = Ui.Box("screen", "center");
            var card = Ui.Box("panel", "centred");
            card.Add(Ui.Text("UPDATE REQUIRED", "eyebrow"));
            card.Add(Ui.Text("This version can no longer ride.", "headline"));
            card.Add(Ui.Text(updater.DownloadUrl ?? "Install the latest Welrelor Indoor.", "lede"));
            wall.Add(card);
            document.rootVisualElement.Add(wall);
            Debug.LogWarning("[update] this build is retired: " + (updater.DownloadUrl ?? "no download listed"));
        }

        void Update()
        {
            hub.Tick();
            float now = Time.unscaledTime;
            if (room != null) TickRoom();
            if (riding)
            {
                session.Tick(now);
                if (now >= draftAt)
                {
                    draftAt = now + DraftEveryS;
                    pending.KeepDraft(ride.Snapshot()?.Ride);
                }
            }
            if (UpdatePolicy.Applies(Application.platform) && updater.Due(now)) updater.Check(now);
            var inApp = PlatformServices.InAppUpdater;
            if (inApp == null) return;
            // An update the server announces goes to the shell's updater once the start has chosen
            // what to show; it may only close the app while no ride is being recorded.
            if (booted && !updateHandedOn && updater.Level != UpdateLevel.None && updater.DownloadUrl != null)
            {
                updateHandedOn = true;
                inApp.Configure(updater.DownloadUrl, Application.version);
                inApp.CheckAndInstall();
            }
            inApp.Tick(!riding);
        }
    }
}
