/*
 * Dialog for editing an Attachment: the constructor wraps a clone of the source in an
 * AttachmentViewModel and hands it OnClose, which sets DialogResult and closes. The caller reads
 * the edited copy through SourceViewModel, while the passed-in source stays unchanged.
 */
using Welbetor.LS.ICM.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using System.Windows;
using System.Windows.Controls;

namespace Welbetor.LS.ICM.AdministrationTool
{
    /// <summary>
    /// ChanbershapeInformationEditWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class AttachmentEditWindow : Window
    {
        public AttachmentEditWindow(Welbetor.LS.ICM.Models.ModelData.Schema.Attachment source, int no)
        {
            InitializeComponent();
            //画面終了時の結果をセットするデリゲートを渡す
            //編集前後でプロパティの値が変わるため、編集失敗時の影響が最小限になるようにcloneしてわたす。
            var cloned = (Welbetor.LS.ICM.Models.ModelData.Schema.Attachment)source.Clone();
            SourceViewModel = new AttachmentViewModel(cloned, no, OnClose, null);
            this.DataContext = SourceViewModel;
        }

        /// <summary>
        /// 編集対象のViewModel
        /// </summary>
        public AttachmentViewModel SourceViewModel { get; set; }

        /// <summary>
        /// CommandControl内  保存・クローズ処理を実行の際にコールバック
        /// </summary>
        /// <param name="result"></param>
        private void OnClose(bool result)
        {
            // In WPF, DialogResult is what ShowDialog returns, and setting it on a window that was
            // not opened with ShowDialog throws InvalidOperationException.
            DialogResult = result;
            Close();
        }
    }
}
