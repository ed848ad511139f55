/*
 * Sets up a window whose icon is taken from the deployment resource list, and which is placed
 * relative to the mouse pointer each time it becomes visible; its button only closes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// MicroplateLoadingWindow2.xaml の相互作用ロジック
    /// </summary>
    public partial class MicroplateLoadingWindow2 : Window
    {
        public MicroplateLoadingWindow2()
        {
            InitializeComponent();

            string fileName = "CQ1AppIcon.ico";
            // The default icon name stays unless a resource entry's name matches the Application
            // feature; if several entries match, the last one wins.
            foreach (var f in MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.ResourceSet)
            {
                if (f.Name == Models.ModelData.Schema.EResourceFeature.Application.ToString())
                {
                    fileName = f.FileName;

                }

            }
            // The chosen file name is appended to a pack URI under this assembly's Resources
            // folder, so the file must be built into OperationWindowICM as a resource.
            ImageSourceConverter converter = new ImageSourceConverter();
            ImageSource imageSource = (ImageSource)converter.
              ConvertFromString("pack://application:,,,/OperationWindowICM;component/Resources/" + fileName);

            this.Icon = imageSource;

        }


        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                PopupDialogLocater.LocateFromMousePointer(this, 8, 0);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

    }

}
