/*
 * Code-behind for a UserControl whose constructor only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// FeatureTable.xaml の相互作用ロジック
    /// </summary>
    public partial class FeatureTable : UserControl
    {
        public FeatureTable()
        {
            InitializeComponent();
        }
    }
}
