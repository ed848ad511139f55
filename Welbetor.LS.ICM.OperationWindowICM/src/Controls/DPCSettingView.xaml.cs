/*
 * Code-behind for a settings view; the constructor only loads its XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// Interaction logic for DPCSettingView.xaml
    /// </summary>
    public partial class DPCSettingView : UserControl
    {
        public DPCSettingView()
        {
            InitializeComponent();
        }
    }
}
