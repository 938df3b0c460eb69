using UnityEngine;

namespace Welrelor.Indoor.Game.Rider
{
    /// <summary>
    ///     The rider's ground shadow, in place of the models' own: a plain feathered quad,
    ///     0.85 m wide and 2.3 m long, under the followed transform, turned with it and pushed
    ///     0.35 m away from the sun along the ground.
    /// </summary>
    public sealed class BlobShadow : MonoBehaviour
    {
        private const float WidthM = 0.85f;
        private const float LengthM = 2.3f;
        private const float OffsetM = 0.35f;
        private const float LiftM = 0.012f;

        private static Shader shader;
        private static Mesh quad;
        private static Light sun;

        private Transform follow;
        private Transform blob;
        private Material material;

        /// <summary>
        ///     Turns off shadow casting on every renderer of the given models and adds the blob
        ///     shadow as a child of 'follow'. Does nothing more if the shadow shader is missing or
        ///     not supported.
        /// </summary>
        public static void Attach(Transform follow, params GameObject[] models)
        {
            foreach (GameObject model in models)
            {
                if (model != null)
                {
                    foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
                    {

                        // The models' own shadows are turned off before the shader check. If the
                        // shader is missing, the rider therefore ends up with no shadow at all.
                        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    }
                }
            }

            // The shader and the quad are static and are loaded or built once, then shared by
            // every shadow.
            shader ??= Resources.Load<Shader>("WelrelorBlobShadow");

            if (shader == null || !shader.isSupported)
            {
                return;
            }

            quad ??= MakeQuad();

            GameObject go = new GameObject("Rider shadow");
            go.transform.SetParent(follow, false);
            go.AddComponent<MeshFilter>().sharedMesh = quad;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            // Each shadow has its own material, so _Size affects only this shadow; it is
            // destroyed with the shadow.
            Material material = new Material(shader);
            material.SetVector("_Size", new Vector4(WidthM, LengthM, 0f, 0f));
            mr.sharedMaterial = material;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // The mesh is a unit quad, so this scale alone sets its 0.85 m by 2.3 m size on the
            // ground.
            go.transform.localScale = new Vector3(WidthM, 1f, LengthM);
            BlobShadow shadow = go.AddComponent<BlobShadow>();
            shadow.follow = follow;
            shadow.blob = go.transform;
            shadow.material = material;
        }

        private void OnDestroy() => Destroy(material);

        private static Mesh MakeQuad()
        {
            Mesh m = new Mesh { name = "Blob shadow quad" };
            m.vertices = new[]
            {
                new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, -0.5f),
                new Vector3(-0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, 0.5f)
            };
            m.uv = new[]
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f)
            };
            // The winding order makes the quad face up when seen from above.
            m.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            m.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
            m.RecalculateBounds();
            return m;
        }

        private void LateUpdate()
        {
            if (follow == null)
            {
                Destroy(gameObject);
                return;
            }


            if (sun == null)
            {
                // The shadow takes the first Light that is found, not necessarily the directional
                // one. The result is stored in a static field and shared by every shadow.
                sun = FindAnyObjectByType<Light>();
            }

            Vector3 forward = follow.forward;
            blob.rotation = Quaternion.LookRotation(forward, Vector3.up);
            Vector3 offset = Vector3.zero;
            if (sun != null)
            {
                offset = Vector3.ProjectOnPlane(sun.transform.forward, Vector3.up);
                // When the sun points almost straight down, its ground projection is near zero, so
                // no offset is applied instead of an unstable direction.
                offset = offset.sqrMagnitude > 0.0001f ? offset.normalized * OffsetM : Vector3.zero;
            }

            // Lifted slightly so the quad does not z-fight with the ground.
            blob.position = follow.position + offset + (Vector3.up * LiftM);
        }
    }
}
