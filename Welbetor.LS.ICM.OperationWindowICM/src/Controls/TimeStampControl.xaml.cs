/*
 * Code-behind for a draggable time stamp overlay. A Thumb drag moves the borderContent element on
 * its Canvas and keeps it inside the tab control of the nearest AllImageViewer ancestor. A right
 * click opens a context menu that is built fresh each time. The menu's items go through
 * FontOptionCommand, which dispatches on a string parameter to the shared font dialog, a colour
 * dialog or the millisecond toggle, and through DeleteCommand, which wraps the Delete action of
 * the view model. DataContext must hold a TimeStampControlViewModel before the menu opens, because
 * the millisecond label and the delete command both read it.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.Model.Commands;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// TimeStampControl.xaml の相互作用ロジック
    /// </summary>
    public partial class TimeStampControlView : UserControl
    {
        ContextMenu contextMenu;
        MenuItem menuItem;
        RelayCommand<object> fontOptionCommand;
        DelegateCommand<TimeStampControlViewModel> deleteCommand;

        public TimeStampControlView()
        {
            InitializeComponent();
            // This is set after InitializeComponent, so it replaces any FontSize that the XAML
            // gives this control, and child elements that set no size of their own inherit it.
            FontSize = 20;
        }

        /// <summary>
        /// This is null when DataContext is not a TimeStampControlViewModel.
        /// </summary>
        public TimeStampControlViewModel TimeStampControlViewModel => this.DataContext as TimeStampControlViewModel;


        private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            string tag = (string)((Thumb)sender).Tag;

            // The new position is the current Canvas offset plus the drag delta, clamped between 0
            // and the tab size minus the border's size. For example, with tab width 800, border
            // width 200, Left 550 and a +100 drag, the result is 650, which is clamped to 600.
            double yAdjust = Canvas.GetTop(this.borderContent) + e.VerticalChange;
            double xAdjust = Canvas.GetLeft(this.borderContent) + e.HorizontalChange;

            AllImageViewer parent = SearchParentItem<AllImageViewer>(this);
            double max_width = parent.tabControl.ActualWidth;
            double max_height = parent.tabControl.ActualHeight;

            max_width = max_width - this.borderContent.ActualWidth;
            max_height = max_height - this.borderContent.ActualHeight;

            // The lower bound is checked after the upper one. When the border is larger than the
            // tab and the maximum is negative, the position ends at 0.
            if (xAdjust > max_width) { xAdjust = max_width; }
            if (xAdjust < 0) { xAdjust = 0; }
            if (yAdjust > max_height) { yAdjust = max_height; }
            if (yAdjust < 0) { yAdjust = 0; }

            Canvas.SetTop(this.borderContent, yAdjust);
            Canvas.SetLeft(this.borderContent, xAdjust);

            // Marking the DragDelta event handled stops it from being routed further up the tree.
            e.Handled = true;

        }

        /// <summary>
        /// Walks up the visual tree starting from the parent of startElement and returns the first
        /// ancestor whose runtime type is exactly T. Subclasses of T do not match, and default(T)
        /// is returned once the root has been passed.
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
            // The menu is rebuilt on every right click because the millisecond item's header is
            // chosen when the menu is built. Rebuilding keeps that header in step with
            // IsMsecVisible.
            MakeContexMenu();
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

            Separator separator = new Separator();
            contextMenu.Items.Add(separator);

            menuItem = new MenuItem();
            menuItem.Header = TimeStampControlViewModel.IsMsecVisible ? LocalizeResource.Properties.Resources.MENU_Tool_HideMillisecond : LocalizeResource.Properties.Resources.MENU_Tool_ShowMillisecond;
            menuItem.Command = FontOptionCommand;
            menuItem.CommandParameter = "Show";
            contextMenu.Items.Add(menuItem);

            separator = new Separator();
            contextMenu.Items.Add(separator);

            menuItem = new MenuItem();
            menuItem.Header = LocalizeResource.Properties.Resources.MENU_Tool_Delete;
            menuItem.Command = DeleteCommand;
            // The view model itself is the parameter, so the Delete action receives the instance
            // to remove.
            menuItem.CommandParameter = TimeStampControlViewModel;
            contextMenu.Items.Add(menuItem);
        }

        public System.Windows.Input.ICommand FontOptionCommand
        {
            get
            {
                if (fontOptionCommand == null)
                {
                    fontOptionCommand = new RelayCommand<Object>(FontOptionCommandExecute);
                }
                return fontOptionCommand;
            }
        }
        /// <summary>
        /// Dispatches on the parameter's text: the menu items pass "Font", "Color" and "Show", and
        /// any other value does nothing.
        /// </summary>
        private void FontOptionCommandExecute(Object parameter)
        {
            if (parameter.ToString() == "Font")
            {
                // The whole control is passed as the target, so the chosen font is set on this
                // UserControl and inherited by children that set no font of their own.
                ViewerTextBoxControlView.ChangeFont(this);
            }
            else if (parameter.ToString() == "Color")
            {
                ForegroundChange();
            }
            else if (parameter.ToString() == "Show")
            {
                ShowChange();
            }
        }

        public System.Windows.Input.ICommand DeleteCommand
        {
            get
            {
                if (deleteCommand == null)
                {
                    // The command is created on first access with the Delete value read at that
                    // moment. Delete must therefore already be assigned when the menu is first
                    // built, and a later reassignment does not reach this command.
                    deleteCommand = new DelegateCommand<TimeStampControlViewModel>(TimeStampControlViewModel.Delete);
                }
                return deleteCommand;
            }
        }

        private void ForegroundChange()
        {
            var dlg = new System.Windows.Forms.ColorDialog();
            // Foreground must be a SolidColorBrush or the cast throws. The dialog is seeded with
            // R, G and B only, so it opens on an opaque version of the current colour, while the
            // alpha of the chosen colour is copied into the new brush.
            var brush = (SolidColorBrush)this.Foreground;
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
                this.Foreground = newBrush;
            }
        }

        /// <summary>
        /// Flips the millisecond flag and recomputes the stamp from the stored Duration, so the
        /// rounding switches between whole seconds and milliseconds at once.
        /// </summary>
        private void ShowChange()
        {
            TimeStampControlViewModel.IsMsecVisible = !TimeStampControlViewModel.IsMsecVisible;
            TimeStampControlViewModel.UpdateTimeStamp();
        }
    }
}
