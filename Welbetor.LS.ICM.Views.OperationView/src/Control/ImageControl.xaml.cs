/*
 * Empty view model: the constructor sets nothing and no data is kept.
 */
namespace Welbetor.LS.ICM.Views.OperationView.Views.Control
{
    public class ImageControlViewModel
    {
        public ImageControlViewModel()
        {
        }
    }
}
