/*
 * Code-behind for the menu panel that only loads its markup; its DataContextChanged handler does
 * nothing.
 */
using GalaSoft.MvvmLight.Command;
using System.Windows;
using System.Windows.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// MenuPanel.xaml の相互作用ロジック
    /// </summary>
    public partial class MenuPanel : UserControl
    {
        public MenuPanel()
        {
            InitializeComponent();
        }

        private void UserControl_DataContextChanged_1(object sender, DependencyPropertyChangedEventArgs e)
        {
        }
    }
}
