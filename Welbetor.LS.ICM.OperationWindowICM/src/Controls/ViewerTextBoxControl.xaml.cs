/*
 * Code-behind for a draggable text box overlay that follows the same drag and clamp pattern as the
 * time stamp control. A right click opens a context menu for font, colour and delete. The font and
 * colour items act on the inner TBBox, while delete invokes the Delete action of the
 * ViewerTextBoxViewModel in DataContext. ChangeFont is internal and static, so the time stamp
 * control also calls it with itself as the target. ChangeFont bridges WPF font properties to the
 * Windows Forms FontDialog, using GetFontName to turn the WPF family into a name that
 * System.Drawing accepts.
 */
using Welbetor.LS.ICM.Model.Commands;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using GalaSoft.MvvmLight;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// ViewerTextBoxControl.xaml の相互作用ロジック
    /// </summary>
    public partial class ViewerTextBoxControlView : UserControl
    {
        ContextMenu contextMenu;
        MenuItem menuItem;
        DelegateCommand<string> fontOptionCommand;
        DelegateCommand<ViewerTextBoxViewModel> deleteCommand;

        public ViewerTextBoxControlView()
        {
            InitializeComponent();
        }

        public ViewerTextBoxViewModel ViewerTextBoxViewModel => this.DataContext as ViewerTextBoxViewModel;


        private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            string tag = (string)((Thumb)sender).Tag;

            // Clamped the same way, between 0 and the tab size minus the border's size. For
            // example, Top 20 with a -50 drag gives -30, which is set to 0.
            double yAdjust = Canvas.GetTop(this.borderContent) + e.VerticalChange;
            double xAdjust = Canvas.GetLeft(this.borderContent) + e.HorizontalChange;

            AllImageViewer parent = SearchParentItem<AllImageViewer>(this);
            double max_width = parent.tabControl.ActualWidth;
            double max_height = parent.tabControl.ActualHeight;

            max_width = max_width - this.borderContent.ActualWidth;
            max_height = max_height - this.borderContent.ActualHeight;

            // The lower bounds come last, so a negative maximum from an oversized border still
            // leaves the position at 0.
            if (xAdjust > max_width) { xAdjust = max_width; }
            if (xAdjust < 0) { xAdjust = 0; }
            if (yAdjust > max_height) { yAdjust = max_height; }
            if (yAdjust < 0) { yAdjust = 0; }

            Canvas.SetTop(this.borderContent,yAdjust);
            Canvas.SetLeft(this.borderContent, xAdjust);

            e.Handled = true;

        }

        /// <summary>
        /// Walks up the visual tree from the parent of startElement to the first ancestor whose
        /// runtime type is exactly T, and returns default(T) if the root is passed.
        /// </summary>
        private static T SearchParentItem<T>(FrameworkElement startElement)
        {
            Type classType = typeof(T);

            DependencyObject parent = startElement;
            do
            {
                parent = VisualTreeHelper.GetParent(parent);
                if (parent == null)
                    return default(T);
            } while (!(parent.GetType().Equals(classType)));

            return (T)(object)parent;
        }

        private void borderContent_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void borderContent_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Unlike the time stamp control, this menu is built once on the first right click and
            // then reused. Its delete parameter therefore stays the view model that was in
            // DataContext at that time.
            if (contextMenu == null)
            {
                MakeContexMenu();
            }
            contextMenu.IsOpen = true;
        }
        private void MakeContexMenu()
        {
            contextMenu = new ContextMenu();

            menuItem = new MenuItem();
            menuItem.Header = LocalizeResource.Properties.Resources.MENU_Tool_Font;
            menuItem.Command = FontOptionCommand;
            menuItem.CommandParameter = "Font";
            contextMenu.Items.Add(menuItem);

            menuItem = new MenuItem();
            menuItem.Header = LocalizeResource.Properties.Resources.MENU_Tool_Color;
            menuItem.Command = FontOptionCommand;
            menuItem.CommandParameter = "Color";
            contextMenu.Items.Add(menuItem);

            menuItem = new MenuItem();
            menuItem.Header = LocalizeResource.Properties.Resources.MENU_Tool_Delete;
            menuItem.Command = DeleteCommand;
            // Passing the view model lets the Delete action know which instance to remove.
            menuItem.CommandParameter = ViewerTextBoxViewModel;
            contextMenu.Items.Add(menuItem);
        }

        public ICommand FontOptionCommand
        {
            get
            {
                if (fontOptionCommand == null)
                {
                    fontOptionCommand = new DelegateCommand<string>(FontOptionCommandExecute);
                }
                return fontOptionCommand;
            }
        }
        /// <summary>
        /// Only "Font" and "Color" are handled here, and both act on TBBox rather than on this
        /// control.
        /// </summary>
        private void FontOptionCommandExecute(string parameter)
        {
            if (parameter == "Font")
            {
                ChangeFont(TBBox);
            }
            else if (parameter == "Color")
            {
                ForegroundChange();
            }
        }

        public ICommand DeleteCommand
        {
            get
            {
                if (deleteCommand == null)
                {
                    // The Delete value is read when the command is first created, so it must
                    // already be assigned and later reassignments are not seen.
                    deleteCommand = new DelegateCommand<ViewerTextBoxViewModel>(ViewerTextBoxViewModel.Delete);
                }
                return deleteCommand;
            }
        }

        /// <summary>
        /// Opens a Windows Forms FontDialog seeded from target's family, size and colour, and on OK
        /// copies the family, size, weight and style back. target.Foreground must be a
        /// SolidColorBrush. Any exception inside the try block restores the family saved in backup
        /// and shows an error box.
        /// </summary>
        internal static void ChangeFont(Control target)
        {
            string backup = target.FontFamily.ToString();
            // The WPF family's source string is reduced to one of its FamilyNames where possible,
            // so that System.Drawing receives a plain family name.
            string css = GetFontName(target.FontFamily);
            using (var fnt = new System.Windows.Forms.FontDialog())
            {
                try
                {
                    // The WPF FontSize is passed as the em size as it stands, and on OK f.Size is
                    // written back the same way.
                    var cf = new System.Drawing.Font(css, (float)target.FontSize);
                    fnt.Font = cf;
                    System.Windows.Media.SolidColorBrush brush = (System.Windows.Media.SolidColorBrush)target.Foreground;
                    fnt.Color = System.Drawing.Color.FromArgb(brush.Color.R, brush.Color.G, brush.Color.B);
                    fnt.AllowVerticalFonts = false;
                    fnt.ShowEffects = false;
                    fnt.FixedPitchOnly = false;
                    fnt.AllowVectorFonts = true;
                    if (fnt.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        System.Drawing.Font f = fnt.Font;
                        // GetName(0) gives the family name for the neutral language, and that name
                        // becomes the new WPF FontFamily.
                        target.FontFamily = new System.Windows.Media.FontFamily(f.FontFamily.GetName(0));
                        target.FontSize = f.Size;
                        // Weight and style are reset to Normal first, so a choice without bold or
                        // italic clears the earlier ones. The flags are then read from the enum's
                        // text, so "Bold, Italic" sets both.
                        target.FontWeight = FontWeights.Normal;
                        target.FontStyle = FontStyles.Normal;
                        if (f.Style.ToString().Contains("Regular"))
                        {
                            target.FontWeight = FontWeights.Normal;
                            target.FontStyle = FontStyles.Normal;
                        }
                        if (f.Style.ToString().Contains("Bold"))
                        {
                            target.FontWeight = FontWeights.Bold;
                        }
                        if (f.Style.ToString().Contains("Italic"))
                        {
                            target.FontStyle = FontStyles.Italic;
                        }
                    }
                    var font = new System.Drawing.Font(target.FontFamily.ToString(), (float)target.FontSize);
                }
                catch
                {
                    // Restores the family name captured before the dialog opened, then reports the
                    // error to the user.
                    target.FontFamily = new System.Windows.Media.FontFamily(backup);
                    MessageBox.Show(LocalizeResource.Properties.Resources.MSG_TextBox_ErrorMSG, LocalizeResource.Properties.Resources.COMMON_MSG_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    fnt.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns font.ToString() if it equals one of the family's localized names. Otherwise it
        /// returns the first name that the string starts with; for example, "Segoe UI Semibold"
        /// with a name "Segoe UI" gives "Segoe UI". If neither test matches, the full string is
        /// returned unchanged.
        /// </summary>
        private static string GetFontName(FontFamily font) {
            string fontName = font.ToString();
            bool isStandardFM = false;
            foreach (var fn in font.FamilyNames.Values)
            {
                if (fontName == fn)
                {
                    isStandardFM = true;
                    break;
                }
            }
            if (!isStandardFM)
            {
                foreach (var fn in font.FamilyNames.Values)
                {
                    if (fontName.StartsWith(fn))
                    {
                        fontName = fn;
                        break;
                    }
                }
            }
            return fontName;
        }

        /// <summary>
        /// Uses the same colour flow as the time stamp control, applied to TBBox. Its Foreground
        /// must be a SolidColorBrush, and the dialog opens on the opaque RGB. On OK, all four
        /// channels of the chosen colour, alpha included, become a new brush.
        /// </summary>
        private void ForegroundChange()
        {
            var dlg = new System.Windows.Forms.ColorDialog();
            var brush = (SolidColorBrush)TBBox.Foreground;
            dlg.Color = System.Drawing.Color.FromArgb(brush.Color.R, brush.Color.G, brush.Color.B);
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var newBrush = new SolidColorBrush();
                var c = new System.Windows.Media.Color();
                c.B = dlg.Color.B;
                c.R = dlg.Color.R;
                c.G = dlg.Color.G;
                c.A = dlg.Color.A;
                newBrush.Color = c;
                TBBox.Foreground = newBrush;
            }
        }
    }
}
