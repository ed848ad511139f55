using System;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// The tip detection check of the cell sampler (canvas loop or rescue sampling, pooled): which
    /// tips of the 96/48 tip holder took up the targets' sample. The window shows what is checked:
    /// the targets, the tip holder and its container. The check itself is the handling unit's
    /// (it looks at each tip), and the window shows what the unit answers.
    /// </summary>
    public class TipDetectCheckerExecuteViewModel : ViewModelBase, IDisposable
    {
        public TipDetectCheckerExecuteViewModel()
        {
            CellSamplerViewModel sampler = CellSamplerViewModel.GetCurrentInstance();
            this.Targets = sampler.TargetList;
            this.Holder = MainViewModel.Current.TipSampleLoaderViewModel.SelectedHolder;
            this.Container = MainViewModel.Current.TipSampleLoaderViewModel.SelectedContainer;
            this.Message = sampler.IHandlingAccessor.CheckTips(this.Holder);
        }

        /// <summary> The sampling targets whose sample the tips hold </summary>
        public ObservableCollection<CellSamplingTarget> Targets { get; }

        /// <summary> The tip holder (96 or 48) </summary>
        public EHandlingSampleContainerType Holder { get; }

        /// <summary> The container of the tip holder </summary>
        public SampleContainer Container { get; }

        /// <summary> What the check found, or why it did not run </summary>
        public string Message { get; }

        /// <summary> The view model holds nothing to release (the lists are the cell sampler's). </summary>
        public void Dispose()
        {
        }
    }
}
