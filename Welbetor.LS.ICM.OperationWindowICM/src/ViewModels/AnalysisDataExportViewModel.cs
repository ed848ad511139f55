/*
 * Exports the assigned Measurement's feature database to UTF-8 CSV files, either as per-object
 * tables or as per-well statistics. The owner must set Measurement and the three well-key
 * delegates first, because every export path reads the database through Measurement and asks the
 * delegates which wells belong to a time point. Time points come from EnumTimePoint, optionally
 * narrowed to the viewer's current one. The selection and range properties decide how files are
 * split and which wells they cover. Each writer emits a "Row,Column,..." header and then one line
 * per record, checking the cancellation token between records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Windows;
using System.Threading;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Analysis.DBManager;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.OperationWindowICM.Views;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class AnalysisDataExportViewModel : ViewModelBase
    {
        #region Function
        /// <summary>
        /// Delegates supplied by the owner that map a time point to the wells to export: all
        /// analysis wells, the selected wells, or the single selected well. They are used for the
        /// All, Wells and Well ranges respectively.
        /// </summary>
        public Func<int, List<WellKey>> GetWellkeys_AnalysisWells;
        public Func<int, List<WellKey>> GetWellkeys_SelectedWells;
        public Func<int, WellKey> GetWellkeys_SingleSelectedWell;

        #endregion Function

        #region Private member
        /// <summary>
        /// Backing fields for the bindable export options; each setter below stores the value and
        /// then raises PropertyChanged. The range starts as Well and the ice-mask option starts
        /// enabled.
        /// </summary>
        private EFeatureTableTarget featureTableTarget;
        private EFeatureTableRange featureTableRange = EFeatureTableRange.Well;
        private EFeatureTimepointSelection featureTimepointSelection;
        private bool isIceMaskEnabled = true;
        private bool isAnalysisEnabled;
        #endregion Private member

        #region Properties
        /// <summary>
        /// Must be assigned before any export call, because FeatureDataBase and ReportFolder
        /// dereference it on every access.
        /// </summary>
        public Measurement Measurement { get; set; }

        /// <summary>
        /// Resolved through Measurement on every read, so replacing Measurement sends all later
        /// queries to the new database.
        /// </summary>
        public FeatureDB FeatureDataBase { get { return this.Measurement.RecordingItems.FeatureDataBase; } }

        public string ReportFolder { get { return this.Measurement.RecordingItems.ReportFolder; } }

        public EFeatureTableTarget FeatureTableTarget
        {
            get
            {
                return this.featureTableTarget;
            }
            set
            {
                this.featureTableTarget = value;
                this.RaisePropertyChanged(() => this.FeatureTableTarget);
            }
        }

        public EFeatureTableRange FeatureTableRange
        {
            get
            {
                return this.featureTableRange;
            }
            set
            {
                this.featureTableRange = value;
                this.RaisePropertyChanged(() => this.FeatureTableRange);
            }
        }

        public EFeatureTimepointSelection FeatureTimepointSelection
        {
            get
            {
                return this.featureTimepointSelection;
            }
            set
            {
                this.featureTimepointSelection = value;
                this.RaisePropertyChanged(() => this.FeatureTimepointSelection);
            }
        }

        public bool IsIceMaskEnabled
        {
            get
            {
                return this.isIceMaskEnabled;
            }
            set
            {
                this.isIceMaskEnabled = value;
                this.RaisePropertyChanged(() => this.IsIceMaskEnabled);
            }
        }

        public bool IsAnalysisEnabled
        {
            get
            {
                return this.isAnalysisEnabled;
            }
            set
            {
                this.isAnalysisEnabled = value;
                this.RaisePropertyChanged(() => this.IsAnalysisEnabled);
            }
        }

        #endregion Properties

        #region Private methods

        /// <summary>
        /// オブジェクトデータの出力情報を取得するメソッド
        /// テーブル特性"Objectテーブル"を検索
        /// </summary>
        /// <returns></returns>
        private List<TableInfo> GetObjectTableInfo()
        {
            return FeatureDataBase.GetTableInfo().Where(item => item.OriginalType == EOriginalTableType.Object).ToList();
        }

        /// <summary>
        /// FeatureのColumn情報を取得
        /// </summary>
        /// <returns></returns>
        private List<ColumnInfo> GetFeatureColumnInfo(TableInfo objectTableName, bool getLinkColumn = false)
        {
            // The object table's own columns come first and link columns, when requested, are
            // appended after them, so header captions and row values keep the same order.
            List<ColumnInfo> colList = FeatureDataBase.GetColumnInfo(objectTableName.Name, false);
            if (getLinkColumn)
            {
                // The link table is the ObjectLink table that shares the object table's
                // SourceName. SingleOrDefault yields null when none exists and throws if more than
                // one matches.
                var linkTable = FeatureDataBase.GetTableInfo().SingleOrDefault(item => item.OriginalType == EOriginalTableType.ObjectLink && item.SourceName == objectTableName.SourceName);
                if (linkTable != null)
                {
                    var linkColList = FeatureDataBase.GetColumnInfo(linkTable.Name, true);
                    if (linkColList != null && linkColList.Count > 0)
                    {
                        // リンク情報取得
                        colList.AddRange(linkColList);
                    }
                }
            }
            return colList;
        }

        private List<ObjectData> GetObjectDataByWell(WellKey wellKey, TableInfo table, bool getLinkData)
        {
            // Queries by the table's SourceName and the key's column, row and time point, so the
            // key's Field is not used here; GetObjectDataByField passes it as well.
            return FeatureDataBase.SelectObjectInWell(table.SourceName, 1, wellKey.Column, wellKey.Row, wellKey.TimePoint, null, getLinkData);
        }

        private List<ObjectData> GetObjectDataByField(WellKey wellKey, TableInfo table, bool getLinkData)
        {
            return FeatureDataBase.SelectObjectInField(table.SourceName, 1, wellKey.Column, wellKey.Row, wellKey.Field, wellKey.TimePoint, null, getLinkData);
        }

        /// <summary>
        /// Statisticsデータ用のColumn情報を取得
        /// </summary>
        /// <returns></returns>
        private List<ColumnInfo> GetStaticticsColumnInfo()
        {
            List<GroupFunctionType> viewGroupFuncList = new List<GroupFunctionType>()
            {// 表示対象の集計関数
                GroupFunctionType.Count,
                GroupFunctionType.Average,
                GroupFunctionType.Median,
            };

            // Keeps plain columns that have no group function, and keeps aggregate columns only
            // for Count, Average and Median. A column grouped by any other function is dropped
            // from both the header and the row values.
            Func<ColumnInfo, bool> filter = item => !item.GroupFunction.HasValue || viewGroupFuncList.Contains(item.GroupFunction.Value);
            return FeatureDataBase.GetColumnInfo("WellTimeDataStatistics", false, new List<Func<ColumnInfo, bool>>() { filter });
        }

        /// <summary>
        /// 測定データの集計計算結果を取得する
        /// </summary>
        /// <param name="wellKey"></param>
        /// <returns></returns>
        private List<TimeSTAData> GetStatisticsDataByWell(WellKey wellKey)
        {
            // Only the key's TimePoint is used, so the result holds statistics rows for every well
            // at that time point, not just the key's well.
            return FeatureDataBase.SelectTimeSTAData(1, wellKey.TimePoint);
        }
        #endregion Private methods

        #region Public methods

        /// <summary>
        /// 解析タイムポイントを取得
        /// </summary>
        /// <returns></returns>
        public IEnumerable<int> EnumTimePoint()
        {
            int[] selectedTimeSeries = this.Measurement.Protocol.Analysis.AnalysisProtocol.AnalysisSequenceSetting.TSeries.ItemValues;
            // Example: with LastTimePoint 5 and TSeries {2, 4, 7} the result is {2, 4}; with an
            // empty or null TSeries it is 1 to 5. LastTimePoint must have a value.
            var timepointList = Enumerable.Range(1, this.Measurement.MeasurementContext.LastTimePoint.Value);

            if (selectedTimeSeries != null && selectedTimeSeries.Count() > 0)
            {
                // Intersect is deferred, so the sequence is evaluated again each time a caller
                // enumerates it.
                timepointList = timepointList.Intersect(selectedTimeSeries);
            }
            return timepointList;
        }

        /// <summary>
        /// 測定データの集計結果をCSVファイルへ出力する
        /// </summary>
        /// <param name="sr"></param>
        public void SaveStatisticsCSV(StreamWriter sr, CancellationToken ct)
        {
            // The header is Row and Column followed by each statistic column's caption, in the
            // same order the values are written below.
            List<ColumnInfo> colList =GetStaticticsColumnInfo();

            // カラムCaption書き出し
            string txt = "";
            txt += "Row,";
            txt += "Column,";
            colList.ForEach(col => txt += col.Caption + ",");
            // Drops the trailing comma left by the caption loop; with no statistic columns the
            // header is just "Row,Column".
            txt = txt.Remove(txt.Length - 1, 1);
            sr.WriteLine(txt);

            // ここで全データ一気に検索 ※並び順：WellID順→TimePointごと
            List<TimeSTAData> timeSTADataList = new List<TimeSTAData>();
            // All rows are collected before any are written: time points follow EnumTimePoint
            // order, and rows are sorted by WellID within each time point, so a well appears once
            // per time point. The token is not checked during this collection.
            foreach (var tp in EnumTimePoint())
            {
                var timeWellKey = this.GetWellkeys_SingleSelectedWell(tp);
                List<TimeSTAData> timeData = GetStatisticsDataByWell(timeWellKey);
                timeSTADataList.AddRange(timeData.OrderBy(wellData => wellData.WellID));
            }

            // CSV出力
            foreach (var wellData in timeSTADataList) // すでにWellIDでソート済み
            {
                ct.ThrowIfCancellationRequested();

                // 保存
                txt = "";
                // Row and Column come from each row's WellInfo, because one time point's data
                // covers every well.
                txt += wellData.WellInfo.Row + ",";
                txt += wellData.WellInfo.Column + ",";
                foreach (var col in colList)
                {
                    // Every column name from GetStaticticsColumnInfo must be a key in DataDic; a
                    // missing key throws KeyNotFoundException and stops the file part-way.
                    txt += wellData.DataDic[col.Name].ToString() + ",";
                }
                txt = txt.Remove(txt.Length - 1, 1);
                sr.WriteLine(txt);
            }
        }

        /// <summary>
        /// WellごとのオブジェクトテーブルをCSVに書き出し
        /// </summary>
        /// <param name="sr"></param>
        /// <param name="table"></param>
        /// <param name="timepoints"></param>
        private void SaveObjectWellCSV(StreamWriter sr, TableInfo table, List<int> timepoints, CancellationToken ct)
        {
            List<WellKey> targetWellKeys = new List<WellKey>();

            // Well keys are accumulated across all requested time points, so a Total export lists
            // each time point's wells in turn. A range value other than the three handled adds
            // nothing, which yields a header-only file.
            foreach (var tp in timepoints)
            {
                if (this.FeatureTableRange == EFeatureTableRange.All)
                {
                    targetWellKeys.AddRange(this.GetWellkeys_AnalysisWells(tp));
                }
                else if (this.FeatureTableRange == EFeatureTableRange.Wells)
                {
                    targetWellKeys.AddRange(this.GetWellkeys_SelectedWells(tp));
                }
                else if (this.FeatureTableRange == EFeatureTableRange.Well)
                {
                    targetWellKeys.Add(this.GetWellkeys_SingleSelectedWell(tp));
                }
            }
            
            // カラム取得（対象オブジェクトのColumn情報をFeatureTableDefinitionsから取得）
            List<ColumnInfo> colList = GetFeatureColumnInfo(table, getLinkColumn: true);

            // カラムCaption書き出し
            string txt="";
            txt += "Row,";
            txt += "Column,";
            colList.ForEach(col => txt += col.Caption + ",");
            txt = txt.Remove(txt.Length - 1, 1);
            sr.WriteLine(txt);


            // ここで全データ一気に検索 
            foreach (var wk in targetWellKeys) // すでにWellIDでソート済み
            {
                // Row and Column are taken from the well key, not the object, so every object line
                // carries the well it was queried for.
                foreach (var obj in GetObjectDataByWell(wk, table, getLinkData: true))
                {
                    ct.ThrowIfCancellationRequested();
                    // 保存

                    txt = "";
                    txt += wk.Row.ToString() + ",";
                    txt += wk.Column.ToString() + ",";

                    // FeatureTableDefinitionsからBuildしたカラムで回って取得
                    foreach (var col in colList)
                    {
                        // Null feature values are written as the literal text Null, so each line
                        // keeps one field per header column.
                        if (obj.DataDic[col.Name] != null)
                            txt += obj.DataDic[col.Name].ToString() + ",";
                        else
                            txt += "Null" + ",";
                    }
                    txt = txt.Remove(txt.Length - 1, 1);
                    sr.WriteLine(txt);
                }
            }
        }

        /// <summary>
        /// FieldごとのオブジェクトテーブルをCSVに書き出し
        /// </summary>
        /// <param name="sr"></param>
        /// <param name="table"></param>
        private void SaveObjectField(StreamWriter sr, TableInfo table, CancellationToken ct)
        {
            // Covers only the single selected well at the time point shown in the viewer, using
            // field-level object queries.
            WellKey wellkey = this.GetWellkeys_SingleSelectedWell(MainViewModel.Current.ViewerViewModel.T_Current);

            // カラム取得（対象オブジェクトのColumn情報をFeatureTableDefinitionsから取得）
            List<ColumnInfo> colList = GetFeatureColumnInfo(table, getLinkColumn: true);

            // カラムCaption書き出し
            string txt = "";
            txt += "Row,";
            txt += "Column,";
            colList.ForEach(col => txt += col.Caption + ",");
            txt = txt.Remove(txt.Length - 1, 1);
            sr.WriteLine(txt);


            // ここで全データ一気に検索 
            foreach (var obj in GetObjectDataByField(wellkey, table, getLinkData: true))
            {
                ct.ThrowIfCancellationRequested();
                // 保存
                txt = "";
                txt += wellkey.Row + ",";
                txt += wellkey.Column + ",";

                // FeatureTableDefinitionsからBuildしたカラムで回って取得
                foreach (var col in colList)
                {
                    if (obj.DataDic[col.Name] != null)
                        txt += obj.DataDic[col.Name].ToString() + ",";
                    else
                        txt += "Null" + ",";
                }
                txt = txt.Remove(txt.Length - 1, 1);
                sr.WriteLine(txt);
            }
        }

        /// <summary>
        /// 対象タイムポイントの存在可否
        /// </summary>
        /// <returns></returns>
        public bool CheckExistenceOfTargetTimepoint(string title)
        {
            // Only the Current selection needs this check, because Each and Total take their time
            // points from EnumTimePoint itself. For example, a viewer at T3 with analyzed points
            // {2, 4} fails and shows an error dialog.
            int selectedTimepoint = MainViewModel.Current.ViewerViewModel.T_Current;
            // ユーザーの時系列選択可否
            if (this.FeatureTimepointSelection == EFeatureTimepointSelection.Current)
            {
                if (EnumTimePoint().Intersect(new List<int>() { selectedTimepoint }).Count() == 0)
                {
                    MessageBox.Show(System.Windows.Application.Current.MainWindow, "Analyzable time-point does not selected. Please select analyzed time-point.", title, MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// 出力対象情報の存在可否
        /// </summary>
        /// <returns></returns>
        public bool CheckExistenceOfTargetWell(string title)
        {
            int selectedTimepoint = MainViewModel.Current.ViewerViewModel.T_Current;

            // ユーザーのWell選択可否
            int exportTargetCount = 0;
            // Counting happens at the viewer's current time point only. The Well range always
            // counts one, so only All or Wells with empty delegate results fail.
            switch (this.FeatureTableRange)
            {
                case EFeatureTableRange.All:
                    foreach (var wellKey in this.GetWellkeys_AnalysisWells(selectedTimepoint))
                    {
                        exportTargetCount++;
                    }
                    break;

                case EFeatureTableRange.Wells:
                    foreach (var wellKey in this.GetWellkeys_SelectedWells(selectedTimepoint))
                    {
                        exportTargetCount++;
                    }
                    break;
                case EFeatureTableRange.Well:
                    exportTargetCount++;
                    break;
            }

            if (exportTargetCount < 1)
            {
                MessageBox.Show(System.Windows.Application.Current.MainWindow, "No well selected. Please select exported wells.", title, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// オブジェクトテーブルをCSVファイルに書き出す
        /// </summary>
        /// <returns>true:成功 false:失敗</returns>
        public bool SaveObjectCSVFile(string directory, CancellationToken ct)
        {
            // UnicodeをUTF8書式で出力
            // ブラウザの文字コード規定はUnicodeだが、FireFox、Chrome、IEすべてUTF-8表示でき、環境依存が少ないため
            Encoding enc = Encoding.GetEncoding("UTF-8");

            // Each entry pairs a file base name with the time points that file covers; the object
            // tables are then written once per entry.
            List<Tuple<string, List<int>>> fileNameList = new List<Tuple<string, List<int>>>(); //すべて処理対象があるリストにする（ファイル名とタイムポイントのペア）
            // The recording folder name, wrapped in brackets, becomes the prefix of every file
            // name.
            string measurementLabel = this.Measurement.RecordingItems.FolderName;

            // 出力対象を決める
            if(this.FeatureTimepointSelection == EFeatureTimepointSelection.Each)
            {
                foreach (var timepoint in EnumTimePoint())
                {
                    // Each produces one file set per time point, with the number padded to four
                    // digits: time point 3 becomes "[label]Feature_T0003".
                    fileNameList.Add(new Tuple<string, List<int>>("[" + measurementLabel + "]Feature_T" + timepoint.ToString("0000"), new List<int>() { timepoint }));
                }
            }
            else if(this.FeatureTimepointSelection == EFeatureTimepointSelection.Total)
            {
                // Total and Current both use the base name without a time suffix.
                fileNameList.Add(new Tuple<string, List<int>>("[" + measurementLabel + "]Feature", new List<int>(EnumTimePoint())));
            }
            else if(this.FeatureTimepointSelection == EFeatureTimepointSelection.Current)
            {
                fileNameList.Add(new Tuple<string, List<int>>("[" + measurementLabel + "]Feature", new List<int>() { MainViewModel.Current.ViewerViewModel.T_Current }));
            }

            // A selection value other than the three above leaves the list empty, so no file is
            // written and true is still returned.
            foreach (var fileNameInfo in fileNameList)
            {
                string fileName = fileNameInfo.Item1;

                foreach (var tbl in GetObjectTableInfo())
                {
                    // csvファイルのオープン（UTF-8形式出力）
                    using (StreamWriter sr = new StreamWriter(Path.Combine(directory, fileName + "_" + tbl.Caption + ".csv"), false, enc))
                    {
                        // Wellごと出力
                        SaveObjectWellCSV(sr, tbl, fileNameInfo.Item2, ct);
                    }
                }
            }

            // Returns true whenever the loop completes. I/O errors and the
            // OperationCanceledException from the token propagate to the caller instead of
            // producing false.
            return true;
        }

        /// <summary>
        /// 測定データ集計結果をCSVファイルに書き出すメソッド
        /// </summary>
        public bool SaveSTACSVFile(string dirPath, CancellationToken ct)
        {
            string measurementLabel = this.Measurement.RecordingItems.FolderName;
            // Enum ToString gives the member name, so the file is "[label]Statistics.csv" in
            // dirPath, replaced if it already exists.
            string fileName = "[" + measurementLabel + "]" + EFeatureTableTarget.Statistics.ToString();
            string savePath = Path.Combine(dirPath, fileName + ".csv");

            // UnicodeをUTF8書式で出力
            // ブラウザの文字コード規定はUnicodeだが、FireFox、Chrome、IEすべてUTF-8表示でき、環境依存が少ないため
            Encoding enc = Encoding.GetEncoding("UTF-8");

            // csvファイルのオープン（UTF-8形式出力）
            using (StreamWriter sr = new StreamWriter(savePath, false, enc))
            {
                SaveStatisticsCSV(sr, ct); //集計データの書き出し
            }

            return true;
        }

        #endregion Public methods
    }
}
