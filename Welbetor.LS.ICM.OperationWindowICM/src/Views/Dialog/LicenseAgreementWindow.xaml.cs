/*
 * Window that shows license text in a rich text box. The constructor optionally applies the
 * default theme, ignoring any failure, and then sets the icon from
 * LicenseAgreementViewModel.IconName. Afterwards the caller loads RTF from either a file path or
 * an assembly manifest resource. Both loaders replace the whole document, and OnSourceInitialized
 * disables only the minimize box, leaving the close box active.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Welbetor.LS.ICM.Util;
using System.Reflection;
using System.IO;
using GlovalResource;
namespace Welbetor.LS.ICM.OperationWindowICM.Views.Dialog
{
    /// <summary>
    /// LicenseAgreementWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class LicenseAgreementWindow : Window
    {

        /// <summary>
        /// The parameterless constructor passes true, so the default theme is applied unless a
        /// caller opts out.
        /// </summary>
        public LicenseAgreementWindow() : this(true) { }

        public LicenseAgreementWindow(bool isSetDefaultCQ1Themes)
        {
            InitializeComponent();

            if (isSetDefaultCQ1Themes)
            {
                // 既定のテーマを適用する
                try
                {
                    // Any exception from applying the theme is swallowed, so the window still
                    // opens with whatever styles are already in effect.
                    WPFStyleUtil.SetDefaultCQ1Themes();
                }
                catch { }
            }
            //ターゲットOSのアイコン設定
            var convertTool = new System.Windows.Media.ImageSourceConverter();
            // IconName is static and read here, so it has to be assigned before construction. If
            // it is null, the URI ends at the Resources folder.
            var iconFile = (ImageSource)convertTool.ConvertFromString("pack://application:,,,/OperationWindowICM;component/Resources/" + LicenseAgreementViewModel.IconName);
            this.licenseAgreementWindow.Icon = iconFile;
        }


        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // ウィンドウの最小化ボタンを無効
            WpfWindowStyleUtil.SetMinimizeBoxEnable(this, false);
        }

        //---------------------------------------------------------------------
        public void LoadLicenseRtf(string fileName)
        {
            // The range spans ContentStart to ContentEnd, so Load replaces the entire existing
            // document rather than inserting into it.
            TextRange range = new TextRange(
                this.richTextBox1.Document.ContentStart,
                this.richTextBox1.Document.ContentEnd);

            // FileMode.Open throws if the file does not exist. The using block disposes the stream
            // even if Load throws.
            using(FileStream f = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                range.Load(f, System.Windows.DataFormats.Rtf);
                f.Close();
            }
        }

        public void LoadLicenseRtfFromResource(Assembly assembly, string name)
        {
            TextRange range = new TextRange(
                this.richTextBox1.Document.ContentStart,
                this.richTextBox1.Document.ContentEnd);
            // GetManifestResourceStream returns null for an unknown name, and the StreamReader
            // constructor then throws ArgumentNullException.
            using (StreamReader s = new StreamReader(assembly.GetManifestResourceStream(name)))
            {
                // The resource text is re-encoded with Encoding.Default, the process default
                // encoding, before it is parsed as RTF.
                using (var m = new MemoryStream(Encoding.Default.GetBytes(s.ReadToEnd())))
                {
                    range.Load(m, System.Windows.DataFormats.Rtf);
                    m.Close();
                }
                s.Close();
            }
        }
        //---------------------------------------------------------------------
    }
}
