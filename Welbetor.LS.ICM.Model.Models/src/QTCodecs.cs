/*
 * Holds the "mov" file extension as a read-only instance field.
 */
namespace Welbetor.LS.ICM.Model.Models
{
    public class QTCodecs
    {
        public readonly string FileExtention = "mov";
    }
}
