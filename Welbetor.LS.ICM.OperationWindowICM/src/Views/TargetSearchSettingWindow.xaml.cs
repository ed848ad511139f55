/*
 * Target-search settings window that takes its icon from the deploy setting's resources and
 * reopens where it was last closed. Its position lives in a static field shared by all instances:
 * Window_Closed stores the current corner, and the first Loaded with nothing stored computes one
 * from the main window's width. SetViewPoint applies any stored position in the constructor and
 * again after loading. Loaded then fixes the loaded size as the minimum size.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Media;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// TargetSearchSettingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class TargetSearchSettingWindow : Window
    {
        /// <summary>
        /// ウィンドウ位置
        /// </summary>
        private static Point? viewPoint = null;

        /// <summary>
        /// メインウィンドウの右端 - TargetSearchウィンドウの左端(viewPointがnullのときの初期値) 
        /// </summary>
        private const int defaultLeftOffset = -300;

        /// <summary>
        /// メインウィンドウの上端 + TargetSearchウィンドウの上端(viewPointがnullのときの初期値) 
        /// </summary>
        private const int defaultTopOffset = 200;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public TargetSearchSettingWindow()
        {
            InitializeComponent();

            string imagefileName = "CQ1AppIcon.ico";
            // If several Icon resources match, the last one wins; with none, the default icon
            // stays.
            foreach (Resource resource in MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.ResourceSet)
            {
                if (resource.Name == EResourceFeature.Icon.ToString())
                {
                    imagefileName = resource.FileName;
                }
            }

            ImageSourceConverter converter = new ImageSourceConverter();
            //UriSchemePackに依存しない絶対パス指定が不明な為 UriSchemePackでのリソース読込を採用
            ImageSource wpfLogoImage = (ImageSource)converter.ConvertFromString("pack://application:,,,/OperationWindowICM;component/Resources/" + imagefileName);
            this.Icon = wpfLogoImage;

            // Moves the window to a stored position before it is shown; on first use viewPoint is
            // null and nothing moves.
            SetViewPoint();
        }

        /// <summary>
        /// ウィンドウ終了時のイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closed(object sender, EventArgs e)
        {
            // Kept for the next instance, since viewPoint is static.
            viewPoint = new Point(Left, Top);
        }


        /// <summary>
        /// ウィンドウ表示完了時のイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // A position is computed only if none is stored yet and a main window exists;
            // otherwise the stored one is reused.
            if (Application.Current.MainWindow != null && !viewPoint.HasValue)
            {
                double leftWidth;
                // With a main window 1200 wide and this window 400 wide, this gives 1200 - 400 -
                // 300 = 500; a result of zero or less puts the window at 0.
                leftWidth = Application.Current.MainWindow.ActualWidth - this.ActualWidth + defaultLeftOffset;
                var left = (leftWidth > 0) ? leftWidth : 0;
                // Top is the literal 200, the same value as defaultTopOffset but not read from it.
                var top = 200;
                viewPoint = new Point(left, top);
            }
            SetViewPoint();

            // After the content has sized the window, sizing switches to manual and that size
            // becomes the minimum, so the user can enlarge the window but not shrink it below its
            // content.
            this.SizeToContent = SizeToContent.Manual;
            this.MinWidth = this.ActualWidth;
            this.MinHeight = this.ActualHeight;
        }

        /// <summary>
        /// ウィンドウの位置を設定
        /// </summary>
        private void SetViewPoint()
        {
            if (viewPoint.HasValue)
            {
                Left = viewPoint.Value.X;
                Top = viewPoint.Value.Y;
            }
        }

    }
}
