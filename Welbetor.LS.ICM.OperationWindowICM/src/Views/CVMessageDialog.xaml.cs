/*
 * Code-behind for a message dialog window whose bindings target the window itself: the constructor
 * sets DataContext to this, so the level, title, message, action and command setters raise
 * PropertyChanged for the XAML. Callers fill these properties and the Buttons array before showing
 * the dialog, and the Buttons setter shows and tags the requested buttons. A button command stores
 * the pressed EDialogButton and closes the window. The Closed handler then passes the dialog and
 * that button to ClosedCallbackDelegate. The window icon comes from the deploy resource settings,
 * and the close box state is applied when the native window is created.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// CVMessageDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class CVMessageDialog : Window, INotifyPropertyChanged
    {

        /// <summary>
        /// CVMessageDialogViewModelを取得します。
        /// </summary>
        internal CVMessageDialogViewModel ViewModel { get; private set; }

        /// <summary>
        /// Backs IsShowInTaskbar; the shown code only stores and returns it.
        /// </summary>
        private bool isShowInTaskbar = true;

        /// <summary>
        /// CVMessageDialog初期化。
        /// </summary>
        public CVMessageDialog()
        {
            // Must run first because buttonClose and ErrorMessageDialog are created by the XAML.
            InitializeComponent();

            // The view model is separate from the bindings and is used by the log output button
            // handler.
            this.ViewModel = new CVMessageDialogViewModel();
            // Bindings read the dialog's own properties rather than ViewModel, which is why the
            // window implements INotifyPropertyChanged.
            this.DataContext = this;
            // The Close button is tagged up front, so it carries EDialogButton.Close even when
            // Buttons is never set.
            this.buttonClose.Tag = EDialogButton.Close;

            // This default is kept when no deploy resource set is named after
            // EResourceFeature.Icon; when several match, the last one in the loop wins.
            string IconFile = "CQAppIcon.ico";
            foreach (var set in MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.ResourceSet)
            {
                if (set.Name == EResourceFeature.Icon.ToString())
                {
                    IconFile = set.FileName;
                }
            }
            ImageSourceConverter i
               = new ImageSourceConverter();
            var newIcon
               = (ImageSource)i.ConvertFromString("pack://application:,,,/OperationWindowICM;component/Resources/" + IconFile);
            ErrorMessageDialog.Icon = newIcon;
        }

        /// <summary>
        /// ウィンドウロード時の処理
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // IsCloseBoxEnabled is read here, once the native window exists, so it must be set
            // before the dialog is shown; later changes only update the field.
            WpfWindowStyleUtil.SetCloseBoxEnable(this, this.IsCloseBoxEnabled);
        }

        /// <summary>
        /// Severity and activity categories; WorningLevelIcon picks a separate image for each
        /// member.
        /// </summary>
        public enum Level
        {
            /// <summary>
            /// 情報
            /// </summary>
            Information,
            /// <summary>
            /// 確認
            /// </summary>
            Question,
            /// <summary>
            /// 警告
            /// </summary>
            Worning,
            /// <summary>
            /// エラー
            /// </summary>
            Error,

            /// <summary>
            /// ファイルのコピー
            /// </summary>
            FileCopy,

            /// <summary>
            /// フォルダ削除
            /// </summary>
            FolderDeleting,
        };

        /// <summary>
        /// Writing this field directly skips the PropertyChanged notification that the WorningLevel
        /// setter raises.
        /// </summary>
        internal Level worningLevel;

        /// <summary>
        /// エラー警告種類
        /// </summary>
        public Level WorningLevel
        {
            get { return this.worningLevel; }
            set
            {
                this.worningLevel = value;
                // PropertyChanged starts with an empty handler, so it is invoked here without a
                // null check even when nothing has subscribed.
                this.PropertyChanged(this, new PropertyChangedEventArgs("WorningLevel"));
            }
        }

        /// <summary>
        /// Maps an alarm object's runtime type to a dialog level: Alarm gives Worning, Caution
        /// gives Information, Error gives Error; Question, FileCopy and FolderDeleting have no
        /// entry.
        /// </summary>
        public static Dictionary<Type, Level> AlarmTypeToLevelDic = new Dictionary<Type, Level>
        {
            { typeof(Alarm), Level.Worning },
            { typeof(Caution), Level.Information },
            { typeof(Error), Level.Error },
        };

        /// <summary>
        /// Each read creates a new BitmapImage from a relative URI chosen by the current
        /// WorningLevel, e.g. Level.Question gives NotifyIconsClipedQuestion7.png.
        /// </summary>
        public BitmapImage WorningLevelIcon
        {
            get
            {
                return new BitmapImage(new System.Func<Level, System.Uri>((Level lv) =>
                {
                    switch (this.WorningLevel)
                    {
                        case Level.Error:
                            return new System.Uri("../../Resources/NotifyIconsClipedError.png", System.UriKind.Relative);
                        case Level.Information:
                            return new System.Uri("../../Resources/NotifyIconsClipedInformation7.png", System.UriKind.Relative);
                        case Level.Question:
                            return new System.Uri("../../Resources/NotifyIconsClipedQuestion7.png", System.UriKind.Relative);
                        case Level.Worning:
                            return new System.Uri("../../Resources/NotifyIconsClipedWorning.png", System.UriKind.Relative);

                        case Level.FileCopy:
                            return new System.Uri("../../Resources/IconFileExporting.png", System.UriKind.Relative);

                        case Level.FolderDeleting:
                            return new System.Uri("../../Resources/IconFolderDeleting.png", System.UriKind.Relative);

                        default:
                            return null;
                    }
                }).Invoke(this.WorningLevel));
            }
        }

        private string alarmTitle;

        /// <summary>
        /// アラームタイトル
        /// </summary>
        public string AlarmTitle
        {
            get { return this.alarmTitle; }
            set
            {
                this.alarmTitle = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs("AlarmTitle"));
            }
        }

        private string message;

        /// <summary>
        /// メッセージの文字列
        /// </summary>
        public string Message
        {
            get { return this.message; }
            set
            {
                this.message = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs("Message"));
            }
        }

        private string action;

        public string Action
        {
            get { return this.action; }
            set
            {
                this.action = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs("Action"));
            }
        }

        private string command;

        public string Command
        {
            get { return this.command; }
            set
            {
                this.command = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs("Command"));
                // WithCausedCommand is derived from Command, so its change is announced here as
                // well.
                this.PropertyChanged(this, new PropertyChangedEventArgs("WithCausedCommand"));
            }
        }

        public bool IsShowInTaskbar
        {
            get { return this.isShowInTaskbar; }
            set { this.isShowInTaskbar = value; }
        }

        /// <summary>
        /// コマンド実行によるアラームの解決ができる場合の表示
        /// </summary>
        public bool WithCausedCommand
        {
            // True for any non-empty command string; both null and "" give false.
            get { return !string.IsNullOrEmpty(this.Command); }
        }

        /// <summary>
        /// Write-only: a setting call shows the listed buttons but never hides the others, apart
        /// from the Close button handled below.
        /// </summary>
        public EDialogButton[] Buttons
        {
            set
            {
                // A null array leaves every button as the XAML defines it.
                if (value == null) return;

                var buttonDictionary = new Dictionary<EDialogButton, Button>()
                {
                    { EDialogButton.OK, buttonOk },
                    { EDialogButton.Cancel, buttonCancel },
                    { EDialogButton.Close, buttonClose },
                    { EDialogButton.Retry, buttonRetry },
                    { EDialogButton.Ignore, buttonIgnore },
                    { EDialogButton.Abort, buttonAbort },
                    { EDialogButton.Accept, buttonAccept },
                    { EDialogButton.Stop, buttonStop },
                };

                foreach (EDialogButton btn in value)
                {
                    // Each listed value must be one of the eight keys above, otherwise the indexer
                    // throws KeyNotFoundException.
                    buttonDictionary[btn].Visibility = Visibility.Visible;

                    buttonDictionary[btn].Tag = btn;
                }

                // With a non-empty list the Close button is shown only when listed, e.g. {OK,
                // Cancel} collapses it; an empty array changes nothing.
                if (value.Count() > 0)
                {
                    this.buttonClose.Visibility = value.Contains(EDialogButton.Close) ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Starts as a no-op, so Window_Closed_1 can call it when no callback was assigned.
        /// </summary>
        private Action<CVMessageDialog, EDialogButton> closedCallbackDelegate = (dlg, btn) => { };

        /// <summary>
        /// ダイアログが閉じた後に実行する処理。
        /// </summary>
        public Action<CVMessageDialog, EDialogButton> ClosedCallbackDelegate
        {
            get { return this.closedCallbackDelegate; }
            set { this.closedCallbackDelegate = value; }
        }

        /// <summary>
        /// 各種ボタン押下時の処理
        /// </summary>
        private void Close_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The command parameter must be an EDialogButton, or the cast throws
            // InvalidCastException.
            var clButton = (EDialogButton)e.Parameter;
            // Stored before Close because the Closed handler reads it to report which button ended
            // the dialog.
            this.selectedButton = clButton;
            this.Close();
        }

        /// <summary>
        /// Keeps the enum default if the window closes without a button command, and that value is
        /// then passed to the callback.
        /// </summary>
        private EDialogButton selectedButton;

        /// <summary>
        /// ウィンドウ閉じるイベント
        /// </summary>
        private void Window_Closed_1(object sender, EventArgs e)
        {
            // Runs after the window has closed; the callback receives the dialog so it can still
            // read its properties.
            this.ClosedCallbackDelegate(this, this.selectedButton);
        }

        public event PropertyChangedEventHandler PropertyChanged = (sender, arg) => { };

        bool isCloseBoxEnabled = true;

        public bool IsCloseBoxEnabled { get => isCloseBoxEnabled; set { isCloseBoxEnabled = value; } }

        private void BtnOutputLog_Click(object sender, RoutedEventArgs e)
        {
            // Passes the DataContext of the element that raised the click, which is this dialog
            // wherever the window's DataContext is inherited; the as-cast gives null for any other
            // object.
            ViewModel.BtnOutputLogClick((e.OriginalSource as FrameworkElement).DataContext as CVMessageDialog);
        }
    }
}
