/*
 * Code-behind for the sample tab user control: the constructor loads its XAML, and the
 * data-context handler takes no action.
 */
using System.Windows;
using System.Windows.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// SampleTab.xaml の相互作用ロジック
    /// </summary>
    public partial class SampleTab : UserControl
    {
        public SampleTab()
        {
            InitializeComponent();
        }

        private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
           
        }
    }
}
