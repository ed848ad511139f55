/*
 * Code-behind for the chart settings window. The constructor builds the XAML-defined content and
 * then replaces the window icon with one chosen from the system settings file, and a button
 * handler closes the window.
 */
using System.Windows;
using System.Windows.Controls;

using Welbetor.LS.ICM.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;
using System.IO;

namespace Welbetor.LS.ICM.Views.InfragisticsView.Chart
{
    /// <summary>
    /// グラフ設定画面
    /// </summary>
    public partial class ChartSettingWindow : Window
    {
        //----------------------------------
        #region コンストラクタ
        //----------------------------------
        public ChartSettingWindow()
        {
            InitializeComponent();
            SetIcon();
        }
        #endregion

        private void numericUpDownMaxY_ValueChanged_1(object sender, System.EventArgs e)
        {
        }
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        private void SetIcon()
        {
            //ファイル名取得
            //■システム設定
            SystemSetting systemSetting = SystemSetting.Load(Path.Combine(FolderUtil.GetSystemSettingFolder(true)
                                                            ,"SystemSetting.xml"));
            // Falls back to this default icon name when no resource entry matches; if several
            // entries are named after EResourceFeature.Icon, the last one wins.
            string path = "CQ1AppIcon.ico";
            foreach (var s in systemSetting.DeploySetting.ResourceSet) {
                if (s.Name == EResourceFeature.Icon.ToString()) {
                    path = s.FileName;
                }
            }
            //アイコン設定
            System.Windows.Media.ImageSourceConverter imageSourceConverter =
                new System.Windows.Media.ImageSourceConverter();
            // The chosen file name is appended to a pack URI pointing into the Resources folder of
            // a referenced assembly, and ImageSourceConverter turns it into the window icon.
            System.Windows.Media.ImageSource imageSource = (System.Windows.Media.ImageSource)imageSourceConverter.ConvertFromString("pack://application:,,,/../OperationWindowICM;component/Resources/" + path);
            this.Icon = imageSource;
        }
    }
}
