/*
 * Code-behind for the advanced object-detect setting window. The constructor picks the window icon
 * from the deployed resource settings, falling back to a default file name. OnSourceInitialized
 * turns off the minimize and close boxes. DataUpdate switches the tab control to a given index
 * only when that index is below the tab count.
 */
using System;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;

using Welbetor.LS.ICM.OperationWindowICM.Util;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Models.ModelData;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Messenger;
using Welbetor.LS.ICM.Util;


namespace Welbetor.LS.ICM.OperationWindowICM.Views.Dialog
{
    /// <summary>
    /// AdvancedObjectDetectSettingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class AdvancedObjectDetectSettingWindow : Window
    {
        public AdvancedObjectDetectSettingWindow()
        {
            this.InitializeComponent();

            //---------------------------------------------------
            // taskbar icon
            //---------------------------------------------------
            string iconFile = @"CQ1AppIcon.ico";
            // Every resource entry is scanned and none ends the loop early, so if several match
            // ObjectSetting the last one wins. With no match, the default icon name assigned above
            // is kept.
            foreach (var resource in MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.ResourceSet)
            {
                if (resource.Name == EResourceFeature.ObjectSetting.ToString())
                { iconFile = resource.FileName; }
            }
            ImageSource iconFileObj;
            var convertTool = new System.Windows.Media.ImageSourceConverter();
            // The chosen file name is appended to a pack URI that points into this assembly's
            // Resources folder, and the converter turns it into the ImageSource used as the icon.
            iconFileObj = (ImageSource)convertTool.ConvertFromString("pack://application:,,,/OperationWindowICM;component/Resources/" + iconFile);
            this.advancedObjectDetectSettingWindow.Icon = iconFileObj; 
            //---------------------------------------------------

        }


        /// <summary>
        /// OnSourceInitialized is the earliest point at which a WPF window has its native handle,
        /// so window-style changes are made here rather than in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // ウィンドウの最小化ボタンを無効
            WpfWindowStyleUtil.SetMinimizeBoxEnable(this, false);
            // ウィンドウの閉じるボタンを無効にする　
            WpfWindowStyleUtil.SetCloseBoxEnable(this, false);
        }

        /// <summary>
        /// 閉じるボタン押下時の動作設定
        /// </summary>
        public bool CloseBoxDisabled { set; get; }

        private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

            var vm = e.NewValue;

        }


        /// <summary>
        /// 自動表示（撮像箇所選択）反映処理
        /// </summary>
        /// <param name="startSelectedDataIndex"></param>
        internal void DataUpdate(int startSelectedDataIndex )
        {
            //選択フィールドから自動的に2つ目以降の描画色が決まるため、
            //描画色リストの更新によるタブIndexの自動調整が効かない。
            //→タブIndexを取得時、選択フィールドからタブIndexを再調整するか、今回のように明示的にタブ切り替える。
            if (tabControl_ObjectDetectSetting.Items.Count > startSelectedDataIndex)
            {
                // For example, with three tabs an index of 2 selects the third tab, while an index
                // of 3 fails the count check and the current selection stays.
                tabControl_ObjectDetectSetting.SelectedIndex = startSelectedDataIndex;
            }
        }
        private void regionViewControl_Mouse_LeftClick(
           object arg1,
           RegionViewModel arg2)
        {
        }

    }
}
