/*
 * Empty view model; the constructor sets no state and there are no members.
 */
namespace Welbetor.LS.ICM.Views.OperationView.Views.Status
{
    public class StatusPannelViewModel
    {
        public StatusPannelViewModel()
        {
        }
    }
}
