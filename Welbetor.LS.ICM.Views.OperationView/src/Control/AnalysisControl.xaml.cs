/*
 * Empty view model: its parameterless constructor sets no state and there are no members.
 */
namespace Welbetor.LS.ICM.Views.OperationView.Views.Control
{
    public class AnalysisControlViewModel
    {
        public AnalysisControlViewModel()
        {
        }
    }
}
