/*
 * Loads an image file, named by a bound path string, into a BitmapImage, or gives null when no
 * file exists there; converting back throws with a localized message.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using Util = Welbetor.LS.ICM.Util;
using LsResource = Welbetor.LS.ICM.LocalizeResource.Properties.Resources;

namespace Welbetor.LS.ICM.OperationWindowICM.Converters
{
  [ValueConversion(typeof(string), typeof(BitmapSource))]
  public class FileNameToBitmapSourceConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      var filename = value as string;
      // A null or non-string value also yields null, since File.Exists returns false for null.
      if (!File.Exists(filename))
      {
        return null;
      }
      var imageBitmap = new BitmapImage();
      imageBitmap.BeginInit();
      // OnLoad reads the whole file during EndInit so it is not held open, and IgnoreImageCache
      // makes a changed file at the same path load afresh rather than come from the cache.
      imageBitmap.CacheOption = BitmapCacheOption.OnLoad;
      imageBitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
      imageBitmap.UriSource = Util.FileUtil.CreateFileUri(filename);
      imageBitmap.EndInit();
      return imageBitmap;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      throw new NotSupportedException(LsResource.EXEC_FileNameToBitmapSource_ConvertBack);
    }
  }
}
