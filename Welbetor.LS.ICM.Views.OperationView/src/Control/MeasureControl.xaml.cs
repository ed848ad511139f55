/*
 * View model with no members; its parameterless constructor performs no work.
 */
namespace Welbetor.LS.ICM.Views.OperationView.Views.Control
{
    public class MeasureControlViewModel
    {
        public MeasureControlViewModel()
        {
        }
    }
}
