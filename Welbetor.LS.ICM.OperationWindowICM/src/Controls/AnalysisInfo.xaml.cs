using System.Windows.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// AnalysisInfo.xaml의 상호 작용 논리
    /// </summary>
    public partial class AnalysisInfo : UserControl
    {
        /// <summary>
        /// Only loads the markup; the view has no other code-behind logic.
        /// </summary>
        public AnalysisInfo()
        {
            InitializeComponent();
        }
    }
}
