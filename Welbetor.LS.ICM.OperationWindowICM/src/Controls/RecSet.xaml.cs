/*
 * Code-behind for the RecSet user control; its constructor only loads the markup-defined layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// RecSet.xaml の相互作用ロジック
    /// </summary>
    public partial class RecSet : UserControl
    {
        #region 初期化
        public RecSet()
        {
            InitializeComponent();
        }
        #endregion
    }
}
