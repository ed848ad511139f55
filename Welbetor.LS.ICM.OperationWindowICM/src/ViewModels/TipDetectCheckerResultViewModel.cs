using System;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Model.Models;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// The results of the cell sampling runs: the folders under the experiment's CellSamples
    /// folder (name order) and the report images and movies of the one selected.
    /// </summary>
    public class TipDetectCheckerResultViewModel : ViewModelBase, IDisposable
    {
        private CellSampleData selectedCellSample;
        private ReportImgInfo selectedReportImage;

        /// <param name="cellSamplesFolder">the CellSamples folder (null: there is none, no result)</param>
        public TipDetectCheckerResultViewModel(string cellSamplesFolder)
        {
            this.CellSamplesFolder = cellSamplesFolder;
            if (cellSamplesFolder != null)
            {
                foreach (CellSampleData data in CellSampleData.GetCellSamples(cellSamplesFolder))
                {
                    this.CellSamples.Add(data);
                }
            }
        }

        public string CellSamplesFolder { get; }

        /// <summary> One item a sampling run </summary>
        public ObservableCollection<CellSampleData> CellSamples { get; } = new ObservableCollection<CellSampleData>();

        public CellSampleData SelectedCellSample
        {
            get { return this.selectedCellSample; }
            set
            {
                if (this.Set(ref this.selectedCellSample, value))
                {
                    this.RaisePropertyChanged(nameof(this.ReportImages));
                    this.SelectedReportImage = null;
                }
            }
        }

        /// <summary> The selected run's report images first, then its other images and movies </summary>
        public ObservableCollection<ReportImgInfo> ReportImages => this.selectedCellSample?.ReportImages;

        /// <summary> The image shown </summary>
        public ReportImgInfo SelectedReportImage
        {
            get { return this.selectedReportImage; }
            set { this.Set(ref this.selectedReportImage, value); }
        }

        /// <summary> Lets go of the runs read from the folder </summary>
        public void Dispose()
        {
            this.SelectedCellSample = null;
            this.CellSamples.Clear();
        }
    }
}
