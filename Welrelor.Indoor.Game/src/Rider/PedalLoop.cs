using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Welrelor.Indoor.Game.Rider
{
    /// Plays a pedal clip on the bike through its own playable graph. The playback
    /// speed follows Cadence, so one clip length is one crank turn at any cadence.
    public sealed class PedalLoop : MonoBehaviour
    {
        PlayableGraph graph;
        AnimationClipPlayable pedal;
        float clipLength = 1f;

        public float Cadence = 85f;

        public static PedalLoop Start(GameObject bike, AnimationClip clip)
        {
            if (clip == null || bike == null)
                return null;

            var loop = bike.AddComponent<PedalLoop>();
            if (!bike.TryGetComponent<Animator>(out var animator))
                animator = bike.AddComponent<Animator>();
            loop.graph = PlayableGraph.Create("Pedal " + bike.name);
            loop.pedal = AnimationClipPlayable.Create(loop.graph, clip);
            AnimationPlayableOutput.Create(loop.graph, "Pedal", animator).SetSourcePlayable(loop.pedal);
            loop.clipLength = clip.length;
            loop.graph.Play();
            return loop;
        }

        void Update()
        {
            if (pedal.IsValid())
                pedal.SetSpeed(clipLength * Cadence / 60f);
        }

        void OnDestroy()
        {
            // The graph is not owned by the animator and must be destroyed here or it stays
            // allocated.
            if (graph.IsValid())
                graph.Destroy();
        }
    }
}
