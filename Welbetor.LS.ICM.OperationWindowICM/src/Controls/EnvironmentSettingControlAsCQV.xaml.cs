/*
 * Code-behind for an environment settings control whose constructor only loads the layout defined
 * in its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// EnvironmentSettingControlAsCQV.xaml の相互作用ロジック
    /// </summary>
    public partial class EnvironmentSettingControlAsCQV : UserControl
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public EnvironmentSettingControlAsCQV()
        {
            InitializeComponent();
        }
    }
}
