/*
 * Code-behind for a movable text box shown over the parent AllImageViewer. Dragging the thumb
 * moves the content border on its canvas and keeps it inside the viewer's tab control. A
 * right-click opens a context menu that is built on first use and reused afterwards. Its Font and
 * Color items change the inner TBBox's font and foreground, and its Delete item invokes the view
 * model's Delete action with that view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Welbetor.LS.ICM.Model.Commands;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// ViewerTextBoxControlView.xaml の相互作用ロジック
    /// </summary>
    public partial class ViewerTextBoxControlView : UserControl
    {
        /// <summary>
        /// Created on the first right-click and kept; menuItem is only scratch space while items
        /// are added.
        /// </summary>
        private ContextMenu contextMenu;
        private MenuItem menuItem;
        private DelegateCommand<string> fontOptionCommand;
        private DelegateCommand<ViewerTextBoxViewModel> deleteCommand;

        public ViewerTextBoxControlView()
        {
            InitializeComponent();
        }

        public ViewerTextBoxViewModel ViewerTextBoxViewModel
        {
            // Null when the DataContext is not a ViewerTextBoxViewModel.
            get => DataContext as ViewerTextBoxViewModel;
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
            // These are the largest offsets that keep the content fully inside the tab control.
            // For example, a tab height of 500 and a content height of 40 allow top up to 460.
            border_width -= content_width;
            border_height -= content_height;

            // The upper bound is applied first, then the lower one. If the content is larger than
            // the tab control, the limit is negative and the position ends at 0.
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
            // Climbs visual parents until one has exactly type T, so subclasses do not match.
            // Running out of parents returns default(T).
            do
            {
                obj = VisualTreeHelper.GetParent(obj);
                if (obj == null) return default(T);
            }
            while (!obj.GetType().Equals(type));

            return (T)(object)obj;
        }

        private void borderContent_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void borderContent_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only the first right-click builds the menu, so its items and the view model passed
            // to Delete stay fixed from then on.
            if (contextMenu == null) MakeContexMenu();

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

            menuItem = new MenuItem();
            menuItem.Header = "Delete";
            menuItem.Command = DeleteCommand;
            // The current view model becomes the argument handed to the Delete action.
            menuItem.CommandParameter = ViewerTextBoxViewModel;
            contextMenu.Items.Add(menuItem);
        }

        public ICommand FontOptionCommand
        {
            get
            {
                // Created once on first access and shared by all menu items that use it.
                if (fontOptionCommand == null)
                {
                    fontOptionCommand = new DelegateCommand<string>(FontOptionCommandExecute);
                }
                return fontOptionCommand;
            }
        }

        private void FontOptionCommandExecute(string parameter)
        {
            // Parameters arrive as the strings set in MakeContexMenu; any other string is ignored.
            if (parameter == "Font") FontChange();
            if (parameter == "Color") ForegroundChange();
        }

        public ICommand DeleteCommand
        {
            get
            {
                if (deleteCommand == null)
                {
                    // The view model's Delete action is read once, when the command is created, so
                    // a later reassignment is not seen by this command.
                    deleteCommand = new DelegateCommand<ViewerTextBoxViewModel>(ViewerTextBoxViewModel.Delete);
                }
                return deleteCommand;
            }
        }

        private void FontChange()
        {
            var fontDlg = new System.Windows.Forms.FontDialog();
            // Seeds the dialog from TBBox rather than from the control itself. TBBox.Foreground
            // must be a SolidColorBrush for the cast, and alpha is not carried into the dialog.
            var fnt = new System.Drawing.Font(TBBox.FontFamily.ToString(), (float)TBBox.FontSize);
            fontDlg.Font = fnt;
            var br = (SolidColorBrush)TBBox.Foreground;
            fontDlg.Color = System.Drawing.Color.FromArgb(br.Color.R, br.Color.G, br.Color.B);
            fontDlg.AllowVerticalFonts = false;
            fontDlg.ShowEffects = false;
            fontDlg.FixedPitchOnly = false;
            fontDlg.AllowVectorFonts = true;

            if (fontDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var font = fontDlg.Font;
                // Only TBBox receives the new font, so the control's own font properties stay as
                // they were.
                TBBox.FontFamily = new System.Windows.Media.FontFamily(font.FontFamily.GetName(0));
                TBBox.FontSize = font.Size;
                // Regular resets both weight and style first. Bold and Italic then each set or
                // clear their own part, so "Bold, Italic" sets both and "Bold" clears italic.
                if (font.Style.ToString().Contains("Regular"))
                {
                    TBBox.FontWeight = FontWeights.Normal;
                    TBBox.FontStyle = FontStyles.Normal;
                }
                TBBox.FontWeight = font.Style.ToString().Contains("Bold") ? FontWeights.Bold : FontWeights.Normal;
                TBBox.FontStyle = font.Style.ToString().Contains("Italic") ? FontStyles.Italic : FontStyles.Normal;
            }
        }

        private void ForegroundChange()
        {
            var colorDlg = new System.Windows.Forms.ColorDialog();
            var br = (SolidColorBrush)TBBox.Foreground;
            colorDlg.Color = System.Drawing.Color.FromArgb(br.Color.R, br.Color.G, br.Color.B);

            if (colorDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Every channel of the chosen color, alpha included, is copied into the WPF Color
                // used by the new brush.
                var brush = new SolidColorBrush();
                Color color = new Color();
                color.B = colorDlg.Color.B;
                color.R = colorDlg.Color.R;
                color.G = colorDlg.Color.G;
                color.A = colorDlg.Color.A;
                brush.Color = color; ;

                TBBox.Foreground = brush;
            }
        }
    }
}
