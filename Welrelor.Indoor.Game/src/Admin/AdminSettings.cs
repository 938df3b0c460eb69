namespace Welrelor.Indoor.Game.Admin
{
    /// <summary>
    /// The admin panel's testing knobs as plain fields: the panel writes them (into the nested
    /// settings structs too) and the ride reads them each frame.
    /// </summary>
    public sealed class AdminSettings
    {
        public bool Visible;
        public bool Freeze;
        public bool FreeCamera;
        public bool ShowFps;
        public bool ObjectLabels;
        public bool DriveItself;
        /// <summary>Driving itself, hold these watts (else hold SpeedKmh).</summary>
        public bool HoldWatts;
        public float Watts = 200f;
        public float SpeedKmh = 30f;
        // Light multipliers: 1 = 100 % of the mood's own.
        public float Sun = 1f;
        public float Sky = 1f;
        public float Exposure = 1f;
        public string Mood = WorldMood.Moods[0];
        public string Quality = GraphicsQuality.Profiles[0];
        /// <summary>The DeviceLab preset previewed, or null for none.</summary>
        public string Device;
        public bool ShowLine;
        public bool ShowScreen;
        public bool ShowHands;
        public Route.RoutePath.LineSettings Line = Route.RoutePath.LineSettings.Default;
        public Rider.RiderPose.HandSettings Hands = Rider.RiderPose.HandSettings.Default;
        public Rider.BikeComputer.ScreenSettings Screen = Rider.BikeComputer.ScreenSettings.Default;
    }
}
