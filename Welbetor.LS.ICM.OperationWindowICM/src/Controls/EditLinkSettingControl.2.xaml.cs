/*
 * Code-behind for a WPF user control that loads its XAML layout and exposes its DataContext as an
 * EditObjectLinkSettingViewModel, or null when the DataContext is of another type.
 */
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// EditLinkSettingControl.xaml の相互作用ロジック
    /// </summary>
    public partial class EditLinkSettingControl : UserControl
    {
        public EditObjectLinkSettingViewModel ViewModel
        {
            get { return this.DataContext as EditObjectLinkSettingViewModel; }
        }
        public EditLinkSettingControl()
        {
            InitializeComponent();
        }
    }
}
