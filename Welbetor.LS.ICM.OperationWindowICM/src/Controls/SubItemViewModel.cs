using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// One special setting (a measurement setting sub-item) as the lists show it. ListNumber is
    /// its place in the list; number 0 is the blank entry with no Source.
    /// </summary>
    public class SubItemViewModel : ViewModelBase
    {
        private MeasurementSettingSubItem source;
        private int listNumber;

        public SubItemViewModel()
        {
        }

        public SubItemViewModel(MeasurementSettingSubItem source, int listNumber)
        {
            this.source = source;
            this.listNumber = listNumber;
        }

        public SubItemViewModel(SubItemViewModel other)
            : this(other?.Source, other?.ListNumber ?? 0)
        {
        }

        public MeasurementSettingSubItem Source { get => source; set { source = value; RaisePropertyChanged(nameof(Source)); } }

        public int ListNumber { get => listNumber; set { listNumber = value; RaisePropertyChanged(nameof(ListNumber)); } }
    }
}
