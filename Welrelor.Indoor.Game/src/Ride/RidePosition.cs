/*
 * Lists four riding positions; Tops is the default zero value.
 */
namespace Welrelor.Indoor.Game.Ride
{
    public enum RidePosition
    {
        Tops,
        Hoods,
        Drops,
        Aero,
    }
}
