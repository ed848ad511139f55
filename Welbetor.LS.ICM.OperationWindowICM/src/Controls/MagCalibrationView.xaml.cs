/*
 * Code-behind for a modal dialog that reads its DataContext as a scale-bar view model. Its button
 * sets a true DialogResult and closes the window. Each time the window becomes visible, it is
 * moved relative to the current mouse pointer.
 */
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.FrameWorkService;


namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// Interaction logic for MagCalibrationView.xaml
    /// </summary>
    public partial class MagCalibrationView : Window
    {
        public MagCalibrationView()
        {
            InitializeComponent();
        }

        public ScaleBarControlViewModel ScaleBarControlViewModel
        {
            get
            {
                // Uses "as", so this is null when no DataContext is set or when it has another
                // type; callers must check before use.
                return DataContext as ScaleBarControlViewModel;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            this.Close();
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            //表示されている画面上でのマウスポインターの位置に対して、ダイアログを表示する
            if (this.IsVisible)
            {
                Util.PopupDialogLocater.LocateFromMousePointer(this, -48d, -32d);
            }
        }
    }
}
