/*
 * Scales desktop distances by one shared factor: M(100) gives 100 while Share is 1, and 55 when
 * Share equals MobileShare.
 */
using UnityEngine;

namespace Welrelor.Indoor.Game.World
{
    /// <summary>Drawn scenery at phone scale.</summary>
    public static class DetailRange
    {
        public const float MobileShare = 0.55f;
        public static float Share = 1f;

        public static float M(float desktopMetres)
            => desktopMetres * Share;
    }
}
