/*
 * Code-behind for a tab that only loads its XAML, so all of its behaviour comes from markup and
 * bindings.
 */
using System.Windows;
using System.Windows.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// MeasurementDataTab.xaml の相互作用ロジック
    /// </summary>
    public partial class MeasurementDataTab : UserControl
    {
        public MeasurementDataTab()
        {
            InitializeComponent();
        }
    }
}
