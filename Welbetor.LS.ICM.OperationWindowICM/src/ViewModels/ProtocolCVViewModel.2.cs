/*
 * Holds two settable references, one to an ExperimentViewModel and one to a ProtocolLoadViewModel,
 * with no logic of its own; the constructor does nothing.
 */
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.GalaSoftMvvmLight;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class ProtocolCVViewModel : ViewModelBase
    {
        public ExperimentViewModel ExperimentViewModel { get; set; }
        public ProtocolLoadViewModel ProtocolLoadViewModel { get; set; }
        public ProtocolCVViewModel()
        {
        }
    }
}
