using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.OperationWindowICM.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// The image tab's well selector: the well plate the user picks the current well on.
    /// </summary>
    public class WellSelecterViewModel : ViewModelBase
    {
        public WellSelecterViewModel(WellPlateViewModel wellPlateViewModel)
        {
            this.WellPlateViewModel = wellPlateViewModel;
        }

        public WellPlateViewModel WellPlateViewModel { get; private set; }
    }
}
