using System.Collections.Generic;
using UnityEngine;

namespace Welrelor.Indoor.Game.Rider
{
    // Hides the rider's own head while the look has a helmet on.
    //
    // A skinned part counts as head when most of its vertices follow the Head
    // bone as their main influence; those parts stop rendering while hidden.
    // The Bone, when set, is shrunk in LateUpdate every frame, after the
    // animation has written it, and restored when the head shows again.
    public sealed class RiderHead : MonoBehaviour
    {
        readonly List<Renderer> parts = new();
        bool visible = true;

        void Awake()
        {
            foreach (var skinned in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var mesh = skinned.sharedMesh;
                if (mesh == null || skinned.bones == null) continue;
                // Parts not bound to a bone named exactly "Head" are never hidden.
                int head = System.Array.FindIndex(skinned.bones, b => b != null && b.name == "Head");
                if (head < 0) continue;
                var weights = mesh.boneWeights;
                if (weights.Length == 0) continue;
                int driven = 0;
                foreach (var weight in weights)
                    if (weight.boneIndex0 == head && weight.weight0 >= 0.5f) driven++;
                // Strict majority: 50 of 100 vertices is not enough, 51 is.
                if (driven * 2 > weights.Length) parts.Add(skinned);
            }
        }

        void LateUpdate()
        {
            // Rewritten every frame because the animation restores the bone's scale each update.
            if (Bone != null && !visible) Bone.localScale = Vector3.one * 1e-3f;
        }

        public void SetVisible(bool show)
        {
            // Repeated calls with the same value do nothing, so the bone scale is reset only on a
            // real change.
            if (show == visible) return;
            visible = show;
            // Restores full scale on any change; when hiding, LateUpdate shrinks it again before
            // render.
            if (Bone != null) Bone.localScale = Vector3.one;
            foreach (var part in parts)
                if (part != null) part.forceRenderingOff = !show;
        }

        public Transform Bone;
    }
}
