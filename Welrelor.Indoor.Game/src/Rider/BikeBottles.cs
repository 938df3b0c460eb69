using System;
using System.Collections.Generic;
using UnityEngine;

namespace Welrelor.Indoor.Game.Rider
{
    /// A water bottle and the alloy cage to hold it, built onto the frame of whichever bike
    /// the rider is on (the built-in bike, or a .glb that ships none).
    public static class BikeBottles
    {
        // 0.5 L bottle.
        const float BottleRadiusM = 0.037f;
        const float BottleClearM = 0.012f;
        const float CageGapM = 0.006f;
        const float DownBottleHeightM = 0.228f;
        const float SeatBottleHeightM = 0.200f;
        // How far from the bracket each cage sits along its tube.
        const float DownTubeFromBracketM = 0.220f;
        const float SeatTubeFromBracketM = 0.150f;
        static Mesh cageMesh;
        static readonly Dictionary<float, Mesh> bottleMeshes = new Dictionary<float, Mesh>();

        /// Fits the down tube and the seat tube to the frame's vertices and puts a cage and a
        /// bottle on each tube that was found.
        public static void Add(SkinnedMeshRenderer skin, Mesh source, Vector3[] posed, int rootBone,
                               Matrix4x4 toModel, Matrix4x4 modelToWorld, Vector3 bracket)
        {
            var body = skin.bones[rootBone];
            // An existing "bottle cage" child means this body was already fitted; returning keeps
            // repeated calls from stacking duplicates.
            if (body == null || body.Find("bottle cage") != null)
            {
                return;
            }
            // The frame is the bike body material, not the other rider:bike_ materials.
            int slot = Array.FindIndex(skin.sharedMaterials, m => m != null && m.name.StartsWith("rider:bike")
                                                                  && !m.name.StartsWith("rider:bike_"));
            // The slot indexes both materials and submeshes, so it must also be a valid submesh of
            // the source mesh.
            if (slot < 0 || slot >= source.subMeshCount)
            {
                return;
            }
            var pattern = Array.Find(skin.sharedMaterials, m => m != null && m.name.StartsWith("Canyon"));
            if (pattern == null)
            {
                return;
            }

            // Every vertex of the frame, in model space relative to the bracket.
            var frame = new List<Vector3>();
            // The set visits each vertex once, although it is shared by many triangles; indices
            // beyond the posed array are skipped.
            foreach (var tri in new HashSet<int>(source.GetTriangles(slot)))
            {
                if (tri < posed.Length)
                {
                    // Posed vertices are local to the skin: to world, then to model space, then
                    // relative to the bracket, which is the frame the corridor boxes are written
                    // in.
                    frame.Add(toModel.MultiplyPoint3x4(skin.transform.TransformPoint(posed[tri])) - bracket);
                }
            }

            // Each tube is fit from the vertices in a box where that tube leaves the bracket.
            (Vector3 c, Vector3 dir, Vector3 inside, float r)? down = Fit(frame, p =>
                    p.z > 0.08f && p.z < 0.34f && p.y > 0.05f && p.y < 0.44f && Mathf.Abs(p.x) < 0.05f,
                Vector3.up);
            (Vector3 c, Vector3 dir, Vector3 inside, float r)? seat = Fit(frame, p =>
                    p.z > -0.14f && p.z < 0.02f && p.y > 0.10f && p.y < 0.40f && Mathf.Abs(p.x) < 0.05f,
                Vector3.forward);
            if (!Application.isPlaying)
            {
                Debug.Log($"[bottles] frame {frame.Count} verts; down tube " +
                          (down == null ? "none" : $"{down.Value.c:F3} dir {down.Value.dir:F2} r {down.Value.r * 100:0.0} cm") +
                          "; seat tube " +
                          (seat == null ? "none" : $"{seat.Value.c:F3} dir {seat.Value.dir:F2} r {seat.Value.r * 100:0.0} cm"));
            }
            if (down == null && seat == null)
            {
                return;
            }

            var cageMat = BikeSurfaces.Cage(pattern);
            var bottleMat = BikeSurfaces.Bottle(pattern);
            var hoodMat = BikeSurfaces.Hoods(pattern);
            float downFrom = DownTubeFromBracketM;
            if (down != null && seat != null)
            {
                // How far along the down tube must its bottle sit to clear the seat tube's?
                var (dc, dd, dn, dr) = down.Value;
                var (sc, sd, sn, sr) = seat.Value;
                // Bottle axis point for each tube: the foot of the perpendicular from the bracket
                // onto the tube axis, pushed out along the inside direction by tube reach, cage
                // gap and bottle radius.
                var p1 = dc + dd * Vector3.Dot(-dc, dd) + dn * (dr + CageGapM + BottleRadiusM);
                var p2 = sc + sd * Vector3.Dot(-sc, sd) + sn * (sr + CageGapM + BottleRadiusM);
                var across = Vector3.Cross(dd, sd);
                float acrossLen = across.magnitude;
                // Below 0.1 the tubes are near parallel, the division blows up, and the default
                // spot is kept.
                if (acrossLen > 0.1f)
                {
                    // Where the two bottle axes meet along the down tube, plus room for both bottles.
                    float t = Vector3.Dot(Vector3.Cross(p2 - p1, sd), across) / across.sqrMagnitude;
                    // 0.086 is a little over two bottle radii (2 × 0.037 = 0.074); dividing by the
                    // sine of the angle between the tubes turns that gap into distance along the
                    // down tube, so a sharper angle pushes the bottle further up. Only ever moves
                    // the bottle up from the default 0.220 m.
                    downFrom = Mathf.Max(downFrom, t + 0.086f / acrossLen);
                }
            }

            foreach (var (fit, from, bottleH) in new[]
                     {
                         (down, downFrom, DownBottleHeightM),
                         (seat, SeatTubeFromBracketM, SeatBottleHeightM)
                     })
            {
                if (!fit.HasValue)
                {
                    continue;
                }
                var (center, dir, n, r) = fit.Value;
                // Foot of the perpendicular from the bracket (the origin here) onto the axis, then
                // "from" metres further along it.
                var mid = center + dir * (Vector3.Dot(-center, dir) + from);
                // 0.043 is the cage ring radius plus half its wire (0.040 + 0.00175) plus about
                // the plate and bolt depth, so the plate rests on the tube surface.
                var cageAt = mid + n * r + n * 0.043f;
                // Cage -Z faces the tube and Y runs up it, matching the axes CageMesh is built in.
                var cageRot = Quaternion.LookRotation(n, dir);
                Place("bottle cage", CageMesh(), cageMat, bracket + cageAt, cageRot, body, modelToWorld);
                Place("bottle", BottleMesh(bottleH), new[] { bottleMat, hoodMat }, bracket + cageAt, cageRot,
                    body, modelToWorld);
            }
            if (!Application.isPlaying)
            {
                Debug.Log($"[bottles] down bottle base {downFrom * 100:0.0} cm up the down tube");
            }
        }

