/*
 * Builds one rider: the bike, or a capsule when no bike prefab is given, plus a body posed onto it
 * when posing succeeds, each with its own RiderAppearance dressed in the same look. A body also
 * gets head hiding bound to the pose's head bone; a bike without a body gets its own RiderHead
 * instead.
 */
using UnityEngine;

namespace Welrelor.Indoor.Game.Rider
{
    // Spawns a bike with its rider body, both dressed in a look.
    public static class RiderModels
    {
        public sealed class Built
        {
            public GameObject Bike;
            public GameObject Body;
            public WheelSpin Wheels;
        }

        // The bike's own lens material, which the body's glasses take as their
        // template.
        static Material TranslucentLens(GameObject bike)
        {
            // Inactive children are searched too and the first match wins. A null result makes the
            // glasses clone their own lens material instead.
            foreach (var renderer in bike.GetComponentsInChildren<Renderer>(true))
                foreach (var material in renderer.sharedMaterials)
                    if (material != null && material.name == "rider:glasses") return material;
            return null;
        }

        public static Built Spawn(GameObject bikePrefab, GameObject maleBody, GameObject femaleBody,
            RiderLook look, Transform parent, float yawDegrees)
        {
            var bike = bikePrefab != null ? Object.Instantiate(bikePrefab, parent) : GameObject.CreatePrimitive(PrimitiveType.Capsule);
            // The capsule fallback is created without a parent, so this line is what places it
            // under parent.
            bike.transform.SetParent(parent, false);
            bike.transform.localRotation = Quaternion.Euler(0f, yawDegrees, 0f);
            var bikeLook = bike.AddComponent<RiderAppearance>();
            // Only the male body ships (RiderLook.WomenEnabled).
            var bodyPrefab = maleBody;
            GameObject body = null;
            // A body is only posed on a real bike; the capsule never gets one.
            if (bodyPrefab != null && bikePrefab != null)
            {
                body = Object.Instantiate(bodyPrefab, parent);
                body.transform.SetParent(parent, false);
                var pose = RiderPose.Attach(bike, body);
                if (pose == null)
                {
                    Object.Destroy(body);
                    body = null;
                }
                else
                {
                    // With fetching off on both, only hair nodes already in the models can show.
                    bikeLook.FetchHair = false;
                    var bodyLook = body.AddComponent<RiderAppearance>();
                    bodyLook.FetchHair = false;
                    // Read before the bike's look is applied below, so the template is still the
                    // bike's instantiated material and not its per-rider clone.
                    bodyLook.LensTemplate = TranslucentLens(bike);
                    bodyLook.Apply(look);
                    body.AddComponent<RiderHead>().Bone = pose.HeadBone;
                    body.AddComponent<MuscleFlex>().Pose = pose;
                }
            }
            bikeLook.Apply(look);
            if (body == null) bike.AddComponent<RiderHead>();
            // The body entry is null when no body was spawned.
            BlobShadow.Attach(parent, new[] { bike, body });
            return new Built { Bike = bike, Body = body, Wheels = WheelSpin.Attach(bike) };
        }
    }
}
