/*
 * Code-behind for a WPF user control that loads its XAML layout; its data-context handler runs no
 * code.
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
