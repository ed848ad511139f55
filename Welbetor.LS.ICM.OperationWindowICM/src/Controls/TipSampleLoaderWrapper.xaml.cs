/*
 * Hosts the tip sample loader view and picks its tab template: TipSampleLoaderTabTemplateSelector
 * returns the tipSampleLoaderTabTemplate resource found from the container for any
 * ITipSampleLoaderViewModel item, and null for anything else.
 */
using Welbetor.LS.ICM.Model.CellSamplerToolInterface;
using System.Windows.Controls;
using System.Windows;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// TipSampleLoaderWrapper.xaml の相互作用ロジック
    /// </summary>
    public partial class TipSampleLoaderWrapper : System.Windows.Controls.UserControl
    {
        public TipSampleLoaderWrapper()
        {
            InitializeComponent();
        }
    }

    public class TipSampleLoaderTabTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is ITipSampleLoaderViewModel)
            {
                return (container as FrameworkElement).TryFindResource("tipSampleLoaderTabTemplate") as DataTemplate;
            }
            return null;
        }
    }
}
