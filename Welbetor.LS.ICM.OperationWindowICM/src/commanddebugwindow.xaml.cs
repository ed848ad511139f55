/*
 * Window code-behind that only builds its XAML content and exposes two settable properties, an
 * imaging protocol and a measurement context; no code in this class reads either property.
 */
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.Models.ModelData.Schema;
 
namespace Welbetor.LS.ICM.OperationWindowICM
{
    /// <summary>
    /// Interaction logic for commanddebugwindow.xaml
    /// </summary>
    public partial class ForDebugWindow : Window
    {
        private MeasurementContextViewModel measurementContextViewModel;

        public ForDebugWindow()
        {
            InitializeComponent();
        }

        public ImagingProtocol MeasurementSetting
        {
            get;
            set;
        }

        /// <summary>
        /// Plain storage with no change notification, so bindings read it once and do not see later
        /// assignments.
        /// </summary>
        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get
            {
                return measurementContextViewModel;
            }
            set
            {
                measurementContextViewModel = value;
            }
        }
    }
}
