/*
 * Code-behind for a panel that passes a ViewerViewModel to three named child elements and shows or
 * hides a tool panel with a direction button. Its WorkingAreasRect property returns an empty
 * rectangle.
 */
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// PastPanel.xaml の相互作用ロジック
    /// </summary>
    public partial class PastPanel : UserControl
    {
        public PastPanel()
        {
            InitializeComponent();
        }

        private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A new context that is not a ViewerViewModel yields null here, which clears the
            // DataContext of the cursor info block, the tool panel and the main dock panel alike.
            var viewerViewModel = e.NewValue as ViewerViewModel;
            this.cursorInfoTB.DataContext = viewerViewModel;
            this.toolPanel.DataContext = viewerViewModel;
            this.mainDockPannel.DataContext = viewerViewModel;
        }

        public Rect WorkingAreasRect
        {
            get
            {
                // A new zero-size rectangle at the origin on every read.
                return new Rect(0, 0, 0, 0);
            }
        }

        private void bntRight_Click_1(object sender, RoutedEventArgs e)
        {
            // Hidden keeps the tool panel's layout space, unlike Collapsed. The button's style is
            // switched between the LeftDirection and RightDirection resources of this panel so
            // that it follows the panel's new state.
            if(this.toolPanel.Visibility == Visibility.Visible)
            {
                this.toolPanel.Visibility = Visibility.Hidden;
                this.bntRight.Style = this.Resources["LeftDirection"] as Style;
            }
            else
            {
                this.toolPanel.Visibility = Visibility.Visible;
                this.bntRight.Style = this.Resources["RightDirection"] as Style;
            }

        }

        private void cursorInfoTB_DataContextChanged_1(object sender, DependencyPropertyChangedEventArgs e)
        {

        }
    }
}
