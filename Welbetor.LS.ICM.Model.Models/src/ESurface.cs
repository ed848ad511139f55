/*
 * Surface choices, with Unable as the default value zero.
 */
namespace Welbetor.LS.ICM.Model.Models
{
    public enum ESurface
    {
        Unable,
        GlassLower,
        GlassUpper,
        Medium_Air,
        Air_Immersion,
    }
}
