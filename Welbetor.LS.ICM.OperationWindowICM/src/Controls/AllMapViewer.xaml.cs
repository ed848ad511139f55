/*
 * Code-behind for the map viewer user control: the constructor loads the XAML-defined content, and
 * the data-context change handler is left empty.
 */
using System.Windows;
using System.Windows.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// AllMapViewer.xaml の相互作用ロジック
    /// </summary>
    public partial class AllMapViewer : UserControl
    {
        public AllMapViewer()
        {
            InitializeComponent();
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }
    }
}
