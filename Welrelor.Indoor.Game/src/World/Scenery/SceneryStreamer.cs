/*
 * Keeps the scenery window around the rider as a MonoBehaviour. Begin must run first: it stores
 * the feed, the route and the projection context, makes the tree materials and meshes, and asks
 * the feed for the chunk count. Follow is then called with the rider's route distance; it moves
 * the window, starts Load coroutines for chunks that entered it and releases those that left.
 * Loading marks fetches in flight, chunks holds every registered chunk, and doneChunks marks
 * finished ones, which LoadFraction and Ready read. Each frame, Update shows or hides renderers by
 * distance and draws the instanced trees and foliage.
 */
using System;
using System.Collections.Generic;
using Welrelor.Indoor.Game.Route;
using Welrelor.Indoor.Game.UI;
using UnityEngine;
using UnityEngine.Rendering;

namespace Welrelor.Indoor.Game.World.Scenery
{
    // Streams the neighbourhood around the rider, chunk by chunk, and throws the far
    // ends away.
    //
    // Only the chunk under the rider and its two neighbours exist at any moment. As
    // the rider moves on, chunks that leave that window are released and the ones
    // entering it are fetched and built.
    public sealed partial class SceneryStreamer : MonoBehaviour
    {
        /// <summary>
        /// When set, the per-frame budgets below take their larger values.
        /// </summary>
        public bool Hurry;
        /// <summary>
        /// Batch never puts more than this many matrices into one instanced draw.
        /// </summary>
        private const int InstanceBatch = 1023;

        /// <summary>
        /// One material per colour, filled by MaterialFor, shared by every chunk and destroyed in
        /// OnDestroy.
        /// </summary>
        private readonly Dictionary<Color32, Material> materials = new Dictionary<Color32, Material>();
        private readonly List<Vector3> bridgeSpots = new List<Vector3>();
        private readonly List<Vector2> zebraSpots = new List<Vector2>();
        private readonly List<Vector2> signSpots = new List<Vector2>();
        private readonly List<Vector2> roundaboutSpots = new List<Vector2>();
        /// <summary>
        /// Holds chunks from the moment Load registers them, including ones still being built,
        /// until Release removes them.
        /// </summary>
        private readonly Dictionary<int, Chunk> chunks = new Dictionary<int, Chunk>();
        private readonly HashSet<int> loading = new HashSet<int>();
        /// <summary>
        /// -1 means no position has been followed yet; LoadFraction and Ready treat it as not
        /// started.
        /// </summary>
        private int current = -1;

        /// <summary>
        /// Per-frame work limits for building, larger when Hurry is set.
        /// </summary>
        private int BuildingsPerFrame => Hurry ? 2000 : 250;

        private long FrameBudgetMs => Hurry ? 50 : 8;

        private int WoodsPerFrame => Hurry ? 32 : 4;

        public readonly Dictionary<string, int> FeatureCounts = new Dictionary<string, int>();

        public int LoadedChunks => chunks.Count;
        public int ChunkCount => chunkCount;
        private int chunkCount;
        public MiniBackdrop MiniMapShapes;
        public int BuiltChunks { get; private set; }

        /// <summary>
        /// Adds n to the running total for the label. Zero or negative n is ignored, so a label
        /// appears only once something has been counted under it.
        /// </summary>
        private void Count(string label, int n)
        {
            if (n > 0)
                FeatureCounts[label] = (FeatureCounts.TryGetValue(label, out var had) ? had : 0) + n;
        }

        /// <summary>
        /// HasMap is true only if the count fetch gave a positive number. MapKnown turns true after
        /// that fetch even when it failed.
        /// </summary>
        public bool HasMap => chunkCount > 0;
        public bool MapKnown { get; private set; }

        // How far through the active window is, 0 to 1, for a loading screen. A chunk
        // that has been fetched but is still being built counts as two thirds, one
        // still being fetched as a third.
        public float LoadFraction
        {
            get
            {
                // Example: a window of three with one chunk done, one built but unfinished and one
                // still fetching gives (1 + 0.66 + 0.33) / 3 ≈ 0.66. With no map at all it reports
                // 1 at once, and 0.05 before any position is known.
                if (!MapKnown) return 0f;
                if (chunkCount <= 0) return 1f;
                if (current < 0) return 0.05f;
                var window = Window(current, chunkCount, path.Closed);
                float done = 0f;
                foreach (var i in window)
                    done += doneChunks.Contains(i) ? 1f
                        : chunks.ContainsKey(i) ? 0.66f
                        : loading.Contains(i) ? 0.33f : 0f;
                return done / window.Count;
            }
        }

