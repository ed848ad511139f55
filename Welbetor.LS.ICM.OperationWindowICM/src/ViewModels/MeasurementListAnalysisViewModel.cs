/*
 * Wraps one AnalysisData as a row in the measurement list. It exposes the row's folder name and
 * report image collections, and tracks the row's checkbox and current-data flags. Setting Source
 * first detaches the handler from the previous model through Dispose, then raises change
 * notifications for every dependent property and subscribes to the new model's UpdateReportFolder
 * event. When that event fires, the report properties are raised again. If this row is the current
 * data, the refresh is also forwarded to the parent item view model, so Parent must be set before
 * IsCurrentData becomes true.
 */
using System;
using System.Collections.ObjectModel;
using Welbetor.LS.ICM.Model.Models;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// 解析データのViewModel
    /// </summary>
    public class MeasurementListAnalysisViewModel : GalaSoft.MvvmLight.ViewModelBase, IDisposable
    {
        /// <summary>
        /// Modelを取得、設定します
        /// </summary>
        private AnalysisData source;
        public AnalysisData Source
        {
            get
            {
                return source;
            }
            set
            {
                // Unsubscribes from the model being replaced so it stops calling into this view
                // model. Dispose only detaches the handler and leaves the field alone, so the
                // object stays usable afterwards.
                Dispose();

                source = value;
                // Every property below is computed from source, so all of them are raised to make
                // bindings re-read the new model.
                RaisePropertyChanged("Source");
                RaisePropertyChanged("FolderName");
                RaisePropertyChanged("CanReportData");
                RaisePropertyChanged("ReportImages");
                RaisePropertyChanged("FilterdReportImage");

                // A null value leaves the row detached, and the getters below then return false or
                // null.
                if (source != null)
                {
                    source.UpdateReportFolder += source_UpdateReportFolder;
                }
            }
        }

        /// <summary>
        /// 親の計測データのViewModelを取得、設定します
        /// </summary>
        private MeasurementListItemViewModel parent;
        public MeasurementListItemViewModel Parent
        {
            get
            {
                return parent;
            }
            set
            {
                parent = value;
                RaisePropertyChanged("Parent");
            }
        }

        /// <summary>
        /// 解析データのフォルダを取得、設定します
        /// </summary>
        public string FolderName
        {
            get
            {
                // Needs a non-null Source with a Directory; unlike the other getters, this one has
                // no null check.
                return Source.Directory.Name;
            }
        }

        /// <summary>
        /// チェックボックスの選択状況を取得、更新します
        /// </summary>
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

        /// <summary>
        /// 現在表示しているデータかどうかを取得、設定します
        /// </summary>
        private bool isCurrentData;
        public bool IsCurrentData
        {
            get
            {
                return isCurrentData;
            }
            set
            {
                isCurrentData = value;
                RaisePropertyChanged("IsCurrentData");
            }
        }


        /// <summary>
        /// レポートを表示できるかどうかを取得、設定します。
        /// </summary>
        public bool CanReportData
        {
            get
            {
                // A row without a model has nothing to report.
                if(Source == null)
                {
                    return false;
                }

                // A null collection and an empty collection both count as no report. For example,
                // one image gives true and zero images gives false.
                if((Source.ReportImages != null) && (Source.ReportImages.Count > 0))
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// レポート画面に表示するレポートの一覧を取得、設定します。
        /// </summary>
        public ObservableCollection<ReportImgInfo> ReportImages
        {
            get
            {
                if(Source == null)
                {
                    return null;
                }

                // Returns the model's own collection instance, so changes to its items show up
                // through the binding without another notification.
                return Source.ReportImages;
                
            }
        }

        /// <summary>
        /// レポート画面に表示するフィルタリングされたレポートの一覧を取得、設定します。
        /// </summary>
        public ObservableCollection<ReportImgInfo> FilterdReportImage
        {
            get
            {
                if(Source == null)
                {
                    return null;
                }

                return Source.FilterdReportImage;
                
            }
        }

        /// <summary>
        /// 解析データの画像更新を受け取る
        /// </summary>
        /// <param name="obj"></param>
        private void source_UpdateReportFolder(AnalysisData obj)
        {
            // The model signals that its report folder content changed, so the properties that
            // read it are raised again.
            RaisePropertyChanged("CanReportData");
            RaisePropertyChanged("ReportImages");
            RaisePropertyChanged("FilterdReportImage");

            // Only the row currently shown passes the refresh up, so the parent's report view
            // reloads once rather than for every analysis in the list.
            if (IsCurrentData)
            {
                Parent.UpdateReportFolder();
            }
        }

        #region IDisposable メンバ

        public void Dispose()
        {
            if (source != null)
            {
                // The handler matches the one added in the Source setter. Removing a handler that
                // was never added has no effect in C#, so this can run more than once.
                source.UpdateReportFolder -= source_UpdateReportFolder;
            }
        }

       #endregion
}

}
