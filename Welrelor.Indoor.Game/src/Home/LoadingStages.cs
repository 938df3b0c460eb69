namespace Welrelor.Indoor.Game.Home
{
    /// <summary>
    /// What the loading card says while we wait — which is worth something when a
    /// cold first start is taking five minutes and the screen stands still.
    ///
    /// Pure, so it's testable: give it the facts, it answers in words.
    /// </summary>
    public static class LoadingStages
    {
        /// <summary>
        /// Checks run in this order, so a world that hasn't started always reads as fetching,
        /// whatever the progress value says. An empty streamer stage falls back to a fixed phrase
        /// rather than leaving the card blank.
        /// </summary>
        public static string Describe(bool worldStarted, bool sceneryReady, string streamerStage, float progress)
        {
            if (!worldStarted) return "Fetching your route";
            if (!sceneryReady)
            {
                if (!string.IsNullOrEmpty(streamerStage)) return streamerStage;
                return "Laying out the terrain";
            }

            // Progress is compared against exactly 1, so 0.99 still reads as preparing graphics
            // and only a full 1 or more moves on to starting.
            if (progress < 1f) return "Getting the graphics ready";
            return "Starting your ride";
        }
    }
}
