using System.Windows.Input;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// One well button of the well plate control: the well, its place and size on the plate
    /// drawing, and its state (enabled for imaging, ignored, chosen for analysis, current).
    /// Pressing it runs WellCommand with the well number (CommandParameter).
    /// </summary>
    public class WellBtnViewModel : ViewModelBase
    {
        private bool isEnabled;
        private bool isIgnored;
        private bool isAnalysis;
        private bool canChangedAnalysis;
        private bool isCurrentSelected;
        private SubItemViewModel subItemViewModel;

        public Well Well { get; set; }

        public WellPlateMode WellPlateMode { get; set; }

        public ICommand WellCommand { get; set; }

        /// <summary> The well number (1 = first well in row order). </summary>
        public int CommandParameter { get; set; }

        public int Number => CommandParameter;

        /// <summary> Index of the well in the protocol's well list. </summary>
        public int ArrayIndex => CommandParameter - 1;

        /// <summary> 1-based row and column on the plate. </summary>
        public int Row { get; set; }

        public int Col { get; set; }

        public double X { get; set; }

        public double Y { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        public ShapeType Shape { get; set; }

        public bool IsEnabled { get => isEnabled; set { isEnabled = value; RaisePropertyChanged(nameof(IsEnabled)); } }

        public bool IsIgnored { get => isIgnored; set { isIgnored = value; RaisePropertyChanged(nameof(IsIgnored)); } }

        public bool IsAnalysis { get => isAnalysis; set { isAnalysis = value; RaisePropertyChanged(nameof(IsAnalysis)); } }

        public bool CanChangedAnalysis { get => canChangedAnalysis; set { canChangedAnalysis = value; RaisePropertyChanged(nameof(CanChangedAnalysis)); } }

        public bool IsCurrentSelected { get => isCurrentSelected; set { isCurrentSelected = value; RaisePropertyChanged(nameof(IsCurrentSelected)); } }

        /// <summary> The well's own special setting, or null. </summary>
        public SubItemViewModel SubItemViewModel { get => subItemViewModel; set { subItemViewModel = value; RaisePropertyChanged(nameof(SubItemViewModel)); } }
    }
}
