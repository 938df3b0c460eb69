/*
 * Supplies a count of map chunks and each chunk by integer index, asynchronously.
 */
using System.Threading.Tasks;

namespace Welrelor.Indoor.Game.World.Scenery
{
    public interface ISceneryFeed
    {
        Task<int> ChunkCountAsync();
        Task<MapChunk> ChunkAsync(int index);
    }
}
