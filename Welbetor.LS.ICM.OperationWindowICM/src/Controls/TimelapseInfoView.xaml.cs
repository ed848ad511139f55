using System.Windows.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// TimelapseInfoView.xaml의 상호 작용 논리
    /// </summary>
    public partial class TimelapseInfoView : UserControl
    {
        /// <summary>
        /// Only loads the markup; the view has no other code-behind logic.
        /// </summary>
        public TimelapseInfoView()
        {
            InitializeComponent();
        }
    }
}
