/*
 * Code-behind for the system setting window: it wraps the given SettingProvider in a
 * SystemSettingViewModel that serves as DataContext, and forwards loaded, closing and language
 * selection events to it. The Path button lets the user pick a root folder into a working
 * property. OK marks the view model before closing, while the Close button closes without that
 * mark.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.FrameWorkService;

using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// SystemSettingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class SystemSettingWindow : Window
    {

        /// <summary>
        ///  SystemSettingViewModel
        /// </summary>
        private SystemSettingViewModel _viewModel;

        public SystemSettingWindow(Model.Models.SettingProvider setting)
        {
            InitializeComponent();
            // Assigned after InitializeComponent, so any handler fired while the XAML loads would
            // see null; the ?. calls below skip it in that case.
            _viewModel = new SystemSettingViewModel(setting);
            this.DataContext = _viewModel;
        }

        /// <summary>
        /// ViewModelのプロパティ
        /// </summary>
        public SystemSettingViewModel ViewModel
        {
            get
            {
                return _viewModel;
            }
        }

        /// <summary>
        /// Pathボタンクリック時の処理
        /// </summary>
        private void Path_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog mydlg = new System.Windows.Forms.FolderBrowserDialog();
            mydlg.Description = "Root Folder .";
            mydlg.RootFolder = System.Environment.SpecialFolder.Desktop;
            // The dialog opens at the saved root path; cancelling leaves the working path
            // unchanged.
            mydlg.SelectedPath = _viewModel.UserSetting.UserFolderInfo.RootPath;
            mydlg.ShowNewFolderButton = true;

            if (mydlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Only the working property is written here; the saved user setting path is just
                // read.
                _viewModel.CVRootfolderPathWork = mydlg.SelectedPath;
            }
        }

        /// <summary>
        /// Closeボタンクリック時の処理
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// OKボタンクリック時の処理
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Set before Close so the view model's closing logic can tell OK from other ways of
            // closing.
            _viewModel.IsOklClick = true;
            Close();
        }

        /// <summary>
        /// ウィンドウの状態変更イベント
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            // Minimizing is undone at once, so the window stays on screen.
            if (this.WindowState == System.Windows.WindowState.Minimized)
            {
                this.WindowState = System.Windows.WindowState.Normal;
            }
        }

        /// <summary>
        /// Language変更時の処理
        /// </summary>
        private void CmbUserSettingLang_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _viewModel?.SelectionChanged();
        }

        /// <summary>
        /// Window Loaded時の処理
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _viewModel?.WindowLoaded();
        }

        /// <summary>
        /// Window Closing時の処理
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            _viewModel?.WindowClosing();
        }
    }
}
