/*
 * Wraps one CellSampleData for a row of the measurement list, exposing its folder name and its two
 * report-image collections and whether each holds any images. Setting Source first detaches from
 * the previous source, stores the new one, raises change notification for every dependent property
 * and then subscribes to the new source's UpdateReportFolder event. When that event fires, the
 * report properties are re-announced, and for the row marked as current data the update is also
 * passed to Parent. Dispose only removes that subscription and leaves the Source reference in
 * place.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.ObjectModel;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class MeasurementListCellSamplerViewModel : ViewModelBase, IDisposable
    {
        private CellSampleData source;
        public CellSampleData Source
        {
            get { return source; }
            set
            {
                // Unsubscribing before the swap stops the old source from updating this row;
                // re-assigning the same instance unsubscribes and then resubscribes, so it still
                // ends with exactly one handler.
                Dispose();
                source = value;
                RaisePropertyChanged("Source");
                RaisePropertyChanged("FolderName");
                RaisePropertyChanged("CanReportData");
                RaisePropertyChanged("ReportImages");
                RaisePropertyChanged("FilterdReportImage");
                RaisePropertyChanged("CanFilterdReportData");
                // A null source clears the row: the report properties then read as null or false,
                // and no handler is attached.
                if (source != null)
                {
                    source.UpdateReportFolder += source_UpdateReportFolder;
                }
            }
        }

        private MeasurementListItemViewModel parent;
        public MeasurementListItemViewModel Parent
        {
            get { return parent; }
            set
            {
                parent = value;
                RaisePropertyChanged("Parent");
            }
        }

        public string FolderName
        {
            // Unlike the other source-backed properties there is no null check here, so it is read
            // only while Source and its Directory are set.
            get { return Source.Directory.Name; }
        }

        private bool isSelected;
        public bool IsSelected
        {
            get
            {
                return isSelected;
            }
            set
            {
                isSelected = value;
                RaisePropertyChanged("IsSelected");
            }
        }

        private bool isCurrentData;
        public bool IsCurrentData
        {
            get { return isCurrentData; }
            set
            {
                isCurrentData = value;
                RaisePropertyChanged("IsCurrentData");
            }
        }

        public bool CanReportData
        {
            get
            {
                // False when there is no source, when the collection is null, or when it is empty;
                // for example, a source with 3 report images gives true.
                return Source == null ? false : Source.ReportImages != null && Source.ReportImages.Count > 0;
            }
        }

        public bool CanFilterdReportData
        {
            get
            {
                // Same rule as CanReportData, applied to the filtered collection.
                return Source == null ? false : Source.FilterdReportImage != null && Source.FilterdReportImage.Count > 0;
            }
        }

        public ObservableCollection<ReportImgInfo> ReportImages
        {
            get
            {
                if (Source == null)
                {
                    return null;
                }
                return Source.ReportImages;
            }
        }

        public ObservableCollection<ReportImgInfo> FilterdReportImage
        {
            get
            {
                if (Source == null)
                {
                    return null;
                }
                return Source.FilterdReportImage;
            }
        }

        /// <summary>
        /// Raised by the source when its report folder changes; the property names listed match
        /// those raised by the Source setter, except Source and FolderName.
        /// </summary>
        private void source_UpdateReportFolder(CellSampleData obj)
        {
            RaisePropertyChanged("CanReportData");
            RaisePropertyChanged("ReportImages");
            RaisePropertyChanged("FilterdReportImage");
            RaisePropertyChanged("CanFilterdReportData");
            // Only the row marked as current data forwards the change upward, so Parent must be
            // set before IsCurrentData becomes true.
            if (IsCurrentData)
            {
                Parent.UpdateReportFolder();
            }
        }

        /// <summary>
        /// Removing a handler that is not attached does nothing on an event, so calling Dispose
        /// more than once is harmless.
        /// </summary>
        public void Dispose()
        {
            if (source != null)
            {
                source.UpdateReportFolder -= source_UpdateReportFolder;
            }
        }
    }
}
