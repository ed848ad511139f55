/*
 * Code-behind for a UserControl that loads its XAML and exposes its DataContext typed as a
 * BoolValueDataViewModel.
 */
using System.Windows.Controls;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// BoolParamEditControl.xaml の相互作用ロジック
    /// </summary>
    public partial class BoolParamEditControl : UserControl
    {
        public BoolParamEditControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null when DataContext is unset or of another type.
        /// </summary>
        public BoolValueDataViewModel BoolValueDataViewModel
        {
            get => this.DataContext as BoolValueDataViewModel;
        }
    }
}
