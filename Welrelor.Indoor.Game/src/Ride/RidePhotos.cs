using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using Welrelor.Indoor.Platform;

namespace Welrelor.Indoor.Game.Ride
{
    // Ride snapshots for Strava. Each frame is rendered at most 1600x900 and encoded as a JPEG, stepping the
    // quality and then the size down until it fits MaxBytes; a frame that won't fit is dropped. Three are
    // taken per ride at scheduled moments and kept until the rider removes, reorders or saves them.
    public sealed class RidePhotos
    {
        /// The largest encoded photo kept, in bytes.
        public const int MaxBytes = 204800;

        /// Three shots, every ride. Random spacing INSIDE each band (per ride — the rider shouldn't be
        /// able to predict where they'll be) so they read as candid rather than three photos at timer
        /// marks. Values are (earliest, latest) in ride seconds.
        public static readonly (int min, int max)[] Windows =
        {
            (10, 10),      // straight away
            (300, 1800),   // 5–30 min
            (1860, 5400),  // 31–90 min
        };

        public sealed class Photo
        {
            public byte[] Jpeg;
            public Texture2D Thumb;
            public int AtS;     // when in the ride
        }

        readonly int[] schedule;
        int slot;                       // next window to fire

        public readonly List<Photo> All = new();
        /// A photo landed — the bottom-left stack adds its tile.
        public event Action<Photo> Taken;

        public RidePhotos(System.Random rnd = null)
        {
            // A caller can pass a seeded Random so the shot times can be reproduced in tests.
            rnd ??= new System.Random();
            schedule = new int[Windows.Length];
            for (var i = 0; i < Windows.Length; i++)
                schedule[i] = Windows[i].min + rnd.Next(Windows[i].max - Windows[i].min + 1);
        }

        public int ScheduledAt(int i) => schedule[i];
        /// <summary>
        /// Windows are taken in order and each is used once; after the third, Due is always false.
        /// </summary>
        public bool Due(int rodeSeconds) => slot < schedule.Length && rodeSeconds >= schedule[slot];

