/*
 * Code-behind for a UserControl whose constructor does nothing beyond loading the layout defined
 * in XAML.
 */
using System.Windows.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// HeatMapWellPlateControl.xaml の相互作用ロジック
    /// </summary>
    public partial class HeatMapWellPlateControl : UserControl
    {
        public HeatMapWellPlateControl()
        {
            InitializeComponent();
        }
    }
}
