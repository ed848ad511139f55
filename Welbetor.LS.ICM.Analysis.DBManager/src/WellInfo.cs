/*
 * Maps one row of the WellInfo table to a plain object and back. The ColumnDefine fields use
 * nameof, so each column name equals its property name. The Columns array lists the non-key
 * columns, and InfoTableHelper combines it with the ID column to build the table structure, the
 * table info under Table_ID and the column metadata. GetColumnValue produces the values to write.
 * The GetInstance overloads read rows from a DataTable, a single DataRow or a DbDataReader, all
 * through Create.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Welbetor.LS.ICM.Analysis.DBManager.Basic;

namespace Welbetor.LS.ICM.Analysis.DBManager
{
    /// <summary>
    /// ウェル情報(WellInfoテーブルの1行)
    /// </summary>
    public class WellInfo
    {
        /// <summary>
        /// The ID column is kept out of Columns and is passed to the helpers separately as the key
        /// column.
        /// </summary>
        internal static readonly ColumnDefine CID = new ColumnDefine(nameof(ID), typeof(int));
        internal static readonly ColumnDefine CMeasurementID = new ColumnDefine(nameof(MeasurementID), typeof(int));
        internal static readonly ColumnDefine CColumn = new ColumnDefine(nameof(Column), typeof(int));
        internal static readonly ColumnDefine CRow = new ColumnDefine(nameof(Row), typeof(int));
        internal static readonly ColumnDefine CCaption = new ColumnDefine(nameof(Caption), typeof(string));
        internal static readonly ColumnDefine CContainerID = new ColumnDefine(nameof(ContainerID), typeof(int));
        internal static readonly ColumnDefine CCellName = new ColumnDefine(nameof(CellName), typeof(string));
        internal static readonly ColumnDefine CDescription = new ColumnDefine(nameof(Description), typeof(string));

        public const string Table_Name = "WellInfo";
        internal const string Table_Version = "1.0";
        internal const int Table_ID = 6;

        /// <summary>ウェルID</summary>
        public int ID { get; set; }
        /// <summary>計測ID</summary>
        public int MeasurementID { get; set; }
        /// <summary>カラム</summary>
        public int Column { get; set; }
        /// <summary>ロウ</summary>
        public int Row { get; set; }
        /// <summary>ウェルキャプション</summary>
        public string Caption { get; set; }
        /// <summary>コンテナID</summary>
        public int ContainerID { get; set; }
        /// <summary>細胞情報</summary>
        public string CellName { get; set; }
        /// <summary>説明情報</summary>
        public string Description { get; set; }

        /// <summary>
        /// GetColumnValue emits its values in this same order, after the optional ID.
        /// </summary>
        private static readonly ColumnDefine[] Columns = { CMeasurementID, CColumn, CRow, CCaption, CContainerID, CCellName, CDescription };

        internal static TableStructure GetTableStructure()
        {
            return InfoTableHelper.CreateStructure(Table_Name, CID, Columns);
        }

        internal static TableInfo GetTableInfo()
        {
            return InfoTableHelper.CreateTableInfo(Table_ID, Table_Name, Table_Version, EOriginalTableType.WellInfo);
        }

        internal static List<ColumnInfo> GetColumnsInfo()
        {
            return InfoTableHelper.CreateColumnsInfo(Table_ID, CID, Columns);
        }

        /// <summary>
        /// IDが0以下なら自動採番に任せる
        /// </summary>
        internal List<IColumnValue> GetColumnValue()
        {
            var values = new List<IColumnValue>();
            // A zero or negative ID, as on a freshly constructed instance, leaves the ID column
            // out of the values entirely.
            if (ID > 0)
            {
                values.Add(CID.ToColumnValue(ID));
            }
            values.Add(CMeasurementID.ToColumnValue(MeasurementID));
            values.Add(CColumn.ToColumnValue(Column));
            values.Add(CRow.ToColumnValue(Row));
            values.Add(CCaption.ToColumnValue(Caption));
            values.Add(CContainerID.ToColumnValue(ContainerID));
            values.Add(CCellName.ToColumnValue(CellName));
            values.Add(CDescription.ToColumnValue(Description));
            return values;
        }

        internal static List<WellInfo> GetInstance(DataTable table)
        {
            // Each row of the table goes through the DataRow overload below.
            return InfoTableHelper.GetInstance(table, GetInstance);
        }

        internal static List<WellInfo> GetInstance(DbDataReader reader)
        {
            // The reader overload hands Create to the helper, which supplies column values by
            // name.
            return InfoTableHelper.GetInstance(reader, Create);
        }

        internal static WellInfo GetInstance(DataRow row)
        {
            // A null row gives null; otherwise columns are read by name through the row indexer.
            return row == null ? null : Create(name => row[name]);
        }

        /// <summary>
        /// Takes a lookup from column name to raw value, so DataRow and reader sources share one
        /// mapping. Integers pass through InfoTableHelper.ToInt, and strings through
        /// InfoTableHelper.Value before the cast.
        /// </summary>
        private static WellInfo Create(System.Func<string, object> value)
        {
            return new WellInfo()
            {
                ID = InfoTableHelper.ToInt(value(CID.Name)),
                MeasurementID = InfoTableHelper.ToInt(value(CMeasurementID.Name)),
                Column = InfoTableHelper.ToInt(value(CColumn.Name)),
                Row = InfoTableHelper.ToInt(value(CRow.Name)),
                Caption = (string)InfoTableHelper.Value(value(CCaption.Name)),
                ContainerID = InfoTableHelper.ToInt(value(CContainerID.Name)),
                CellName = (string)InfoTableHelper.Value(value(CCellName.Name)),
                Description = (string)InfoTableHelper.Value(value(CDescription.Name)),
            };
        }
    }
}
