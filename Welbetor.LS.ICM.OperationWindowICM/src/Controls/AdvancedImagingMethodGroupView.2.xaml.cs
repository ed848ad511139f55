/*
 * Code-behind for a WPF user control that only loads its XAML layout in the constructor; its
 * data-context and selection handlers run no code when raised.
 */
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.Model.ViewModels;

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
