/*
 * Code-behind for a numeric parameter editor bound to a numeric value view model. When a new view
 * model arrives, the control copies its minimum, maximum and gamma into the gamma value converter
 * in its resources. Pasting into the text box is intercepted so that the clipboard string replaces
 * the whole text instead of being inserted at the caret.
 */
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System;
using Welbetor.LS.ICM.OperationWindowICM.Converters;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{ 
    /// <summary>
    /// NumericParamEditControl.xaml の相互作用ロジック
    /// </summary>
    public partial class NumericParamEditControl : UserControl
    {
        public NumericParamEditControl()
        {
            InitializeComponent();

            DataObject.AddPastingHandler(this.textBox, new DataObjectPastingEventHandler(TextBoxPastingEventHandler));
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Other kinds of DataContext, including null, leave the converter as it was.
            if (e.NewValue is NumericValueDataViewModel)
            {
                var self = this.NumericValueDataViewModel;
                // The converter is a resource of this control, so each control instance configures
                // its own copy.
                var convert = this.Resources["gammaValueConv"] as GammaValueConverter;
                convert.Min = self.Minimum;
                convert.Max = self.Maximum;
                convert.Gamma = self.Gamma;
            }
        }

        public NumericValueDataViewModel NumericValueDataViewModel
        {
            get { return this.DataContext as NumericValueDataViewModel; }
        }

        /// <summary>
        /// The default paste is always cancelled, so a paste with no string data, or with an empty
        /// string, changes nothing.
        /// </summary>
        static private void TextBoxPastingEventHandler(object sender, DataObjectPastingEventArgs e)
        {
            var textbox = sender as TextBox;
            string clipboard = e.DataObject.GetData(typeof(string)) as string;

            clipboard = ValidateValue(clipboard);

            if (textbox != null && !String.IsNullOrEmpty(clipboard))
            {
                // Assigning Text replaces the existing contents instead of inserting at the
                // selection.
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
