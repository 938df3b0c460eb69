using UnityEngine;

namespace Welrelor.Indoor.Game.Admin
{
    /// <summary>
    /// Graphics profiles: a fixed level, or "auto", which steps down a level while the frame rate
    /// stays low and back up once it has stayed high for a while.
    /// </summary>
    public static class GraphicsQuality
    {
        /// <summary>The choices, "auto" first; anything else counts as "auto".</summary>
        public static readonly string[] Profiles = { "auto", "low", "medium", "high" };

        // The levels, cheapest first: shadows, how far they reach, and how far meshes keep detail.
        static readonly (string name, ShadowQuality shadows, float shadowM, float lodBias)[] Levels =
        {
            ("low", ShadowQuality.Disable, 0f, 0.6f),
            ("medium", ShadowQuality.HardOnly, 60f, 1f),
            ("high", ShadowQuality.All, 120f, 1.5f),
        };

        // Down after 3 s under 40 fps; up only after 20 s at 57 or more (vsync's 60 less the
        // smoothing's wobble), so a level that barely keeps up is not retried at once.
        const float DownFps = 40f;
        const float UpFps = 57f;
        const float DownAfterS = 3f;
        const float UpAfterS = 20f;

        static int autoLevel = Levels.Length - 1;
        static float lowSince = -1f;
        static float highSince = -1f;

        /// <summary>The level in force ("low", "medium" or "high"); null before any is set.</summary>
        public static string Quality { get; private set; }

        public static bool ShadowsOff => QualitySettings.shadows == ShadowQuality.Disable;

        public static string Label(string profile)
        {
            int level = LevelOf(profile);
            return level >= 0 ? Title(Levels[level].name) : "Auto · " + Levels[autoLevel].name;
        }

        /// <summary>Sets the profile's level; "auto" takes up the level it had reached.</summary>
        public static void Apply(string profile)
        {
            int level = LevelOf(profile);
            lowSince = highSince = -1f;
            Set(level >= 0 ? level : autoLevel);
        }

        /// <summary>Once a frame with the smoothed frame rate: only "auto" acts on it.</summary>
        public static void Tick(string profile, float fps)
        {
            if (LevelOf(profile) >= 0 || fps <= 0) return;
            if (Quality != Levels[autoLevel].name) Set(autoLevel);
            float now = Time.unscaledTime;
            if (fps < DownFps)
            {
                highSince = -1f;
                if (lowSince < 0) lowSince = now;
                else if (now - lowSince >= DownAfterS && autoLevel > 0) Step(-1);
            }
            else if (fps >= UpFps)
            {
                lowSince = -1f;
                if (highSince < 0) highSince = now;
                else if (now - highSince >= UpAfterS && autoLevel < Levels.Length - 1) Step(1);
            }
            else lowSince = highSince = -1f;
        }

        static void Step(int by)
        {
            autoLevel += by;
            lowSince = highSince = -1f;
            Set(autoLevel);
        }

        static void Set(int level)
        {
            var l = Levels[level];
            QualitySettings.shadows = l.shadows;
            QualitySettings.shadowDistance = l.shadowM;
            QualitySettings.lodBias = l.lodBias;
            Quality = l.name;
        }

        static int LevelOf(string profile) => System.Array.FindIndex(Levels, l => l.name == profile);

        static string Title(string name) => char.ToUpperInvariant(name[0]) + name.Substring(1);
    }
}
