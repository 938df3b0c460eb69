using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEngine;

namespace Welrelor.Indoor.Game.Rider
{
    // Dresses an already-built rider in a RiderLook. Every tinted material is
    // cloned once per rider, and every part with the same material name shares
    // that one clone.
    public sealed class RiderAppearance : MonoBehaviour
    {
        static readonly int BaseColorFactor = Shader.PropertyToID("baseColorFactor");
        static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        static readonly int BaseColorTexture = Shader.PropertyToID("baseColorTexture");
        static readonly int BaseMap = Shader.PropertyToID("_BaseMap");
        static readonly int RoughnessFactor = Shader.PropertyToID("roughnessFactor");
        static readonly int MetallicFactor = Shader.PropertyToID("metallicFactor");
        static readonly int NormalScale = Shader.PropertyToID("normalTexture_scale");

        const string MaterialPrefix = "rider:";
        const string HairPrefix = "hair:";
        static readonly Regex HairName = new(@"^hair:([a-z]+)");

        /// <summary>
        /// Each entry pairs a clone with its look key and a screen factor that scales the linear
        /// colour before it is written.
        /// </summary>
        readonly List<(Material material, string key, float screen)> tinted = new();
        // Every material this component cloned, so they are destroyed with it.
        readonly List<Material> owned = new();
        /// <summary>
        /// One entry per hair node with its style; ShowHair keeps only the wanted style active.
        /// </summary>
        readonly List<(GameObject holder, string style)> hair = new();
        readonly List<Material> decals = new();
        /// <summary>
        /// Skinned parts that carry both build shape keys, with the index of each key.
        /// </summary>
        readonly List<(SkinnedMeshRenderer target, int slimIndex, int wideIndex)> shaped = new();
        // The rim stripe texture, which is runtime state rather than an asset.
        Texture2D rimPaint;
        public Material LensTemplate;
        // Indexing walks every renderer's materials, so a scene that applies a
        // look once per rider per frame should index once rather than per call.
        bool indexed;

        public RiderLook Look { get; private set; } = new();

        // Fetch hair models that are not indexed yet.
        public bool FetchHair = true;
        /// <summary>
        /// Styles with a fetch in flight, so a style is never requested twice at once.
        /// </summary>
        readonly HashSet<string> fetching = new();

        // Applies the look to every indexed part.
        public void Apply(RiderLook look)
        {
            // The stored look is always the normalized copy, never the caller's object.
            Look = RiderLook.Normalize(look);
            // Only the first Apply indexes; parts added later need Reindex or Fetch to be picked
            // up.
            if (!indexed) Index();
            // One rim texture, shared by every rim material.
            Texture2D rimTexture = null;
            foreach (var (material, key, screen) in tinted)
            {
                if (key == "bike_rim")
                {
                    if (rimTexture == null)
                    {
                        if (rimPaint != null)
                        {
                            // The previous stripe texture is destroyed before a new one replaces
                            // it, so repeated Apply calls don't pile up textures.
                            if (Application.isPlaying) Destroy(rimPaint);
                            else DestroyImmediate(rimPaint);
                        }
                        // Built once per Apply, on the first rim material met; the rest reuse it.
                        rimTexture = rimPaint = RimPaint.Texture(Look.BikeRim, Look.RimStripe, Look.RimStripeColor);
                    }
                    if (material.HasProperty(BaseColorTexture)) material.SetTexture(BaseColorTexture, rimTexture);
                    if (material.HasProperty(BaseMap)) material.SetTexture(BaseMap, rimTexture);
                    // The paint carries the whole rim, so the tint stays white.
                    if (material.HasProperty(BaseColorFactor)) material.SetColor(BaseColorFactor, Color.white);
                    if (material.HasProperty(BaseColor)) material.SetColor(BaseColor, Color.white);
                    continue;
                }
                // With no hair style, the hair colour follows the skin.
                string hex = key == "hair_color" && Look.HairStyle == "none" ? Look.Skin : Look.ColorFor(key);
                // Keys with no stored colour or an unparsable hex leave the material as it was.
                if (hex == null || !ColorUtility.TryParseHtmlString(hex, out Color color)) continue;
                // The screen scales in linear space, so a screen of 0.5 on mid grey (gamma 0.5,
                // linear about 0.214) gives linear about 0.107, near 0.36 in gamma.
                if (screen != 1f) color = (color.linear * screen).gamma;
                // Only the lens takes its alpha from the look; every other tint is forced opaque.
                color.a = key == "glasses" ? Look.GlassesOpacity : 1f;
                if (material.HasProperty(BaseColorFactor)) material.SetColor(BaseColorFactor, color);
                if (material.HasProperty(BaseColor)) material.SetColor(BaseColor, color);
                // Fabric shorts: rough and not metallic.
                if (key == "shorts")
                {
                    if (material.HasProperty(RoughnessFactor)) material.SetFloat(RoughnessFactor, 0.93f);
                    if (material.HasProperty(MetallicFactor)) material.SetFloat(MetallicFactor, 0f);
                    if (material.HasProperty(NormalScale)) material.SetFloat(NormalScale, 1.1f);
                }
            }
            ShowHair();
            // The decal ink turns dark on a light frame and light on a dark one.
            if (decals.Count > 0)
            {
                // A frame colour that does not parse counts as dark, so it gets the light ink.
                string logo = DecalInkIsDark(Look.Bike) ? "BikeDecalDark" : "BikeDecalLight";
                var texture = Resources.Load<Texture2D>(logo);
                foreach (var material in decals)
                {
                    if (material.HasProperty(BaseColorTexture)) material.SetTexture(BaseColorTexture, texture);
                    if (material.HasProperty(BaseMap)) material.SetTexture(BaseMap, texture);
                }
            }
            // Shape weights come from the normalized build, which is already held to 0.8 to 1.35.
            var (slim, wide) = BuildWeights(Look.Build);
            foreach (var (target, slimIndex, wideIndex) in shaped)
            {
                target.SetBlendShapeWeight(slimIndex, slim);
                target.SetBlendShapeWeight(wideIndex, wide);
            }
        }

