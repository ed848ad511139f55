/*
 * Code-behind for a UserControl whose constructor only loads the layout defined in XAML.
 */
using System.Windows.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// ZStackInfoView.xaml 상호작용 논리
    /// </summary>
    public partial class ZStackInfoView : UserControl
    {
        public ZStackInfoView()
        {
            InitializeComponent();
        }
    }
}
