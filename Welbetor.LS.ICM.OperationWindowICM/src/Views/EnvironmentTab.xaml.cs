using System.Windows.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// The environment tab of the control panel: the environment (temperature, CO2, water
    /// supply) settings. The control panel hands the equipment status view model to
    /// environmentControl.
    /// </summary>
    public partial class EnvironmentTab : UserControl
    {
        public EnvironmentTab()
        {
            InitializeComponent();
        }
    }
}
