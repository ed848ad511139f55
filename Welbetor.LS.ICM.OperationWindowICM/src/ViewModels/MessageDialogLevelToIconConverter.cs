/*
 * Turns a MessageDialogLevel into a BitmapImage icon for WPF bindings, choosing a relative
 * resource path for each of the six levels; conversion back is refused.
 */
using System;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using Welbetor.LS.ICM.LocalizeResource.Properties;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    [ValueConversion(typeof(MessageDialogLevel), typeof(BitmapImage))]
    public class MessageDialogLevelToIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Unboxing requires a boxed MessageDialogLevel: a null value raises
            // NullReferenceException and any other type raises InvalidCastException.
            MessageDialogLevel lv = (MessageDialogLevel)value;
            return new BitmapImage(GetUriFromLevel(lv));
        }

        /// <summary>
        /// Each path is relative and goes up two folders to the Resources directory; a level not
        /// listed in the switch falls through and returns null.
        /// </summary>
        private Uri GetUriFromLevel(MessageDialogLevel lv)
        {
            switch (lv)
            {
                case MessageDialogLevel.Error:
                    return new Uri("../../Resources/NotifyIconsClipedError.png", UriKind.Relative);
                case MessageDialogLevel.Information:
                    return new Uri("../../Resources/NotifyIconsClipedInformation7.png", UriKind.Relative);
                case MessageDialogLevel.Question:
                    return new Uri("../../Resources/NotifyIconsClipedQuestion7.png", UriKind.Relative);
                case MessageDialogLevel.Worning:
                    return new Uri("../../Resources/NotifyIconsClipedWorning.png", UriKind.Relative);
                case MessageDialogLevel.FileCopy:
                    return new Uri("../../Resources/IconFileExporting.png", UriKind.Relative);
                case MessageDialogLevel.FolderDeleting:
                    return new Uri("../../Resources/IconFolderDeleting.png", UriKind.Relative);
            }
            return null;
        }

        /// <summary>
        /// Always throws with a localized message, so bindings that use this converter must be
        /// one-way.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The message comes from the localized resource strings rather than being written in
            // code.
            throw new InvalidOperationException(Resources.EXEC_MessageListView_ConvertBack);
        }
    }
}
