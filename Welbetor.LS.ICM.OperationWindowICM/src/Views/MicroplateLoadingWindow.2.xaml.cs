/*
 * Dialog window that sets its icon in the constructor and places itself near the mouse pointer
 * whenever it becomes visible. Its button closes it.
 */
using System.Windows;
using System.Windows.Media;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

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

            string CQ1AppIconURL = "CQ1AppIcon.ico";
            // Keeps the default file name unless a resource set entry is named after
            // ProgramIconFilePath; if several entries match, the last one wins.
            foreach (var model in MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.ResourceSet)
            {
                if (model.Name == EResourceFeature.ProgramIconFilePath.ToString())
                {
                    CQ1AppIconURL = model.FileName;
                }
            }
            ImageSource iconTmp;
            System.Windows.Media.ImageSourceConverter imageSourceConverter = new System.Windows.Media.ImageSourceConverter();
            // Loads the file as a pack URI from the Resources folder of the OperationWindowICM
            // assembly.
            iconTmp = (ImageSource)imageSourceConverter.ConvertFromString("pack://application:,,,/OperationWindowICM;component/Resources/" + CQ1AppIconURL);
            this.Icon = iconTmp;
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            { // ポップアップ位置をマウスカーソルから少し右下にずらす
                PopupDialogLocater.LocateFromMousePointer(this, 8, 0);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
