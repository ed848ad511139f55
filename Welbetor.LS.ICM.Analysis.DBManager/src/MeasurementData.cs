/*
 * Defines the shape of the imaging-point table and of the per-object feature tables, whose rows
 * point back to an imaging point through WellDataID. Both build their TableStructure from
 * InfoTableHelper.CreateStructure with a long auto-increment ID and then add their own columns.
 * FeatureData also indexes WellDataID and reads a DataRow into its ID, WellDataID and nullable
 * feature values. FeatureData_NFKB only fixes the object name, and with it the table name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Welbetor.LS.ICM.Analysis.DBManager.Basic;

namespace Welbetor.LS.ICM.Analysis.DBManager
{
    /// <summary>
    /// 撮像位置(ImagingPointDataテーブルの1行)。特徴量の行はこの行のIDを持つ。
    /// </summary>
    internal class ImagingPointData
    {
        public const string Table_Name = "ImagingPointData";
        public const string CNID = "ID";
        public const string CNWellColumn = "WellColumn";
        public const string CNWellRow = "WellRow";
        public const string CNArea = "Area";
        public const string CNFieldIndex = "FieldIndex";
        public const string CNZIndex = "ZIndex";
        public const string CNTimePoint = "TimePoint";

        private static readonly string[] Columns = { CNWellColumn, CNWellRow, CNArea, CNFieldIndex, CNZIndex, CNTimePoint };

        public int WellColumn { get; set; }
        public int WellRow { get; set; }
        public int Area { get; set; }
        public int FieldIndex { get; set; }
        public int ZIndex { get; set; }
        public int TimePoint { get; set; }

        internal static TableStructure GetDefaultStructure()
        {
            // No extra columns are passed, so the structure holds only the ID at this point. The
            // six position columns are added below as int columns without IsNullValue = true,
            // unlike the nullable extras CreateStructure would make.
            var ts = InfoTableHelper.CreateStructure(Table_Name, new ColumnDefine(CNID, typeof(long)));
            foreach (var name in Columns)
            {
                ts.ColumnDic.Add(name, new ColumnStructure() { ColumnName = name, ColumnType = typeof(int) });
            }
            return ts;
        }

        /// <summary>
        /// 撮像位置の全カラムの値(挿入にも、同じ位置の検索条件にも使う)
        /// </summary>
        internal List<IColumnValue> GetColumnValue()
        {
            // ID is left out, so the same list can describe a new row and also match an existing
            // row at the same well, area, field, Z index and time point.
            return new List<IColumnValue>()
            {
                new ColumnValue(CNWellColumn, WellColumn),
                new ColumnValue(CNWellRow, WellRow),
                new ColumnValue(CNArea, Area),
                new ColumnValue(CNFieldIndex, FieldIndex),
                new ColumnValue(CNZIndex, ZIndex),
                new ColumnValue(CNTimePoint, TimePoint),
            };
        }
    }

    /// <summary>
    /// オブジェクトごとの特徴量([オブジェクト名]FeatureDataテーブルの1行)。
    /// 特徴量はImageProcessorが3D物体ごとに求める体積、重心、外接範囲。
    /// </summary>
    internal class FeatureData
    {
        public const string CNID = "ID";
        public const string CNWellDataID = "WellDataID";

        /// <summary>特徴量のカラム名</summary>
        public static readonly string[] FeatureNames = { "Volume", "CentroidX", "CentroidY", "CentroidZ", "MinX", "MaxX", "MinY", "MaxY", "MinZ", "MaxZ" };

        /// <summary>ID</summary>
        public long ID { get; set; }

        /// <summary>撮像位置のID</summary>
        public long WellDataID { get; set; }

        /// <summary>特徴量(カラム名と値、NULLはnull)</summary>
        public Dictionary<string, double?> Features { get; } = new Dictionary<string, double?>();

        internal static string CreateObjectTableName(string objectName)
        {
            // Example: the object name NFKB gives the table name NFKBFeatureData.
            return objectName + "FeatureData";
        }

        internal static TableStructure CreateStructure(string objectName)
        {
            var ts = InfoTableHelper.CreateStructure(CreateObjectTableName(objectName), new ColumnDefine(CNID, typeof(long)));
            ts.ColumnDic.Add(CNWellDataID, new ColumnStructure() { ColumnName = CNWellDataID, ColumnType = typeof(long) });
            foreach (var name in FeatureNames)
            {
                ts.ColumnDic.Add(name, new ColumnStructure() { ColumnName = name, ColumnType = typeof(double), IsNullValue = true });
            }
            // For NFKB the index is named Index_NFKBFeatureData_WellDataID.
            ts.IndexList.Add(new IndexStructure("Index_" + ts.TableName + "_" + CNWellDataID, CNWellDataID));
            return ts;
        }

        internal void SetDataRow(DataRow row)
        {
            // ID and WellDataID must be present and non-NULL, because Convert.ToInt64 throws
            // InvalidCastException on DBNull.
            ID = Convert.ToInt64(row[CNID]);
            WellDataID = Convert.ToInt64(row[CNWellDataID]);
            foreach (var name in FeatureNames)
            {
                // A feature column missing from the row is skipped and keeps any value Features
                // already held for it, so an instance reused across rows can keep an older row's
                // value. A present NULL becomes null.
                if (row.Table.Columns.Contains(name))
                {
                    Features[name] = row[name] is DBNull ? (double?)null : Convert.ToDouble(row[name]);
                }
            }
        }
    }

    /// <summary>
    /// NFKB オブジェクトの特徴量(NFKBFeatureDataテーブル)
    /// </summary>
    internal class FeatureData_NFKB : FeatureData
    {
        public const string Object_Name = "NFKB";
        public static readonly string Table_Name = CreateObjectTableName(Object_Name);
    }
}