        // Linear luminance of the frame above which the decal ink turns dark.
        public const float DecalInkFlipLuma = 0.32f;

        // True when the frame colour is light enough for the dark ink.
        public static bool DecalInkIsDark(string frameHex)
            => ColorUtility.TryParseHtmlString(frameHex, out Color color)
               && 0.2126f * color.linear.r + 0.7152f * color.linear.g
                   + 0.0722f * color.linear.b > DecalInkFlipLuma;

        // Maps the build onto the "build_slim" and "build_wide" shape keys: the
        // exported build shows neither, and each end of the range drives one
        // key to 100.
        public static (float slim, float wide) BuildWeights(float build)
        {
            build = Mathf.Clamp(build, SlimBuild, WideBuild);
            // Below 1.1 only slim is driven: a build of 0.95 gives (1.1 - 0.95) / 0.3 * 100 = 50
            // slim, 0 wide.
            if (build < ExportedBuild) return ((ExportedBuild - build) / (ExportedBuild - SlimBuild) * 100f, 0f);
            // At or above 1.1 only wide is driven: 1.35 gives 100 wide, and 1.1 gives 0 for both.
            return (0f, (build - ExportedBuild) / (WideBuild - ExportedBuild) * 100f);
        }

        // The style a "hair:<style>" node stands for, or null.
        public static string HairStyleOf(string nodeName)
        {
            // The pattern is anchored only at the start, so "hair:short.001" still yields "short",
            // while names with uppercase letters or digits right after the prefix do not match.
            var match = HairName.Match(nodeName);
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// Drops every index and rebuilds it, then reapplies the current look; clones made earlier
        /// stay in owned and are reused, not cloned again.
        /// </summary>
        public void Reindex()
        {
            tinted.Clear();
            decals.Clear();
            shaped.Clear();
            hair.Clear();
            Index();
            if (Look != null) Apply(Look);
        }

        void Index()
        {
            // Set first, so a nested Apply from Index's callers cannot index twice.
            indexed = true;
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
                Index(renderer);
        }

        void Index(Renderer renderer)
        {
            string name = renderer.gameObject.name;
            if (renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh != null)
            {
                int slim = skinned.sharedMesh.GetBlendShapeIndex("build_slim");
                int wide = skinned.sharedMesh.GetBlendShapeIndex("build_wide");
                // A mesh with only one of the two keys is left unshaped.
                if (slim >= 0 && wide >= 0) shaped.Add((skinned, slim, wide));
            }
            // Hair nodes are named after their style, so ShowHair can switch
            // between them.
            string style = HairStyleOf(name);
            if (style != null) hair.Add((renderer.gameObject, style));
            var materials = renderer.sharedMaterials;
            bool replaced = false;
            for (int i = 0; i < materials.Length; i++)
            {
                // A null slot gets the empty key and falls through to the prefix check, which
                // skips it.
                string key = materials[i] != null ? materials[i].name : "";
                // The decal is cloned per rider because the ink flip rewrites
                // its texture.
                if (key == "bike:decal")
                {
                    // A decal cloned by an earlier index is reused, and was lifted then.
                    if (owned.Contains(materials[i]))
                    {
                        decals.Add(materials[i]);
                        continue;
                    }
                    materials[i] = new Material(materials[i]) { name = key };
                    owned.Add(materials[i]);
                    decals.Add(materials[i]);
                    replaced = true;
                    LiftDecal(renderer.transform);
                    continue;
                }
                // The tyre and the shared dark parts are never tinted; they only
                // get the bike surface.
                if (key == "bike:tyre" || key == "bike:dark")
                {
                    BikeSurfaces.Apply(materials[i], key);
                    continue;
                }
                // The cockpit is cloned once per rider and given the cockpit surface.
                if (key.StartsWith("Canyon"))
                {
                    // A cockpit material already cloned here is left alone, so reindexing does not
                    // clone the clone.
                    if (owned.Contains(materials[i])) continue;
                    materials[i] = new Material(materials[i]) { name = "Canyon:cockpit" };
                    BikeSurfaces.Apply(materials[i], "bike:cockpit");
                    owned.Add(materials[i]);
                    replaced = true;
                    continue;
                }
                // Glasses are renamed into the tinted scheme; the lens may come
                // from a translucent template.
                if (key == "glasses:lens" || key == "glasses:frame")
                {
                    string tint = key == "glasses:lens" ? "glasses" : "glasses_frame";
                    // The lens clones the template when one is set; otherwise the model's own
                    // lens.
                    var source = key == "glasses:lens" && LensTemplate != null ? LensTemplate : materials[i];
                    materials[i] = new Material(source) { name = MaterialPrefix + tint };
                    // Set on the clone, so the template itself stays untouched.
                    if (materials[i].HasProperty(MetallicFactor))
                        materials[i].SetFloat(MetallicFactor, key == "glasses:lens" ? 0.8f : 0.35f);
                    if (materials[i].HasProperty(RoughnessFactor))
                        materials[i].SetFloat(RoughnessFactor, key == "glasses:lens" ? 0.06f : 0.28f);
                    owned.Add(materials[i]);
                    tinted.Add((materials[i], tint, 1f));
                    replaced = true;
                    continue;
                }
                if (!key.StartsWith(MaterialPrefix)) continue;
                // A key such as "rider:jersey:0.6" splits into the tint key "jersey" and a screen
                // of 0.6.
                var parts = key.Substring(MaterialPrefix.Length).Split(':');
                // Missing or unparsable screen percentages mean unscreened.
                float screen = parts.Length > 1 && float.TryParse(parts[1], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float parsed) ? parsed : 1f;
                // Already cloned (two slots can share a material): just another
                // part wearing the same material.
                if (owned.Contains(materials[i]))
                {
                    tinted.Add((materials[i], parts[0], screen));
                    continue;
                }
                materials[i] = new Material(materials[i]) { name = key };
                BikeSurfaces.Apply(materials[i], key);
                owned.Add(materials[i]);
                tinted.Add((materials[i], parts[0], screen));
                replaced = true;
            }
            // Writing back is needed because sharedMaterials returns a copy of the array.
            if (replaced) renderer.sharedMaterials = materials;
        }

        // Pushes the decal off the frame along its local y, away from the
        // parent's origin, by DecalLiftM in world units. A decal centred on
        // the origin or without a parent stays put.
        static void LiftDecal(Transform decal)
        {
            var local = decal.localPosition;
            if (Mathf.Abs(local.y) < 1e-5f || decal.parent == null) return;
            // The world lift is divided by the parent's y scale; a parent scaled to 0.01 turns 1.2
            // mm into 0.12 local units, and the floor of 1e-4 avoids dividing by zero.
            float localLift = DecalLiftM / Mathf.Max(1e-4f, decal.parent.lossyScale.y);
            local.y += Mathf.Sign(local.y) * localLift;
            decal.localPosition = local;
        }

        const float DecalLiftM = 0.0012f;

        void ShowHair()
        {
            string wanted = Look.HairStyle;
            foreach (var (holder, style) in hair)
                holder.SetActive(style == wanted);
            // A missing style is fetched once; while it loads, further calls
            // do nothing.
            if (!FetchHair || wanted == "none" || hair.Any(h => h.style == wanted) || !fetching.Add(wanted)) return;
            // Fire and forget; Fetch logs its own failure.
            _ = Fetch(wanted);
        }

        async Task Fetch(string style)
        {
            List<SkinnedMeshRenderer> fetched = null;
            try { fetched = await RiderHair.Attach(gameObject, style); }
            catch (Exception e) { Debug.LogWarning("[rider] hair \"" + style + "\" failed: " + e.Message); }
            // Cleared before the destroyed check, and after a failed fetch too, so the style can
            // be asked for again.
            fetching.Remove(style);
            // Unity's overloaded equality makes this true once the component has been destroyed
            // during the await.
            if (this == null || fetched == null) return;
            foreach (var renderer in fetched) Index(renderer);
            // Reapplies so the new hair is shown and tinted.
            Apply(Look);
        }

        /// <summary>
        /// True once a node for the style has been indexed, either from the model or from a fetch.
        /// </summary>
        public bool HairReady(string style) => hair.Any(h => h.style == style);

        void OnDestroy()
        {
            foreach (var material in owned)
                if (Application.isPlaying) Destroy(material); else DestroyImmediate(material);
            // The stripe texture is not in owned, so it is destroyed separately.
            if (rimPaint == null) return;
            if (Application.isPlaying) Destroy(rimPaint); else DestroyImmediate(rimPaint);
        }

        // The build the model was exported at, and the range of the shape keys.
        public const float ExportedBuild = 1.1f;
        /// <summary>
        /// These bounds match the clamp in RiderLook.Normalize; changing one without the other
        /// shifts the shape mapping.
        /// </summary>
        public const float SlimBuild = 0.8f;
        public const float WideBuild = 1.35f;
    }
}