        // True once every chunk in the window around the rider has been built.
        public bool Ready
        {
            get
            {
                if (!MapKnown) return false;
                // A route with no map has nothing to wait for, so it counts as ready.
                if (chunkCount <= 0) return true;
                if (current < 0) return false;
                foreach (int i in Window(current, chunkCount, path.Closed))
                    if (!doneChunks.Contains(i)) return false;
                return true;
            }
        }
        public int TreeCount { get; private set; }

        public string Stage { get; private set; } = "";

        private Material template;
        private Material landMaterial;
        private Material wayMaterial;
        private Material trunk;
        private Material leaf;
        private Material needle;
        private Mesh[] broadleafMeshes;
        private Mesh[] coniferMeshes;
        private Mesh[] broadleafFar;
        private Mesh[] coniferFar;
        /// <summary>
        /// True when the default single tree models were made here; only those are destroyed in
        /// OnDestroy, and meshes passed in by the caller are left alone.
        /// </summary>
        private bool ownMeshes;
        private ISceneryFeed feed;
        private RoutePath path;
        public Material FoliageMaterial;
        public Font SignFont;
        private Buildings.Context context;
        /// <summary>
        /// The one sea object shared by all chunks. It is parented to this object rather than to a
        /// chunk root, so Release never removes it.
        /// </summary>
        private GameObject sea;
        public Material VertexColourMaterial;

        private static readonly Color32 TrunkColour = new Color32(90, 68, 48, 255);
        private static readonly Color32 LeafColour = new Color32(79, 122, 58, 255);
        private static readonly Color32 NeedleColour = new Color32(53, 94, 60, 255);

        // Trees are drawn instanced: one mesh per model, positions and sizes in the matrices.
        private sealed class TreeBatch
        {
            public int Model;
            public Matrix4x4[] Matrices;
            public Bounds Bounds;
        }

        /// <summary>
        /// All state for one chunk index. Root parents every object built for it, Meshes lists the
        /// meshes it owns, the tree batches and foliage are drawn by hand in Update, and Released
        /// is set by Release before its objects are destroyed.
        /// </summary>
        sealed class Chunk
        {
            public GameObject Root;
            public readonly List<Mesh> Meshes = new List<Mesh>();
            public readonly List<TreeBatch> Broadleaf = new List<TreeBatch>();
            public readonly List<TreeBatch> Conifer = new List<TreeBatch>();

            public readonly List<Foliage.Batch> Foliage = new List<Foliage.Batch>();

            // Faded on their own draw distance, casting shadows only when close.
            public readonly List<MeshRenderer> Details = new List<MeshRenderer>();

            // Faded on the facade draw distance, shadows left as they are.
            public readonly List<MeshRenderer> Facades = new List<MeshRenderer>();

            /// <summary>
            /// Update turns shadows on for Casters inside CasterShadowM and shows them inside the
            /// tree draw range; Far renderers use only the tree draw range.
            /// </summary>
            public readonly List<MeshRenderer> Casters = new List<MeshRenderer>();
            public readonly List<MeshRenderer> Far = new List<MeshRenderer>();
            public List<ObjectTags.Tag> Tags;
            public bool Released;
        }

        /// <summary>
        /// Indices counted as fully built by LoadFraction and Ready; Release removes an index from
        /// it.
        /// </summary>
        private readonly HashSet<int> doneChunks = new HashSet<int>();

        public long TreeTris { get; private set; }

        /// <summary>
        /// Counts only submesh 0 of the sea mesh, and 0 when there is no sea yet.
        /// </summary>
        public long SeaTris => sea != null && sea.GetComponent<MeshFilter>().sharedMesh != null
            ? sea.GetComponent<MeshFilter>().sharedMesh.GetIndexCount(0) / 3 : 0;

