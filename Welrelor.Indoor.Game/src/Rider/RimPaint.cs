using UnityEngine;

namespace Welrelor.Indoor.Game.Rider
{
    /// <summary>
    /// Paints a rim as a texture: u runs round the rim, v across its side, in the rim colour with the
    /// look's stripe style (RiderLook.RimStripes) in the stripe colour.
    /// </summary>
    public static class RimPaint
    {
        const int Width = 512, Height = 32;
        // Dashes and blocks repeat this many times round the rim.
        const int Dashes = 24, Blocks = 6;

        /// <summary>A new texture on every call; the caller owns and destroys it.</summary>
        public static Texture2D Texture(string rimHex, string stripeStyle, string stripeHex)
        {
            // Colours that don't parse fall back to the look's own defaults.
            var defaults = new RiderLook();
            if (!ColorUtility.TryParseHtmlString(rimHex, out Color rim)) ColorUtility.TryParseHtmlString(defaults.BikeRim, out rim);
            if (!ColorUtility.TryParseHtmlString(stripeHex, out Color stripe)) ColorUtility.TryParseHtmlString(defaults.RimStripeColor, out stripe);
            Color32 rim32 = rim, stripe32 = stripe;
            var pixels = new Color32[Width * Height];
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                    pixels[y * Width + x] = Striped(stripeStyle, (x + 0.5f) / Width, (y + 0.5f) / Height) ? stripe32 : rim32;
            var texture = new Texture2D(Width, Height, TextureFormat.RGBA32, true, false)
            {
                name = "rim-paint-" + stripeStyle,
                wrapMode = TextureWrapMode.Repeat
            };
            texture.SetPixels32(pixels);
            texture.Apply();
            return texture;
        }

        static bool Striped(string style, float u, float v)
        {
            // 0 along the middle of the rim's side, 0.5 at its edges.
            float across = Mathf.Abs(v - 0.5f);
            bool dash = Mathf.Repeat(u * Dashes, 1f) < 0.5f;
            return style switch
            {
                "band" => across < 0.12f,
                "twin" => across > 0.07f && across < 0.19f,
                "trio" => across < 0.05f || (across > 0.13f && across < 0.21f),
                "dash" => across < 0.12f && dash,
                "blocks" => across < 0.3f && Mathf.Repeat(u * Blocks, 1f) < 0.35f,
                "edge" => across > 0.38f,
                "edgedash" => across > 0.38f && dash,
                // "none" and any unknown style leave the rim plain.
                _ => false,
            };
        }
    }
}
