/*
 * Lists movie container formats; Avi is zero and so is the default value.
 */
namespace Welbetor.LS.ICM.Model.Models
{
    public enum MovieFileFormat
    {
        Avi,
        Wmv,
        QuickTime,
        Mp4,
    }
}
