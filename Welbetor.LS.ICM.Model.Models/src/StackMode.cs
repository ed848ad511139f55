/*
 * Chooses between Snap and ZStack acquisition; Snap is zero, the default.
 */
namespace Welbetor.LS.ICM.Model.Models
{
    public enum StackMode
    {
        Snap,
        ZStack,
    }
}
