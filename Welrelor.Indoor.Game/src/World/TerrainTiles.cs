/*
 * Splits a TerrainField into square tile meshes, each on its own child GameObject, and keeps them
 * in step with the field. Build picks each tile's grid step: FineM near a shore, RoadM near a
 * road, otherwise the field cell size. Tiles containing a tunnel use at most PortalM and have the
 * portal cells cut out. Carved and Resurfaced events rebuild only the tiles whose rect overlaps
 * the changed area. Update swaps fine tiles between their detailed mesh and a lazily built
 * FarStepM mesh by camera distance. The lod dictionary owns the meshes and destroys them on
 * rebuild and on destroy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Welrelor.Indoor.Game.World
{
    public sealed class TerrainTiles : MonoBehaviour
    {
        public const int CellsPerTile = 16;
        public const float FineM = 8f;
        public const float RoadM = 10f;
        public const float PortalM = 4f;
        public const float FarM = 1000f;
        public const float FarStepM = 20f;

        private const float GrassMaxSlope = 0.42f;
        private const float RockMinSlope = 0.78f;
        private const float AlpineFromM = 260f;
        private const float AlpineFullM = 620f;
        /// <summary>
        /// Caps how many far meshes Update creates per pass, spreading that cost over several
        /// passes.
        /// </summary>
        private const int FarMeshesPerPass = 2;

        public static readonly Color32 Grass = new Color32(92, 133, 66, 255);
        public static readonly Color32 Scree = new Color32(157, 147, 132, 255);
        public static readonly Color32 Rock = new Color32(138, 129, 119, 255);
        public static readonly Color32 High = new Color32(154, 149, 142, 255);
        public static readonly Color32 SeaBed = new Color32(132, 121, 106, 255);
        public static readonly Color32 WetSand = new Color32(188, 174, 144, 255);

        private readonly Dictionary<(int, int), MeshFilter> tiles = new Dictionary<(int, int), MeshFilter>();
        /// <summary>
        /// Tiles built with a step below TerrainField.CellM. Make only adds to this set, so
        /// Resurface keeps such tiles fine.
        /// </summary>
        private readonly HashSet<(int, int)> fine = new HashSet<(int, int)>();
        /// <summary>
        /// Per tile, the detailed mesh and the far mesh; the far mesh is null until Update needs
        /// it.
        /// </summary>
        private readonly Dictionary<(int, int), (Mesh, Mesh)> lod = new Dictionary<(int, int), (Mesh, Mesh)>();
        /// <summary>
        /// Tiles currently built with a tunnel portal; Update leaves their mesh alone.
        /// </summary>
        private readonly HashSet<(int, int)> portals = new HashSet<(int, int)>();

        private TerrainField field;
        private Material material;
        private float lodAt;

        public TerrainTiles() { }

        public int FineTiles => fine.Count;

        public int Tiles => tiles.Count;

        public long Tris
        {
            get
            {
                long total = 0L;
                foreach (var filter in tiles.Values)
                {
                    // Counts whichever mesh is shown now, near or far, as submesh 0 indices
                    // divided by 3.
                    if (filter != null && filter.sharedMesh != null)
                        total += filter.sharedMesh.GetIndexCount(0) / 3u;
                }
                return total;
            }
        }

        public static TerrainTiles Build(TerrainField field, Material material)
        {
            var go = new GameObject("Terrain");
            var terrain = go.AddComponent<TerrainTiles>();
            terrain.field = field;
            terrain.material = material;
            // Tiles cover Nx − 1 cells. Nx = 100 gives 99 / 16 = 6.19, so 7 tiles across, and Mesh
            // clips the last one to the field edge.
            var tilesX = Mathf.CeilToInt((field.Nx - 1f) / CellsPerTile);
            var tilesZ = Mathf.CeilToInt((field.Nz - 1f) / CellsPerTile);
            for (var j = 0; j < tilesZ; j++)
            {
                for (var i = 0; i < tilesX; i++)
                {
                    var rect = terrain.TileRect(i, j);
                    terrain.Make(i, j, terrain.Shore(rect) ? FineM : field.NearRoad(rect) ? RoadM : TerrainField.CellM);
                }
            }
            field.Carved += terrain.Rebuild;
            field.Resurfaced += terrain.Resurface;
            return terrain;
        }

        private void OnDestroy()
        {
            foreach (var meshes in lod.Values)
            {
                // Meshes made with new Mesh are not freed along with their GameObject, so they are
                // destroyed explicitly here.
                if (meshes.Item1 != null) Destroy(meshes.Item1);
                if (meshes.Item2 != null) Destroy(meshes.Item2);
            }
            if (field == null) return;
            field.Carved -= Rebuild;
            field.Resurfaced -= Resurface;
        }

        private Rect TileRect(int i, int j)
        {
            var size = CellsPerTile * TerrainField.CellM;
            return new Rect(field.Min.x + i * size, field.Min.y + j * size, size, size);
        }

        private void Rebuild(Rect area)
        {
            // A destroyed component compares false, so the handler detaches itself instead of
            // touching dead tiles.
            if (!this)
            {
                field.Carved -= Rebuild;
                return;
            }
            // Loops over a copy of the keys, so Make may update the collections. A carved tile
            // always goes to FineM, whatever its previous step.
            foreach (var key in new List<(int, int)>(tiles.Keys))
            {
                if (TileRect(key.Item1, key.Item2).Overlaps(area))
                    Make(key.Item1, key.Item2, FineM);
            }
        }

        private void Resurface(Rect area)
        {
            if (!this)
            {
                field.Resurfaced -= Resurface;
                return;
            }
            foreach (var key in new List<(int, int)>(tiles.Keys))
            {
                var rect = TileRect(key.Item1, key.Item2);
                if (rect.Overlaps(area))
                    Make(key.Item1, key.Item2, Shore(rect) || fine.Contains(key) ? FineM : field.NearRoad(rect) ? RoadM : TerrainField.CellM);
            }
        }

        public static Color Tint(float slope, float altitude, float? belowWater)
        {
            Color grass = Grass;
            Color scree = Scree;
            Color rock = Rock;
            Color high = High;
            // Maps slope 0.42–0.78 onto 0–1. The lower half blends grass to scree and the upper
            // half scree to rock, so a slope of 0.6 gives 0.5, which is pure scree.
            var steep = Mathf.Clamp01((slope - GrassMaxSlope) / (RockMinSlope - GrassMaxSlope));
            var colour = steep <= 0.5f
                ? Color.Lerp(grass, scree, steep * 2f)
                : Color.Lerp(scree, rock, (steep - 0.5f) * 2f);
            // Altitude above the lowest point fades toward High between 260 and 620 m, capped at
            // 75%. At 440 m the blend is 37.5%.
            var alpine = Mathf.Clamp01((altitude - AlpineFromM) / (AlpineFullM - AlpineFromM));
            if (alpine > 0f)
                colour = Color.Lerp(colour, high, alpine * 0.75f);
            if (belowWater.HasValue)
            {
                var depth = belowWater.Value;
                // Depth over 0.2 m blends wet sand toward sea bed, reaching full sea bed at 1.7 m.
                // Between 0.4 m above the water and 0.2 m below it, the land colour fades into wet
                // sand.
                if (depth > 0.2f)
                    colour = Color.Lerp(WetSand, SeaBed, Mathf.Clamp01((depth - 0.2f) / 1.5f));
                else if (depth > -0.4f)
                    colour = Color.Lerp(colour, WetSand, Mathf.InverseLerp(-0.4f, 0.2f, depth));
            }
            // Converted to linear space before being stored as vertex colours.
            return colour.linear;
        }

        private Color[] Tint(Vector3[] vertices, Vector3[] normals)
        {
            var colours = new Color[vertices.Length];
            var sea = field.Sea;
            var level = sea?.Level;
            for (var i = 0; i < vertices.Length; i++)
            {
                // Clamping normal y to 0.05 keeps near-vertical faces at a finite slope of about
                // 20 instead of dividing by zero.
                var up = Mathf.Max(0.05f, normals[i].y);
                // Rise over run, the tangent of the tilt: a normal y of 0.8 gives 0.6 / 0.8 =
                // 0.75.
                var slope = Mathf.Sqrt(Mathf.Max(0f, 1f - up * up)) / up;
                var vertex = vertices[i];
                // Depth is passed only for vertices up to 0.4 m above sea level on ground the sea
                // covers. It is positive under water.
                float? belowWater = level.HasValue && vertex.y < level.Value + 0.4f && sea.Covers(vertex.x, vertex.z)
                    ? level.Value - vertex.y
                    : (float?)null;
                colours[i] = Tint(slope, vertex.y - field.LowestM, belowWater);
            }
            return colours;
        }

        private bool Shore(Rect r)
        {
            // The rect is widened by 20 m on every side, so tiles just inland also count as shore.
            return field.Sea != null &&
                   field.Sea.NearShore(new Rect(r.x - 20f, r.y - 20f, r.width + 40f, r.height + 40f));
        }

        private void Update()
        {
            var cam = Camera.main;
            // Runs at most four times a second, on unscaled time.
            if (cam == null || Time.unscaledTime < lodAt) return;
            lodAt = Time.unscaledTime + 0.25f;
            var eye = cam.transform.position;
            var built = 0;
            foreach (var key in fine)
            {
                if (portals.Contains(key) || !tiles.TryGetValue(key, out var filter) || !lod.TryGetValue(key, out var meshes))
                    continue;
                var rect = TileRect(key.Item1, key.Item2);
                // dx and dz are the eye's distance to the rect on each axis, zero inside it. The
                // squared sum is compared, which avoids a square root.
                var dx = Mathf.Max(0f, Mathf.Max(rect.xMin - eye.x, eye.x - rect.xMax));
                var dz = Mathf.Max(0f, Mathf.Max(rect.yMin - eye.z, eye.z - rect.yMax));
                var far = dx * dx + dz * dz > DetailRange.M(FarM) * DetailRange.M(FarM);
                if (far && meshes.Item2 == null)
                {
                    // A tile over budget keeps its current mesh and is retried on a later pass.
                    if (built >= FarMeshesPerPass) continue;
                    // The far mesh has no portal holes, since portal tiles were skipped above.
                    meshes = (meshes.Item1, Mesh(key.Item1, key.Item2, FarStepM, false));
                    lod[key] = meshes;
                    built++;
                }
                var wanted = far ? meshes.Item2 : meshes.Item1;
                if (filter.sharedMesh != wanted)
                    filter.sharedMesh = wanted;
            }
        }

        private void Make(int i, int j, float step)
        {
            // Tunnel tiles get a step of at most 4 m, so the cut-out follows the portal more
            // closely.
            var portal = field.HasTunnelIn(TileRect(i, j));
            if (portal)
                step = Mathf.Min(step, PortalM);
            var mesh = Mesh(i, j, step, portal);
            var key = (i, j);
            if (!tiles.TryGetValue(key, out var filter))
            {
                var go = new GameObject($"Tile {i},{j}", typeof(MeshFilter), typeof(MeshRenderer));
                go.transform.SetParent(transform, false);
                go.GetComponent<MeshRenderer>().sharedMaterial = material;
                filter = tiles[key] = go.GetComponent<MeshFilter>();
            }
            // Both old meshes are destroyed. Resetting the far slot to null at the end makes
            // Update rebuild it from the new heights.
            if (lod.TryGetValue(key, out var old))
            {
                if (old.Item1 != null) Destroy(old.Item1);
                if (old.Item2 != null) Destroy(old.Item2);
            }
            else if (filter.sharedMesh != null)
            {
                Destroy(filter.sharedMesh);
            }
            filter.sharedMesh = mesh;
            lod[key] = (mesh, null);
            // Entries are never removed here, so a tile once fine stays in fine after a coarser
            // rebuild.
            if (step < TerrainField.CellM)
                fine.Add(key);
            if (portal)
            {
                portals.Add(key);
                return;
            }
            portals.Remove(key);
        }

        private Mesh Mesh(int i, int j, float step, bool portal)
        {
            var size = CellsPerTile * TerrainField.CellM;
            var x0 = field.Min.x + i * size;
            var z0 = field.Min.y + j * size;
            // The field's far edge; the last row and column of tiles are clipped to it.
            var maxX = field.Min.x + (field.Nx - 1) * TerrainField.CellM;
            var maxZ = field.Min.y + (field.Nz - 1) * TerrainField.CellM;
            var x1 = Mathf.Min(x0 + size, maxX);
            var z1 = Mathf.Min(z0 + size, maxZ);
            // Width is rounded to whole steps, with at least 2 vertices: a 128 m tile at step 10
            // gives 14 columns.
            var nx = Mathf.Max(2, Mathf.RoundToInt((x1 - x0) / step) + 1);
            var nz = Mathf.Max(2, Mathf.RoundToInt((z1 - z0) / step) + 1);
            var vertices = new Vector3[nx * nz];
            var uv = new Vector2[nx * nz];
            for (var r = 0; r < nz; r++)
            {
                for (var c = 0; c < nx; c++)
                {
                    // Lerp puts the last column exactly on x1 even when the width isn't a multiple
                    // of step.
                    var x = Mathf.Lerp(x0, x1, c / (nx - 1f));
                    var z = Mathf.Lerp(z0, z1, r / (nz - 1f));
                    vertices[r * nx + c] = new Vector3(x, field.HeightAt(x, z), z);
                    // World-based UVs repeat every 20 m, so the texture lines up across tiles.
                    uv[r * nx + c] = new Vector2(x / 20f, z / 20f);
                }
            }
            var triangles = new int[(nx - 1) * (nz - 1) * 6];
            var n = 0;
            for (var r = 0; r < nz - 1; r++)
            {
                for (var c = 0; c < nx - 1; c++)
                {
                    var a = r * nx + c;
                    var b = a + 1;
                    var d = a + nx;
                    var e = d + 1;
                    // In portal tiles, a cell whose centre lies in a tunnel portal gets no
                    // triangles, leaving a hole.
                    if (portal && field.InTunnelPortal((vertices[a].x + vertices[e].x) / 2f, (vertices[a].z + vertices[e].z) / 2f))
                        continue;
                    triangles[n++] = a;
                    triangles[n++] = e;
                    triangles[n++] = b;
                    triangles[n++] = a;
                    triangles[n++] = d;
                    triangles[n++] = e;
                }
            }
            var mesh = new Mesh
            {
                name = $"Terrain {i},{j}",
                indexFormat = vertices.Length > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16
            };
            // Trims the slots left unused by skipped portal cells.
            if (n < triangles.Length)
                Array.Resize(ref triangles, n);
            mesh.vertices = vertices;
            mesh.uv = uv;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // Colours are set after RecalculateNormals because Tint reads slope from the normals.
            mesh.colors = Tint(vertices, mesh.normals);
            return mesh;
        }
    }
}
