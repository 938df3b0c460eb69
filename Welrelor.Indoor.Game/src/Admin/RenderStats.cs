using Unity.Profiling;

namespace Welrelor.Indoor.Game.Admin
{
    /// <summary>The renderer's counters for the last frame; -1 where the player doesn't record
    /// them (release builds).</summary>
    public static class RenderStats
    {
        static ProfilerRecorder drawCalls;
        static ProfilerRecorder triangles;

        public static long DrawCalls => Read(ref drawCalls, "Draw Calls Count");
        public static long Triangles => Read(ref triangles, "Triangles Count");

        static long Read(ref ProfilerRecorder recorder, string counter)
        {
            if (!recorder.Valid) recorder = ProfilerRecorder.StartNew(ProfilerCategory.Render, counter);
            return recorder.Valid ? recorder.LastValue : -1;
        }
    }
}
