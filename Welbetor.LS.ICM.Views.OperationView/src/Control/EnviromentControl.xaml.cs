/*
 * Placeholder view model whose constructor does nothing and which holds no state.
 */
namespace Welbetor.LS.ICM.Views.OperationView.Views.Control
{
    public class EnviromentControlViewModel
    {
        public EnviromentControlViewModel()
        {
        }
    }
}
