using System.Collections.Generic;
using UnityEngine;

namespace Welrelor.Indoor.Game.Ride
{
    /// <summary>The power tile's averaging window in seconds, one of a few choices, kept in
    /// PlayerPrefs.</summary>
    public static class PowerAverage
    {
        const string Key = "welrelor.indoor.powerAverage";
        const int Default = 3;
        static readonly int[] options = { 1, 3, 5, 10, 30 };

        public static IEnumerable<int> Options => options;

        /// <summary>The nearest choice (the shorter on a tie).</summary>
        public static int Normalize(int seconds)
        {
            int best = options[0];
            foreach (int o in options)
                if (Mathf.Abs(o - seconds) < Mathf.Abs(best - seconds)) best = o;
            return best;
        }

        /// <summary>The choice after this one, wrapping from the longest to the shortest.</summary>
        public static int Next(int seconds)
        {
            int i = System.Array.IndexOf(options, Normalize(seconds));
            return options[(i + 1) % options.Length];
        }

        public static int Load() => Normalize(PlayerPrefs.GetInt(Key, Default));

        public static void Save(int seconds)
        {
            PlayerPrefs.SetInt(Key, Normalize(seconds));
            PlayerPrefs.Save();
        }
    }
}
