/*
 * Chooses the attachment DataTemplate from resources of ThisControl, based on the current machine
 * and attachment state in MainViewModel.Current. CV1000 machines branch on the attachment type,
 * and other machines branch on the attachment, the additional attachment and its ID. ThisControl
 * has to be set before the first selection, or the lookups fail.
 */
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// アタッチテンプレート選択
    /// </summary>
    public class AttachmentTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Resource scope for every lookup; WPF's FindResource throws when a key is not found.
        /// </summary>
        public UserControl ThisControl { get; set; }

        public override System.Windows.DataTemplate SelectTemplate(object item, System.Windows.DependencyObject container)
        {
            // The item must be a HolderItemType or this cast throws; the choice then comes from
            // global state.
            HolderItemType payType = (HolderItemType)item;

            DataTemplate retDataTemplate = null;
            if (MainViewModel.Current.EquipmentProvider.MachineType == EMachineType.CV1000)
            {
                retDataTemplate = SelectCV1000(MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider, retDataTemplate);
            }
            else
            {
                retDataTemplate = SelectICM(MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider, retDataTemplate);
            }
            return retDataTemplate;
        }

        private DataTemplate SelectICM(AttachmentProvider attachmentProvider, DataTemplate template)
        {
            // No attachment gives the empty template; an attachment without an additional
            // attachment gives the well-plate template.
            if (attachmentProvider.Attachment == null)
            {
                template = ThisControl.FindResource("NothingTemplate") as DataTemplate;
            }
            else if (attachmentProvider.AdditionalAttachment == null)
            {
                template = ThisControl.FindResource("WellPlateAttachmentTemplate") as DataTemplate;
            }
            else
            {
                // The ID checks run in this order and return at the first match, before the
                // container-type switch.
                if (attachmentProvider.AdditionalAttachment.ID == "Unknown")
                {
                    return ThisControl.FindResource("UnknownAttachmentTemplate") as DataTemplate;
                }
                else if (AdditionalAttachment.IsCenterSlideJigID(attachmentProvider.AdditionalAttachment.ID))
                {
                    return ThisControl.FindResource("StageCenterAdjusterTemplate") as DataTemplate;
                }
                else if (AdditionalAttachment.IsLeftDishJigID(attachmentProvider.AdditionalAttachment.ID))
                {
                    return ThisControl.FindResource("DishAttachmentTemplate") as DataTemplate;
                }
                else if (AdditionalAttachment.IsRightSlideJigID(attachmentProvider.AdditionalAttachment.ID))
                {
                    return ThisControl.FindResource("SlidesAttachmentTemplate") as DataTemplate;
                }
                else if (attachmentProvider.AdditionalAttachment.ID == AdditionalAttachment.ID_Cleaning)
                {
                    return ThisControl.FindResource("NothingTemplate") as DataTemplate;
                }

                // Only the first usable container type decides, so the list needs at least one
                // entry.
                switch (attachmentProvider.AdditionalAttachment.UsableContainerTypeList[0])
                {
                    case HolderItemType.Dish:
                        template = ThisControl.FindResource("DishAttachmentTemplate") as DataTemplate;
                        break;
                    case HolderItemType.Dish60mm:
                        template = ThisControl.FindResource("Dish60mmAttachmentTemplate") as DataTemplate;
                        break;
                    case HolderItemType.PreparedSlide:
                        template = ThisControl.FindResource("SlidesAttachmentTemplate") as DataTemplate;
                        break;
                    case HolderItemType.Microplate:
                        template = ThisControl.FindResource("CoverGlassChamberAttachmentTemplate") as DataTemplate;
                        break;
                    default:
                        template = ThisControl.FindResource("UnknownAttachmentTemplate") as DataTemplate;
                        break;
                }
            }

            return template;
        }

        private DataTemplate SelectCV1000(AttachmentProvider attachment, DataTemplate template)
        {
            // With no attachment, the type switch is skipped.
            if (attachment.Attachment == null)
            {
                return ThisControl.FindResource("NothingTemplate") as DataTemplate;
            }

            // Unlisted types fall to the unknown template.
            switch (attachment.AttachmentType)
            {
                case EAttachmentType.Dish1:
                case EAttachmentType.Dish3:
                case EAttachmentType.Dish1R2:
                    template = ThisControl.FindResource("DishAttachmentTemplate") as DataTemplate;
                    break;
                case EAttachmentType.PreparedSlide1:
                case EAttachmentType.PreparedSlide4:
                case EAttachmentType.PreparedSlide1R2:
                case EAttachmentType.PreparedSlide1R3:
                case EAttachmentType.LowTempDish1:
                    template = ThisControl.FindResource("PreparedSlideAttachmentTemplate") as DataTemplate;
                    break;
                case EAttachmentType.Microplate:
                case EAttachmentType.GHS96:
                case EAttachmentType.StackPlate:
                case EAttachmentType.DEV_ATTCH_WELLOBS:
                case EAttachmentType.ChamberedSlide:
                case EAttachmentType.CoverGlassChamber:
                case EAttachmentType.Chamber:
                case EAttachmentType.DEV_ATTCH_CHAMBERED:
                    // These plate-like types use the prepared-slide template only when the
                    // measured-prepared-slide flag is true.
                    if (MainViewModel.Current.SampleContainerImfomationViewModel.IsMeasuredPreparedSlide == true)
                    {
                        template = ThisControl.FindResource("PreparedSlideAttachmentTemplate") as DataTemplate;
                    }
                    else
                    {
                        template = ThisControl.FindResource("CoverGlassChamberAttachmentTemplate") as DataTemplate;
                    }
                    break;
                case EAttachmentType.ChamberedMicroplate:
                    template = ThisControl.FindResource("WellPlateAttachmentTemplate") as DataTemplate;
                    break;
                case EAttachmentType.StageCenterAdjuster:
                    template = ThisControl.FindResource("StageCenterAdjusterTemplate") as DataTemplate;
                    break;
                case EAttachmentType.UnknownType:
                default:
                    template = ThisControl.FindResource("UnknownAttachmentTemplate") as DataTemplate;
                    break;
            }
            return template;
        }
    }
}
