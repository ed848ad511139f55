/*
 * Chooses between monochromatic and multicolor laser operation; Monochromatic is zero.
 */
namespace Welbetor.LS.ICM.Model.Models
{
    public enum LaserMode
    {
        Monochromatic,
        Multicolor,
    }
}
