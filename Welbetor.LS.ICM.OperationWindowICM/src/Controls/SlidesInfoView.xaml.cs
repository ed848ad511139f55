/*
 * Code-behind for a WPF user control whose constructor loads the layout and bindings defined in
 * its XAML through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// SlidesInfoView.xaml の相互作用ロジック
    /// </summary>
    public partial class SlidesInfoView : UserControl
    {
        public SlidesInfoView()
        {
            InitializeComponent();
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }
    }
}
