using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Welrelor.Indoor.Game.Admin
{
    /// <summary>
    /// The world's time of day and weather: the sun's angle, strength and colour, the ambient
    /// light from sky, horizon and ground, and the air temperature the ride's physics uses.
    /// "cycle" runs through the day moods in turn.
    /// </summary>
    public static class WorldMood
    {
        struct Look
        {
            public string Id;
            public string Label;
            public float? TempC;
            public float Elevation;
            public float Azimuth;
            public float Sun;
            public Color SunColour;
            public Color Sky;
            public Color Horizon;
            public Color Ground;
        }

        // TempC null is the standard atmosphere: 15 °C at sea level, cooling with height.
        static readonly Look[] Looks =
        {
            new Look { Id = "day", Label = "Midday", TempC = null, Elevation = 55f, Azimuth = -30f, Sun = 1.2f,
                SunColour = new Color(1f, 0.96f, 0.9f), Sky = new Color(0.55f, 0.65f, 0.85f),
                Horizon = new Color(0.62f, 0.64f, 0.68f), Ground = new Color(0.34f, 0.32f, 0.28f) },
            new Look { Id = "morning", Label = "Morning", TempC = 10f, Elevation = 18f, Azimuth = 80f, Sun = 0.9f,
                SunColour = new Color(1f, 0.86f, 0.7f), Sky = new Color(0.5f, 0.6f, 0.8f),
                Horizon = new Color(0.66f, 0.6f, 0.56f), Ground = new Color(0.3f, 0.28f, 0.25f) },
            new Look { Id = "golden", Label = "Golden hour", TempC = 20f, Elevation = 8f, Azimuth = -100f, Sun = 0.85f,
                SunColour = new Color(1f, 0.7f, 0.45f), Sky = new Color(0.5f, 0.55f, 0.72f),
                Horizon = new Color(0.75f, 0.58f, 0.45f), Ground = new Color(0.32f, 0.26f, 0.2f) },
            new Look { Id = "overcast", Label = "Overcast", TempC = 12f, Elevation = 45f, Azimuth = -30f, Sun = 0.45f,
                SunColour = new Color(0.86f, 0.88f, 0.92f), Sky = new Color(0.7f, 0.72f, 0.76f),
                Horizon = new Color(0.66f, 0.68f, 0.7f), Ground = new Color(0.3f, 0.3f, 0.29f) },
            new Look { Id = "dusk", Label = "Dusk", TempC = 14f, Elevation = 3f, Azimuth = -110f, Sun = 0.3f,
                SunColour = new Color(0.95f, 0.45f, 0.35f), Sky = new Color(0.28f, 0.3f, 0.5f),
                Horizon = new Color(0.5f, 0.36f, 0.38f), Ground = new Color(0.16f, 0.14f, 0.14f) },
            new Look { Id = "night", Label = "Night", TempC = 7f, Elevation = 35f, Azimuth = 150f, Sun = 0.12f,
                SunColour = new Color(0.62f, 0.7f, 1f), Sky = new Color(0.1f, 0.12f, 0.22f),
                Horizon = new Color(0.12f, 0.13f, 0.2f), Ground = new Color(0.05f, 0.05f, 0.06f) },
        };

        // The day as "cycle" runs it: morning to night and round again, every 10 minutes.
        static readonly string[] CycleOrder = { "morning", "day", "golden", "dusk", "night" };
        const float CycleS = 600f;

        /// <summary>The moods, the default first.</summary>
        public static readonly string[] Moods = { "day", "morning", "golden", "overcast", "dusk", "night", "cycle" };

        public static string Label(string mood) => mood == "cycle" ? "Day cycle" : Find(mood).Label;

        /// <summary>The mood's air temperature, or null for the standard atmosphere.</summary>
        public static float? TemperatureC(string mood) => mood == "cycle" ? null : Find(mood).TempC;

        /// <summary>Lights the world in the admin's mood, with the admin's multipliers: Sun on
        /// the sun, Sky on the ambient, Exposure on both. sun may be null (no light in the scene).</summary>
        public static void Apply(AdminSettings admin, Light sun, float time)
        {
            var look = admin.Mood == "cycle" ? Cycle(time) : Find(admin.Mood);
            if (sun != null)
            {
                sun.transform.rotation = Quaternion.Euler(look.Elevation, look.Azimuth, 0f);
                sun.intensity = look.Sun * admin.Sun * admin.Exposure;
                sun.color = look.SunColour;
            }
            float ambient = admin.Sky * admin.Exposure;
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = Scale(look.Sky, ambient);
            RenderSettings.ambientEquatorColor = Scale(look.Horizon, ambient);
            RenderSettings.ambientGroundColor = Scale(look.Ground, ambient);
        }

        static Look Find(string mood)
        {
            int i = Array.FindIndex(Looks, l => l.Id == mood);
            return Looks[Math.Max(0, i)];
        }

        static Look Cycle(float time)
        {
            float at = Mathf.Repeat(time / CycleS, 1f) * CycleOrder.Length;
            int i = Mathf.FloorToInt(at) % CycleOrder.Length;
            Look a = Find(CycleOrder[i]), b = Find(CycleOrder[(i + 1) % CycleOrder.Length]);
            float t = at - Mathf.Floor(at);
            return new Look
            {
                Elevation = Mathf.Lerp(a.Elevation, b.Elevation, t),
                Azimuth = a.Azimuth + Mathf.DeltaAngle(a.Azimuth, b.Azimuth) * t,
                Sun = Mathf.Lerp(a.Sun, b.Sun, t),
                SunColour = Color.Lerp(a.SunColour, b.SunColour, t),
                Sky = Color.Lerp(a.Sky, b.Sky, t),
                Horizon = Color.Lerp(a.Horizon, b.Horizon, t),
                Ground = Color.Lerp(a.Ground, b.Ground, t),
            };
        }

        static Color Scale(Color c, float k) => new Color(c.r * k, c.g * k, c.b * k, c.a);
    }
}
