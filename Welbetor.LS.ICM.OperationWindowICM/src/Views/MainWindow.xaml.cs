/*
 * Code-behind for the main window: it applies the configured UI culture, builds the XAML and
 * subscribes to MVVM Light Messenger messages, so view models can open dialogs without referencing
 * views. Message boxes, the advanced object detection setting window and the About dialog are each
 * shown modally with this window as owner. Results go back through the callbacks carried in the
 * messages. The window and About dialog icons come from the deploy resource setting, and the dock
 * layout is saved when the window closes.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.LocalizeResource;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using static Welbetor.LS.ICM.OperationWindowICM.Commands.MenuCommands;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.Views.Dialog;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Single instance of the setting window, reused while it is loaded and replaced after it
        /// closes.
        /// </summary>
        AdvancedObjectDetectSettingWindow w;

        /// <summary>
        /// Default icon name, replaced in the constructor and reused by ShowAboutDialog.
        /// </summary>
        string icoName = "CQAppIcon.ico";

        public MainWindow()
        {

            //Language Change
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(AppModel.CurrentInstance.SettingProvider.UsingLanguage.CultureInfo);
            // Culture is set before InitializeComponent, so localized strings loaded by the XAML
            // use the configured language.
            LanguageSwitch.Current.ChangeCulture(AppModel.CurrentInstance.SettingProvider.UsingLanguage.CultureInfo);

            InitializeComponent();
            // Each handler runs for every message of its type sent through the default messenger,
            // with this window as recipient.
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<GalaSoft.MvvmLight.Messaging.DialogMessage>
              (this, ShowMessageDialog);
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<AdvancedObjectDetectSettingMessage>
               (this, OnAdvancedObjectDetectSettingReceived);
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<ShowAboutDialogMessage>
               (this, ShowAboutDialog);
            // When several resource sets match, the last one wins.
            foreach (var set in MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.ResourceSet)
            {
                if (set.Name == EResourceFeature.Icon.ToString())
                {
                    icoName = set.FileName;
                }
            }
            ImageSourceConverter i
                = new ImageSourceConverter();
            var newIcon
                = (ImageSource)i.ConvertFromString("pack://application:,,,/OperationWindowICM;component/Resources/" + icoName);
            mainWindow.Icon = newIcon;
        }

        /// <summary>
        /// AdvancedObjectDetectSettingMessageを受けた時の処理
        /// </summary>
        private void OnAdvancedObjectDetectSettingReceived(AdvancedObjectDetectSettingMessage msg)
        {
            switch (msg.Action)
            {
                case AdvancedObjectDetectSettingMessage.EAction.WindowOpen:
                    // A closed window is no longer loaded, so each WindowOpen after a close builds
                    // a fresh window; DataUpdate runs before showing so it opens at the requested
                    // index.
                    if (w == null || !w.IsLoaded)
                    {
                        w = new AdvancedObjectDetectSettingWindow();
                        w.Owner = this;
                        w.DataContext = MainViewModel.Current.ImageAnalysisViewModel;
                        w.DataUpdate(msg.StartSelectedDataIndex);
                        w.CloseBoxDisabled = msg.ToFixTheReferenceError;

                        EventHandler cd = (sender, e) =>
                        {

                            // DialogResult is null here unless the window set it before closing.
                            msg.OnCloseCallback((sender as Window).DialogResult);
                        };
                        w.Closed += cd;
                        // ShowDialog blocks until the window closes, so the handler is removed
                        // only after the callback has run.
                        w.ShowDialog();
                        w.Closed -= cd;
                    }
                    else
                    {
                        if (w != null && w.IsLoaded)
                        {
                            // An open window is restored to normal state instead of opening a
                            // second one.
                            w.WindowState = WindowState.Normal;
                        }
                    }
                    break;
                case AdvancedObjectDetectSettingMessage.EAction.DataUpdate:
                    // Update messages are dropped while the window is not open.
                    if (w != null && w.IsLoaded)
                    {
                        w.DataUpdate(msg.StartSelectedDataIndex);
                    }
                    break;
            }
        }

        /// <summary>
        /// バージョン情報のメッセージを受けた時の処理
        /// </summary>
        private void ShowAboutDialog(ShowAboutDialogMessage obj)
        {
            AboutDialog dialog = new AboutDialog();
            dialog.Owner = this;
            dialog.DataContext = obj.VIC;
            dialog.Title = obj.Title;
            dialog.ShowLicenseAgreementCommand = MainViewModel.Current.MainCommands.ShowLicenseAgreementCommand;

            // Uses the icon name resolved in the constructor, so the About dialog matches the main
            // window.
            ImageSourceConverter i
               = new ImageSourceConverter();
            var newIcon
               = (ImageSource)i.ConvertFromString("pack://application:,,,/OperationWindowICM;component/Resources/" + icoName);
            dialog.Icon = newIcon;

            dialog.ShowDialog();
        }

        /// <summary>
        /// ShowMessageDialog
        /// </summary>
        private void ShowMessageDialog(GalaSoft.MvvmLight.Messaging.DialogMessage msg)
        {
            // Modal message box owned by this window; the user's MessageBoxResult is handed back
            // through the message's callback.
            var result = MessageBox.Show(this,
                msg.Content, msg.Caption, msg.Button, msg.Icon, msg.DefaultResult, msg.Options);
            msg.Callback(result);
        }

        /// <summary>
        /// データコンテキスト変更時の処理
        /// </summary>
        private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

        }

        /// <summary>
        /// ウィンドウ閉じた時の処理
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            // Persists the docking layout when the main window closes.
            this.mainPannel.mainDockPanel.myDockManager.LayoutSave();
        }

    }
}
