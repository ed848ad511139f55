using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Welbetor.LS.ICM.Model.CellSamplerToolInterface;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// How the cell sampler picks cells.
    /// </summary>
    public enum CellSamplingMode
    {
        CanvasLoop,
        Rescue,
    }

    /// <summary>
    /// One place the cell sampler is to pick cells from: a field of a well and the position in
    /// the well [um].
    /// </summary>
    public class CellSamplingTarget
    {
        public int WellID { get; set; }
        public int FieldIndex { get; set; }
        public string SampleName { get; set; }
        public decimal X_um { get; set; }
        public decimal Y_um { get; set; }
        public decimal Z_um { get; set; }
        public string Barcode { get; set; }
        public DateTime Time { get; set; }
    }

    /// <summary>
    /// The cell sampler: the list of sampling targets, the target being edited on the viewer and
    /// how the cells are picked. The handling unit itself is reached through IHandlingAccessor:
    /// no file of this program drives the unit, so it is the stand-in that answers as not mounted.
    /// </summary>
    public class CellSamplerViewModel : ViewModelBase
    {
        private ICommand targetUpdateCommand;
        private ICommand targetRemoveAllCommand;

        /// <summary>The main window's cell sampler.</summary>
        public static CellSamplerViewModel GetCurrentInstance()
        {
            return MainViewModel.Current.CellSamplerViewModel;
        }

        /// <summary>The handling unit.</summary>
        public IHandlingDeviceAccessor IHandlingAccessor { get; set; } = new Welbetor.LS.ICM.Devices.StandIn.HandlingUnit();

        public ObservableCollection<CellSamplingTarget> TargetList { get; } = new ObservableCollection<CellSamplingTarget>();

        public CellSamplingMode SamplingMode { get; set; }

        /// <summary>Whether the picked cells are pooled into one container.</summary>
        public bool DoPool { get; set; }

        /// <summary>The well of the target being edited on the viewer.</summary>
        public int? TargetWellID { get; set; }

        /// <summary>The field of the target being edited on the viewer.</summary>
        public int? TargetFieldIndex { get; set; }

        public decimal? TargetXPosInWell_um { get; set; }
        public decimal? TargetYPosInWell_um { get; set; }
        public decimal? TargetZPosInWell_um { get; set; }

        /// <summary>Adds a sampling target.</summary>
        public void AddSamplingTarget(int wellID, int fieldIndex, string sampleName, decimal x_um, decimal y_um, decimal z_um, string barcode, DateTime time)
        {
            this.TargetList.Add(new CellSamplingTarget
            {
                WellID = wellID,
                FieldIndex = fieldIndex,
                SampleName = sampleName,
                X_um = x_um,
                Y_um = y_um,
                Z_um = z_um,
                Barcode = barcode,
                Time = time,
            });
        }

        /// <summary>
        /// Adds the target being edited (TargetWellID, TargetFieldIndex and the Target*PosInWell_um
        /// values) to the list; it can run only when all of them are set.
        /// </summary>
        public ICommand TargetUpdateCommand => this.targetUpdateCommand ?? (this.targetUpdateCommand = new RelayCommand(
            () => this.AddSamplingTarget(this.TargetWellID.Value, this.TargetFieldIndex.Value, null,
                this.TargetXPosInWell_um.Value, this.TargetYPosInWell_um.Value, this.TargetZPosInWell_um.Value, "", DateTime.Now),
            () => this.TargetWellID.HasValue && this.TargetFieldIndex.HasValue
                && this.TargetXPosInWell_um.HasValue && this.TargetYPosInWell_um.HasValue && this.TargetZPosInWell_um.HasValue));

        /// <summary>Removes all targets.</summary>
        public ICommand TargetRemoveAllCommand => this.targetRemoveAllCommand ?? (this.targetRemoveAllCommand = new RelayCommand(() => this.TargetList.Clear()));

        /// <summary>Whether the current objective lens is a 40x dry lens (the lens the sampling position is set with).</summary>
        public bool Is40xDryLens()
        {
            var lens = MainViewModel.Current.MeasurementViewModel?.CurrentObjectiveLens?.Source;
            return lens != null && lens.Magnification == 40m && lens.Immersion == ImmersionType.Dry;
        }
    }

    /// <summary>
    /// The tip and sample loader of the cell sampler: the holder, the container and the tip
    /// chosen.
    /// </summary>
    public class TipSampleLoaderViewModel : ViewModelBase, ITipSampleLoaderViewModel
    {
        public EHandlingSampleContainerType SelectedHolder { get; set; }

        public SampleContainer SelectedContainer { get; set; }

        public SamplingTipType? SelectedTipType { get; set; }
    }

    /// <summary>
    /// The property viewer of the cell sampler's results.
    /// </summary>
    public class CellSamplerPropertyViewerViewModel : PropertyViewerViewModel
    {
        public CellSamplerPropertyViewerViewModel() : base(true)
        {
        }
    }
}
