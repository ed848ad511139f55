/*
 * Code-behind for a user control. Its one working handler measures a text box's UTF-8 length and
 * shifts focus once the text passes 39 bytes.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// ApplicationTab.xaml の相互作用ロジック
    /// </summary>
    public partial class ApplicationTab : UserControl
    {
        public ApplicationTab()
        {
            InitializeComponent();
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            String str = (sender as TextBox).Text;

            int byteCount = Encoding.UTF8.GetByteCount(str);
            // This counts bytes, not characters. 39 ASCII letters pass, while 14 three-byte
            // characters make 42 and trigger the focus calls. The text itself is left as typed.
            if (byteCount > 39)
            {
                (sender as TextBox).MoveFocus(new TraversalRequest(FocusNavigationDirection.Down));
                (sender as TextBox).Focus();
            }
        }
    }
}