        // Triangles of every enabled renderer in the loaded chunks, for the budget view.
        // Slow because it walks every renderer.
        public long StaticTris
        {
            get
            {
                long total = 0;
                foreach (var chunk in chunks.Values)
                    foreach (var r in chunk.Root.GetComponentsInChildren<MeshRenderer>())
                    {
                        // Disabled renderers are skipped, so the total follows the distance fading
                        // done in Update. All submeshes are summed.
                        var mesh = r.enabled ? r.GetComponent<MeshFilter>()?.sharedMesh : null;
                        if (mesh == null) continue;
                        for (int s = 0; s < mesh.subMeshCount; s++) total += mesh.GetIndexCount(s) / 3;
                    }
                return total;
            }
        }

        public string StaticBreakdown(int top = 6)
        {
            var trisByName = new Dictionary<string, long>();
            foreach (var chunk in chunks.Values)
                foreach (var r in chunk.Root.GetComponentsInChildren<MeshRenderer>())
                {
                    var mesh = r.enabled ? r.GetComponent<MeshFilter>()?.sharedMesh : null;
                    if (mesh == null) continue;
                    long t = 0;
                    for (int s = 0; s < mesh.subMeshCount; s++) t += mesh.GetIndexCount(s) / 3;
                    string key = r.gameObject.name.Split(' ')[0]; // "Building 402" -> "Building"
                    trisByName[key] = trisByName.TryGetValue(key, out var v) ? v + t : t;
                }
            var sorted = new List<KeyValuePair<string, long>>(trisByName);
            // Sorted largest first, then cut to top entries, with triangles shown in whole
            // thousands: 2,499 triangles shows as "2k".
            sorted.Sort((a, b) => b.Value.CompareTo(a.Value));
            var strings = sorted.GetRange(0, Mathf.Min(top, sorted.Count))
                .ConvertAll(p => $"{p.Key} {p.Value / 1000}k");
            return string.Join(" · ", strings);
        }

        /// <summary>
        /// Must run before Follow. Path and context are set at once, but chunkCount arrives only
        /// after the await, and Follow does nothing until then. Only a failure of the count fetch
        /// is caught: it is logged and chunkCount stays 0, so HasMap is false and Ready is true.
        /// </summary>
        public async void Begin(ISceneryFeed source, RoutePath routePath, TerrainField ground, RouteProximity road,
            Material litTemplate, Material land, Material ways, Mesh[] broadleaf = null, Mesh[] conifer = null)
        {
            feed = source;
            path = routePath;
            template = litTemplate;
            landMaterial = land;
            wayMaterial = ways;
            context = new Buildings.Context
            {
                Ground = ground,
                Road = road,
                Project = (lat, lon) =>
                {
                    // The origin is subtracted while the values are still double, and only then
                    // cast to float, so positions are kept relative to the route origin.
                    var (x, z) = path.Project(lat, lon);
                    return new Vector2((float)(x - path.OriginX), (float)(z - path.OriginZ));
                },
            };
            Stage = "Preparing the trees";
            trunk = Instanced(TrunkColour);
            leaf = Instanced(LeafColour);
            needle = Instanced(NeedleColour);
            // The caller's models are used only when both arrays are non-empty; otherwise one
            // built-in model of each kind is made.
            ownMeshes = broadleaf == null || broadleaf.Length == 0 || conifer == null || conifer.Length == 0;
            broadleafMeshes = ownMeshes ? new[] { TreeMeshes.Broadleaf() } : broadleaf;
            coniferMeshes = ownMeshes ? new[] { TreeMeshes.Conifer() } : conifer;
            // One far mesh per model in the same order, so a batch's Model index picks from both
            // arrays alike.
            broadleafFar = Array.ConvertAll(broadleafMeshes, m => TreeLod.Far(m, false));
            coniferFar = Array.ConvertAll(coniferMeshes, m => TreeLod.Far(m, true));
            Stage = "Fetching the map around your route";
            try
            {
                chunkCount = await feed.ChunkCountAsync();
            }
            catch (Exception error)
            {
                UnityEngine.Debug.LogWarning("[scenery] no map for this route: " + error.Message);
            }
            MapKnown = true;
            Stage = "Finding your place on the map";
        }

