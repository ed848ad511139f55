/*
 * Code-behind for an info bar whose well select button click closes the popup named popupWIndex.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// AdvancedViewerControlInfoBar.xaml の相互作用ロジック
    /// </summary>
    public partial class AdvancedViewerControlInfoBar
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public AdvancedViewerControlInfoBar()
        {
            InitializeComponent();
        }
        private void WellSelectButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting IsOpen to false hides the popup once the button click is handled, so picking
            // a well also dismisses it.
            popupWIndex.IsOpen = false;
        }
    }
}
