/*
 * Code-behind for a range parameter editor that configures its gammaValueConv converter resource
 * from a RangeValueDataViewModel whenever that becomes the DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.OperationWindowICM.Converters;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// RangeParamEditControl.xaml의 상호 작용 논리
    /// </summary>
    public partial class RangeParamEditControl : UserControl
    {
        public RangeParamEditControl()
        {
            InitializeComponent();
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // DataContext가 갱신될 때 Gamma값 설정
            // Return type 값과 Range 값 (min ~ max)가 사전에 정의됨.
            if (e.NewValue is RangeValueDataViewModel)
            {
                var rangeVM = e.NewValue as RangeValueDataViewModel;
                var converter = this.Resources["gammaValueConv"] as GammaValueConverter;
                // Min comes from BeginMinimum and Max from EndMaximum, so one converter scale
                // spans every value that either end of the range may take, and gamma is copied as
                // is.
                converter.Min = rangeVM.BeginMinimum;
                converter.Max = rangeVM.EndMaximum;
                converter.Gamma = rangeVM.Gamma;
            }
        }

        public RangeValueDataViewModel RangeValueDataViewModel
        {
            get => this.DataContext as RangeValueDataViewModel;
        }
    }
}
