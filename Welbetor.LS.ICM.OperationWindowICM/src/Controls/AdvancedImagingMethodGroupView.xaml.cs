/*
 * Code-behind for a WPF user control whose constructor loads the layout and bindings defined in
 * its XAML through InitializeComponent, which must run before any named element is used.
 */
using System.Windows;
using System.Windows.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// AdvancedImagingMethodGroupView.xaml の相互作用ロジック
    /// </summary>
    public partial class AdvancedImagingMethodGroupView : UserControl
    {
        public AdvancedImagingMethodGroupView()
        {
            InitializeComponent();
        }

        private void ItemsControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private void ListView_Selected(object sender, RoutedEventArgs e)
        {
        }
    }
}
