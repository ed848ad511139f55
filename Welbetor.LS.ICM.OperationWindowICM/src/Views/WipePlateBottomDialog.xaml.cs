/*
 * A modal dialog for the plate bottom wiping step that can be closed only through its Finish
 * button. The constructor loads the icon named in the deploy settings, and a Closing handler
 * cancels every close until Finish sets the flag.
 */
using System.Windows;
using System.Windows.Media;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// WipePlateBottomDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class WipePlateBottomDialog : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Stays false until Finish is clicked; while false, Window_Closing cancels every close
        /// attempt.
        /// </summary>
        private bool isClosed = false;

        /// <summary>
        /// constructor.
        /// </summary>
        public WipePlateBottomDialog()
        {
            InitializeComponent();
            // Each ResourceSet entry named like EResourceFeature.Icon overwrites the default, so
            // the last such entry decides the icon file.
            var fileName = "CQAppIcon.ico";
            foreach (var i in MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.ResourceSet)
            {
                if (i.Name == EResourceFeature.Icon.ToString())
                {
                    fileName = i.FileName;
                }
            }
            ImageSourceConverter imageSourceConverter = new ImageSourceConverter();

            // Resolved from the Resources folder of the OperationWindowICM assembly; a file that
            // does not exist there makes the conversion throw.
            ImageSource iconImageSource =
                (ImageSource)imageSourceConverter.ConvertFromString(
                    "pack://application:,,,/OperationWindowICM;component/Resources/" + fileName);

            Icon = iconImageSource;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
            = (sender, arg) => { };

        /// <summary>
        /// Called when  is closing.
        /// </summary>
        /// <param name="sender"> the sender.</param>
        /// <param name="e">"the state of System.ComponentModel.CancelEventArgs"/></param>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = !this.isClosed;
        }

        /// <summary>
        /// Called when  btn finish is clicked.
        /// </summary>
        /// <param name="sender"> the sender.</param>
        /// <param name="e">"the state of RoutedEventArgs"/></param>
        private void Button_Click_Finish(object sender, RoutedEventArgs e)
        {
            // Must be set before DialogResult, because setting DialogResult starts a close that
            // Window_Closing would otherwise cancel.
            this.isClosed = true;
            this.DialogResult = true;
            Close();
        }
    }
}
