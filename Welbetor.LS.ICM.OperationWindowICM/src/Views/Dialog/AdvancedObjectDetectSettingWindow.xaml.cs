using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.Views.Dialog
{
    /// <summary>
    /// AdvancedObjectDetectSettingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class AdvancedObjectDetectSettingWindow : Window
    {
        /// <summary>
        /// MainViewModel.Current and its setting provider must already exist when this window is
        /// built.
        /// </summary>
        public AdvancedObjectDetectSettingWindow()
        {
            this.InitializeComponent();

            // ウィンドウのアイコン画像指定

            string iconName = "CQAppIcon.ico";

            // There is no break, so when several Icon entries exist the last one wins. With
            // none, CQAppIcon.ico is used.
            foreach (Resource item in MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.ResourceSet)
            {
                if (item.Name == nameof(EResourceFeature.Icon))
                {
                    iconName = item.FileName;
                }
            }

            ImageSourceConverter c = new ImageSourceConverter();
            // The file must be a resource of the OperationWindowICM assembly under Resources.
            ImageSource icon = (ImageSource)c.ConvertFromString("pack://application:,,,/OperationWindowICM;component/Resources/" + iconName); // アイコン画像指定
            this.advancedObjectDetectSettingWindow.Icon = icon;
        }

        /// <summary>
        /// Runs once the native window exists, after the constructor. Both the minimize and close
        /// boxes are disabled.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            //コントロールボックス情報変更
            base.OnSourceInitialized(e);
            WpfWindowStyleUtil.SetMinimizeBoxEnable(this, false);
            WpfWindowStyleUtil.SetCloseBoxEnable(this, false);
        }

        private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Tab indexes follow the XAML order: 0 is one viewer, 1 is two side by side, 2 is a 2x2
        /// grid and 3 is pvBA. An index at or past the tab count is ignored and the current tab
        /// stays selected.
        /// </summary>
        internal void DataUpdate(int startSelectedDataIndex)
        {
            // タブの選択データ位置のindexを
            if (this.tabControl_ObjectDetectSetting.Items.Count > startSelectedDataIndex)
            {
                this.tabControl_ObjectDetectSetting.SelectedIndex = startSelectedDataIndex;
            }
        }

        public bool CloseBoxDisabled { get; set; }

        /// <summary>
        /// OK is enabled only while every setting is verified; the window then closes as accepted and the
        /// button's command commits the edits.
        /// </summary>
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        /// <summary>
        /// A Cancel button with a command does not close the dialog by itself: the window closes as
        /// cancelled (its close callback rolls the edits back), and the command rolls them back too.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        /// <summary>
        /// The chosen input becomes the method's Input. The list is rebuilt (cleared) whenever a method
        /// is added, removed or moved, which empties the selection: that is not written back, and the
        /// method raises its Input again once the list is refilled, which selects it anew.
        /// </summary>
        private void InputComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                ((ImagingMethodViewModel)((ComboBox)sender).DataContext).Input = (WorkingDataViewModel)e.AddedItems[0];
            }
        }

        /// <summary>
        /// The second input of a two-input method (And, Or), written back as the first is.
        /// </summary>
        private void Input2ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                ((ImagingMethodViewModel)((ComboBox)sender).DataContext).Input2 = (WorkingDataViewModel)e.AddedItems[0];
            }
        }

        /// <summary>
        /// The method picked in its group's list is reported to the group: Add puts the next method
        /// after it. The input lists' selection changes bubble up here too and are passed over.
        /// </summary>
        private void MethodListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.OriginalSource == sender && e.AddedItems.Count > 0)
            {
                var method = (ImagingMethodViewModel)e.AddedItems[0];
                method.NotifyOnSelected(method);
            }
        }

        private void regionViewControl_Mouse_LeftClick(object arg1, RegionViewModel arg2)
        {
        }
    }
}
