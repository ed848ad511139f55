/*
 * Code-behind for an environment settings control that does nothing beyond loading its
 * XAML-defined layout in the constructor.
 */
using System.Windows;
using System.Windows.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// EnvironmentSettingControlAsCQ1.xaml の相互作用ロジック
    /// </summary>
    public partial class EnvironmentSettingControlAsCQ1 : UserControl
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public EnvironmentSettingControlAsCQ1()
        {
            InitializeComponent();
        }
    }
}
