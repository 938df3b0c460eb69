/*
 * Holds a rider's look as JSON-mapped fields and turns any saved or incoming look into a valid
 * one. FromJson parses, then Normalize builds a fresh instance in which each unknown, malformed or
 * out-of-range value becomes the field's default. Consumers can therefore rely on lowercase
 * six-digit hex colours, listed presets and clamped numbers. ColorFor maps a material key to the
 * colour stored for it, and the appearance code tints each part with that colour.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Welrelor.Indoor.Game.Rider
{
    // A rider's look as the server stores it.
    public sealed class RiderLook
    {
        /// <summary>
        /// Skin is accepted only as one of these exact values, compared after lowercasing. A
        /// well-formed but unlisted hex such as "#123456" still falls back to the default skin.
        /// </summary>
        public static readonly string[] SkinPresets = { "#f6d3ba", "#e8b591", "#cd9a76", "#b3805c", "#8a5a3c", "#5c3a26" };
        /// <summary>
        /// Matched case-sensitively by Normalize, so any style outside this list, "Short" included,
        /// becomes the default "short".
        /// </summary>
        public static readonly string[] HairStyles = { "none", "buzz", "short", "messy", "swept", "ponytail" };
        // "none" is the stripe-free rim.
        public static readonly string[] RimStripes = { "none", "band", "twin", "trio", "dash", "blocks", "edge", "edgedash" };
        /// <summary>
        /// Exactly '#' followed by six hex digits, in either case. "#FFAA00" passes and is stored
        /// as "#ffaa00", while "#fa0" or "#ffaa0080" fall back.
        /// </summary>
        static readonly Regex Hex = new("^#[0-9a-f]{6}$", RegexOptions.IgnoreCase);

        // Only the male body ships; every look maps to it.
        public const bool WomenEnabled = false;

        /// <summary>
        /// The argument is ignored, so Normalize always sets Body to "male".
        /// </summary>
        public static string BodyFor(string sex) => "male";

        // Malformed saved data falls back to defaults rather than throwing, so
        // a bad profile row never stops a rider from appearing.
        public static RiderLook FromJson(string json)
        {
            // Null, empty or whitespace input skips parsing and yields the defaults. Only
            // JsonException is swallowed, so other exception types still reach the caller.
            RiderLook raw = null;
            try { raw = string.IsNullOrWhiteSpace(json) ? null : ServerJson.Read<RiderLook>(json); }
            catch (JsonException) { }
            return Normalize(raw);
        }

        /// <summary>
        /// Always returns a new instance and leaves raw unchanged. Numbers of zero or below take
        /// the default before clamping: Build 0 becomes 1.17, Build 2 becomes 1.35, HeightCm 140
        /// becomes 150 and GlassesOpacity 0.05 becomes 0.15.
        /// </summary>
        public static RiderLook Normalize(RiderLook raw)
        {
            // Null or malformed colours take the fallback, and valid ones are lowercased.
            string Color(string v, string fallback) =>
                v != null && Hex.IsMatch(v) ? v.ToLowerInvariant() : fallback;
            string OneOf(string[] options, string v, string fallback) =>
                options.Contains(v) ? v : fallback;

            var defaults = new RiderLook();
            if (raw == null) return defaults;
            // Build is clamped to the same 0.8 to 1.35 range as RiderAppearance's SlimBuild and
            // WideBuild, then rounded to three decimals; glasses opacity is rounded to two.
            return new RiderLook
            {
                HeightCm = Math.Clamp(raw.HeightCm > 0 ? raw.HeightCm : defaults.HeightCm, 150, 205),
                Build = (float)Math.Round(Math.Clamp(raw.Build > 0 ? raw.Build : defaults.Build, 0.8f, 1.35f), 3),
                Skin = SkinPresets.Contains(raw.Skin?.ToLowerInvariant()) ? raw.Skin.ToLowerInvariant() : defaults.Skin,
                HairStyle = OneOf(HairStyles, raw.HairStyle, defaults.HairStyle),
                HairColor = Color(raw.HairColor, defaults.HairColor),
                Jersey = Color(raw.Jersey, defaults.Jersey),
                JerseyAccent = Color(raw.JerseyAccent, defaults.JerseyAccent),
                Shorts = Color(raw.Shorts, defaults.Shorts),
                Shoes = Color(raw.Shoes, defaults.Shoes),
                Socks = Color(raw.Socks, defaults.Socks),
                Bike = Color(raw.Bike, defaults.Bike),
                BikeFork = Color(raw.BikeFork, defaults.BikeFork),
                BikeComputer = Color(raw.BikeComputer, defaults.BikeComputer),
                BikeRim = Color(raw.BikeRim, defaults.BikeRim),
                Helmet = Color(raw.Helmet, defaults.Helmet),
                Glasses = Color(raw.Glasses, defaults.Glasses),
                GlassesOpacity = (float)Math.Round(Math.Clamp(raw.GlassesOpacity > 0 ? raw.GlassesOpacity : defaults.GlassesOpacity, 0.15f, 1f), 2),
                GlassesFrame = Color(raw.GlassesFrame, defaults.GlassesFrame),
                RimStripe = OneOf(RimStripes, raw.RimStripe, defaults.RimStripe),
                RimStripeColor = Color(raw.RimStripeColor, defaults.RimStripeColor),
                BarTape = Color(raw.BarTape, defaults.BarTape),
                Bottle = Color(raw.Bottle, defaults.Bottle),
                Cage = Color(raw.Cage, defaults.Cage),
                Body = BodyFor(raw.Body),
            };
        }

        // Maps a material key back to the color the look stores for it.
        // Returns null for anything the product never recolors.
        public string ColorFor(string key) => key switch
        {
            "jersey" => Jersey,
            "jersey_accent" => JerseyAccent,
            "shorts" => Shorts,
            "skin" => Skin,
            "hair_color" => HairColor,
            "shoes" => Shoes,
            "socks" => Socks,
            "helmet" => Helmet,
            "glasses" => Glasses,
            "glasses_frame" => GlassesFrame,
            "bike" => Bike,
            "bike_fork" => BikeFork,
            "bike_computer" => BikeComputer,
            "bike_rim" => BikeRim,
            "bar_tape" => BarTape,
            "bottle" => Bottle,
            "cage" => Cage,
            _ => null,
        };

        /// <summary>
        /// JSON names are snake_case and match the keys ColorFor switches on. Each initializer is
        /// also the fallback that Normalize uses.
        /// </summary>
        [JsonProperty("height_cm")] public int HeightCm = 180;
        [JsonProperty("build")] public float Build = 1.17f;
        [JsonProperty("skin")] public string Skin = "#e8b591";
        [JsonProperty("hair_style")] public string HairStyle = "short";
        [JsonProperty("hair_color")] public string HairColor = "#583f32";
        [JsonProperty("jersey")] public string Jersey = "#333333";
        [JsonProperty("jersey_accent")] public string JerseyAccent = "#12141d";
        [JsonProperty("shorts")] public string Shorts = "#212121";
        [JsonProperty("shoes")] public string Shoes = "#ffffff";
        [JsonProperty("socks")] public string Socks = "#ffffff";
        [JsonProperty("bike")] public string Bike = "#24262c";
        [JsonProperty("bike_fork")] public string BikeFork = "#0d0e11";
        [JsonProperty("bike_computer")] public string BikeComputer = "#24262c";
        [JsonProperty("bike_rim")] public string BikeRim = "#0d0e11";
        [JsonProperty("helmet")] public string Helmet = "#ffffff";
        [JsonProperty("glasses")] public string Glasses = "#a04e12";
        /// <summary>
        /// Becomes the alpha of the glasses colour when the look is applied.
        /// </summary>
        [JsonProperty("glasses_opacity")] public float GlassesOpacity = 0.74f;
        [JsonProperty("glasses_frame")] public string GlassesFrame = "#2a1a10";
        /// <summary>
        /// Must be one of RimStripes. This field and RimStripeColor reach the rim only through the
        /// painted rim texture, since ColorFor has no key for either.
        /// </summary>
        [JsonProperty("rim_stripe")] public string RimStripe = "trio";
        [JsonProperty("rim_stripe_color")] public string RimStripeColor = "#ffffff";
        [JsonProperty("bar_tape")] public string BarTape = "#454545";
        [JsonProperty("bottle")] public string Bottle = "#616161";
        [JsonProperty("cage")] public string Cage = "#1a1b1e";
        // Not serialized: every look uses the male body.
        [JsonIgnore] public string Body = "male";
    }
}
