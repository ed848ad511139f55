/*
 * Code-behind for a movable time-stamp control shown over the parent AllImageViewer. Dragging its
 * thumb moves the content border on its canvas and keeps it inside the viewer's tab control. A
 * right-click builds a context menu. Its items route through FontOptionCommand to the font, color
 * and millisecond-toggle handlers, or through DeleteCommand to the view model's Delete action.
 * Font and color changes apply to the control itself, while the millisecond toggle changes the
 * DataContext view model and recomputes its TimeStamp.
 */
using GalaSoft.MvvmLight.Command;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Welbetor.LS.ICM.Model.Commands;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// TimeStampControlView.xaml の相互作用ロジック
    /// </summary>
    public partial class TimeStampControlView : UserControl
    {
        /// <summary>
        /// Rebuilt on every right-click; menuItem is only scratch space while items are added.
        /// </summary>
        private ContextMenu contextMenu;
        private MenuItem menuItem;
        private RelayCommand<object> fontOptionCommand;
        private DelegateCommand<TimeStampControlViewModel> deleteCommand;

        public TimeStampControlView()
        {
            InitializeComponent();
            // Default text size, which the font dialog also offers as its starting size.
            this.FontSize = 20;
        }

        public TimeStampControlViewModel TimeStampControlViewModel
        {
            // Null when the DataContext is not a TimeStampControlViewModel.
            get => DataContext as TimeStampControlViewModel;
        }

        private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            var thumb = (Thumb)sender;
            var tag = (string)thumb.Tag;

            // The proposed position is the current canvas offset plus this drag step, before
            // clamping.
            var t = Canvas.GetTop(borderContent) + e.VerticalChange;
            var l = Canvas.GetLeft(borderContent) + e.HorizontalChange;
            //親ビューアーのタブコントロールのサイズ
            var viewer = SearchParentItem<AllImageViewer>(this);

            var border_width = 0d;
            var border_height = 0d;
            var content_height = borderContent.ActualHeight;
            var content_width = borderContent.ActualWidth;

            border_width = viewer.tabControl.ActualWidth;
            border_height = viewer.tabControl.ActualHeight;
            // These are the maximum left and top values that keep the whole content inside the tab
            // control. For example, a tab width of 800 and a content width of 120 allow left up to
            // 680.
            border_width -= content_width;
            border_height -= content_height;

            // The upper bound is applied before the lower one, so the position ends at 0 when the
            // content is larger than the tab control. For example, l = 700 becomes 680 and l = -5
            // becomes 0.
            if (l > border_width) l = border_width;
            if (l < 0) l = 0;
            if (t > border_height) t = border_height;
            if (t < 0) t = 0;

            Canvas.SetTop(borderContent, t);
            Canvas.SetLeft(borderContent, l);

            // Marking the event handled stops the drag delta from routing on to ancestor elements.
            e.Handled = true;
        }

        private static T SearchParentItem<T>(FrameworkElement startElement)
        {
            var type = typeof(T);
            DependencyObject obj = startElement;
            // Walks up the visual tree one parent at a time and matches only the exact runtime
            // type, so a subclass of T is not found. Reaching the root without a match yields
            // default(T).
            do
            {
                obj = VisualTreeHelper.GetParent(obj);
                if (obj == null)
                    return default;
            }
            while (!obj.GetType().Equals(type));

            return (T)(object)obj;
        }

        private void borderContent_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void borderContent_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The menu is rebuilt each time so that the millisecond item's header matches the
            // current IsMsecVisible.
            MakeContexMenu();

            contextMenu.IsOpen = true;
        }

        private void MakeContexMenu()
        {
            contextMenu = new ContextMenu();
            menuItem = new MenuItem();
            menuItem.Header = "Font";
            menuItem.Command = FontOptionCommand;
            menuItem.CommandParameter = "Font";
            contextMenu.Items.Add(menuItem);

            menuItem = new MenuItem();
            menuItem.Header = "Color";
            menuItem.Command = FontOptionCommand;
            menuItem.CommandParameter = "Color";
            contextMenu.Items.Add(menuItem);

            Separator separator = new Separator();
            contextMenu.Items.Add(separator);

            menuItem = new MenuItem();
            // Reads the view model, so the DataContext must be a TimeStampControlViewModel when
            // the menu is built.
            menuItem.Header = TimeStampControlViewModel.IsMsecVisible == true ? "Hide Millisecond" : "Show Millisecond";
            menuItem.Command = FontOptionCommand;
            menuItem.CommandParameter = "Show";
            contextMenu.Items.Add(menuItem);

            separator = new Separator();
            contextMenu.Items.Add(separator);

            menuItem = new MenuItem();
            menuItem.Header = "Delete";
            menuItem.Command = DeleteCommand;
            // The Delete action receives this control's view model as its argument.
            menuItem.CommandParameter = TimeStampControlViewModel;
            contextMenu.Items.Add(menuItem);
        }

        public ICommand FontOptionCommand
        {
            get
            {
                // Created once and reused by every menu the control builds.
                if (fontOptionCommand == null)
                {
                    fontOptionCommand = new RelayCommand<object>(FontOptionCommandExecute);
                }
                return fontOptionCommand;
            }
        }

        private void FontOptionCommandExecute(object parameter)
        {
            // Dispatches on the CommandParameter strings set in MakeContexMenu; any other value
            // does nothing.
            if (parameter.ToString() == "Font") FontChange();
            if (parameter.ToString() == "Color") ForegroundChange();
            if (parameter.ToString() == "Show") ShowChange();
        }

        public ICommand DeleteCommand
        {
            get
            {
                if (deleteCommand == null)
                {
                    // The Delete action is read once, when the command is first created, so
                    // assigning a different Delete later does not reach this command.
                    deleteCommand = new DelegateCommand<TimeStampControlViewModel>(TimeStampControlViewModel.Delete);
                }
                return deleteCommand;
            }
        }

        private void FontChange()
        {
            var fontDlg = new System.Windows.Forms.FontDialog();
            // Seeds the dialog with the current family, size and color. Foreground must be a
            // SolidColorBrush or the cast throws, and the brush's alpha is not passed to the
            // dialog.
            var fnt = new System.Drawing.Font(this.FontFamily.ToString(), (float)this.FontSize);
            fontDlg.Font = fnt;
            var br = (SolidColorBrush)Foreground;
            fontDlg.Color = System.Drawing.Color.FromArgb(br.Color.R, br.Color.G, br.Color.B);
            fontDlg.AllowVerticalFonts = false;
            fontDlg.ShowEffects = false;
            fontDlg.FixedPitchOnly = false;
            fontDlg.AllowVectorFonts = true;

            if (fontDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var font = fontDlg.Font;
                this.FontFamily = new System.Windows.Media.FontFamily(font.FontFamily.GetName(0));
                this.FontSize = font.Size;
                // The style text is a flags list such as "Bold, Italic", so Contains tests each
                // flag. The two assignments after this block set the final weight and style.
                if (font.Style.ToString().Contains("Regular"))
                {
                    this.FontWeight = FontWeights.Normal;
                    this.FontStyle = FontStyles.Normal;
                }
                this.FontWeight = font.Style.ToString().Contains("Bold") ? FontWeights.Bold : FontWeights.Normal;
                this.FontStyle = font.Style.ToString().Contains("Italic") ? FontStyles.Italic : FontStyles.Normal;
            }
        }

        private void ForegroundChange()
        {
            var colorDlg = new System.Windows.Forms.ColorDialog();
            var br = (SolidColorBrush)Foreground;
            colorDlg.Color = System.Drawing.Color.FromArgb(br.Color.R, br.Color.G, br.Color.B);

            if (colorDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // All four channels, alpha included, are copied from the dialog's color into a WPF
                // Color.
                var brush = new SolidColorBrush();
                Color color = new Color();
                color.B = colorDlg.Color.B;
                color.R = colorDlg.Color.R;
                color.G = colorDlg.Color.G;
                color.A = colorDlg.Color.A;
                brush.Color = color; ;

                Foreground = brush;
            }
        }

        private void ShowChange()
        {
            // Flips the flag, then recomputes from the stored Duration so the new rounding applies
            // at once. For 12.3456 seconds, TimeStamp is 00:00:12 when hidden and 00:00:12.346
            // when shown.
            TimeStampControlViewModel.IsMsecVisible = !TimeStampControlViewModel.IsMsecVisible;
            TimeStampControlViewModel.UpdateTimeStamp();
        }
    }
}
