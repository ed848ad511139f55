/*
 * Represents one row of an object data table named after its object, e.g. NFKBObjectData, and
 * converts it to and from the database. The ID, six fixed int columns and a caller-given list of
 * feature columns make up the table structure and the column infos. Reading goes through Create,
 * which fills DataDic with every column in the given ColumnInfo list after conversion by ToValue,
 * and the typed accessors read the fixed columns back from DataDic. Equality and hashing use only
 * ID.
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
    /// オブジェクトデータテーブル([オブジェクト名]ObjectData)の1行。
    /// DataDicは全カラムの値をカラム名で持つ(値はカラム情報の型式に変換済み、NULLはnull)。
    /// </summary>
    public struct ObjectData : IEquatable<ObjectData>
    {
        internal static readonly ColumnDefine CID = new ColumnDefine(nameof(ID), typeof(long));
        internal static readonly ColumnDefine CWellID = new ColumnDefine("WellID", typeof(int));
        internal static readonly ColumnDefine CTimePoint = new ColumnDefine("TimePoint", typeof(int));
        internal static readonly ColumnDefine CFieldIndex = new ColumnDefine("FieldIndex", typeof(int));
        internal static readonly ColumnDefine CAreaIndex = new ColumnDefine("AreaIndex", typeof(int));
        internal static readonly ColumnDefine CZIndex = new ColumnDefine("ZIndex", typeof(int));
        internal static readonly ColumnDefine CObjectNumber = new ColumnDefine("ObjectNumber", typeof(int));

        /// <summary>テーブル名の接尾辞</summary>
        public const string Suffix_Table_Name = "ObjectData";
        internal const string Table_Version = "1.0";

        /// <summary>
        /// The fixed columns follow the ID in this order in both the structure and the column
        /// infos. ID itself is passed separately to InfoTableHelper.
        /// </summary>
        private static readonly ColumnDefine[] FixedColumns = { CWellID, CTimePoint, CFieldIndex, CAreaIndex, CZIndex, CObjectNumber };

        /// <summary>
        /// FeatureDBが破棄済みのときに返す、どの行でもないデータ
        /// </summary>
        public static readonly ObjectData NullObjectData = new ObjectData(-1, new Dictionary<string, object>());

        public ObjectData(long id, Dictionary<string, object> dataDic)
        {
            ID = id;
            DataDic = dataDic;
        }

        /// <summary>オブジェクトID</summary>
        public long ID { get; }

        /// <summary>カラム名と値</summary>
        public Dictionary<string, object> DataDic { get; }

        /// <summary>ウエルID</summary>
        public int WellID => Convert.ToInt32(DataDic[CWellID.Name], CultureInfo.InvariantCulture);

        /// <summary>タイムポイント</summary>
        public int TimePoint => Convert.ToInt32(DataDic[CTimePoint.Name], CultureInfo.InvariantCulture);

        /// <summary>フィールドインデックス</summary>
        public int FieldIndex => Convert.ToInt32(DataDic[CFieldIndex.Name], CultureInfo.InvariantCulture);

        /// <summary>視野内のオブジェクト番号(領域ファイルの領域ラベル。リンクオブジェクトは起点オブジェクトの番号)</summary>
        public long ObjectNumber => Convert.ToInt64(DataDic[CObjectNumber.Name], CultureInfo.InvariantCulture);

        internal static TableStructure GetTableStructure(string objectName, List<ColumnInfo> featureList)
        {
            var ts = InfoTableHelper.CreateStructure(objectName + Suffix_Table_Name, CID);
            foreach (var column in FixedColumns)
            {
                // Fixed columns don't set IsNullValue = true, unlike the feature columns below.
                // Dictionary.Add throws if a feature name equals ID or a fixed column name.
                ts.ColumnDic.Add(column.Name, new ColumnStructure() { ColumnName = column.Name, ColumnType = column.DBStructureType });
            }
            foreach (var feature in featureList)
            {
                ts.ColumnDic.Add(feature.Name, new ColumnStructure() { ColumnName = feature.Name, ColumnType = feature.Type, CaptionName = feature.Caption, IsNullValue = true });
            }
            // For object NFKB the index is named Index_NFKBObjectData_WellIDTimePoint and covers
            // WellID and then TimePoint.
            ts.IndexList.Add(new IndexStructure("Index_" + ts.TableName + "_WellIDTimePoint", new[] { CWellID.Name, CTimePoint.Name }));
            return ts;
        }

        internal static TableInfo GetTableInfo(string tableName, string tableCaption, string sourceName)
        {
            // Unlike the info tables, no ID is set here, and both statistics flags are true.
            return new TableInfo()
            {
                Name = tableName,
                SourceName = sourceName,
                Caption = tableCaption,
                Version = Table_Version,
                OriginalType = EOriginalTableType.ObjectData,
                Type = ETableType.DataTable,
                CalcStatisticsW = true,
                CalcStatisticsWT = true,
            };
        }

        /// <summary>
        /// 固定カラムと特徴量カラム(特徴量はコピーにテーブルIDを設定)のカラム情報
        /// </summary>
        internal static List<ColumnInfo> GetColumnsInfo(int tableID, List<ColumnInfo> featureList)
        {
            var list = InfoTableHelper.CreateColumnsInfo(tableID, CID, FixedColumns);
            foreach (var feature in featureList)
            {
                // The settings below go on the object Clone returns, and the entries of
                // featureList are left as they were. Every feature comes out with IsFeature true
                // and IsPrimary false, whatever it had before.
                var info = (ColumnInfo)feature.Clone();
                info.TableID = tableID;
                info.IsPrimary = false;
                info.IsFeature = true;
                list.Add(info);
            }
            return list;
        }

        internal static List<ObjectData> GetInstance(DataTable table, List<ColumnInfo> columns)
        {
            return InfoTableHelper.GetInstance(table, row => GetInstance(row, columns));
        }

        internal static List<ObjectData> GetInstance(DbDataReader reader, List<ColumnInfo> columns)
        {
            return InfoTableHelper.GetInstance(reader, value => Create(value, columns));
        }

        internal static ObjectData GetInstance(DataRow row, List<ColumnInfo> columns)
        {
            // A column missing from the DataTable reads as DBNull and so ends up null in DataDic.
            // ID is read the same way and Convert.ToInt64 throws on DBNull, so the ID column must
            // be present.
            return Create(name => row.Table.Columns.Contains(name) ? row[name] : DBNull.Value, columns);
        }

        private static ObjectData Create(Func<string, object> value, List<ColumnInfo> columns)
        {
            var dic = new Dictionary<string, object>();
            foreach (var column in columns)
            {
                // Only names in columns go into DataDic. A fixed column left out of that list is
                // absent, and its accessor then throws.
                dic[column.Name] = ToValue(value(column.Name), column.Type);
            }
            return new ObjectData(Convert.ToInt64(value(CID.Name), CultureInfo.InvariantCulture), dic);
        }

        /// <summary>
        /// 読み出した値をカラム情報の型式にする(NULLはnull)
        /// </summary>
        internal static object ToValue(object value, Type type)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }
            // Primitive types, decimal and string go through Convert.ChangeType with the invariant
            // culture. For example, a long 7 with type int becomes int 7, and the string "1.5"
            // with type double becomes 1.5. Any other type, such as DateTimeOffset, and a null
            // type return the value unchanged.
            if (type != null && (type.IsPrimitive || type == typeof(decimal) || type == typeof(string)))
            {
                return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            return value;
        }

        public bool Equals(ObjectData other)
        {
            // Two rows are equal when their IDs match, whatever DataDic holds, so a HashSet keeps
            // one entry per ID.
            return ID == other.ID;
        }

        public override bool Equals(object obj)
        {
            return obj is ObjectData && Equals((ObjectData)obj);
        }

        public override int GetHashCode()
        {
            return ID.GetHashCode();
        }
    }
}
