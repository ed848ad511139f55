/*
 * Wraps a COM port settings view model built from a port name and caption, replacing it on each
 * SetSource call and notifying bindings of the swap.
 */
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Utility.WpfControlLibrary;
namespace Welbetor.LS.ICM.AdjustmentTool.ViewModel
{
    public class ComPortSettingWrapperViewModel : ViewModelBase
    {
        private COMPortSettingViewModel comPortSettingViewModel;
        public void SetSource(string name, string caption)
        {
            var comPort = new COMPort()
            {
                Name = name, Caption = caption
            };

            // Assigning through the property rather than the field raises the change notification,
            // so bound views pick up the new instance.
            ComPortSettingViewModel = new COMPortSettingViewModel(comPort);
        }

        public COMPortSettingViewModel ComPortSettingViewModel
        {
            get => this.comPortSettingViewModel;

            set
            {
                this.comPortSettingViewModel = value;
                // There is no equality check, so every assignment raises the notification, even
                // when the value is the same.
                this.RaisePropertyChanged(nameof(this.ComPortSettingViewModel));
            }
        }
    }
}
