namespace Welrelor.Indoor.Game.Ride
{
    /// <summary>
    /// The admin's visual-QA fly-throughs: fixed scenarios, each a list of labelled stops along
    /// the course ridden, to look at the same places after every change.
    /// </summary>
    public static class VisualQa
    {
        public sealed class Scenario
        {
            public string Label;
            public (string Label, float DistanceM)[] Frames;
        }

        /// <summary>A scenario asked for before a scene reload, for the new scene to start.</summary>
        public static Scenario Pending { get; set; }

        /// <summary>The scenario running, or null.</summary>
        public static Scenario Active { get; set; }

        public static readonly Scenario[] Scenarios =
        {
            new Scenario
            {
                // The first minutes of a ride, where every ride's first impression is made.
                Label = "Start",
                Frames = new[] { ("start", 0f), ("warm-up", 500f), ("first km", 1000f), ("early", 2500f) },
            },
            new Scenario
            {
                // Well into the course, where scenery has been streamed in and out (a jump past the
                // end of an open course stops just short of it).
                Label = "Long ride",
                Frames = new[] { ("streamed", 5000f), ("deep", 10000f), ("deeper", 20000f), ("far", 40000f) },
            },
        };
    }
}
