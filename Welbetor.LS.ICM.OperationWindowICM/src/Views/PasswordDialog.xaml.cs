/*
 * Modal dialog that collects a password. The constructor loads the window icon from the deploy
 * settings' Icon resource, with CQAppIcon.ico as the fallback. Clicking OK or pressing Return
 * copies the password box into InputText and closes the window. DialogResult is never set, so
 * callers read InputText after the window closes instead of checking the ShowDialog result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// PasswordDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class PasswordDialog : Window
    {
        /// <summary>
        /// Stays at whatever was set beforehand, null by default, if the window closes without OK.
        /// </summary>
        private string inputText;

        public PasswordDialog()
        {
            InitializeComponent();
            var imageSourcePath = "CQAppIcon.ico";
            foreach (var indRes in MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.ResourceSet)
            {
                if (indRes.Name == EResourceFeature.Icon.ToString())
                {
                    imageSourcePath = indRes.FileName;
                }
            }

            var conv = new ImageSourceConverter();

            var img = (ImageSource)conv.ConvertFromString(@"pack://application:,,,/OperationWindowICM;component/" + $@"Resources/{@imageSourcePath}");

            this.Icon = img;
        }

        public string InputText
        {
            get
            {
                return this.inputText;
            }

            set
            {
                this.inputText = value;
            }
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // The password is copied before Close so it is still available after the window has
            // closed.
            this.inputText = this.pwdBox.Password;
            this.Close();
        }

        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            // Return sends the key event through the OK handler, so both paths store the password
            // the same way.
            if (e.Key == Key.Return)
            {
                OKButton_Click(sender, e);
            }
        }
    }
}
