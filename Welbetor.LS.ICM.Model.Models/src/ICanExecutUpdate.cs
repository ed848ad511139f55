/*
 * Contract for objects that can be told to raise a can-execute change notification.
 */
namespace Welbetor.LS.ICM.Model.Models
{
    public interface ICanExecutUpdate
    {
    void RaiseCanExecuteChanged();
    }
}
