/*
 * Code-behind for a modal custom measurement export settings dialog. The constructor finds the
 * resource named after the Icon feature in the deploy settings, keeps CQAppIcon.ico when none is
 * found, and loads it from the assembly's Resources folder as the window icon. OK and Cancel
 * report true or false through DialogResult and close the window for the ShowDialog caller.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// MeasurementCustomExportSettingWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MeasurementCustomExportSettingWindow : Window
    {
        #region ----- Constructor -----
        public MeasurementCustomExportSettingWindow()
        {
            InitializeComponent();
            // Default icon; each matching resource overwrites it, so the last match is used.
            var imageSourcePath = "CQAppIcon.ico";
            foreach (var indRes in MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.ResourceSet)
            {
                if (indRes.Name == EResourceFeature.Icon.ToString())
                {
                    imageSourcePath = indRes.FileName;
                }
            }

            var conv = new ImageSourceConverter();

            // Builds a pack URI into the OperationWindowICM assembly, so the named file must be
            // compiled in under Resources.
            var img = (ImageSource)conv.ConvertFromString(@"pack://application:,,,/OperationWindowICM;component/" + $@"Resources/{@imageSourcePath}");

            this.Icon = img;
        }
        #endregion

        #region System Method
        /// <summary>
        /// This event would happen when window has been close
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closed(object sender, EventArgs e)
        {

        }

        private void Window_StateChanged(object sender, EventArgs e)
        {

        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

        }

        private void Button_Click_OK(object sender, RoutedEventArgs e)
        {
            // The caller sees true from ShowDialog.
            this.DialogResult = true;
            this.Close();
        }

        private void Button_Click_Cancel(object sender, RoutedEventArgs e)
        {
            // The caller sees false from ShowDialog.
            this.DialogResult = false;
            this.Close();
        }
        #endregion
    }
}
