/*
 * Picks the resource named tipSampleLoaderTabTemplate, looked up from the container, for items
 * implementing ITipSampleLoaderViewModel; any other item gets null, so no template is selected.
 */
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.Model.CellSamplerToolInterface;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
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
