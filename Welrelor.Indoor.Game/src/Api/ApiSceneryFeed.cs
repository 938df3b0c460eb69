using System.Threading.Tasks;
using Welrelor.Indoor.Game.World.Scenery;

namespace Welrelor.Indoor.Game.Api
{
    /// <summary>
    /// The scenery service: the routes API, one chunk at a time. The world owns the
    /// folding; this only asks questions.
    ///
    /// A 503 becomes <see cref="SceneryNotReady"/> rather than an error, because it
    /// isn't one — it's the server saying "wait, then ask again" while it lays the
    /// terrain out. The wait is the server's Retry-After, or 2 s when it gave none.
    /// </summary>
    public sealed class ApiSceneryFeed : ISceneryFeed
    {
        private readonly WelrelorApi api;
        private readonly long routeId;

        public ApiSceneryFeed(WelrelorApi api, long routeId)
        {
            this.api = api;
            this.routeId = routeId;
        }

        /// <summary>
        /// This downloads the whole map summary only to read its chunk count, and it uses the
        /// default timeout, not the route one.
        /// </summary>
        public async Task<int> ChunkCountAsync() => (await api.RouteMapAsync(routeId)).Chunks;

        /// <summary>
        /// Only a 503 is turned into a wait. Every other ApiException, including a timeout or being
        /// offline, reaches the caller unchanged.
        /// </summary>
        public async Task<MapChunk> ChunkAsync(int index)
        {
            try
            {
                return await api.RouteMapChunkAsync(routeId, index);
            }
            catch (ApiException e) when (e.Status == 503)
            {
                // A Retry-After of zero or less, which is also what an absent or unparsable header
                // gives, becomes a 2 s wait.
                throw new SceneryNotReady(e.RetryAfterSeconds > 0 ? e.RetryAfterSeconds : 2f);
            }
        }
    }
}