        static void Place(string name, Mesh mesh, Material material, Vector3 model, Quaternion rotModel,
                          Transform parent, Matrix4x4 modelToWorld)
        {
            Place(name, mesh, new[] { material }, model, rotModel, parent, modelToWorld);
        }

        static void Place(string name, Mesh mesh, Material[] materials, Vector3 model, Quaternion rotModel,
                          Transform parent, Matrix4x4 modelToWorld)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterials = materials;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Uniform scale is assumed; only the x component of the model scale is applied.
            float s = modelToWorld.lossyScale.x;
            go.transform.SetPositionAndRotation(modelToWorld.MultiplyPoint3x4(model),
                modelToWorld.rotation * rotModel);
            go.transform.localScale = Vector3.one * s;
            // Keeping world position means the placed mesh stays where it was put, whatever
            // transform the bone has.
            go.transform.SetParent(parent, true);
        }

        /// <summary>
        /// The line through the points inside <paramref name="corridor"/>: centroid, main axis,
        /// the direction across it nearest <paramref name="insideHint"/>, and the tube's reach
        /// from the axis in that direction.
        /// </summary>
        static (Vector3 c, Vector3 dir, Vector3 inside, float r)? Fit(List<Vector3> points, Func<Vector3, bool> corridor, Vector3 insideHint)
        {
            var body = points.FindAll(p => corridor(p));
            // Under 40 vertices the corridor has not caught enough of a tube for a stable axis.
            if (body.Count < 40)
            {
                return null;
            }
            var c = Vector3.zero;
            foreach (var q in body)
            {
                c += q;
            }
            c /= body.Count;
            float xx = 0, xy = 0, xz = 0, yy = 0, yz = 0, zz = 0;
            foreach (var q in body)
            {
                var d = q - c;
                xx += d.x * d.x; xy += d.x * d.y; xz += d.x * d.z;
                yy += d.y * d.y; yz += d.y * d.z; zz += d.z * d.z;
            }
            var dir = Vector3.up;
            // Power iteration on the covariance matrix: 32 steps converge on the direction of
            // greatest spread, which is the tube's length. Starting at +Y means a start orthogonal
            // to the axis is unlikely for tubes rising from the bracket.
            for (int i = 0; i < 32; i++)
            {
                var s = new Vector3(xx * dir.x + xy * dir.y + xz * dir.z,
                    xy * dir.x + yy * dir.y + yz * dir.z, xz * dir.x + yz * dir.y + zz * dir.z);
                // A zero product means all points coincide along this direction; keep the last
                // direction rather than normalising a zero vector.
                if (s.sqrMagnitude < 1e-12f)
                {
                    break;
                }
                dir = s.normalized;
            }
            // The eigenvector's sign is arbitrary; pointing it upwards makes "from" distances run
            // away from the bracket for both tubes.
            if (dir.y < 0)
            {
                dir = -dir;
            }
            // The hint with its along-axis part removed; if the hint lies along the axis it
            // collapses to near zero and the fit is rejected.
            var inside = (insideHint - dir * Vector3.Dot(insideHint, dir)).normalized;
            if (inside.sqrMagnitude < 0.5f)
            {
                return null;
            }

            // How far each vertex reaches from the axis towards the inside.
            var runs = new List<float>(body.Count);
            foreach (var q in body)
            {
                runs.Add(Vector3.Dot(q - c, inside));
            }
            runs.Sort();
            // The 85th percentile, so no outlier decides it.
            float r = Mathf.Max(0.01f, runs[Mathf.Clamp(Mathf.RoundToInt(runs.Count * 0.85f), 0, runs.Count - 1)]);
            return (c, dir, inside, r);
        }

