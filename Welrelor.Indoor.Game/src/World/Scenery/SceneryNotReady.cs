using System;

namespace Welrelor.Indoor.Game.World.Scenery
{
    /// A tile is still being prepared; try again after the suggested wait.
    public sealed class SceneryNotReady : Exception
    {
        /// <summary>
        /// The suggested wait before the tile is asked for again, in seconds.
        /// </summary>
        public float RetryAfterSeconds { get; }
        public SceneryNotReady(float seconds) : base("map chunk is being prepared") { RetryAfterSeconds = seconds; }
    }
}
