/*
 * Code-behind for a modal OK/Cancel checklist window whose title-bar icon is chosen from the
 * deployment settings of the running application's main view model.
 */
using System.Windows;
namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// Interaction logic for CheckListWindow.xaml
    /// </summary>
    public partial class CheckListWindow : Window
    {
        public CheckListWindow()
        {
            InitializeComponent();
            // This default icon is used when no Icon resource is configured. If several resources
            // match, the last one in the set wins, because the loop does not stop early.
            string iconName = "CQAppIcon.ico";
            foreach (Models.ModelData.Schema.Resource resource in ViewModels.MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.ResourceSet)
            {
                if (resource.Name == Models.ModelData.Schema.EResourceFeature.Icon.ToString())
                {
                    iconName = resource.FileName;
                }
            }
            System.Windows.Media.ImageSourceConverter converter = new System.Windows.Media.ImageSourceConverter();
            // The pack URI points into the Resources folder of the OperationWindowICM assembly, so
            // the configured file name must exist there.
            System.Windows.Media.ImageSource iconSource = (System.Windows.Media.ImageSource)converter.ConvertFromString("pack://application:,,,/OperationWindowICM;component/Resources/" + iconName);
            this.Icon = iconSource;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult makes ShowDialog return true, and WPF allows this only for a
            // window opened with ShowDialog.
            this.DialogResult = true;
            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            this.Close();
        }
    }
}
