/*
 * Chooses the data template for protocol content by view-model type. The constructor hands the
 * control to its protocolTemplateSelector resource, whose SelectTemplate then looks up CVTemplate
 * or HDDTemplate starting from this control.
 */
using System.Windows;
using System.Windows.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// ProtocolTab.xaml の相互作用ロジック
    /// </summary>
    public partial class ProtocolTab : UserControl
    {
        public ProtocolTab()
        {
            // InitializeComponent has to run first so that the XAML resources, the selector among
            // them, can be found.
            InitializeComponent();
            (this.FindResource("protocolTemplateSelector") as ProtocolTemplateSelector).ThisControl = this;
        }
        
    }

    public class ProtocolTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Set by the ProtocolTab constructor; resource lookups start from this control.
        /// </summary>
        public UserControl ThisControl { get; set; }
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {

            if (item is ViewModels.ProtocolCVViewModel)
            {
                return ThisControl.FindResource("CVTemplate") as DataTemplate;
            }
            else if (item is ViewModels.MeasurementListViewModel)
            {
                return ThisControl.FindResource("HDDTemplate") as DataTemplate;
            }

            // Any other item, null included, gets null, and WPF then falls back to its default
            // presentation.
            return null;
        }
    }
}
