using System.Windows;

namespace Welbetor.LS.ICM.AdministrationTool
{
    /// <summary>
    /// 管理ツールのメインウィンドウ
    /// </summary>
    public partial class AdministrationToolMainWindow : Window
    {
        public AdministrationToolMainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// ViewModel から閉じる(OK で保存した後は true、キャンセルは false)
        /// </summary>
        public void OnClose(bool result)
        {
            Close();
        }
    }
}
