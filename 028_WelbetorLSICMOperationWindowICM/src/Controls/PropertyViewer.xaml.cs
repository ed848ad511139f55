using System.Windows.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// The property viewer pane: the protocol, report and messages of the measurement (or cell
    /// sample) a PropertyViewerViewModel (its DataContext) shows.
    /// </summary>
    public partial class PropertyViewer : UserControl
    {
        public PropertyViewer()
        {
            InitializeComponent();
        }
    }
}
