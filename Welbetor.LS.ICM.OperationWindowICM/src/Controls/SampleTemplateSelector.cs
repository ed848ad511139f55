/*
 * Picks the sample DataTemplate by the runtime type of the bound item, looking up a resource on
 * ThisControl for each known info view model. The checks run in a fixed order, so the first
 * matching type wins. Any other item, null included, gets no template. ThisControl must be
 * assigned before selection, as the owning view does in its constructor.
 */
using System.Windows.Controls;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// 試料選択テンプレート選択
    /// </summary>
    public class SampleTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Every resource lookup goes through this control.
        /// </summary>
        public UserControl ThisControl { get; set; }

        public override System.Windows.DataTemplate SelectTemplate(object item, System.Windows.DependencyObject container)
        {
            if (item is PreparedSlideInfoViewModel)
            {
                return ThisControl.FindResource("PreparedSlideTemplate") as System.Windows.DataTemplate;
            }
            else if(item is SlidesInfoViewModel)
            {
                return ThisControl.FindResource("SlidesTemplate") as System.Windows.DataTemplate;
            }
            else if (item is DishInfoViewModel)
            {
                return ThisControl.FindResource("DishTemplate") as System.Windows.DataTemplate;
            }
            else if (item is WellPlateInfoViewModel)
            {
                return ThisControl.FindResource("WellPlateTemplate") as System.Windows.DataTemplate;
            }
            else if (item is CoverGlassChamberInfoViewModel)
            {
                return ThisControl.FindResource("CoverGlassChamberTemplate") as System.Windows.DataTemplate;
            }
            // Null means WPF uses no template from this selector.
            return null;
        }
    }
}
