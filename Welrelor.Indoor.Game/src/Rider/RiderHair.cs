using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GLTFast;
using GLTFast.Loading;
using UnityEngine;

namespace Welrelor.Indoor.Game.Rider
{
    // Hair models fetched per style from the streaming assets, each a glb
    // skinned to copies of the rider's bones. Loads are cached per style.
    public static class RiderHair
    {
        public static string UrlFor(string style)
            => Application.streamingAssetsPath + "/Riders/hair_" + style + ".glb";

        static readonly Dictionary<string, Task<GltfImport>> loads = new();

        static Task<GltfImport> Load(string style)
        {
            // Concurrent callers for the same style await the same task.
            if (loads.TryGetValue(style, out var task)) return task;
            // One load per style, shared by every caller. A failed load is
            // dropped from the cache so the style retries rather than sticking.
            return loads[style] = LoadNow(style);
        }

        static async Task<GltfImport> LoadNow(string style)
        {
            // Outside play mode the import runs without spreading its work across frames.
            var import = new GltfImport(null, Application.isPlaying ? null : new UninterruptedDeferAgent());
            if (await import.Load(UrlFor(style))) return import;
            // Builds without this style simply show no model for it.
            Debug.LogWarning("[rider] hair \"" + style + "\" did not load from " + UrlFor(style));
            import.Dispose();
            // Only failed loads leave the cache; a loaded style's import is kept for the life of
            // the process.
            loads.Remove(style);
            return null;
        }

        // Instantiates the style's hair, rebinds its bones to the rider's by
        // name and moves each skinned part, renamed "hair:<style>", under the
        // rider's node of the same name as its parent in the glb. Returns the
        // added renderers so the caller can index them, or null.
        public static async Task<List<SkinnedMeshRenderer>> Attach(GameObject rider, string style)
        {
            var import = await Load(style);
            // The rider may have been destroyed while the load ran.
            if (import == null || rider == null) return null;
            // Instantiated under a temporary holder; the parts are moved out
            // one by one.
            var holder = new GameObject("hair-" + style + "-load");
            try
            {
                // Checked again, since instantiating is awaited too.
                if (!await import.InstantiateMainSceneAsync(holder.transform) || rider == null) return null;

                // The glb carries its own copies of the rider's bones, which the
                // rider's animation does not move, so bones are matched by name;
                // a bone the rider doesn't have keeps its local values and moves out
                // of the holder, under the rider's node named like its parent.
                var bones = new Dictionary<string, Transform>();
                foreach (var transform in rider.GetComponentsInChildren<Transform>(true))
                    bones.TryAdd(transform.name, transform);
                var added = new List<SkinnedMeshRenderer>();
                foreach (var skinned in holder.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    skinned.bones = skinned.bones
                        .Select(b => b != null && bones.TryGetValue(b.name, out var real) ? real : b).ToArray();
                    foreach (var bone in holder.GetComponentsInChildren<Transform>(true))
                        if (bone.root == holder.transform && System.Array.IndexOf(skinned.bones, bone) >= 0)
                            bone.SetParent(bones.TryGetValue(bone.parent.name, out var under) ? under : rider.transform, false);
                    if (skinned.rootBone != null && bones.TryGetValue(skinned.rootBone.name, out var root))
                        skinned.rootBone = root;
                    // The rider's node named like the part's parent, else the
                    // rider root.
                    Transform parent = skinned.transform.parent != null && bones.TryGetValue(skinned.transform.parent.name, out var own)
                        ? own : rider.transform;
                    // Local values are kept as they came from the glb, not the world pose.
                    skinned.transform.SetParent(parent, false);
                    // The name follows the "hair:<style>" form that RiderAppearance.HairStyleOf
                    // parses.
                    skinned.gameObject.name = "hair:" + style;
                    added.Add(skinned);
                }
                // The list is empty when the glb has no skinned parts.
                return added;
            }
            finally
            {
                // The parts have moved out by then; the load itself is cached.
                if (Application.isPlaying) Object.Destroy(holder); else Object.DestroyImmediate(holder);
            }
        }
    }
}
