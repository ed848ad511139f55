/*
 * Password dialog that hands the typed text back through InputText when OK or Enter is pressed.
 */
using System.Windows;
using System.Windows.Input;

namespace Welbetor.LS.ICM.Views.AdministrationTool.Controls
{
    /// <summary>
    /// 管理ツールのメンテナンスモードに入るためのパスワード入力ダイアログ
    /// </summary>
    public partial class PasswordDialogA : Window
    {
        public PasswordDialogA()
        {
            InitializeComponent();
        }

        /// <summary>
        /// OK で入力された文字列(閉じただけなら null)
        /// </summary>
        public string InputText { get; set; }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // InputText is set before DialogResult because setting DialogResult to true closes a
            // dialog shown with ShowDialog.
            InputText = pwdBox.Password;
            DialogResult = true;
        }

        private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter takes the same path as the OK button.
            if (e.Key == Key.Return)
            {
                OKButton_Click(sender, e);
            }
        }
    }
}
