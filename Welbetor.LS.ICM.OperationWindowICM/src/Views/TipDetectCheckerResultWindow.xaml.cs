using System.Windows;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// The cell sampling results window (TipDetectCheckerResultViewModel as its data context).
    /// </summary>
    public partial class TipDetectCheckerResultWindow : Window
    {
        public TipDetectCheckerResultWindow()
        {
            this.InitializeComponent();
        }
    }
}
