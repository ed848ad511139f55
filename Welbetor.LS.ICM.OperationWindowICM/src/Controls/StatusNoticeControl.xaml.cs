using System.Windows.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// The status bar's notices: the status and job texts, messages and the job progress of a
    /// StatusNoticeControlViewModel (its DataContext).
    /// </summary>
    public partial class StatusNoticeControl : UserControl
    {
        public StatusNoticeControl()
        {
            InitializeComponent();
        }
    }
}
