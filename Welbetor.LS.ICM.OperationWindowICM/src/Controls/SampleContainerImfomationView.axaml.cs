/*
 * Code-behind for a view that shows sample container and attachment information through two
 * DataTemplateSelectors declared as resources of the view. The constructor gives each selector a
 * reference to the control, so the selectors can look up further DataTemplates by key in its
 * resources. SampleTemplateSelector chooses by the runtime type of the sample view model.
 * AttachmentTemplateSelector ignores the bound value beyond a cast and decides from the global
 * MainViewModel.Current. It first checks the machine type, then either the attachment type enum
 * for CV1000 or the attachment IDs and container list for the other machines. InitializeComponent
 * must run before the resources are looked up, and ThisControl must be set before any template is
 * selected.
 */
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// SampleContainerImfomationView.xaml の相互作用ロジック
    /// </summary>
    public partial class SampleContainerImfomationView : UserControl
    {
        public SampleContainerImfomationView()
        {
            // The resources come from the XAML, so they exist only after InitializeComponent;
            // FindResource throws if a key is missing, and a resource of another type makes the
            // as-cast null and the assignment throw.
            this.InitializeComponent();
            (FindResource("sampleTemplateSelector") as SampleTemplateSelector).ThisControl = this;
            (FindResource("attachmentTemplateSelector") as AttachmentTemplateSelector).ThisControl = this;
        }

        private void sampleContainerImfomation_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }
    }

    /// <summary>
    /// サンプル情報のテンプレートを選択する
    /// </summary>
    public class SampleTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Root for every FindResource lookup in SelectTemplate; if it is null, selecting a
        /// template throws.
        /// </summary>
        public UserControl ThisControl { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Stays null when the item matches none of the types below, and WPF then falls back to
            // its default presentation of the item.
            DataTemplate template = null;

            // サンプル情報ViewModelのインスタンスを照合する
            if (item is PreparedSlideInfoViewModel)
            {
                template = ThisControl.FindResource("PreparedSlideTemplate") as DataTemplate;
            }
            else if (item is SlidesInfoViewModel)
            {
                template = ThisControl.FindResource("SlidesTemplate") as DataTemplate;
            }
            else if (item is DishInfoViewModel)
            {
                template = ThisControl.FindResource("DishTemplate") as DataTemplate;
            }
            else if (item is WellPlateInfoViewModel)
            {
                template = ThisControl.FindResource("WellPlateTemplate") as DataTemplate;
            }
            else if (item is CoverGlassChamberInfoViewModel)
            {
                template = ThisControl.FindResource("CoverGlassChamberTemplate") as DataTemplate;
            }

            return template;
        }
    }

    /// <summary>
    /// アタッチメント情報のテンプレートを選択する
    /// </summary>
    public class AttachmentTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Set by the SampleContainerImfomationView constructor; all attachment templates are
        /// looked up from this control.
        /// </summary>
        public UserControl ThisControl { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            //アタッチメントの共通部分
            var itm = (HolderItemType)item;
            DataTemplate template = null;
            // CV1000 is decided by the AttachmentType enum; every other machine type takes the
            // ID-based path.
            if (MainViewModel.Current.EquipmentProvider.MachineType == EMachineType.CV1000)
            {
                template = this.SelectCV1000(MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider, template);
            }
            else
            {
                //ICMやスキャニングのアタッチメントの処理
                template = this.SelectICM(MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider, template);
            }
            return template;
        }

        /// <summary>
        /// Decision order: no attachment gives NothingTemplate, an attachment with no additional
        /// attachment gives the well plate template, then the fixed IDs are checked, and only after
        /// that the container type list.
        /// </summary>
        private DataTemplate SelectICM(AttachmentProvider attachmentProvider, DataTemplate template)
        {
            if (attachmentProvider.Attachment == null)
            {
                template = ThisControl.FindResource("NothingTemplate") as DataTemplate;
            }
            else
            {
                if (attachmentProvider.AdditionalAttachment == null)
                {
                    template = ThisControl.FindResource("WellPlateAttachmentTemplate") as DataTemplate;
                }
                else if (attachmentProvider.AdditionalAttachment.ID == "Unknown")
                {
                    return ThisControl.FindResource("UnknownAttachmentTemplate") as DataTemplate;
                }
                else if (attachmentProvider.AdditionalAttachment.ID == AdditionalAttachment.ID_Center_Slide_Jig)
                {
                    return template = ThisControl.FindResource("StageCenterAdjusterTemplate") as DataTemplate;
                }
                else if (attachmentProvider.AdditionalAttachment.ID == AdditionalAttachment.ID_Left_Dish_Jig)
                {
                    return template = ThisControl.FindResource("DishAttachmentTemplate") as DataTemplate;
                }
                else if (attachmentProvider.AdditionalAttachment.ID == AdditionalAttachment.ID_Right_Slide_Jig)
                {
                    return template = ThisControl.FindResource("SlidesAttachmentTemplate") as DataTemplate;
                }
                else
                {
                    // Only the first usable container type decides the template; an empty list
                    // makes the indexer throw.
                    switch (attachmentProvider.AdditionalAttachment.UsableContainerTypeList[0])
                    {
                        case HolderItemType.Dish35mm:
                            template = ThisControl.FindResource("DishAttachmentTemplate") as DataTemplate;
                            break;
                        case HolderItemType.Dish60mm:
                            template = ThisControl.FindResource("Dish60mmAttachmentTemplate") as DataTemplate;
                            break;
                        case HolderItemType.Slide25x75:
                            template = ThisControl.FindResource("SlidesAttachmentTemplate") as DataTemplate;
                            break;
                        case HolderItemType.CoverGlassChamber:
                            template = ThisControl.FindResource("CoverGlassChamberAttachmentTemplate") as DataTemplate;
                            break;
                        // WellPlate shares the default branch, so a well plate container here
                        // shows the unknown attachment template.
                        case HolderItemType.WellPlate:
                        default:
                            template = ThisControl.FindResource("UnknownAttachmentTemplate") as DataTemplate;
                            break;
                    }
                }
            }
            return template;
        }

        /// <summary>
        /// The parameter is the provider; with no attachment the method returns NothingTemplate at
        /// once.
        /// </summary>
        private DataTemplate SelectCV1000(AttachmentProvider attachment, DataTemplate template)
        {
            if (attachment.Attachment == null)
            {
                return ThisControl.FindResource("NothingTemplate") as DataTemplate;
            }
            else
            {
                // Any AttachmentType not listed in the switch leaves template as passed in, which
                // is null from SelectTemplate.
                switch (attachment.AttachmentType)
                {
                    // 2023/02/13 #40686 アタッチメントID,名称,型式の表示名誤り for CV1000 add start -->
                    case EAttachmentType.None:
                    // <-- 2023/02/13 #40686 add end
                    case EAttachmentType.SlideGlass30x30:
                    // None is grouped with the dish types, so a present attachment of type None
                    // still shows the dish template.
                    case EAttachmentType.DishHolder:
                    case EAttachmentType.DishAdapter:
                        template = ThisControl.FindResource("DishAttachmentTemplate") as DataTemplate;
                        break;
                    case EAttachmentType.PreparedSlideHolder:
                    case EAttachmentType.PreparedSlideAdapter:
                    case EAttachmentType.PreparedSlideHolderUnknown:
                        template = ThisControl.FindResource("PreparedSlideAttachmentTemplate") as DataTemplate;
                        break;
                    // 2023/02/14 #40686 アタッチメントID,名称,型式の表示名誤り add start -->
                    case EAttachmentType.StageCenterAdjuster:    
                    case EAttachmentType.CoverGlassChamberHolder:
                    case EAttachmentType.CoverGlassChamberAdapter:
                    case EAttachmentType.SlideGlassHolder:
                        // Only an exact true selects the prepared slide template; any other value
                        // shows the cover glass chamber template.
                        if(MainViewModel.Current.SampleContainerImfomationViewModel.IsMeasuredPreparedSlide == true)
                        {
                            template = ThisControl.FindResource("PreparedSlideAttachmentTemplate") as DataTemplate;
                        }
                        else
                        {
                            template = ThisControl.FindResource("CoverGlassChamberAttachmentTemplate") as DataTemplate;
                        }
                        break;
                    // <-- 2023/02/14 #40686 add end
                    // 2023/02/13 #40686 アタッチメントID,名称,型式の表示名誤り for CV1000 add start -->
                    case EAttachmentType.WellPlateHolder:
                    case EAttachmentType.WellPlateAdapter:
                    // <-- 2023/02/13 #40686 add end
                    case EAttachmentType.CalibrationPlate:
                    case EAttachmentType.CalibrationPlateHolder:
                        // Calibration plates and well plate holders or adapters share the well
                        // plate template.
                        template = ThisControl.FindResource("WellPlateAttachmentTemplate") as DataTemplate;
                        break;
                    // 2023/02/13 #40686 アタッチメントID,名称,型式の表示名誤り for CV1000 add start -->
                    case EAttachmentType.StageCenterAdjusterUnknown:
                    // <-- 2023/02/13 #40686 add end
                        template = ThisControl.FindResource("StageCenterAdjusterTemplate") as DataTemplate;
                        // StageCenterAdjusterUnknown gets the stage centre template directly,
                        // while StageCenterAdjuster goes through the prepared-slide check above.
                        break;
                    case EAttachmentType.Invalid:
                        // Invalid maps to the same unknown template that SelectICM uses for
                        // unrecognised IDs.
                        template = ThisControl.FindResource("UnknownAttachmentTemplate") as DataTemplate;
                        break;
                }
            }

            return template;
        }
    }
}
