/*
 * Ranks update levels by integer value, from None at zero up to Required.
 */
namespace Welrelor.Indoor.Game.Updates
{
    public enum UpdateLevel
    {
        None,
        Optional,
        Recommended,
        Required,
    }
}
