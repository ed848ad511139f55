/*
 * Code-behind for a user control. When its grid is resized, it copies the actual size of the plot
 * element into the ZProfileViewModel in its DataContext, so plotting uses the current canvas
 * dimensions; any other DataContext type is ignored.
 */
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// ZProfileView.xaml の相互作用ロジック
    /// </summary>
    public partial class ZProfileView : UserControl
    {

        public ZProfileView()
        {
            InitializeComponent();
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private void Grid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var obj = DataContext as ZProfileViewModel;
            if (obj != null)
            {
                obj.PlotCanvasWidth = polygonProtPoints.ActualWidth;
                obj.PlotCanvasHeight = polygonProtPoints.ActualHeight;
            }
        }
    }
}
