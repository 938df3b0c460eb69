/*
 * Builds standalone meshes for the route and the ground: a road ribbon and curb strips from a
 * RoutePath, and one terrain mesh over the whole TerrainField grid. Road and Curbs call RoadFrames
 * with identical arguments, so the curb's inner edge meets the road edge frame for frame. Both
 * clamp side offsets with the same limits and lower the frames flagged by Duplicates by
 * RetraceDepthBias. Road and Terrain share Finish, while Curbs builds its own mesh because it uses
 * vertex colours rather than UVs.
 */
using System.Collections.Generic;
using Welrelor.Indoor.Game.Route;
using UnityEngine;

namespace Welrelor.Indoor.Game.World
{
    public static class WorldBuilder
    {
        /// <summary>
        /// Lift of the road above the frame height; curbs sit 0.03 m below it.
        /// </summary>
        public const float RoadSurfaceOffset = 0.05f;
        public const float CurbWidthM = 1.1f;

        public static Mesh Road(RoutePath path)
        {
            // Same sampling as Curbs. Changing one argument list without the other would separate
            // the road and curb edges.
            var frames = RoadFrames.Adaptive(path, 10f, 0.043633234f, 0.025f, 8, 12000);
            var limits = RoadFrames.InnerOffsetLimits(frames, RoadFrames.InnerOffsetSafety);
            var same = RoadFrames.Duplicates(frames, path.Length, RoadFrames.HalfWidth, 0.75f, 60f, 0.7f);
            var count = frames.Count;
            var vertices = new Vector3[count * 2];
            var uv = new Vector2[count * 2];
            var triangles = new int[(count - 1) * 6];
            for (var i = 0; i < count; i++)
            {
                var frame = frames[i];
                // Frames flagged by Duplicates are lowered by RetraceDepthBias, so that stretch
                // sits slightly below the rest.
                var y = frame.P.y + RoadSurfaceOffset - (same[i] ? RoadFrames.RetraceDepthBias : 0f);
                // Both edges pass through ClampOffset, so either may end up narrower than
                // HalfWidth where the limits require.
                var rightOffset = RoadFrames.ClampOffset(limits, i, RoadFrames.HalfWidth);
                var leftOffset = RoadFrames.ClampOffset(limits, i, -RoadFrames.HalfWidth);
                // Even indices hold the edge on the +normal side, odd indices the −normal side.
                vertices[i * 2] = new Vector3(frame.P.x + frame.Nx * rightOffset, y, frame.P.z + frame.Nz * rightOffset);
                vertices[i * 2 + 1] = new Vector3(frame.P.x + frame.Nx * leftOffset, y, frame.P.z + frame.Nz * leftOffset);
                // v advances one unit per 9 of F·path.Length, repeating the texture along the
                // road.
                var v = frame.F * path.Length / 9f;
                uv[i * 2] = new Vector2(0f, v);
                uv[i * 2 + 1] = new Vector2(1f, v);
            }
            for (var i = 0; i < count - 1; i++)
            {
                var a = i * 2;
                var o = i * 6;
                // Two triangles per pair of frames join this frame's edges (a, a+1) to the next
                // frame's (a+2, a+3).
                triangles[o] = a;
                triangles[o + 1] = a + 2;
                triangles[o + 2] = a + 1;
                triangles[o + 3] = a + 1;
                triangles[o + 4] = a + 2;
                triangles[o + 5] = a + 3;
            }
            return Finish("Road", vertices, uv, triangles);
        }

        /// <summary>
        /// One mesh over the full field at CellM spacing, with no tiling, LOD or portal holes. Its
        /// grid layout and winding match TerrainTiles' Mesh.
        /// </summary>
        public static Mesh Terrain(TerrainField field)
        {
            var nx = field.Nx;
            var nz = field.Nz;
            var vertices = new Vector3[nx * nz];
            var uv = new Vector2[nx * nz];
            for (var j = 0; j < nz; j++)
            {
                for (var i = 0; i < nx; i++)
                {
                    var x = field.Min.x + i * TerrainField.CellM;
                    var z = field.Min.y + j * TerrainField.CellM;
                    vertices[j * nx + i] = new Vector3(x, field.HeightAt(x, z), z);
                    uv[j * nx + i] = new Vector2(x / 20f, z / 20f);
                }
            }
            var triangles = new int[(nx - 1) * (nz - 1) * 6];
            var n = 0;
            for (var j = 0; j < nz - 1; j++)
                for (var i = 0; i < nx - 1; i++)
                {
                    var a = j * nx + i;
                    var b = a + 1;
                    var c = a + nx;
                    var d = c + 1;
                    triangles[n++] = a;
                    triangles[n++] = d;
                    triangles[n++] = b;
                    triangles[n++] = a;
                    triangles[n++] = c;
                    triangles[n++] = d;
                }
            return Finish("Terrain", vertices, uv, triangles);
        }

