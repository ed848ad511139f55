/*
 * Describes one row of the ReagentInfo table, which ties a reagent's name and description to a
 * well's ID, and converts between it and the database the same way the other info tables do. The
 * column definitions go to InfoTableHelper for the structure, the TableInfo and the column infos.
 * GetColumnValue gives the values to write, and both GetInstance overloads build instances through
 * Create.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Welbetor.LS.ICM.Analysis.DBManager.Basic;

namespace Welbetor.LS.ICM.Analysis.DBManager
{
    /// <summary>
    /// 試薬情報(ReagentInfoテーブルの1行)
    /// </summary>
    public class ReagentInfo
    {
        internal static readonly ColumnDefine CID = new ColumnDefine(nameof(ID), typeof(int));
        internal static readonly ColumnDefine CWellID = new ColumnDefine(nameof(WellID), typeof(int));
        internal static readonly ColumnDefine CName = new ColumnDefine(nameof(Name), typeof(string));
        internal static readonly ColumnDefine CDescription = new ColumnDefine(nameof(Description), typeof(string));

        public const string Table_Name = "ReagentInfo";
        internal const string Table_Version = "1.0";
        internal const int Table_ID = 7;

        /// <summary>ID</summary>
        public int ID { get; set; }
        /// <summary>試薬を使ったウェルのID</summary>
        public int WellID { get; set; }
        /// <summary>試薬名</summary>
        public string Name { get; set; }
        /// <summary>説明情報</summary>
        public string Description { get; set; }

        /// <summary>
        /// WellID, Name and Description all become nullable columns through CreateStructure. ID
        /// stays out because InfoTableHelper adds it as the auto-increment primary key, and adding
        /// it twice would make ColumnDic.Add throw.
        /// </summary>
        private static readonly ColumnDefine[] Columns = { CWellID, CName, CDescription };

        internal static TableStructure GetTableStructure()
        {
            return InfoTableHelper.CreateStructure(Table_Name, CID, Columns);
        }

        internal static TableInfo GetTableInfo()
        {
            return InfoTableHelper.CreateTableInfo(Table_ID, Table_Name, Table_Version, EOriginalTableType.ReagentInfo);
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
            // Example: ID 0 gives three values, WellID, Name and Description, and leaves the row's
            // number to the database. ID 3 puts the ID first, for four values.
            if (ID > 0)
            {
                values.Add(CID.ToColumnValue(ID));
            }
            values.Add(CWellID.ToColumnValue(WellID));
            values.Add(CName.ToColumnValue(Name));
            values.Add(CDescription.ToColumnValue(Description));
            return values;
        }

        internal static List<ReagentInfo> GetInstance(DataTable table)
        {
            return InfoTableHelper.GetInstance(table, GetInstance);
        }

        internal static List<ReagentInfo> GetInstance(DbDataReader reader)
        {
            return InfoTableHelper.GetInstance(reader, Create);
        }

        internal static ReagentInfo GetInstance(DataRow row)
        {
            // A null row yields null. NULL IDs and WellIDs read as 0, and NULL names and
            // descriptions read as null.
            return row == null ? null : Create(name => row[name]);
        }

        private static ReagentInfo Create(System.Func<string, object> value)
        {
            return new ReagentInfo()
            {
                ID = InfoTableHelper.ToInt(value(CID.Name)),
                WellID = InfoTableHelper.ToInt(value(CWellID.Name)),
                Name = (string)InfoTableHelper.Value(value(CName.Name)),
                Description = (string)InfoTableHelper.Value(value(CDescription.Name)),
            };
        }
    }
}
