/*
 * Builds the caption shown beside a work item: empty when its WorkType is NotSpecified, otherwise
 * "<-- " followed by its full Caption when its detect setting differs from the parent's
 * ImagingMethodViewModel, or by its ShortCaption when they match.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using LsRes = Welbetor.LS.ICM.LocalizeResource.Properties.Resources;

namespace Welbetor.LS.ICM.OperationWindowICM.Converters
{
  [ValueConversion(typeof(WorkingDataViewModel), typeof(string))]
  public class WorkingDataViewModelCaptionConverter : System.Windows.Data.IValueConverter
  {
    UserControl parentContainer;
    public UserControl ParentContainer
    {
      get
      {
        return parentContainer;
      }
      set
      {
        parentContainer = value;
      }
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      var curWorkData = (WorkingDataViewModel)value;
      //ImagingMethod DetectionSetting可能範囲変更通知イベントからValueConvert呼出し
      if (curWorkData == null)
        return null;

      // ParentContainer must be set, with an ImagingMethodViewModel as its DataContext, before a
      // non-null value arrives; otherwise the next line throws NullReferenceException.
      var imagingMethodViewModel = ParentContainer.DataContext as ImagingMethodViewModel;
      if (curWorkData.OwnedObjectDetectSetting != imagingMethodViewModel.OwnedObjectDetectSetting)
      {
        if (curWorkData.WorkType != ViewModels.EWorkType.NotSpecified)
          return "<-- " + curWorkData.Caption;
        else
          return "";
      }

      if (curWorkData.WorkType != ViewModels.EWorkType.NotSpecified)
        return "<-- " + curWorkData.ShortCaption;
      return "";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      throw new NotSupportedException();
    }
  }
}
