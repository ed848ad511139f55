/*
 * Holds the "avi" file extension as a read-only instance field.
 */
namespace Welbetor.LS.ICM.Model.Models
{
    public class AviCodecs
    {
        public readonly string FileExtention = "avi";
    }
}
