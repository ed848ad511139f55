/*
 * Code-behind for the menu panel; its only logic runs when a control's enabled state changes, and
 * it passes that control to VisualEffectClass.SetEnableDisableOpacityValue.
 */
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Utility.WpfControlLibrary;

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

        private void Rec_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            VisualEffectClass.SetEnableDisableOpacityValue(sender);
        }
    }
}
