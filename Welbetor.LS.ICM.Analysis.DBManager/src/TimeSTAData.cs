/*
 * Represents one row of WellTimeDataStatistics, which holds statistics per well and time point,
 * and maps it to and from the database. The structure and column infos are the ID, four fixed
 * columns and a caller-given list of statistics columns. Reading goes through Create, which fills
 * the fixed properties, finds the well in a dictionary keyed by well ID, parses the stored date
 * text and copies every listed column into DataDic. WellID is derived from WellInfo rather than
 * stored.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Welbetor.LS.ICM.Analysis.DBManager.Basic;

namespace Welbetor.LS.ICM.Analysis.DBManager
{
    /// <summary>
    /// ウェル・タイムポイントごとの集計データ(WellTimeDataStatisticsテーブルの1行)。
    /// DataDicは集計カラムの値をカラム名で持つ。
    /// </summary>
    public class TimeSTAData
    {
        internal static readonly ColumnDefine CID = new ColumnDefine(nameof(ID), typeof(int));
        internal static readonly ColumnDefine CWellID = new ColumnDefine("WellID", typeof(int));
        internal static readonly ColumnDefine CTimePoint = new ColumnDefine(nameof(TimePoint), typeof(int));
        /// <summary>
        /// Two types are given: the property holds a DateTimeOffset, and Create parses the value
        /// only when it reads back as a string.
        /// </summary>
        internal static readonly ColumnDefine CDateTime = new ColumnDefine(nameof(DateTime), typeof(DateTimeOffset), typeof(string));
        internal static readonly ColumnDefine CElapsdTime = new ColumnDefine(nameof(ElapsdTime), typeof(int));

        public const string Table_Name = "WellTimeDataStatistics";
        internal const string Table_Version = "1.0";

        private static readonly ColumnDefine[] FixedColumns = { CWellID, CTimePoint, CDateTime, CElapsdTime };

        /// <summary>ID</summary>
        public int ID { get; set; }
        /// <summary>ウェル情報</summary>
        public WellInfo WellInfo { get; set; }
        /// <summary>ウェルの ID(WellID カラム。ウェル情報が無ければ 0)</summary>
        public int WellID => this.WellInfo?.ID ?? 0;
        /// <summary>タイムポイント</summary>
        public int TimePoint { get; set; }
        /// <summary>測定日時</summary>
        public DateTimeOffset DateTime { get; set; }
        /// <summary>経過時間(秒)</summary>
        public int ElapsdTime { get; set; }
        /// <summary>集計カラム名と値</summary>
        public Dictionary<string, object> DataDic { get; } = new Dictionary<string, object>();

        internal static TableStructure GetTableStructure(List<ColumnInfo> featureColumns)
        {
            var ts = InfoTableHelper.CreateStructure(Table_Name, CID);
            foreach (var column in FixedColumns)
            {
                ts.ColumnDic.Add(column.Name, new ColumnStructure() { ColumnName = column.Name, ColumnType = column.DBStructureType });
            }
            foreach (var feature in featureColumns)
            {
                ts.ColumnDic.Add(feature.Name, new ColumnStructure() { ColumnName = feature.Name, ColumnType = feature.Type, CaptionName = feature.Caption, IsNullValue = true });
            }
            // The index is named Index_WellTimeDataStatistics_WellIDTimePoint and covers WellID
            // and then TimePoint.
            ts.IndexList.Add(new IndexStructure("Index_" + ts.TableName + "_WellIDTimePoint", new[] { CWellID.Name, CTimePoint.Name }));
            return ts;
        }

        internal static TableInfo GetTableInfo()
        {
            return new TableInfo()
            {
                Name = Table_Name,
                SourceName = Table_Name,
                Caption = Table_Name,
                Version = Table_Version,
                OriginalType = EOriginalTableType.TimeSTAData,
                Type = ETableType.DataTable,
                CalcStatisticsW = false,
                CalcStatisticsWT = false,
            };
        }

        /// <summary>
        /// 固定カラムと集計カラム(コピーにテーブルIDを設定)のカラム情報
        /// </summary>
        internal static List<ColumnInfo> GetColumnsInfo(int tableID, List<ColumnInfo> featureColumns)
        {
            var list = InfoTableHelper.CreateColumnsInfo(tableID, CID, FixedColumns);
            foreach (var feature in featureColumns)
            {
                // Unlike ObjectData.GetColumnsInfo, only TableID is changed on the copy. IsPrimary
                // and IsFeature keep the values the caller's columns had.
                var info = (ColumnInfo)feature.Clone();
                info.TableID = tableID;
                list.Add(info);
            }
            return list;
        }

        internal static List<TimeSTAData> GetInstance(DataTable table, List<ColumnInfo> columns, Dictionary<int, WellInfo> wellInfoDic)
        {
            // The DataRow path reads row[name] directly. A listed column that is missing from the
            // DataTable therefore makes DataRow throw ArgumentException, unlike ObjectData's
            // DataRow path, which substitutes NULL.
            return InfoTableHelper.GetInstance(table, row => Create(name => row[name], columns, wellInfoDic));
        }

        internal static List<TimeSTAData> GetInstance(DbDataReader reader, List<ColumnInfo> columns, Dictionary<int, WellInfo> wellInfoDic)
        {
            return InfoTableHelper.GetInstance(reader, value => Create(value, columns, wellInfoDic));
        }

        private static TimeSTAData Create(Func<string, object> value, List<ColumnInfo> columns, Dictionary<int, WellInfo> wellInfoDic)
        {
            var data = new TimeSTAData()
            {
                ID = InfoTableHelper.ToInt(value(CID.Name)),
                TimePoint = InfoTableHelper.ToInt(value(CTimePoint.Name)),
                ElapsdTime = InfoTableHelper.ToInt(value(CElapsdTime.Name)),
            };
            // A NULL WellID reads as 0, and an ID missing from wellInfoDic leaves WellInfo null,
            // so WellID then returns 0. wellInfoDic itself must not be null.
            wellInfoDic.TryGetValue(InfoTableHelper.ToInt(value(CWellID.Name)), out var well);
            data.WellInfo = well;
            // A NULL or non-string DateTime leaves the property at its default. A string that
            // doesn't parse makes DateTimeOffset.Parse throw FormatException.
            if (InfoTableHelper.Value(value(CDateTime.Name)) is string dateTime)
            {
                data.DateTime = DateTimeOffset.Parse(dateTime, CultureInfo.InvariantCulture);
            }
            // Every selected column, the fixed ones (ID, well, time point, dates) too: the statistics
            // CSV export reads each kept column of the table from here.
            foreach (var column in columns)
            {
                // Values go through ObjectData.ToValue, so a NULL becomes null and primitive types
                // are converted with the invariant culture. A name repeated in columns overwrites
                // the earlier value rather than throwing.
                data.DataDic[column.Name] = ObjectData.ToValue(value(column.Name), column.Type);
            }
            return data;
        }
    }
}
