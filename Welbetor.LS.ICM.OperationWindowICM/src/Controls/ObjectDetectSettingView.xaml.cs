/*
 * Code-behind for a user control that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls {
    /// <summary>
    /// Interaction logic for ObjectDetectSettingView.xaml
    /// </summary>
    public partial class ObjectDetectSettingView : UserControl {
        public ObjectDetectSettingView() {
            InitializeComponent();
        }
    }
}