        /// <summary>
        /// The bottle, turned about +Y: a foot, a straight barrel up to the shoulder, then the
        /// neck, the collar bead and the nozzle. One mesh per height, kept for reuse.
        /// </summary>
        static Mesh BottleMesh(float height)
        {
            // A cached mesh that Unity has destroyed compares equal to null and is rebuilt.
            if (bottleMeshes.TryGetValue(height, out var mesh) && mesh != null)
            {
                return mesh;
            }
            float r = BottleRadiusM;
            // Everything above the side is laid out from neckTop, so the shoulder, neck and nozzle
            // keep their shape at any height and only the barrel gets longer.
            float neckTop = height - 0.058f;
            const float landR = 0.029f;
            mesh = Lathe(new[]
            {
                (0f, 0f), (r - 0.007f, 0f), (r - 0.001f, 0.008f),   // base dome to the foot ring
                (r, 0.030f), (r, neckTop),                          // the side
                (r - 0.003f, neckTop + 0.011f), (landR, neckTop + 0.020f), (landR - 0.004f, neckTop + 0.026f),   // shoulder and neck
            }, segments: 28);
            // Its first ring repeats the neck's last ring so the two lathes meet without a gap; as
            // a separate part it becomes its own submesh, for the hood material.
            var collar = Lathe(new[]
            {
                (landR - 0.004f, neckTop + 0.026f), (landR - 0.004f, neckTop + 0.044f),
                (landR - 0.007f, neckTop + 0.048f), (0.011f, neckTop + 0.048f),    // the bead
                (0.009f, neckTop + 0.052f), (0.009f, height), (0f, height),
            }, segments: 28);
            // Both parts are destroyed inside Combine; only the combined mesh is cached.
            return bottleMeshes[height] = Combine("bottle", new[] { mesh, collar });
        }

