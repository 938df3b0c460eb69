/*
 * Holds one placed tree's position, scale, yaw and conifer flag as plain fields.
 */
using UnityEngine;

namespace Welrelor.Indoor.Game.World.Scenery
{
    public struct PlantedTree
    {
        public Vector3 Position;
        public float Scale, Yaw;
        public bool Conifer;
    }
}
