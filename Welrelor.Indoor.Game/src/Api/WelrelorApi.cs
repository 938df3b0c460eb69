using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Welrelor.Indoor.Game.Net;
using Welrelor.Indoor.Game.Ride;
using Welrelor.Indoor.Game.Rooms;
using Welrelor.Indoor.Game.Route;
using Welrelor.Indoor.Game.Updates;
using Welrelor.Indoor.Game.World.Scenery;
using Welrelor.Indoor.Platform;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Welrelor.Indoor.Game.Api
{
    /// <summary>
    /// This is the one HTTP client for the service. It owns the login token and keeps it in the
    /// store under TokenKey, so the memory copy and the stored copy change together.
    /// </summary>
    public sealed class WelrelorApi
    {
        private const string TokenKey = "api_token";

        private const int TimeoutSeconds = 20;

        /// <summary>A route carries a full day of trackpoints on a long one; even on
        /// Wi-Fi that download can exceed the default, and a timeout there used to
        /// surface as a backend error rather than a patience problem. Map chunks get
        /// the same budget.</summary>
        private const int RouteTimeoutSeconds = 120;

        private readonly string baseUrl;
        private readonly ISecureStore store;
        private string token;

        public string BaseUrl => baseUrl;

        /// <summary>The identifier we send on every request, so a build the server has
        /// since retired shows up by name instead of as a stranger.</summary>
        public static string AppHeader =>
            "indoor/" + Application.version + " (" + UpdatePolicy.Platform(Application.platform) + ")";

        /// <summary>Fires when the backend answers 426 — this build is retired and
        /// nothing we send will be served. The app puts an update wall in front of
        /// the user rather than letting every request fail in its own way.</summary>
        public event Action UpdateRequired;

        public bool SignedIn => !string.IsNullOrEmpty(token);

        /// <summary>Take a token the host handed us. Persisted, so a relaunch doesn't
        /// have to send the rider back to sign in.</summary>
        public void AdoptToken(string hostToken)
        {
            // Ignoring an empty token or the one already held skips a redundant store write, and
            // it never lets an empty value wipe a good login.
            if (string.IsNullOrEmpty(hostToken) || hostToken == token) return;
            token = hostToken;
            store.Set(TokenKey, token);
        }

        public WelrelorApi(string baseUrl, ISecureStore store)
        {
            // The trailing slash is trimmed because every path starts with '/'. Without the trim,
            // "host/" + "/api" would give a double slash.
            this.baseUrl = baseUrl.TrimEnd('/');
            this.store = store;
            // A token saved by an earlier launch is picked up here, so SignedIn can be true before
            // any request has been made.
            token = store.Get(TokenKey);
        }

        /// <summary>
        /// Where the API lives: a <c>-api</c> argument, then the WELRELOR_API variable.
        /// Without either, a browser build uses its page's own origin, a release build
        /// production, and only an editor or dev build a local server.
        /// </summary>
        public static string DefaultBaseUrl()
        {
            string[] args = Environment.GetCommandLineArgs();
            // A "-api" given as the last argument, with nothing after it, is ignored and lookup
            // falls through to the environment variable.
            int index = Array.IndexOf(args, "-api");
            if (index >= 0 && index + 1 < args.Length) return args[index + 1];

            string env = Environment.GetEnvironmentVariable("WELRELOR_API");
            if (!string.IsNullOrEmpty(env)) return env;

            // The browser builds ARE the website, so they live at its address.
            // Pointing them at a dev machine is not a safe default — it's how a
            // player ends up with a blank page and a curl command.
            if (Application.platform == RuntimePlatform.WebGLPlayer)
                return new Uri(Application.absoluteURL).GetLeftPart(UriPartial.Authority);

            // Only an editor or a dev build — which is what tests and QA run — may point
            // at a local server. A release that reaches this branch has set neither
            // variable, and pointing it at localhost serves a static page that prints a
            // backend error nobody can act on, rather than the real site.
            if (!Debug.isDebugBuild) return "https://rides.example";

            return "http://localhost:3030";
        }

        /// <summary>
        /// This only reads the body when it parses as a JSON object. Any other body, such as an
        /// HTML error page or an empty body, yields (null, null), so Send falls back to a message
        /// that carries the status code.
        /// </summary>
        static (string code, string error) ErrorOf(string text)
        {
            try
            {
                JObject json = JObject.Parse(text);
                return ((string)json["code"], (string)json["error"]);
            }
            catch (JsonException)
            {
                return (null, null);
            }
        }

        public async Task<Me> SignInAsync(string email, string password)
        {
            string body = JsonConvert.SerializeObject(new { email, password });
            // Sent unauthenticated, so an old token is not attached while a new one is being
            // requested. A failed sign-in throws before the held token is replaced.
            JObject json = JObject.Parse(await Send("POST", "/api/v1/session", body, authenticated: false));
            // The token is stored before the rider is read, so the sign-in sticks even if the
            // rider part fails to deserialise.
            token = (string)json["token"];
            store.Set(TokenKey, token);
            return json["rider"].ToObject<Me>();
        }

        public async Task SignOutAsync()
        {
            try
            {
                // Forget runs in finally, so the local sign-out happens even when the server call
                // throws or the device is offline.
                if (SignedIn) await Send("DELETE", "/api/v1/session");
            }
            finally
            {
                Forget();
            }
        }

        /// <summary>
        /// Save the wheel size, either as a named size or in mm, and answer the
        /// circumference the server settled on.
        /// </summary>
        public async Task<float> SaveWheelSizeAsync(string key, int? mm)
        {
            // A named size takes precedence over mm. With a null key and a null mm, this sends
            // wheel_circumference_mm: null.
            string body = key != null
                ? JsonConvert.SerializeObject(new { wheel_size = key })
                : JsonConvert.SerializeObject(new { wheel_circumference_mm = mm });

            var reply = ServerJson.Read<WheelReply>(await Send("PATCH", "/profile/wheel-size", body));
            // A reply that arrives but says not ok is reported as a 422. Only its first error is
            // surfaced.
            if (reply == null || !reply.Ok)
                throw new ApiException(422, "wheel_size",
                    reply?.Errors != null && reply.Errors.Count > 0 ? reply.Errors[0] : "Couldn't save the wheel size.");
            return reply.Mm;
        }

        private sealed class WheelReply
        {
            [JsonProperty("ok")] public bool Ok;
            [JsonProperty("mm")] public float Mm;
            [JsonProperty("errors")] public List<string> Errors;
        }

        public async Task<Me> MeAsync()
        {
            return ServerJson.Read<Me>(await Send("GET", "/api/v1/me"));
        }

        /// <summary>
        /// Unauthenticated — this is the first thing checked, before anyone is
        /// asked anything, and a user who hasn't signed in yet still needs to be
        /// told the build is too old rather than being shown a login that can
        /// only fail.
        /// </summary>
        public async Task<UpdateInfo> VersionAsync(string version, string platform)
        {
            return ServerJson.Read<UpdateInfo>(await Send("GET",
                "/api/v1/indoor/version?v=" + Uri.EscapeDataString(version ?? "") + "&platform=" + platform, authenticated: false));
        }

        /// <summary>The routes the rider can ride — free and earned alike, each flagged
        /// locked. The picker shows all of them, the locked ones as a teaser.</summary>
        public async Task<List<RouteSummary>> RoutesAsync() =>
            ServerJson.Read<List<RouteSummary>>(await Send("GET", "/indoor/routes"));

        /// <summary>The cheap half of a route — the chunk count, and nothing else.
        /// The world knows how long it is before any of it has been downloaded, so the
        /// loader can report its real size from the very first frame.</summary>
        public async Task<MapInfo> RouteMapAsync(long id) =>
            ServerJson.Read<MapInfo>(await Send("GET", $"/indoor/routes/{id}/map"));

        /// <summary>One chunk of a route's map: `?chunk=i`, i = 0..count-1, so a long
        /// route doesn't have to be fetched whole.</summary>
        public async Task<MapChunk> RouteMapChunkAsync(long id, int chunk) =>
            MapChunk.FromJson(await Send("GET", $"/indoor/routes/{id}/map?chunk={chunk}",
                timeoutSeconds: RouteTimeoutSeconds));

        /// <summary>
        /// Uploaded while you ride rather than only with the save at the end.
        ///
        /// Throws <see cref="ApiException"/> when it doesn't land; the caller decides
        /// what that's worth, because a missing photo must never cost the ride.
        /// </summary>
        public async Task UploadSessionPhotoAsync(string clientKey, int atS, byte[] jpeg)
        {
            WWWForm form = new WWWForm();
            form.AddField("client_key", clientKey);
            form.AddField("at_s", atS.ToString());
            form.AddBinaryData("photo", jpeg, "ride.jpg", "image/jpeg");

            using UnityWebRequest request = UnityWebRequest.Post(baseUrl + "/indoor/sessions/photo", form);
            request.timeout = TimeoutSeconds;
            request.SetRequestHeader("Accept", "application/json");
            request.SetRequestHeader("X-Welrelor-App", AppHeader);
            if (SignedIn) request.SetRequestHeader("Authorization", "Bearer " + token);

            var done = new TaskCompletionSource<bool>();
            // Wraps the Unity operation's completed callback in a Task, so the await resumes only
            // once the request has finished.
            request.SendWebRequest().completed += _ => done.TrySetResult(true);
            await done.Task;

            if (request.result != UnityWebRequest.Result.Success)
            {
                // A retired build hears so from a photo too, as from every other request.
                if (request.responseCode == 426) UpdateRequired?.Invoke();
                throw new ApiException(request.responseCode, "photo", request.error);
            }
        }

        public async Task<BeatReply> BeatAsync(string json)
        {
            return ServerJson.Read<BeatReply>(await Send("POST", "/indoor/sessions/beat", json));
        }

        public async Task<SavedRide> SaveRideAsync(RecordedRide ride)
        {
            return ServerJson.Read<SavedRide>(await Send("POST", "/indoor/activities", JsonConvert.SerializeObject(ride)));
        }
        
        public async Task<List<Workouts.WorkoutSummary>> WorkoutsAsync() =>
            ServerJson.Read<List<Workouts.WorkoutSummary>>(await Send("GET", "/indoor/workouts"));

        public async Task<Workouts.Workout> WorkoutAsync(long id) =>
            ServerJson.Read<Workouts.Workout>(await Send("GET", $"/indoor/workouts/{id}"));

        /// <summary>A planned row, read as the workout it carries.</summary>
        public async Task<Workouts.Workout> PlannedWorkoutAsync(long id) =>
            ServerJson.Read<Workouts.Workout>(await Send("GET", $"/indoor/planned/{id}"));

        public async Task<RouteData> RouteAsync(long id)
        {
            // Full routes can be large, so this gets the longer route timeout rather than the 20 s
            // default.
            return RouteData.FromJson(await Send("GET", $"/indoor/routes/{id}", timeoutSeconds: RouteTimeoutSeconds));
        }

        private void Forget()
        {
            token = null;
            store.Delete(TokenKey);
        }

        public async Task<RoomInfo> CreateRoomAsync(string terrain)
        {
            string body = JsonConvert.SerializeObject(new { mode = "free_ride", terrain });
            return ServerJson.Read<RoomInfo>(await Send("POST", "/indoor/rooms", body));
        }

        public async Task<RoomInfo> JoinRoomAsync(string roomToken)
        {
            return ServerJson.Read<RoomInfo>(await Send("POST", $"/indoor/rooms/{Uri.EscapeDataString(roomToken)}/join", "{}"));
        }

        public async Task<RoomInfo> RoomAsync(string roomToken)
        {
            return ServerJson.Read<RoomInfo>(await Send("GET", $"/indoor/rooms/{Uri.EscapeDataString(roomToken)}"));
        }

        /// <param name="hostEpoch">The host's timeline the instant GO was pressed.</param>
        /// <returns>The room, as answered.</returns>
        public async Task<RoomInfo> StartRoomAsync(string roomToken, int hostEpoch)
        {
            string body = JsonConvert.SerializeObject(new { host_epoch = hostEpoch });
            return ServerJson.Read<RoomInfo>(await Send("PATCH", $"/indoor/rooms/{Uri.EscapeDataString(roomToken)}/start", body));
        }

        public async Task LeaveRoomAsync(string roomToken)
        {
            await Send("DELETE", $"/indoor/rooms/{Uri.EscapeDataString(roomToken)}/leave");
        }

        public ActionCableClient Cable()
        {
            // The cable client gets the token held at this moment. A later sign-in or sign-out
            // does not update it.
            return new ActionCableClient(baseUrl, token);
        }

        private async Task<string> Send(string method, string path, string body = null, bool authenticated = true, int timeoutSeconds = TimeoutSeconds)
        {
            using var request = new UnityWebRequest(baseUrl + path, method)
            {
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = timeoutSeconds
            };

            if (body != null)
            {
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
                request.SetRequestHeader("Content-Type", "application/json");
            }

            // Every request, because the question isn't asked once at the door —
            // a build can be retired after sign-in, and a check made only then
            // would let it carry on.
            request.SetRequestHeader("Accept", "application/json");
            request.SetRequestHeader("X-Welrelor-App", AppHeader);
            if (authenticated && SignedIn) request.SetRequestHeader("Authorization", "Bearer " + token);

            var done = new TaskCompletionSource<bool>();
            request.SendWebRequest().completed += _ => done.TrySetResult(true);
            await done.Task;

            // The body is read before the result is checked, because error replies carry the JSON
            // that ErrorOf reads.
            string text = request.downloadHandler.text;

            if (request.result == UnityWebRequest.Result.Success) return text;

            // A connection error has no HTTP status, so these throw with status 0. Callers that
            // match only 422 or 503 will treat it as a plain failure.
            if (request.result == UnityWebRequest.Result.ConnectionError)
            {
                // A timeout reads as patience, not as a backend going wrong.
                bool timedOut = request.error != null
                    && request.error.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0;

                if (timedOut) throw new ApiException(0, "timeout", "Welrelor is taking too long to answer. Try again.");

                throw new ApiException(0, "offline", "Can't reach Welrelor. Check your connection.");
            }

            // The token is dropped only for an authenticated call. A 401 from sign-in means wrong
            // credentials, not an expired token.
            if (request.responseCode == 401 && authenticated) Forget();

            // The event is raised and then the request still throws, so callers still see an
            // ApiException with status 426.
            if (request.responseCode == 426)
                UpdateRequired?.Invoke();
            
            var (code, error) = ErrorOf(text);
            
            // A missing or non-numeric header parses as 0, which is ApiException's "said nothing"
            // value. An HTTP-date Retry-After also ends up as 0.
            float.TryParse(request.GetResponseHeader("Retry-After"), out float retryAfter);
            throw new ApiException(request.responseCode, code, error ?? "Request failed (" + request.responseCode + ")", retryAfter);
        }

        public sealed class SavedRide
        {
            [JsonProperty("id")] public long Id;
            [JsonProperty("url")] public string Url;
            /// <summary>
            /// Set by the server when a ride it already has is sent again. A retried upload is
            /// therefore not saved twice.
            /// </summary>
            [JsonProperty("duplicate")] public bool Duplicate;
            [JsonProperty("strava")] public string Strava;
        }

        public sealed class BeatReply
        {
            [JsonProperty("ride")] public RideAllowance Ride;

            public sealed class RideAllowance
            {
                /// <summary>
                /// Nullable, so a missing left_s reads as no figure rather than zero seconds left.
                /// </summary>
                [JsonProperty("left_s")] public int? LeftSeconds;
                [JsonProperty("reached")] public bool Reached;
            }
        }
    }
}
