/*
 * Code-behind for a user control that loads its XAML layout and exposes its DataContext typed as
 * EditObjectLinkSettingViewModel, or null when it is any other type.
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
        public EditLinkSettingControl()
        {
            InitializeComponent();
        }

        public EditObjectLinkSettingViewModel ViewModel
        {
            get { return this.DataContext as EditObjectLinkSettingViewModel; }
        }
    }
}
