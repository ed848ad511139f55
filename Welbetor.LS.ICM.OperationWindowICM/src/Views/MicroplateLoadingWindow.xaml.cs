/*
 * Shows a dialog whose title-bar icon comes from the deployment settings, which moves itself each
 * time it is shown and closes when its button is clicked.
 */
using System.Windows;
using System.Windows.Media;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// MicroplateLoadingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MicroplateLoadingWindow : Window
    {
        public MicroplateLoadingWindow()
        {
            InitializeComponent();

            // Default icon name, replaced by the FileName of any ResourceSet entry whose Name
            // equals the Icon feature name; the loop never breaks, so the last matching entry
            // wins.
            string icon = "CQAppIcon.ico";
            foreach (var res in ViewModels.MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.ResourceSet)
            {
                if (res.Name == Models.ModelData.Schema.EResourceFeature.Icon.ToString())
                {
                    icon = res.FileName;
                }
            }
            var converter = new ImageSourceConverter();
            ImageSource iconSource = (ImageSource)converter.ConvertFromString("pack://application:,,,/OperationWindowICM;component/Resources/" + icon);
            Icon = iconSource;
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Runs on every show, not only the first, so the window is positioned again each time
            // it reappears; becoming hidden does nothing.
            if (IsVisible)
            {
                PopupDialogLocater.LocateFromMousePointer(this, 8, 0);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
