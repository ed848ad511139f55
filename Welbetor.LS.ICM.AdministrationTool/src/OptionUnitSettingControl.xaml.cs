/*
 * Code-behind for a user control whose EquipViewModel property returns its data context as an
 * EquipmentConfigurationViewModel, or null when the context is missing or of another type.
 */
using System.Windows;
using System.Windows.Controls;

namespace Welbetor.LS.ICM.AdministrationTool
{
    /// <summary>
    /// OptionUnitSettingControl.xaml の相互作用ロジック
    /// </summary>
    public partial class OptionUnitSettingControl : UserControl
    {
        /// <summary>
        /// EquipmentConfigViewModelを取得する
        /// </summary>
        public EquipmentConfigurationViewModel EquipViewModel
        {
            get
            {
                return this.DataContext as EquipmentConfigurationViewModel;
            }
        }

        /// <summary>
        /// コントロールの初期設定を行うコンストラクタ
        /// </summary>
        public OptionUnitSettingControl()
        {
            InitializeComponent();
        }
    }
}
