/*
 * Code-behind for a string parameter editor that exposes its DataContext as a
 * StringValueDataViewModel and replaces the default paste into textBox with one that overwrites
 * the whole text.
 */
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// StringParamEditControl.xaml 상호 작용 논리
    /// </summary>
    public partial class StringParamEditControl : UserControl
    {
        public StringParamEditControl()
        {
            InitializeComponent();

            DataObject.AddPastingHandler(textBox, TextBoxPastingEventHandler);
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        public StringValueDataViewModel StringValueDataViewModel
        {
            get => this.DataContext as StringValueDataViewModel;
        }

        /// <summary>
        /// Reads the clipboard as a string, which is null when no string format is present. Only a
        /// non-empty value is written, and it replaces all existing text rather than being inserted
        /// at the caret.
        /// </summary>
        private static void TextBoxPastingEventHandler(object sender, DataObjectPastingEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            string clipboard = e.DataObject.GetData(typeof(string)) as string;  // 클립보드에 있는 값을 가져옴

            clipboard = ValidateValue(clipboard);  // 유효성 체크 (잘라냄)

            if (textBox != null && !string.IsNullOrEmpty(clipboard))
                textBox.Text = clipboard;  // 텍스트박스에 값을 넣는다.

            // Cancelling stops the normal paste from also inserting the same text.
            e.CancelCommand();
            e.Handled = true;
        }

        private static string ValidateValue(string clipboard)
        {
            return clipboard;
        }
    }
}
