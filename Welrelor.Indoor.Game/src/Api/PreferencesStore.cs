using Welrelor.Indoor.Platform;
using UnityEngine;

namespace Welrelor.Indoor.Game.Api
{
    /// <summary>
    /// Keeps these values in the game's own settings store, so an install from
    /// before this existed signs nobody back out.
    /// </summary>
    public sealed class PreferencesStore : ISecureStore
    {
        private const string Prefix = "welrelor.";

        /// <summary>
        /// Every key is prefixed, so these entries stay apart from other settings. A key that is
        /// absent reads as null, not as an empty string.
        /// </summary>
        public string Get(string key) => PlayerPrefs.HasKey(Prefix + key) ? PlayerPrefs.GetString(Prefix + key) : null;

        public void Set(string key, string value)
        {
            PlayerPrefs.SetString(Prefix + key, value);
            // Saved straight away, so a crash right after signing in or out does not undo the
            // change.
            PlayerPrefs.Save();
        }

        public void Delete(string key)
        {
            PlayerPrefs.DeleteKey(Prefix + key);
            PlayerPrefs.Save();
        }
    }
}
