/*
 * Holds a ride's physical inputs as plain mutable fields, with no defaults or validation.
 */
using UnityEngine;

namespace Welrelor.Indoor.Game.Ride
{
    public struct RideConditions
    {
        public float MassKg;
        public float CdA;
        public float Crr;
        public float Rho;
        public float HeadwindMs;
        public float DraftFactor;
    }
}
