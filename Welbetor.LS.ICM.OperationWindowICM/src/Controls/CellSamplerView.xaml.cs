using System.Windows.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// The cell sampler pane: the sampling targets of a CellSamplerViewModel (its DataContext).
    /// </summary>
    public partial class CellSamplerView : UserControl
    {
        public CellSamplerView()
        {
            InitializeComponent();
        }
    }
}
