/*
 * Code-behind for a control that holds a popup named modeSelecterPopup. Its click handler closes
 * that popup; the data-context and popup-opened handlers do nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// AddAnalysisMethodControl.xaml の相互作用ロジック
    /// </summary>
    public partial class AddAnalysisMethodControl : UserControl
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public AddAnalysisMethodControl()
        {
            InitializeComponent();
        }
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Setting IsOpen to false hides the popup as soon as the click is handled, so choosing
            // an item also dismisses it.
            modeSelecterPopup.IsOpen = false;
        }
                
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }
        private void modeSelecterPopup_Opened(object sender, EventArgs e)
        {

        }
        private void modeSelecterPopup_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }
    }
}
