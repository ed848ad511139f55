using System.Windows.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// The well selection of the image tab: the well plate of a WellSelecterViewModel (its
    /// DataContext).
    /// </summary>
    public partial class WellSelecter : UserControl
    {
        public WellSelecter()
        {
            InitializeComponent();
        }
    }
}
