/*
 * Builds a two-column view of one object record from a measurement's feature database: each row
 * pairs a column caption with that record's value. The table is refreshed only while the
 * measurement status is Idle. A status-change subscription keeps bindings on IsIdle current. The
 * measurement context and the Measurement must be assigned before IsIdle, UpdateTable or the
 * database and folder properties are read, since each dereferences them without a null check.
 */
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Analysis.DBManager;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class FeatureTableViewModel : ViewModelBase
    {
        ObservableCollection<ObjectDataTableViewModel> features =  new ObservableCollection<ObjectDataTableViewModel>();
        private Model.ViewModels.MeasurementContextViewModel measurementContextViewModel;
        System.Windows.Visibility visibility;

        public Model.ViewModels.MeasurementContextViewModel MeasurementContextViewModel
        {
            get { return measurementContextViewModel; }
            set {
                measurementContextViewModel = value;
                // Subscribing here is how IsIdle learns of status changes; the handler only raises
                // the notification, and bindings then re-read the status.
                measurementContextViewModel.MeasurementStatus.SatusChanged += MeasurementStatus_SatusChanged;
            }
        }

        private void MeasurementStatus_SatusChanged(object sender, Model.Primitive.SatusChangedEventArg<Model.Models.EMeasurementStatus> e)
        {
            RaisePropertyChanged("IsIdle");
        }

        public bool IsIdle
        {
            get
            {
                // Computed on each read rather than stored, so it cannot go stale between status
                // events.
                return measurementContextViewModel.MeasurementStatus.Status == Model.Models.EMeasurementStatus.Idle;
            }
        }

        public Model.Models.Measurement Measurement { get; set; }
        public FeatureDB FeatureDataBase
        {
            get
            {
                return Measurement.RecordingItems.FeatureDataBase;
            }
        }
        public string ReportFolder
        {
            get
            {
                return Measurement.RecordingItems.ReportFolder;
            }
        }

        public System.Windows.Visibility Visibility
        {
            get { return visibility; }
            set
            {
                visibility = value;
                RaisePropertyChanged("Visibility");
            }
        }

        public ObservableCollection<ObjectDataTableViewModel> Features
        {
            get { return features; }
            set
            {
                features = value;
                RaisePropertyChanged("Features");
            }
        }

        /// <summary>
        /// Does nothing unless the status is Idle. It finds the object table whose Name equals
        /// tableName, fetches the record for uniqID from that table's SourceName, and adds one row
        /// per column the record actually holds, in column-info order.
        /// </summary>
        public void UpdateTable(int t, int col, int row, string tableName, long uniqID)
        {
            if(measurementContextViewModel.MeasurementStatus.Status == Model.Models.EMeasurementStatus.Idle)
            {
                // Returns before clearing, so without a database the previously shown rows stay
                // visible.
                if (FeatureDataBase == null)
                    return;

                // Cleared before the table lookup, so an unknown tableName leaves an empty table
                // instead of the prior object's rows.
                Features.Clear();

                var objectTableNames = GetObjectTableInfo();
                // SingleOrDefault yields null when no table matches and throws if two object
                // tables share the name.
                var objectTableName = (objectTableNames != null && objectTableNames.Count > 0) ? objectTableNames.Where(item => item.Name == tableName).SingleOrDefault() : null;
                if (objectTableName == null)
                    return;
                var arsVeiwableColumns = (objectTableNames != null) ? GetFeatureColumnInfo(objectTableName, false) : new List<ColumnInfo>();

                var featureTarget = FeatureDataBase.SelectObject(objectTableName.SourceName, uniqID, false);
                foreach(var column in arsVeiwableColumns)
                {
                    // Columns missing from the record's data are skipped rather than shown blank.
                    if (featureTarget.DataDic.ContainsKey(column.Name))
                    {
                        ObjectDataTableViewModel understand = new ObjectDataTableViewModel() { Header = column.Caption, Data = featureTarget.DataDic[column.Name] };
                        Features.Add(understand);
                    }
                }
            }
        }
        /// <summary>
        /// Filters the database's table list to entries whose original type is Object; other table
        /// kinds never appear in the lookup.
        /// </summary>
        private List<TableInfo> GetObjectTableInfo()
        {
            return FeatureDataBase.GetTableInfo().Where(item => item.OriginalType == EOriginalTableType.Object).ToList();
        }

        /// <summary>
        /// With getLinkColumn set, columns of the one ARSLink table sharing this table's SourceName
        /// are appended after the object's own columns; this class calls it with false.
        /// </summary>
        private List<ColumnInfo> GetFeatureColumnInfo(TableInfo objectTableName, bool getLinkColumn = false)
        {
            var featureColumn = FeatureDataBase.GetColumnInfo(objectTableName.Name, false);

            if (getLinkColumn)
            {
                // SingleOrDefault again: no link table gives null and the extra columns are
                // skipped, while more than one throws.
                var ArsLink = FeatureDataBase.GetTableInfo().Where(item => item.OriginalType == EOriginalTableType.ARSLink && item.SourceName == objectTableName.SourceName).SingleOrDefault();
                if (ArsLink != null)
                {
                    var arsLinkColumn = FeatureDataBase.GetColumnInfo(ArsLink.Name, true);
                    if (arsLinkColumn != null && arsLinkColumn.Count > 0)
                    {
                        featureColumn.AddRange(arsLinkColumn);
                    }
                }
            }
            return featureColumn;
        }

        public void ResetData()
        {
            Features.Clear();
        }
        public void ChangeVisibility(bool flag)
        {
            // Collapsed, unlike Hidden, also frees the layout space the table occupied.
            Visibility = (flag) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
    }

    /// <summary>
    /// One row of the feature table; both properties raise change notifications so an edited
    /// caption or value refreshes its bound cell.
    /// </summary>
    public class ObjectDataTableViewModel : ViewModelBase
    {
        string header;
        object data;

        public string Header
        {
            get { return header; }
            set
            {
                header = value;
                RaisePropertyChanged("Header");
            }
        }
        public object Data
        {
            get { return data; }
            set
            {
                data = value;
                RaisePropertyChanged("Data");
            }
        }
    }
}
