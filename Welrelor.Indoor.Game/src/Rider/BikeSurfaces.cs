using System.Collections.Generic;
using UnityEngine;

namespace Welrelor.Indoor.Game.Rider
{
    /// <summary>
    ///     Surface detail for the Canyon's glTF materials, generated in code: carbon weave on the
    ///     frame, fork and cockpit, a diamond tread on the tyre, fine grain on the bottle and the
    ///     drivetrain metals, and a ribbed spiral wrap on the bar tape.
    ///</summary>
    public static class BikeSurfaces
    {
        private const string NormalMapKeyword = "_NORMALMAP";
        private const int TapeRidges = 16;

        private static Texture2D carbon;
        private static Texture2D rubber;
        private static Texture2D tape;
        private static Texture2D tapeShade;
        private static Texture2D grain;

        private static readonly int NormalTexture = Shader.PropertyToID("normalTexture");
        private static readonly int NormalScale = Shader.PropertyToID("normalTexture_scale");
        private static readonly int Roughness = Shader.PropertyToID("roughnessFactor");
        private static readonly int Metallic = Shader.PropertyToID("metallicFactor");

        private static readonly Dictionary<Material, Material> hoods =
            new Dictionary<Material, Material>();

        private static readonly Color CockpitGrey = new Color(0.47f, 0.48f, 0.5f);


        private static readonly Dictionary<(Material, Metal), Material> metals =
            new Dictionary<(Material, Metal), Material>();

        private static readonly int BaseColorFactorId = Shader.PropertyToID("baseColorFactor");
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int BaseColorTextureId = Shader.PropertyToID("baseColorTexture");

        /// <summary>The rider's bar tape: a separate copy of the Canyon material carrying the
        /// tape's own wrap, so taping the bar does not change every part sharing that material.</summary>
        public static Material BarTape(Material canyon)
        {
            // A new copy is made on every call with no caching, so each call gives a separate
            // material.
            Material material = new Material(canyon) { name = "rider:bar_tape" };
            Apply(material, "rider:bar_tape");
            return material;
        }

        /// <summary>
        ///     The shifter hoods on their own dark copy of the Canyon material, one per source
        ///     material and reused on later calls. Null when there is no Canyon material.
        /// </summary>
        public static Material Hoods(Material canyon)
        {
            if (canyon == null)
            {

                return null;
            }

            // A cached copy that Unity has destroyed compares equal to null, so in that case a new
            // one is built and replaces the cache entry.
            if (hoods.TryGetValue(canyon, out Material existing) && existing != null)
            {

                return existing;
            }

            // Every colour setting below is guarded by HasProperty, because the copied shader may
            // expose the glTF names, the URP _BaseColor, both, or neither.
            Material hood = new Material(canyon) { name = "bike:hood" };
            Color tint = new Color(0.09f, 0.09f, 0.1f);
            if (hood.HasProperty(BaseColorFactorId))
            {
                hood.SetColor(BaseColorFactorId, tint);
            }

            if (hood.HasProperty(BaseColorId))
            {
                hood.SetColor(BaseColorId, tint);
            }

            if (hood.HasProperty(BaseColorTextureId))
            {
                // The white texture stops the Canyon artwork from showing through, so the tint
                // alone sets the colour.
                hood.SetTexture(BaseColorTextureId, Texture2D.whiteTexture);
            }

            if (hood.HasProperty(Roughness))
            {
                hood.SetFloat(Roughness, 0.82f); // grippy plastic
            }

            if (hood.HasProperty(Metallic))
            {
                hood.SetFloat(Metallic, 0f);
            }

            hoods[canyon] = hood;
            return hood;
        }


        /// <summary>The water bottle, on its own copy of the Canyon material. Null when there is
        /// no Canyon material.</summary>
        public static Material Bottle(Material canyon)
        {
            if (canyon == null)
            {
                return null; // the fallback bike has no Canyon artwork to copy
            }

            Material bottle = new Material(canyon) { name = "rider:bottle" };
            Apply(bottle, "rider:bottle");
            return bottle;
        }

        /// <summary>The bottle cage, on its own copy of the Canyon material. Null on the fallback bike.</summary>
        public static Material Cage(Material canyon)
        {
            if (canyon == null)
            {
                return null;
            }

            Material cage = new Material(canyon) { name = "rider:cage" };
            Apply(cage, "rider:cage");
            return cage;
        }

