/*
 * View model with no members beyond an empty parameterless constructor.
 */
namespace Welbetor.LS.ICM.Views.OperationView.Views.Control
{
    public class ContainerControlViewModel
    {
        public ContainerControlViewModel()
        {
        }
    }
}
