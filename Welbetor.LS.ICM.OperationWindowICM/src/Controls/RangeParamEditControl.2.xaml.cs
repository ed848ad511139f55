/*
 * Code-behind for a range parameter editor. When a range value view model becomes the DataContext,
 * it sets the control's gamma value converter to span from the range's BeginMinimum to its
 * EndMaximum with the model's gamma. This way the begin and end values share one scale.
 */
using Welbetor.LS.ICM.OperationWindowICM.Converters;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// RangeParamEditControl.xaml の相互作用ロジック
    /// </summary>
    public partial class RangeParamEditControl : UserControl
    {
        public RangeParamEditControl()
        {
            InitializeComponent();

        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Any other DataContext leaves the converter with its previous settings.
            if (e.NewValue is RangeValueDataViewModel)
            {
                var self = this.RangeValueDataViewModel;
                var convert = this.Resources["gammaValueConv"] as GammaValueConverter;
                convert.Min = self.BeginMinimum;
                convert.Max = self.EndMaximum;
                convert.Gamma = self.Gamma;
            }
        }

        public RangeValueDataViewModel RangeValueDataViewModel
        {
            get { return this.DataContext as RangeValueDataViewModel; }
        }
    }
}