        /// <summary>
        /// The cage: a ring round the bottle's base, a spine up the back, a top tab, an upper
        /// hoop open at the front whose ends run down to a front band, and a plate with two
        /// bolts against the tube. Y is up the tube, -Z towards the tube.
        /// </summary>
        static Mesh CageMesh()
        {
            if (cageMesh != null)
            {
                return cageMesh;
            }
            const float R = 0.040f, clear = BottleClearM, w = 0.0035f;
            const float hoopH = 0.125f, hoopOpen = 70f, bandH = 0.072f, notch = 35f;
            var parts = new List<Mesh>
            {
                // The ring round the bottle's base.
                Strip(R, 0.014f, w, clear, clear, 0f, 360f),
                // The spine up the back.
                Strip(R, 0.012f, w, 0.006f, 0.150f, 180f, 180f),
                // The top tab.
                Strip(R, 0.010f, w, 0.152f, 0.152f, 160f, 200f),
                // The upper hoop, its ends running down to the front band.
                Strip(R, 0.010f, w, hoopH, hoopH, hoopOpen, 360f - hoopOpen),
                Strip(R, 0.009f, w, hoopH, bandH, hoopOpen, notch),
                Strip(R, 0.009f, w, hoopH, bandH, 360f - hoopOpen, 360f - notch),
                Strip(R, 0.010f, w, bandH, bandH, -notch, notch),
                // The plate against the tube, and its two bolts.
                Plate(0.016f, 0.075f, 0.004f, new Vector3(0f, 0.072f, -(R + 0.00175f + 0.002f))),
                Bolt(0.0045f, 0.002f, new Vector3(0f, 0.040f, -(R + 0.00175f + 0.004f))),
                Bolt(0.0045f, 0.002f, new Vector3(0f, 0.104f, -(R + 0.00175f + 0.004f)))
            };
            // One submesh, because the cage is placed with a single material.
            cageMesh = Combine("bottle cage", parts.ToArray(), oneSubmesh: true);
            return cageMesh;
        }