        /// Grab the frame the camera is seeing. Renders the camera into its own target sized DOWN to at
        /// most 1600x900 for the encode, uses up the next scheduled window, and keeps the photo only if it
        /// encodes under MaxBytes.
        public IEnumerator Capture(Camera cam, int atS)
        {
            if (slot >= schedule.Length || cam == null) yield break;
            // The slot is used up before the frame is taken, so a frame that fails to encode still
            // uses its window and no other shot is taken in its place.
            slot++;
            // Rendering waits for the end of the frame so the camera shows the finished scene for
            // this frame.
            yield return new WaitForEndOfFrame();
            // The scale factor never exceeds 1: a 1920x1080 screen gives min(1, 0.833, 0.833), so
            // 1600x900, while a smaller screen stays at its own size.
            var scale = Mathf.Min(1f, 1600f / Screen.width, 900f / Screen.height);
            var w = Mathf.Max(1, Mathf.RoundToInt(Screen.width * scale));
            var h = Mathf.Max(1, Mathf.RoundToInt(Screen.height * scale));
            var rt = RenderTexture.GetTemporary(w, h, 24, RenderTextureFormat.ARGB32);
            var prevTarget = cam.targetTexture;
            Texture2D tex = null;
            try
            {
                cam.targetTexture = rt;
                cam.Render();
                var prevActive = RenderTexture.active;
                RenderTexture.active = rt;
                tex = new Texture2D(w, h, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
                tex.Apply();
                // The previous active render target is restored before encoding, because
                // ReadPixels reads from whatever texture is active.
                RenderTexture.active = prevActive;
                var jpeg = Encode(tex);
                if (jpeg != null)
                {
                    var photo = new Photo { Jpeg = jpeg, Thumb = tex, AtS = atS };
                    All.Add(photo);
                    // Setting tex to null stops the finally block from destroying a texture the
                    // kept photo still uses as its thumbnail.
                    tex = null;             // the photo owns it now
                    Taken?.Invoke(photo);
                }
            }
            finally
            {
                // The camera's own target is restored even if a step throws, so the live view does
                // not stay drawn into a released temporary texture.
                cam.targetTexture = prevTarget;
                RenderTexture.ReleaseTemporary(rt);
                if (tex != null) UnityEngine.Object.Destroy(tex);
            }
        }

        /// Step the JPEG quality down, then the size (70% per round, never under 640 wide), until the
        /// bytes fit MaxBytes. null = it never fit.
        static byte[] Encode(Texture2D tex)
        {
            var current = tex;
            for (var round = 0; round < 3; round++)
            {
                foreach (var quality in new[] { 82, 70, 60, 50, 40 })
                {
                    var jpg = current.EncodeToJPG(quality);
                    // The first quality that fits wins; every encode tries 82 down to 40 before
                    // the image is made smaller.
                    if (jpg.Length <= MaxBytes)
                    {
                        // Only the scaled copies made here are destroyed; the caller's texture is
                        // never freed, because the caller keeps it as the thumbnail.
                        if (current != tex) UnityEngine.Object.Destroy(current);
                        return jpg;
                    }
                }
                var w = Mathf.RoundToInt(current.width * 0.7f);
                var h = Mathf.RoundToInt(current.height * 0.7f);
                // Shrinking stops once the width would drop below 640: a 1600-wide frame goes to
                // 1120 and then 784, and the next 549 stops the loop.
                if (w < 640) break;
                var smaller = Scaled(current, w, h);
                if (current != tex) UnityEngine.Object.Destroy(current);
                current = smaller;
            }
            if (current != tex) UnityEngine.Object.Destroy(current);
            return null;
        }

        static Texture2D Scaled(Texture2D src, int w, int h)
        {
            var rt = RenderTexture.GetTemporary(w, h);
            Graphics.Blit(src, rt);
            var prevActive = RenderTexture.active;
            RenderTexture.active = rt;
            var scaled = new Texture2D(w, h, TextureFormat.RGB24, false);
            scaled.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
            scaled.Apply();
            RenderTexture.active = prevActive;
            RenderTexture.ReleaseTemporary(rt);
            return scaled;
        }

        /// A photo that is looked at in the interface: removed (the queue repacks) or moved one place.
        public void Remove(int i)
        {
            if (i < 0 || i >= All.Count) return;
            // The thumbnail texture is destroyed here because each photo owns its texture.
            if (All[i].Thumb != null) UnityEngine.Object.Destroy(All[i].Thumb);
            All.RemoveAt(i);
        }

        public void Move(int i, int dir)
        {
            var j = i + dir;
            if (i < 0 || j < 0 || i >= All.Count || j >= All.Count) return;
            (All[i], All[j]) = (All[j], All[i]);
        }

        /// Everything waiting goes out under its own derivative of the ride name, so the photos don't
        /// share one name. A single photo keeps the bare "-strava" name.
        public string SaveAll(string rideName)
        {
            // Runs of non-alphanumeric characters become one dash, and dashes at the ends are
            // trimmed: "Alpe d'Huez!" becomes "alpe-d-huez".
            var tag = Regex.Replace(rideName ?? "", "[^a-zA-Z0-9]+", "-").Trim('-').ToLowerInvariant();
            if (tag.Length == 0) tag = "welrelor-indoor-ride";
            string saved = null;
            for (var i = 0; i < All.Count; i++)
                saved = Save(All.Count > 1 ? $"{tag}-strava-{i + 1}.jpg" : $"{tag}-strava.jpg", All[i].Jpeg) ?? saved;
            return saved;
        }

        /// Whether the device takes the photo to somewhere of its own: without the platform layer's save
        /// handoff, only a desktop build (not mobile, not the browser) can write it.
        public static bool CanSave =>
            PlatformServices.SaveFile != null ||
            (!Application.isMobilePlatform && Application.platform != RuntimePlatform.WebGLPlayer);

        /// Save to the device: the platform layer's handoff first (mobile sharesheet, web A-tag download),
        /// then the user's Downloads folder on a platform with one, and nothing where there is neither — a
        /// phone build using its (invisible) sandbox as though it were a gallery would be the worst outcome.
        static string Save(string name, byte[] bytes)
        {
            // When the platform handoff exists, it is the only route tried, and its result is
            // returned unchanged.
            if (PlatformServices.SaveFile != null) return PlatformServices.SaveFile(name, bytes);
            if (!CanSave) return null;
            try
            {
                var dir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                System.IO.Directory.CreateDirectory(dir);
                var path = System.IO.Path.Combine(dir, name);
                System.IO.File.WriteAllBytes(path, bytes);
                return path;
            }
            catch (Exception e) { Debug.LogWarning($"[photos] couldn't save {name}: {e.Message}"); return null; }
        }

        public void Clear()
        {
            foreach (var p in All) if (p.Thumb != null) UnityEngine.Object.Destroy(p.Thumb);
            All.Clear();
        }
    }
}
