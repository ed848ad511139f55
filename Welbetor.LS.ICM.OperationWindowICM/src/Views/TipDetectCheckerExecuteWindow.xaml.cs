using System.Windows;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// The tip detection check window (TipDetectCheckerExecuteViewModel as its data context).
    /// </summary>
    public partial class TipDetectCheckerExecuteWindow : Window
    {
        public TipDetectCheckerExecuteWindow()
        {
            this.InitializeComponent();
        }
    }
}
