using UnityEngine;
using Welrelor.Indoor.Game.Route;

namespace Welrelor.Indoor.Game.World
{
    /// <summary>A road that reads as tarmac.
    /// 
    /// Long-scale mottling over a gravel speckle, rather than aggregate one
    /// pixel at a time, which is the trap a small flat ground texture usually
    /// falls into. The texture is generated rather than authored: 512²,
    /// deterministic.</summary>
    public static class RoadSurface
    {
        /// <summary>
        /// Texture side in pixels; Noise needs it to divide evenly by each cell size.
        /// </summary>
        private const int Size = 512;
        private static Texture2D texture;

        /// <summary>Takes the authored road material for its state, swaps in
        /// the generated map and sets a dark tint over it. Null if the scene
        /// has no road material.</summary>
        public static Material Dress(Material road)
        {
            if (road == null) return null;

            // A ground texture seen at a grazing angle needs anisotropic
            // filtering to read as a surface.
            if (QualitySettings.anisotropicFiltering == AnisotropicFiltering.Disable)
                QualitySettings.anisotropicFiltering = AnisotropicFiltering.Enable;

            // A copy, so the authored material stays as it was for anything else sharing it.
            var m = new Material(road) { name = "Road (asphalt)" };
            var tex = Texture();
            // Both the URP and built-in names are filled, so whichever the shader reads gets the
            // map.
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
            // A dark, faintly blue tint over the pale map.
            if (m.HasProperty("_BaseColor"))
                m.SetColor("_BaseColor", new Color(0.235f, 0.235f, 0.255f, 1f));
            return m;
        }

        /// <summary>The generated asphalt map, built once and kept.</summary>
        public static Texture2D Texture()
        {
            if (texture != null) return texture;

            var pixels = new Color32[Size * Size];
            // A fixed seed, so the speckle is the same every time.
            var rng = new System.Random(20261020);
            var grain = new float[Size * Size];
            for (int i = 0; i < grain.Length; i++) grain[i] = (float)rng.NextDouble();

            for (int yi = 0; yi < Size; yi++)
            for (int xi = 0; xi < Size; xi++)
            {
                float across = xi / (float)Size;
                // Long-scale mottling over finer variation.
                float mottle = Noise(xi, yi, 64, 11) * 0.6f + Noise(xi, yi, 16, 23) * 0.4f;
                // Mottle is 0..1, so this base runs 0.66..0.90 before gravel and grain.
                float l = 0.78f + (mottle - 0.5f) * 0.24f;
                // Gravel: a coarse speckle two pixels wide and a fine one.
                float stone = grain[yi / 2 * Size + xi / 2];
                float fine = grain[yi * Size + xi];
                if (stone > 0.975f) l += 0.3f;
                else if (stone > 0.93f) l += 0.14f;
                else if (stone < 0.04f) l -= 0.2f;
                l += (fine - 0.5f) * 0.14f;
                // Two slightly darker bands along the road.
                float bands = Mathf.Exp(-Mathf.Pow((across - 0.28f) / 0.07f, 2f))
                    + Mathf.Exp(-Mathf.Pow((across - 0.72f) / 0.07f, 2f));
                l -= bands * 0.08f;
                // Clamped before the byte cast, since speckle can push l above 1 or below 0.
                byte v = (byte)Mathf.Clamp(Mathf.RoundToInt(l * 255f), 0, 255);
                // Blue is 3 lower than red and green, a slight warm lean in the map itself.
                pixels[yi * Size + xi] = new Color32(v, v, (byte)Mathf.Clamp(v - 3, 0, 255), 255);
            }
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, mipChain: true) { name = "Asphalt" };
            tex.wrapMode = TextureWrapMode.Repeat;
            // Trilinear with anisotropic filtering, since the road is seen at a grazing angle.
            tex.filterMode = FilterMode.Trilinear; tex.anisoLevel = 9;
            // Cached before filling, but only returned from the next call, after this one has
            // completed.
            texture = tex;
            texture.SetPixels32(pixels);
            // Readback is released once the pixels are on the GPU; the cached texture cannot be
            // read from the CPU afterwards.
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return texture;
        }

        /// <summary>One octave of tiling value noise: hashed lattice values
        /// (hash, not RNG, so the noise has a period the wrap can use),
        /// smoothstep-blended bilinearly.</summary>
        private static float Noise(int x, int y, int cell, int seed)
        {
            // Lattice cells across the texture: 512/64 = 8 or 512/16 = 32, and the wrap in H uses
            // this count.
            int n = Size / cell;
            float H(int i, int j)
            {
                i = ((i % n) + n) % n; j = ((j % n) + n) % n; // wrap so the noise tiles
                // Integer overflow wraps in unchecked C#, which is part of the mixing.
                int h = i * 374761393 + j * 668265263 + seed * 1442695041;
                h = (h ^ (int)((uint)h >> 13)) * 1274126177;
                // The low 16 bits scaled to 0..1.
                return ((h ^ (int)((uint)h >> 16)) & 65535) / 65535f;
            }
            int ci = x / cell, cj = y / cell;
            float u = (x % cell) / (float)cell, v = (y % cell) / (float)cell;
            u = u * u * (3f - 2f * u); v = v * v * (3f - 2f * v); // smoothstep fade
            return Mathf.Lerp(Mathf.Lerp(H(ci, cj), H(ci + 1, cj), u),
                Mathf.Lerp(H(ci, cj + 1), H(ci + 1, cj + 1), u), v);
        }
    }
}