        static Mesh Plate(float wide, float tall, float thick, Vector3 at)
        {
            var s = new Vector3(wide, tall, thick) * 0.5f;
            var corners = new Vector3[8];
            int i = 0;
            for (int z1 = -1; z1 <= 1; z1 += 2)
            for (int y1 = -1; y1 <= 1; y1 += 2)
            for (int x1 = -1; x1 <= 1; x1 += 2)
            {
                corners[i++] = at + new Vector3(x1 * s.x, y1 * s.y, z1 * s.z);
            }
            int[] tris =
            {
                0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4,
                2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5
            };
            var m = new Mesh { vertices = corners, triangles = tris, uv = new Vector2[8] };
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>A short round head, <paramref name="tall"/> deep, facing -Z from <paramref name="at"/>.</summary>
        static Mesh Bolt(float r, float tall, Vector3 at)
        {
            var m = Lathe(new[] { (0f, 0f), (r, 0f), (r, tall), (0f, tall) }, segments: 12);
            var lift = Quaternion.FromToRotation(Vector3.up, Vector3.back);
            var v = m.vertices;
            for (int i = 0; i < v.Length; i++)
            {
                v[i] = lift * v[i] + at;
            }
            m.vertices = v;
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        static Mesh Strip(float R, float w, float t, float h0, float h1, float a0, float a1, int segments = 48)
        {
            // Equal angles give a straight vertical run, which needs no more than two segments.
            if (Mathf.Approximately(a0, a1))
            {
                segments = 2;
            }
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var tri = new List<int>();
            for (int i = 0; i <= segments; i++)
            {
                float f = (float)i / segments;
                float a = Mathf.Lerp(a0, a1, f) * Mathf.Deg2Rad;
                float y = Mathf.Lerp(h0, h1, f);
                var radial = new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a));
                var inner = radial * (R - t / 2);
                var outer = radial * (R + t / 2);
                foreach (var p in new[]
                         {
                             inner + Vector3.up * (y - w / 2), outer + Vector3.up * (y - w / 2),
                             outer + Vector3.up * (y + w / 2), inner + Vector3.up * (y + w / 2)
                         })
                {
                    v.Add(p);
                    uv.Add(new Vector2(f * 4, 0));
                }
            }
            for (int i = 0; i < segments; i++)
            {
                for (int c = 0; c < 4; c++)
                {
                    int a = i * 4 + c, b = i * 4 + (c + 1) % 4;
                    // Each ring has four corners; the quad between a corner pair on ring i and
                    // ring i+1 becomes two triangles.
                    int aa = a + 4, bb = b + 4;
                    tri.AddRange(new[] { a, aa, b, b, aa, bb });
                }
            }
            var caps = new[] { 0, 1, 2, 0, 2, 3 };
            int last = segments * 4;
            // The first end cap is wound the other way from the last, so both face outward.
            tri.AddRange(new[] { caps[0], caps[2], caps[1], caps[3], caps[5], caps[4] });
            tri.AddRange(new[] { last, last + 1, last + 2, last, last + 2, last + 3 });
            var m = new Mesh { vertices = v.ToArray(), uv = uv.ToArray(), triangles = tri.ToArray() };
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>Profile is (r, h) pairs; revolves them about +Y; u runs round the axis, v up it.</summary>
        static Mesh Lathe((float r, float h)[] profile, int segments)
        {
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var tri = new List<int>();
            for (int j = 0; j < profile.Length; j++)
            {
                for (int i = 0; i <= segments; i++)
                {
                    float a = (float)i / segments * Mathf.PI * 2f;
                    v.Add(new Vector3(Mathf.Cos(a) * profile[j].r, profile[j].h, Mathf.Sin(a) * profile[j].r));
                    uv.Add(new Vector2((float)i / segments * 3, profile[j].h * 12));
                }
            }
            for (int j = 0; j + 1 < profile.Length; j++)
            {
                for (int i = 0; i < segments; i++)
                {
                    // Rings are segments+1 long because the seam vertex is repeated to give u its
                    // own 0 and 3 ends.
                    int a = j * (segments + 1) + i, b = a + 1, c = a + segments + 1, d = c + 1;
                    tri.AddRange(new[] { a, b, c, b, d, c });
                }
            }
            var m = new Mesh { vertices = v.ToArray(), uv = uv.ToArray(), triangles = tri.ToArray() };
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        // Merges the parts into one mesh, one submesh per part, and destroys the parts.
        // `oneSubmesh` folds them all into one triangle set.
        static Mesh Combine(string name, Mesh[] parts, bool oneSubmesh = false)
        {
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var uv = new List<Vector2>();
            var byPart = new List<int[]>();
            foreach (var part in parts)
            {
                int off = v.Count;
                v.AddRange(part.vertices);
                n.AddRange(part.normals);
                var u = part.uv;
                // Parts without a full UV set get zeros so the merged arrays stay the same length.
                uv.AddRange(u != null && u.Length == part.vertexCount ? u : new Vector2[part.vertexCount]);
                var tri = part.triangles;
                for (int i = 0; i < tri.Length; i++)
                {
                    // Shift by the vertices already merged so indices point into the combined
                    // array.
                    tri[i] += off;
                }
                byPart.Add(tri);
                UnityEngine.Object.DestroyImmediate(part);
            }
            if (oneSubmesh)
            {
                var all = new List<int>();
                foreach (var tri in byPart)
                {
                    all.AddRange(tri);
                }
                byPart = new List<int[]> { all.ToArray() };
            }
            var mesh = new Mesh { name = name, vertices = v.ToArray(), normals = n.ToArray(), uv = uv.ToArray(),
                subMeshCount = byPart.Count };
            for (int i = 0; i < byPart.Count; i++)
            {
                mesh.SetTriangles(byPart[i], i);
            }
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
