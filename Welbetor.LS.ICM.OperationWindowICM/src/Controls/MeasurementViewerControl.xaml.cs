/*
 * Code-behind for the viewer control; it only loads its XAML layout in the constructor.
 */
using System.Windows;


using System.Windows.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// ビュワーの本体
    /// </summary>
    public partial class MeasurementViewerControl : UserControl
    {

        public MeasurementViewerControl()
        {
            InitializeComponent();
        }

    }
}
