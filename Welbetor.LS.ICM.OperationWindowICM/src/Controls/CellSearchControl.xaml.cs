/*
 * Code-behind for a search panel that passes user actions to the CellSearchViewModel in its
 * DataContext. Opening the drop-down refreshes the protocol list, and the edit button opens the
 * edit window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Welbetor.LS.ICM.Utility.WpfControlLibrary;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using System.Windows.Markup;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// CellSearchControl.xaml の相互作用ロジック
    /// </summary>
    public partial class CellSearchControl : UserControl
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public CellSearchControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// ビューモデルを取得する
        /// </summary>
        public CellSearchViewModel ViewModel
        {
            // Null when DataContext is not a CellSearchViewModel; both handlers call through this
            // property without a check, so they need that DataContext to be set.
            get { return this.DataContext as CellSearchViewModel; }
        }

        private void ComboBox_DropDownOpened(object sender, EventArgs e)
        {
            ViewModel.UpdateProtocolList();
        }

        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.OpenEditWindow();
        }
    }
}
