/*
 * One-way WPF value converter that turns a MessageDialogLevel into a BitmapImage icon for binding,
 * choosing a relative resource URI for each level.
 */
using System;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using Welbetor.LS.ICM.LocalizeResource;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    [ValueConversion(typeof(MessageDialogLevel), typeof(BitmapImage))]
    public class MessageDialogLevelToIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // The bound value is unboxed straight to MessageDialogLevel, so the binding must
            // supply that enum type.
            MessageDialogLevel level = (MessageDialogLevel)value;
            return new BitmapImage(GetUriFromLevel(level));
        }
        private Uri GetUriFromLevel(MessageDialogLevel lv)
        {
            // Each listed level maps to one icon file under ../Resources, a path relative to where
            // the URI is resolved; any level not listed falls to the default branch and yields a
            // null URI.
            switch (lv)
            {
#pragma warning disable
                case MessageDialogLevel.Error:
                    return new Uri("../Resources/NotifyIconsClipedError.png", UriKind.Relative);
                case MessageDialogLevel.Information:
                    return new Uri("../Resources/NotifyIconsClipedInformation7.png", UriKind.Relative);
                case MessageDialogLevel.Question:
                    return new Uri("../Resources/NotifyIconsClipedQuestion7.png", UriKind.Relative);
                case MessageDialogLevel.Worning:
                    return new Uri("../Resources/NotifyIconsClipedWorning.png", UriKind.Relative);
                case MessageDialogLevel.FileCopy:
                    return new Uri("../Resources/IconFileExporting.png", UriKind.Relative);
                case MessageDialogLevel.FolderDeleting:
                    return new Uri("../Resources/IconFolderDeleting.png", UriKind.Relative);
#pragma warning restore
                default:
                    return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // Converting an icon back to a level is not supported, and any attempt throws with a
            // localized message.
            throw new InvalidOperationException(LocalizeResource.Properties.Resources.EXEC_CVMessageListDialog_ConvertBack);
        }
    }
}
