/*
 * Code-behind for a selector control that loads its XAML. Its two DataContextChanged handlers read
 * the new value and discard it, so they change no state.
 */
using System.Windows;
using System.Windows.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public partial class WellAnalysisSelecter : UserControl
    {
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            _ = e.NewValue;
        }
        public WellAnalysisSelecter()
        {
            InitializeComponent();
        }
        private void WellPlateControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            _ = e.NewValue;
        }
    }
}