        // Moves the window to the chunk under the given route distance, starting loads
        // for chunks that entered it and releasing those that left it.
        public void Follow(float distanceM)
        {
            if (chunkCount <= 0 || path == null) return;
            // Maps distance to a chunk index in proportion to route length. For a 10,000 m route
            // in 20 chunks, 2,730 m gives 5.46, which floors to 5. The clamp turns a wrapped
            // distance equal to the length (20) into 19.
            int at = Mathf.Clamp(Mathf.FloorToInt(path.WrapDistance(distanceM) / path.Length * chunkCount), 0, chunkCount - 1);
            // Nothing happens until the index changes, so calling this every frame costs little.
            if (at == current) return;
            current = at;
            var window = Window(at, chunkCount, path.Closed);
            foreach (int i in window)
                if (!chunks.ContainsKey(i) && !loading.Contains(i)) StartCoroutine(Load(i));
            // The keys are copied because Release removes entries from chunks during the loop.
            foreach (int i in new List<int>(chunks.Keys))
                if (!window.Contains(i)) Release(i);
        }

        // The chunk at the given index and its two neighbours, wrapping on a closed route.
        public static HashSet<int> Window(int at, int count, bool closed)
        {
            var window = new HashSet<int>();
            for (int offset = -1; offset <= 1; offset++)
            {
                int i = at + offset;
                // On a closed route the indices wrap: at 0 of 20 the window is {19, 0, 1}. On an
                // open route it is cut short to {0, 1}. With a count of 1 on a closed route, all
                // three offsets land on 0.
                if (closed) window.Add((i % count + count) % count);
                else if (i >= 0 && i < count) window.Add(i);
            }
            return window;
        }

        private Plane[] frustum = new Plane[6];

        void Update()
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            // The frustum is recomputed into the reused array each frame; Draw and Foliage.Draw
            // both test against it.
            GeometryUtility.CalculateFrustumPlanes(cam, frustum);
            Vector3 eye = cam.transform.position;
            // Both triangle counters are reset here and then added to as each batch is drawn this
            // frame.
            TreeTris = 0;
            Foliage.Tris = 0;

            foreach (var chunk in chunks.Values)
            {
                foreach (var r in chunk.Casters)
                {
                    if (r == null) continue;
                    float d2 = r.bounds.SqrDistance(eye);
                    r.shadowCastingMode = d2 < DetailRange.M(CasterShadowM) * DetailRange.M(CasterShadowM)
                        ? ShadowCastingMode.On : ShadowCastingMode.Off;
                    r.enabled = d2 < DetailRange.M(TreeDrawM) * DetailRange.M(TreeDrawM);
                }
                float treeM = DetailRange.M(TreeDrawM);
                foreach (var r in chunk.Far)
                    if (r != null) r.enabled = r.bounds.SqrDistance(eye) < treeM * treeM;
                Fade(chunk.Details, DetailRange.M(DetailDrawM), eye);
                Fade(chunk.Facades, DetailRange.M(FacadeDrawM), eye, shadows:false);
                Draw(broadleafMeshes, broadleafFar, chunk.Broadleaf, trunk, leaf, eye);
                Draw(coniferMeshes, coniferFar, chunk.Conifer, trunk, needle, eye);
                Foliage.Draw(chunk.Foliage, FoliageMaterial, frustum, eye);
            }
        }

        /// <summary>
        /// Shows each renderer within drawM of the eye, measured to its bounds. Unless shadows is
        /// false, it casts shadows only within the detail shadow range.
        /// </summary>
        private static void Fade(List<MeshRenderer> renderers, float drawM, Vector3 eye, bool shadows = true)
        {
            foreach (var r in renderers)
            {
                if (r == null) continue;
                float d2 = r.bounds.SqrDistance(eye);
                r.enabled = d2 < drawM * drawM;
                if (shadows)
                    r.shadowCastingMode = d2 < DetailRange.M(DetailShadowM) * DetailRange.M(DetailShadowM)
                        ? ShadowCastingMode.On : ShadowCastingMode.Off;
            }
        }

        /// <summary>
        /// Side of the ground cells Batch uses to group trees, in metres.
        /// </summary>
        const float TreeCellM = 160f;
        const float TreeDrawM = 1500f;
        const float TreeShadowM = 110f;
        public const float DetailDrawM = 450f;
        public const float FacadeDrawM = 300f;
        public const float DetailShadowM = 120f;
        public const float CasterShadowM = 160f;
        public const float StructureCellM = 200f;
        public const float StructureDrawM = 1500f;
        public const float LandCellM = 1000f;

