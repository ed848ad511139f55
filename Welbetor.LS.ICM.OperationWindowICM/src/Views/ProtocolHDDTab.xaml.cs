/*
 * Code-behind for the HDD protocol tab user control: the constructor loads its XAML, and the
 * data-context handler takes no action.
 */
using System.Windows;
using System.Windows.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// ProtocolHDDTab.xaml の相互作用ロジック
    /// </summary>
    public partial class ProtocolHDDTab : UserControl
    {
        public ProtocolHDDTab()
        {
            InitializeComponent();
        }

        private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

        }
    }
}
