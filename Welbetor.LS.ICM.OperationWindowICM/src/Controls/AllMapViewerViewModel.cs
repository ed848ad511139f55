/*
 * Exposes the protocol status of a measurement context for binding, and raises a ProtocolStatus
 * change whenever the context's status object fires SatusChanged.
 */
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public class AllMapViewerViewModel : ViewModelBase
    {
        private MeasurementContextViewModel measurementContextViewModel;
        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get => measurementContextViewModel;
            // The assigned context must not be null, because the setter subscribes through it and
            // the ProtocolStatus getter reads it; assign it before ProtocolStatus is read.
            set
            {
                measurementContextViewModel = value;
                measurementContextViewModel.ProtocolStatus.SatusChanged += ProtocolStatus_SatusChanged;
            }
        }

        private void ProtocolStatus_SatusChanged(object sender, Model.Primitive.SatusChangedEventArg<EProtocolStatus> e)
        {
            RaisePropertyChanged(nameof(ProtocolStatus));
        }

        public EProtocolStatus ProtocolStatus => measurementContextViewModel.ProtocolStatus.Status;
    }
}