        public static readonly Color32 CurbColour = new Color32(216, 211, 191, 255);
        public static readonly Color32 SkirtColour = new Color32(189, 184, 165, 255);

        public static Mesh Curbs(RoutePath path, System.Func<float, float, float> groundAt = null)
        {
            var frames = RoadFrames.Adaptive(path, 10f, 0.043633234f, 0.025f, 8, 12000);
            var limits = RoadFrames.InnerOffsetLimits(frames, RoadFrames.InnerOffsetSafety);
            var same = RoadFrames.Duplicates(frames, path.Length, RoadFrames.HalfWidth, 0.75f, 60f, 0.7f);
            var n = frames.Count;
            var vertices = new List<Vector3>(n * 8);
            var colors = new List<Color32>(n * 8);
            var triangles = new List<int>(n * 24);
            // The curb top sits 0.02 m above the frame, 0.03 m under the road surface.
            var lift = RoadSurfaceOffset - 0.03f;
            // The skirt's top row is 5 mm under the curb edge, so the curb and the skirt have
            // separate vertices and colours at that corner.
            const float skirtDrop = 0.005f;

            // Side 1 builds one curb and −1 the mirrored one; baseIndex keeps each side's indices
            // apart.
            foreach (var side in new[] { 1f, -1f })
            {
                var baseIndex = vertices.Count;
                for (var i = 0; i < n; i++)
                {
                    var frame = frames[i];
                    var y = frame.P.y + lift - (same[i] ? RoadFrames.RetraceDepthBias : 0f);
                    var innerOffset = RoadFrames.ClampOffset(limits, i, side * RoadFrames.HalfWidth);
                    var outerOffset = RoadFrames.ClampOffset(limits, i, side * (RoadFrames.HalfWidth + CurbWidthM));
                    var outerX = frame.P.x + frame.Nx * outerOffset;
                    var outerZ = frame.P.z + frame.Nz * outerOffset;
                    // Without groundAt, the ground at the outer edge is taken as 0.18 m below the
                    // frame.
                    var surface = groundAt != null ? groundAt(outerX, outerZ) : frame.P.y - 0.18f;
                    // 1 cm below the lower of the ground and frame − 0.18. With the frame at 100,
                    // ground at 99.5 gives 99.49 and ground at 100.3 gives 99.81.
                    var floor = Mathf.Min(surface, frame.P.y - 0.18f) - 0.01f;
                    // Four vertices per frame: inner top, outer top, outer skirt top and skirt
                    // bottom.
                    vertices.Add(new Vector3(frame.P.x + frame.Nx * innerOffset, y, frame.P.z + frame.Nz * innerOffset));
                    colors.Add(CurbColour);
                    vertices.Add(new Vector3(outerX, y, outerZ));
                    colors.Add(CurbColour);
                    vertices.Add(new Vector3(outerX, y - skirtDrop, outerZ));
                    colors.Add(SkirtColour);
                    vertices.Add(new Vector3(outerX, floor, outerZ));
                    colors.Add(SkirtColour);
                }
                for (var i = 0; i < n - 1; i++)
                {
                    var a = baseIndex + i * 4;
                    var b = a + 4;
                    // The winding is chosen by the sign of the cross product's y, so the top faces
                    // up on both sides even though mirroring reverses the vertex order.
                    if (Vector3.Cross(vertices[b] - vertices[a], vertices[a + 1] - vertices[a]).y >= 0f)
                        triangles.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                    else
                        triangles.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                    // The skirt is added with both windings, so it shows from either side.
                    triangles.AddRange(new[] { a + 2, b + 2, a + 3, a + 3, b + 2, b + 3 });
                    triangles.AddRange(new[] { a + 2, a + 3, b + 2, a + 3, b + 3, b + 2 });
                }
            }

            var mesh = new Mesh { name = "Curbs" };
            mesh.indexFormat = vertices.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Chooses 32-bit indices past 65000 vertices, then recomputes normals and bounds from the
        /// given arrays.
        /// </summary>
        private static Mesh Finish(string name, Vector3[] vertices, Vector2[] uvs, int[] triangles)
        {
            var mesh = new Mesh { name = name };
            mesh.indexFormat = vertices.Length > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
