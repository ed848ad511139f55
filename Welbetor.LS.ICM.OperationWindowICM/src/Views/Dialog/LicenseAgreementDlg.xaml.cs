/*
 * License agreement dialog and its view model. Unless told not to, the window applies the CQ1
 * theme. It takes its icon from the static LicenseAgreementViewModel.IconName and fills a
 * RichTextBox with RTF read from a file or an embedded resource. The view model keeps product,
 * icon and picture names in static fields, plus an IsViewMode flag that hides the OK button and
 * agree check box and relabels Cancel as Close. IconName has to be set before the window is
 * constructed, because the icon URI is built in the constructor.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.Views.Dialog
{
    /// <summary>
    /// LicenseAgreementWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class LicenseAgreementWindow : Window
    {
        /// <summary>
        /// The parameterless constructor always applies the default theme.
        /// </summary>
        public LicenseAgreementWindow() : this(true)
        {
        }

        public LicenseAgreementWindow(bool isSetDefaultCQ1Themes)
        {
            this.InitializeComponent();
            if (isSetDefaultCQ1Themes == true)
            {
                try
                {
                    // Any failure while setting the theme is swallowed, so the dialog still opens
                    // with the styles already in effect.
                    WPFStyleUtil.SetDefaultCQ1Themes();
                }
                catch
                { }
            }
            ImageSourceConverter c = new ImageSourceConverter();
            ImageSource icon = (ImageSource)c.ConvertFromString("pack://application:,,,/OperationWindowICM;component/Resources/" + LicenseAgreementViewModel.IconName); // アイコン画像指定
            this.licenseAgreementWindow.Icon = icon;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            //コントロールボックス情報変更
            base.OnSourceInitialized(e);
            WpfWindowStyleUtil.SetMinimizeBoxEnable(this, false);

        }

        /// <summary>
        /// ファイルからRTFを読み込んで表示するメソッドです。
        /// </summary>
        /// <param name="fileName">RTFのファイルパス</param>
        public void LoadLicenseRtf(string fileName)
        {
            // The range spans the whole document, so Load replaces any existing content instead of
            // appending to it.
            TextRange tr = new TextRange(this.richTextBox1.Document.ContentStart, this.richTextBox1.Document.ContentEnd);
            // FileMode.Open throws if the file does not exist. The using block disposes the stream
            // even when Load fails.
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                tr.Load(stream, DataFormats.Rtf);
                stream.Close();
            }
        }

        /// <summary>
        /// リソースからRTFを読み込んで表示するメソッドです。
        /// </summary>
        /// <param name="assembly">RTF書き出しアセンブリ</param>
        /// <param name="name">RTFのリソース名</param>
        public void LoadLicenseRtfFromResource(Assembly assembly, string name)
        {
            TextRange tr = new TextRange(this.richTextBox1.Document.ContentStart, this.richTextBox1.Document.ContentEnd);
            // An unknown resource name gives a null stream, which StreamReader rejects with
            // ArgumentNullException.
            using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream(name)))
            {
                // The resource is read as text by StreamReader and turned back into bytes with
                // Encoding.Default. Those bytes are what the RTF loader parses.
                using (MemoryStream stream = new MemoryStream(System.Text.Encoding.Default.GetBytes(reader.ReadToEnd())))
                {
                    tr.Load(stream, DataFormats.Rtf);
                    stream.Close();
                }
                reader.Close();
            }
        }
    }

    public class LicenseAgreementViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        /// <summary>
        /// These fields are static, so every view model and window shares them. Set them once,
        /// before the dialog is built.
        /// </summary>
        private static string productName;
        private static string iconName;
        private static string pictName;

        public static string ProductName { set { productName = value; } get { return productName; } }
        public static string IconName { set { iconName = value; } get { return iconName; } }
        /// <summary>
        /// The setter stores the full pack URI, so assign only the file name. For example, a name X
        /// is read back as the Resources pack URI ending in /Resources/X.
        /// </summary>
        public static string PictName { set { pictName = "pack://application:,,,/OperationWindowICM;component/Resources/" + value; } get { return pictName; } }

        private bool isViewMode;
        /// <summary>
        /// This also raises change notices for the three derived properties, because their getters
        /// read isViewMode and they have no setters of their own.
        /// </summary>
        public bool IsViewMode { set { this.isViewMode = value; this.RaisePropertyChanged("IsViewMode"); this.RaisePropertyChanged("IsShowOKButton"); this.RaisePropertyChanged("IsShowAgreeCkeckBox"); this.RaisePropertyChanged("CancelButtonText"); }
            get { return this.isViewMode; } }

        public Visibility IsShowOKButton
        {
            get
            {
                if (isViewMode == false)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Hidden keeps the check box's layout space in view mode, while the OK button is Collapsed
        /// and gives its space up.
        /// </summary>
        public Visibility IsShowAgreeCkeckBox
        {
            get
            {
                if (isViewMode == false)
                    return Visibility.Visible;
                else
                    return Visibility.Hidden;
            }
        }

        public string CancelButtonText
        {
            // The localized text reads Cancel while the user is asked to agree, and Close when the
            // license is only being viewed.
            get
            {
                if (isViewMode == false)
                    return LocalizeResource.Properties.Resources.COMMON_BTN_Cancel;
                else
                    return LocalizeResource.Properties.Resources.COMMON_BTN_Close;
            }
        }
    }
}
