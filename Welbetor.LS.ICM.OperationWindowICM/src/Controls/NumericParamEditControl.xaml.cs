/*
 * Code-behind for a numeric parameter editor. When the DataContext becomes a
 * NumericValueDataViewModel, its minimum, maximum and gamma are copied into the gammaValueConv
 * converter resource. Text pasted into textBox replaces the box's whole content instead of going
 * through the default paste.
 */
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.OperationWindowICM.Converters;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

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

            // Registered after InitializeComponent, since textBox exists only once the XAML has
            // been loaded.
            DataObject.AddPastingHandler(textBox, TextBoxPastingEventHandler);

        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // DataContext가 갱신될 때 Gamma값 설정
            // Return type 값과 Range 값 (min ~ max)가 사전에 정의됨.
            if (e.NewValue is NumericValueDataViewModel)
            {
                var numVM = e.NewValue as NumericValueDataViewModel;
                // A DataContext of any other type skips this block, so the converter keeps its
                // previous settings.
                var converter = this.Resources["gammaValueConv"] as GammaValueConverter;
                converter.Min = numVM.Minimum;
                converter.Max = numVM.Maximum;
                converter.Gamma = numVM.Gamma;
            }
        }

        public NumericValueDataViewModel NumericValueDataViewModel
        {
            get => this.DataContext as NumericValueDataViewModel;
        }


        private static void TextBoxPastingEventHandler(object sender, DataObjectPastingEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            string clipboard = e.DataObject.GetData(typeof(string)) as string;  // 클립보드에 있는 값을 가져옴

            clipboard = ValidateValue(clipboard);  // 유효성 체크 (잘라냄)

            if (textBox != null && !string.IsNullOrEmpty(clipboard))
                textBox.Text = clipboard;  // 텍스트박스에 값을 넣는다.

            // Cancelling the default paste keeps the text from also being inserted at the caret
            // after the assignment above, so an empty or non-string clipboard pastes nothing.
            e.CancelCommand();
            e.Handled = true;
        }

        private static string ValidateValue(string clipboard)
        {
            return clipboard;

        }
    }
}
