/*
 * Code-behind for the laser exchange window: it creates its view model as the data context, sets
 * the window icon from the deployment resource settings, and closes on the close button.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// LaserExchangeView.xaml の相互作用ロジック
    /// </summary>
    public partial class LaserExchangeView : Window
    {
        private LaserExchangeViewModel laserExchangeViewModel;
        public LaserExchangeViewModel LaserExchangeViewModel
        {
            get { return laserExchangeViewModel; }
            set { laserExchangeViewModel = value; }
        }

        public LaserExchangeView()
        {
            InitializeComponent();
            this.LaserExchangeViewModel = new LaserExchangeViewModel();
            // Bindings in the window resolve against this view model.
            this.DataContext = LaserExchangeViewModel;

            //画面のアイコン変更
            var iconFile = "CQAppIcon.ico";
            // Keeps the default icon unless an icon resource is configured; if several match, the
            // last one wins.
            foreach (var item in MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.ResourceSet)
            {
                if (item.Name == Welbetor.LS.ICM.Models.ModelData.Schema.EResourceFeature.Icon.ToString())
                {
                    iconFile = item.FileName;
                }
            }
            var converter = new System.Windows.Media.ImageSourceConverter();
            // Loads the icon from the Resources folder of the OperationWindowICM assembly.
            var iconPath = converter.ConvertFromString("pack://application:,,,/OperationWindowICM;component/Resources/" + iconFile);
            System.Windows.Media.ImageSource icon = (System.Windows.Media.ImageSource)iconPath;
            this.Icon = icon;
            
        }
        private void Close_Click(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
