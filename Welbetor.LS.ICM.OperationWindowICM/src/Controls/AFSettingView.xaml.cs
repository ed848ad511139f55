/*
 * Code-behind for a UserControl whose constructor only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public partial class AFSettingView : UserControl
    {
        public AFSettingView()
        {
            InitializeComponent();
        }
    }
}