        void Draw(Mesh[] meshes, Mesh[] farMeshes, List<TreeBatch> batches, Material trunk, Material canopy, Vector3 eye)
        {
            foreach (var batch in batches)
            {
                // The distance is to the batch's bounds, so it is 0 when the eye is inside.
                // Batches beyond the tree draw range or outside the frustum are skipped.
                float d = Mathf.Sqrt(batch.Bounds.SqrDistance(eye));
                if (d > DetailRange.M(TreeDrawM)) continue;
                if (!GeometryUtility.TestPlanesAABB(frustum, batch.Bounds)) continue;
                var shadow = d < DetailRange.M(TreeShadowM) ? ShadowCastingMode.On : ShadowCastingMode.Off;

                // Past the far range, only submesh 1 of the far model is drawn, with the canopy
                // material and no shadows. Nearer batches draw submesh 0 with the trunk material
                // and submesh 1 with the canopy material.
                if (d > DetailRange.M(350f) && farMeshes != null)
                {
                    TreeTris += (farMeshes[batch.Model].GetIndexCount(1) / 3u) * batch.Matrices.Length;
                    var rp = new RenderParams(canopy) { worldBounds = batch.Bounds, shadowCastingMode = ShadowCastingMode.Off };
                    Graphics.RenderMeshInstanced(rp, farMeshes[batch.Model], 1, batch.Matrices);
                    continue;
                }

                var mesh = meshes[batch.Model];
                // Example: a model with 300 trunk and 900 canopy indices in a batch of 1,000 trees
                // adds (1200 / 3) × 1000 = 400,000 triangles.
                TreeTris += ((mesh.GetIndexCount(0) + mesh.GetIndexCount(1)) / 3u) * batch.Matrices.Length;
                var a = new RenderParams(trunk) { worldBounds = batch.Bounds, shadowCastingMode = shadow };
                Graphics.RenderMeshInstanced(a, mesh, 0, batch.Matrices);
                var b = new RenderParams(canopy) { worldBounds = batch.Bounds, shadowCastingMode = shadow };
                Graphics.RenderMeshInstanced(b, mesh, 1, batch.Matrices);
            }
        }

        /// <summary>
        /// Does nothing for an index that is not held. Otherwise it takes the chunk's trees off
        /// TreeCount, destroys the meshes it owns and its root together with the children under it,
        /// and forgets the index in both chunks and doneChunks.
        /// </summary>
        void Release(int index)
        {
            if (!chunks.TryGetValue(index, out var c)) return;
            c.Released = true;
            foreach (var b in c.Broadleaf) TreeCount -= b.Matrices.Length;
            foreach (var b in c.Conifer) TreeCount -= b.Matrices.Length;
            foreach (var m in c.Meshes) Destroy(m);
            Destroy(c.Root);
            chunks.Remove(index);
            doneChunks.Remove(index);
        }

        /// <summary>
        /// Makes a copy of the template with _BaseColor set, once per Color32; later calls with the
        /// same colour get the cached copy.
        /// </summary>
        Material MaterialFor(Color32 colour)
        {
            if (materials.TryGetValue(colour, out var existing)) return existing;
            var m = new Material(template) { name = $"Scenery {colour}" };
            m.SetColor("_BaseColor", colour);
            materials[colour] = m;
            return m;
        }

        /// <summary>
        /// Not cached: each call makes a new instancing material, and the caller owns it, as with
        /// trunk, leaf and needle, which OnDestroy destroys.
        /// </summary>
        Material Instanced(Color32 colour)
        {
            var m = new Material(template) { name = $"Tree {colour}", enableInstancing = true };
            m.SetColor("_BaseColor", colour);
            return m;
        }

        void OnDestroy()
        {
            // Chunks are released first, so the meshes they own are destroyed before the shared
            // materials go.
            foreach (int index in new List<int>(chunks.Keys)) Release(index);
            foreach (var m in materials.Values) Destroy(m);
            Destroy(trunk);
            Destroy(leaf);
            Destroy(needle);
            if (sea != null) Destroy(sea.GetComponent<MeshFilter>().sharedMesh);
            if (ownMeshes)
            {
                foreach (var m in broadleafMeshes) Destroy(m);
                foreach (var m in coniferMeshes) Destroy(m);
            }
            // Far meshes are built in Begin whatever meshes were passed in, so they are destroyed
            // whenever they exist.
            if (broadleafFar != null) foreach (var m in broadleafFar) Destroy(m);
            if (coniferFar != null) foreach (var m in coniferFar) Destroy(m);
        }
    }
}
