/*
 * Code-behind for a text parameter editor whose DataContext is a string value view model. It
 * intercepts pasting into the text box so that the clipboard string replaces the whole text. The
 * default paste is always cancelled, so a paste with no string data leaves the text unchanged.
 */
using System;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// StringParamEditControl.xaml の相互作用ロジック
    /// </summary>
    public partial class StringParamEditControl : UserControl
    {
        public StringParamEditControl()
        {
            InitializeComponent();
            // The handler is attached to the inner text box only. Pastes into other elements of
            // the control are not affected.
            DataObject.AddPastingHandler(this.textBox, new DataObjectPastingEventHandler(TextBoxPastingEventHandler));
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

        }

        public StringValueDataViewModel StringValueDataViewModel
        {
            get { return this.DataContext as StringValueDataViewModel; }
        }

        static private void TextBoxPastingEventHandler(object sender, DataObjectPastingEventArgs e)
        {
            var textbox = sender as TextBox;
            string clipboard = e.DataObject.GetData(typeof(string)) as string;

            clipboard = ValidateValue(clipboard);

            // A null or empty clipboard string skips the assignment, but the paste below is still
            // cancelled.
            if (textbox != null && !String.IsNullOrEmpty(clipboard))
            {
                // This overwrites the whole text instead of inserting at the caret.
                textbox.Text = clipboard;
            }
            e.CancelCommand();
            e.Handled = true;
        }

        static private string ValidateValue(string clipboard)
        {
            return clipboard;
        }
    }
}