        /// <summary>The wrap's spiral: sixteen ridges across the texture, each a sine bump over the
        /// first 18% of its period.</summary>
        private static float TapeRidge(int x, int y, int size)
        {
            float period = size / (float)TapeRidges;
            // Adding period before the second modulo keeps the phase in [0, 1) even if the sum
            // were negative. Each row shifts the ridge by y/16 pixels, which slants the ridges
            // into a spiral. With size 512 the period is 32 pixels, so a ridge covers about 5.8
            // pixels of each 32.
            float phase = (((x + y / (float)TapeRidges) % period) + period) % period / period;
            return phase < 0.18f ? Mathf.Sin(phase / 0.18f * Mathf.PI) : 0f;
        }

        /// <summary>The bar tape's normal map: the spiral ridges with a little noise, at 512 pixels.</summary>
        private static Texture2D Tape()
        {
            int size = 512;
            float[] heights = new float[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    heights[y * size + x] = (TapeRidge(x, y, size) * 0.9f) + (Hash(x, y) * 0.12f);
                }
            }
            return ToNormal("bike-tape", heights, size, size, 2f);
        }

        /// <summary>The bar tape's base colour: darker along the ridges, with a little noise.</summary>
        private static Texture2D TapeShade()
        {
            int size = 512;
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    byte shade = (byte)Mathf.RoundToInt(
                        255f * (1f - (0.2f * TapeRidge(x, y, size)) - (0.05f * Hash(x, y))));
                    pixels[y * size + x] = new Color32(shade, shade, shade, 255);
                }
            }

            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true, false)
            {
                name = "bike-tape-shade",
                wrapMode = TextureWrapMode.Repeat
            };
            tex.anisoLevel = 8;
            tex.SetPixels32(pixels);
            tex.Apply(true, true);
            return tex;
        }

        /// <summary>Gives a material the surface detail its label calls for. Returns false for a
        /// null material or a label this does not know.</summary>
        public static bool Apply(Material material, string label)
        {
            if (material == null)
            {

                return false;
            }

            switch (label)
            {
                case "rider:bike":
                case "rider:bike_fork":
                case "bike:dark":
                    // Each texture is built lazily on first use and then shared by every material
                    // given that label.
                    Set(material, carbon ?? (carbon = Carbon()), 0.38f, 0.52f);
                    return true;
                case "bike:tyre":
                    Set(material, rubber ?? (rubber = Rubber()), 1.0f, 0.86f);
                    return true;
                case "rider:bottle":
                    // The white texture removes the Canyon artwork from the bottle, so only the
                    // grain and the material colour remain.
                    if (material.HasProperty(BaseColorTextureId))
                    {
                        material.SetTexture(BaseColorTextureId, Texture2D.whiteTexture);
                    }

                    Set(material, grain ?? (grain = Grain()), 0.35f, 0.8f);
                    return true;
                case "rider:cage":
                    if (material.HasProperty(BaseColorTextureId))
                    {
                        material.SetTexture(BaseColorTextureId, Texture2D.whiteTexture);
                    }

                    if (material.HasProperty(Roughness))
                    {
                        material.SetFloat(Roughness, 0.7f);
                    }

                    if (material.HasProperty(Metallic))
                    {
                        material.SetFloat(Metallic, 0f);
                    }
                    return true;
                case "bike:cockpit":
                    // The cockpit reuses the carbon weave at a lower normal strength, with a flat
                    // grey colour in place of the artwork.
                    Set(
                        material,
                        carbon ?? (carbon = Carbon()),
                        0.2f,
                        0.72f);
                    if (material.HasProperty(BaseColorTextureId))
                    {
                        material.SetTexture(BaseColorTextureId, Texture2D.whiteTexture);
                    }

                    if (material.HasProperty(BaseColorFactorId))
                    {
                        material.SetColor(BaseColorFactorId, CockpitGrey);
                    }

                    if (material.HasProperty(BaseColorId))
                    {
                        material.SetColor(BaseColorId, CockpitGrey);
                    }
                    return true;
                case "rider:bar_tape":
                    // The tape pairs its ridge normal map with the matching ridge shading as its
                    // base colour. Both textures come from TapeRidge, so the dark bands line up
                    // with the bumps.
                    Set(material, tape ?? (tape = Tape()), 1f, 0.92f);

                    if (material.HasProperty(BaseColorTextureId))
                    {
                        material.SetTexture(BaseColorTextureId,
                            tapeShade ?? (tapeShade = TapeShade()));
                    }
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>A drivetrain metal on its own copy of the Canyon material, one per source
        /// material and kind and reused on later calls: dark graphite or bright steel, with the
        /// metal grain as its normal map. Null when there is no Canyon material.</summary>
        public static Material Drivetrain(Material canyon, Metal kind)
        {
            if (canyon == null)
            {
                return null;
            }

            // The cache key is the source material together with the metal kind, so graphite and
            // steel copies of one Canyon material stay separate.
            if (metals.TryGetValue((canyon, kind), out Material existing) && existing != null)
            {
                return existing;
            }

            bool graphite = kind == Metal.Graphite;
            Material metal = new Material(canyon) { name = graphite ? "bike:drive" : "bike:steel" };
            Color tint = graphite ? new Color(0.2f, 0.215f, 0.25f) : new Color(0.74f, 0.76f, 0.8f);
            if (metal.HasProperty(BaseColorFactorId))
            {
                metal.SetColor(BaseColorFactorId, tint);
            }

            if (metal.HasProperty(BaseColorId))
            {
                metal.SetColor(BaseColorId, tint);
            }

            if (metal.HasProperty(BaseColorTextureId))
            {
                metal.SetTexture(BaseColorTextureId, Texture2D.whiteTexture);
            }

            if (metal.HasProperty(Metallic))
            {
                metal.SetFloat(Metallic, graphite ? 0.7f : 0.8f);
            }

            if (metal.HasProperty(Roughness))
            {
                metal.SetFloat(Roughness, graphite ? 0.38f : 0.28f);
            }

            if (metal.HasProperty(NormalTexture))
            {
                metal.SetTexture(NormalTexture, grain ?? (grain = Grain()));
                if (metal.HasProperty(NormalScale))
                {
                    metal.SetFloat(NormalScale, graphite ? 0.16f : 0.12f);
                }

                metal.EnableKeyword(NormalMapKeyword);
            }

            metals[(canyon, kind)] = metal;
            return metal;
        }

        /// <summary>The drivetrain metal kinds.</summary>
        public enum Metal
        {
            Graphite,
            Steel
        }

        /// <summary>The carbon weave as a heightfield: each tow-sized cell is a rounded ridge, its
        /// direction alternating in a twill pattern, with a little noise.</summary>
        internal static float[] CarbonHeights(int size, int tow)
        {
            float[] heights = new float[size * size];
            for (int y = 0; y < size; y++)
            {

                for (int x = 0; x < size; x++)
                {
                    int cx = x / tow;
                    int cy = y / tow;
                    // The double modulo keeps the result in 0..3 when cx - cy is negative. Cells
                    // whose diagonal index falls in 0 or 1 run along y and cells in 2 or 3 run
                    // along x, so each direction covers two cells and steps one cell per row,
                    // which gives the twill.
                    bool alongY = ((cx - cy) % 4 + 4) % 4 < 2;
                    float ramp = alongY
                        ? ((y % tow) + 0.5f) / tow
                        : ((x % tow) + 0.5f) / tow;
                    heights[y * size + x] = (Mathf.Sin(Mathf.PI * ramp) * 0.8f) + (Hash(x, y) * 0.04f);
                }
            }

            return heights;
        }

        /// <summary>A cheap per-pixel pseudo-random value in [0, 1).</summary>
        private static float Hash(int x, int y)
        {
            // This is a sine-based hash: a large multiplier scatters the sine, and taking the
            // fractional part keeps the result in [0, 1).
            float n = (Mathf.Sin((x * 269.5f) + (y * 183.3f)) * 43758.5453f);
            return n - Mathf.Floor(n);
        }

        private static void Set(Material m, Texture2D normal, float strength, float roughness)
        {
            // When the material has no normal slot, roughness and metallic are also left as they
            // were, not just the normal map.
            if (!m.HasProperty(NormalTexture))
            {

                return;
            }

            m.SetTexture(NormalTexture, normal);
            if (m.HasProperty(NormalScale))
            {
                m.SetFloat(NormalScale, strength);
            }

            if (m.HasProperty(Roughness))
            {
                m.SetFloat(Roughness, roughness);
            }

            if (m.HasProperty(Metallic))
            {
                m.SetFloat(Metallic, 0f);
            }

            // Unity compiles the normal-map shader variant only when this keyword is enabled, so
            // setting the texture alone would not show the map.
            m.EnableKeyword(NormalMapKeyword);
        }
        
        private static Texture2D Carbon() =>
            ToNormal("bike-carbon", CarbonHeights(1024, 8), 1024, 1024, 2.2f);
        
        /// <summary>
        /// The rubber texture is 2048 by 128, a long strip, so the tread repeats along the tyre's
        /// length.
        /// </summary>
        private static Texture2D Rubber() => ToNormal("bike-rubber",
            RubberHeights(2048, 128, 6),
            2048, 128, 2.0f);

        private static Texture2D Grain()
        {
            int size = 256;
            float[] heights = new float[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Dividing x by 4 stretches the coarse noise four pixels wide, which gives a
                    // streaked, brushed look along x. The +91 shifts the second layer so it does
                    // not repeat the first.
                    heights[y * size + x] = 0.5f * Hash(x / 4, y)
                        + (0.2f * Hash(x / 2, (y / 2) + 91))
                        + (0.08f * Hash(x, y));
                }
            }

            return ToNormal("bike-metal-grain", heights, size, size, 1.1f);
        }

        internal static float[] RubberHeights(int w, int hgt, int diamond)
        {
            float[] heights = new float[w * hgt];
            for (int y = 0; y < hgt; y++)
            {
                // Two raised bands across the height, fading out toward the edges and the middle.
                float ridge = (y + 0.5f) / hgt;
                // The level peaks at 1 where ridge is 0.25 or 0.75 and falls to 0 at 0.13 either
                // side of those points. For hgt 128, row 32 gets level 1, while rows 0 and 64 get
                // 0.
                float level = Mathf.Clamp01(1f - (Mathf.Abs(Mathf.Abs(ridge - 0.5f) - 0.25f) / 0.13f));
                for (int x = 0; x < w; x++)
                {
                    // A diamond-shaped bump in each diamond-sized cell, scaled by the band.
                    float di = Mathf.Abs((x % diamond) - (diamond / 2f)) / (diamond / 2f);
                    float dj = Mathf.Abs((y % diamond) - (diamond / 2f)) / (diamond / 2f);
                    float tip = Mathf.Clamp01(1f - (di + dj)) * level;
                    heights[y * w + x] =
                        (tip * 0.9f) + (Hash(x, y) * 0.12f);
                }
            }

            return heights;
        }

        private static Texture2D ToNormal(string name, float[] h, int w, int hgt, float strength)
        {
            Color32[] pixels = new Color32[w * hgt];
            for (int y = 0; y < hgt; y++)
            {

                for (int x = 0; x < w; x++)
                {
                    // Neighbours wrap around modulo w and hgt, so the opposite edges of a
                    // repeating texture give matching slopes and no seam shows.
                    float dx = (h[(y * w) + ((x + 1) % w)] - h[(y * w) + ((x - 1 + w) % w)]) * strength;
                    float dy = (h[(((y + 1) % hgt) * w) + x] - h[(((y - 1 + hgt) % hgt) * w) + x]) * strength;
                    // A height rise toward +x tilts the normal toward -x. The strength scales the
                    // slope before normalising, so larger values give steeper-looking relief.
                    Vector3 n = new Vector3(-dx, -dy, 1f).normalized;
                    pixels[(y * w) + x] = new Color32(
                        (byte)Mathf.Clamp((n.x * 0.5f + 0.5f) * 255f, 0f, 255f),
                        (byte)Mathf.Clamp((n.y * 0.5f + 0.5f) * 255f, 0f, 255f),
                        (byte)Mathf.Clamp((n.z * 0.5f + 0.5f) * 255f, 0f, 255f),
                        255);
                }
            }

            // The last argument marks the data as linear. A normal map has to skip sRGB
            // conversion, whereas TapeShade, which is a colour, passes false.
            Texture2D tex = new Texture2D(w, hgt, TextureFormat.RGBA32, true, true)
            {
                name = name,
                wrapMode = TextureWrapMode.Repeat
            };
            tex.anisoLevel = 8;
            tex.SetPixels32(pixels);
            // The second argument makes the texture non-readable and frees the CPU copy. After
            // this call the pixels can no longer be read or rewritten from script.
            tex.Apply(true, true);
            return tex;
        }
    }
}
