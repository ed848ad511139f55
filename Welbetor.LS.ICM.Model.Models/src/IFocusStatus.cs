/*
 * Read-only flags for whether AF and SF are available.
 */
namespace Welbetor.LS.ICM.Model.Models
{
    public interface IFocusStatus
    {
        bool IsAfAbailable { get; }

        bool IsSfAbailable { get; }

    }
}
