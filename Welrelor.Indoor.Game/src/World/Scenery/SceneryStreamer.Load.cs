/*
 * Fetches one chunk as a coroutine. It polls the feed's task every frame and waits between failed
 * attempts. It gives up after 30 attempts or if the window has moved away, and otherwise registers
 * the chunk and runs Build on it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Welrelor.Indoor.Game.Route;
using Welrelor.Indoor.Game.UI;
using UnityEngine;
using UnityEngine.Rendering;

namespace Welrelor.Indoor.Game.World.Scenery
{
    // The streaming coroutine, continued from SceneryStreamer.cs.
    public partial class SceneryStreamer
    {
        // Fetches one chunk, retrying up to 30 times, and builds it if it is still in
        // the window when it arrives.
        IEnumerator Load(int index)
        {
            // While the index is in loading, Follow will not start a second coroutine for it. It
            // is removed once the attempts end, whether or not they succeeded.
            loading.Add(index);
            Stage = "Fetching the map around your route";
            MapChunk data = null;
            int attempt = 0;
            while (data == null && attempt < 30)
            {
                var request = feed.ChunkAsync(index);
                while (!request.IsCompleted) yield return null;
                if (request.IsCompletedSuccessfully) { data = request.Result; break; }
                var cause = request.Exception?.GetBaseException();
                // A SceneryNotReady failure waits for the delay it carries and is not logged. Any
                // other failure backs off by 2 s per attempt, capped at 30: attempt 0 waits 2 s,
                // attempt 4 waits 10 s, and attempt 14 or later waits 30 s.
                var wait = cause is SceneryNotReady notReady ? notReady.RetryAfterSeconds : Mathf.Min(30f, 2f * (attempt + 1));
                if (cause is not SceneryNotReady) UnityEngine.Debug.LogWarning($"[scenery] chunk {index}: {cause?.Message}; retrying in {wait:0}s");
                yield return new WaitForSeconds(wait);
                attempt++;
            }
            loading.Remove(index);
            // The rider may have moved while the fetch ran, so the window is worked out again from
            // current. A chunk that is no longer in it is dropped without being built.
            if (data == null || !Window(current, chunkCount, path.Closed).Contains(index)) yield break;

            var chunk = new Chunk { Root = new GameObject($"Scenery {index}") };
            // The chunk is registered before Build runs, so Release can find it mid-build and
            // LoadFraction counts it as two thirds.
            chunks[index] = chunk;
            yield return Build(data, chunk, index);
        }
    }
}
