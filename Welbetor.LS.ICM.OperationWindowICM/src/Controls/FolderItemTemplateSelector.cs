/*
 * Picks the data template for a report file entry: video extensions get the "dataTemplateMedia"
 * resource and every other ReportImgInfo gets "dataTemplateImage", while items of any other type
 * get no template.
 */
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.Model.Models;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public class FolderItemTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var fileItem = item as ReportImgInfo;
            if (fileItem == null)
                return null;

            // The comparison is exact and case-sensitive, so ".MP4" gets the image template.
            if (fileItem.DataType == ".avi" || fileItem.DataType == ".wmv" || fileItem.DataType == ".mp4")
            {
                // 動画の場合はMedia Elementを選択
                return (container as FrameworkElement).TryFindResource("dataTemplateMedia") as DataTemplate;
            }
            else
            {
                // 動画以外はImage
                return (container as FrameworkElement).TryFindResource("dataTemplateImage") as DataTemplate;
            }
        }
    }
}
