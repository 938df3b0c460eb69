using UnityEngine;

namespace Welrelor.Indoor.Game.World
{
    /// <summary>
    /// Road sample at a point; the heading and lateral vectors are perpendicular xz units.
    /// </summary>
    public struct RoadFrame
    {
        public float F;
        public Vector3 P;
        /// <summary>Heading (travel direction), unit, xz.</summary>
        public float Tx, Tz;
        /// <summary>Lateral unit on the right of travel, xz.</summary>
        public float Nx, Nz;
    }
}
