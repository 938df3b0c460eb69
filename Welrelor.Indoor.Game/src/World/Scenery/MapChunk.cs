using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Welrelor.Indoor.Game.World.Scenery
{
    /// One streamed map chunk: footprints, ways, water, land use and
    /// the props placed on them, as latitude/longitude pairs.
    public sealed class MapChunk
    {
        /// <summary>
        /// Every list starts empty, so a chunk with a missing key still iterates without a null
        /// check.
        /// </summary>
        [JsonProperty("buildings")] public List<MapBuilding> Buildings = new List<MapBuilding>();
        [JsonProperty("water")] public List<MapRing> Water = new List<MapRing>();
        [JsonProperty("woods")] public List<MapRing> Woods = new List<MapRing>();
        /// <summary>
        /// Trees arrive as raw JSON arrays, read later by their consumer.
        /// </summary>
        [JsonProperty("trees")] public List<JArray> Trees = new List<JArray>();
        [JsonProperty("bus_stops")] public List<MapProp> BusStops = new List<MapProp>();
        [JsonProperty("roundabouts")] public List<MapRoundabout> Roundabouts = new List<MapRoundabout>();
        [JsonProperty("power_lines")] public List<MapBarrier> PowerLines = new List<MapBarrier>();
        [JsonProperty("courts")] public List<MapBuilding> Courts = new List<MapBuilding>();
        [JsonProperty("props")] public List<MapProp> Props = new List<MapProp>();
        [JsonProperty("barriers")] public List<MapBarrier> Barriers = new List<MapBarrier>();
        [JsonProperty("treerows")] public List<MapLine> TreeRows = new List<MapLine>();
        [JsonProperty("roads")] public List<MapWay> Roads = new List<MapWay>();
        [JsonProperty("highways")] public List<MapWay> Highways = new List<MapWay>();
        [JsonProperty("rideable")] public List<MapWay> Rideable = new List<MapWay>();
        [JsonProperty("land")] public List<MapLand> Land = new List<MapLand>();
        [JsonProperty("coastlines")] public List<MapLine> Coastlines = new List<MapLine>();
        [JsonProperty("marinas")] public List<MapRing> Marinas = new List<MapRing>();
        [JsonProperty("cliffs")] public List<MapLine> Cliffs = new List<MapLine>();
        [JsonProperty("aerialways")] public List<MapBarrier> Aerialways = new List<MapBarrier>();
        [JsonProperty("churches")] public List<MapBuilding> Churches = new List<MapBuilding>();
        [JsonProperty("castles")] public List<MapBuilding> Castles = new List<MapBuilding>();
        [JsonProperty("farms")] public List<MapBuilding> Farms = new List<MapBuilding>();
        [JsonProperty("gas_stations")] public List<MapBuilding> GasStations = new List<MapBuilding>();
        [JsonProperty("piers")] public List<MapLine> Piers = new List<MapLine>();
        [JsonProperty("signals")] public List<MapSignal> Signals = new List<MapSignal>();
        [JsonProperty("object_batch_features")] public List<MapBuilding> ObjectBatches = new List<MapBuilding>();
        [JsonProperty("places")] public List<MapProp> Places = new List<MapProp>();

        [JsonProperty("aeroways")] public List<MapAeroway> Aeroways = new List<MapAeroway>();
        [JsonProperty("pistes")] public List<MapBarrier> Pistes = new List<MapBarrier>();
        [JsonProperty("platforms")] public List<MapLine> Platforms = new List<MapLine>();
        [JsonProperty("rivers")] public List<MapRiver> Rivers = new List<MapRiver>();
        [JsonProperty("rails")] public List<MapWay> Rails = new List<MapWay>();
        [JsonProperty("paths")] public List<MapWay> Paths = new List<MapWay>();

        /// <summary>
        /// Parsing goes through ServerJson, so its settings apply to every chunk.
        /// </summary>
        public static MapChunk FromJson(string json) => ServerJson.Read<MapChunk>(json);
    }

    // A roundabout: its centre, radius and ring.
    public sealed class MapRoundabout
    {
        [JsonProperty("id")] public long? Id;
        /// <summary>
        /// Centre and ring points are latitude/longitude pairs, like every coordinate in a chunk.
        /// </summary>
        [JsonProperty("c")] public double[] Centre;
        [JsonProperty("r")] public float Radius;
        [JsonProperty("ring")] public List<double[]> Ring;
    }

    // A point feature, such as a bus stop or a named place.
    public sealed class MapProp
    {
        [JsonProperty("c")] public double[] Centre;
        [JsonProperty("kind")] public string Kind;
        [JsonProperty("name")] public string Name;

        // Altitude in metres, where the feature carries one.
        [JsonProperty("ele")] public float Ele;
    }

    // A fence, wall or overhead line, as a polyline of its kind.
    public sealed class MapBarrier
    {
        [JsonProperty("line")] public List<double[]> Line;
        [JsonProperty("kind")] public string Kind;
    }

    // A bare polyline.
    public sealed class MapLine
    {
        [JsonProperty("line")] public List<double[]> Line;
    }

    // A waterway centreline with its kind and width.
    public sealed class MapRiver
    {
        [JsonProperty("line")] public List<double[]> Line;
        [JsonProperty("ww")] public string Waterway;
        /// <summary>
        /// Width is nullable so a missing width can be told apart from zero.
        /// </summary>
        [JsonProperty("w")] public float? Width;
    }

    // A way: its class, line, surface, width and bridge or tunnel tags.
    public sealed class MapWay
    {
        [JsonProperty("id")] public long? Id;
        [JsonProperty("cls")] public string Class;
        [JsonProperty("line")] public List<double[]> Line;
        [JsonProperty("roundabout")] public bool Roundabout;
        [JsonProperty("surface")] public string Surface;
        [JsonProperty("width")] public float? Width;
        /// <summary>
        /// Bridge and tunnel are kept as raw tokens, because their value may be a boolean, a string
        /// or something else.
        /// </summary>
        [JsonProperty("bridge")] public JToken Bridge;
        [JsonProperty("tunnel")] public JToken Tunnel;
    }

    // Airport infrastructure: a line with its kind and width.
    public sealed class MapAeroway
    {
        [JsonProperty("line")] public List<double[]> Line;
        [JsonProperty("kind")] public string Kind;
        /// <summary>
        /// Unlike rivers, a missing width here reads as 0.
        /// </summary>
        [JsonProperty("w")] public float Width;
    }

    // A traffic signal or crossing node.
    public sealed class MapSignal
    {
        [JsonProperty("c")] public double[] Centre;
        [JsonProperty("kind")] public string Kind;
        [JsonProperty("crossing")] public string Crossing;
    }

    // A land-use polygon; its kind picks the colour in Land.Colours.
    public sealed class MapLand
    {
        [JsonProperty("ring")] public List<double[]> Ring;
        /// <summary>
        /// A kind not in Land.Colours makes the polygon skipped.
        /// </summary>
        [JsonProperty("kind")] public string Kind;
        [JsonProperty("surface")] public string Surface;
    }

    public sealed class MapInfo
    {
        /// <summary>
        /// The number of chunks the map is split into.
        /// </summary>
        [JsonProperty("chunks")] public int Chunks;
    }
}
