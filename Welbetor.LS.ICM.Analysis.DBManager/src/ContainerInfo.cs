/*
 * Describes one row of the ContainerInfo table and converts between it and the database. The
 * column definitions go to InfoTableHelper to build the table structure, the table's own TableInfo
 * and its column infos. GetColumnValue turns an instance into column values for writing. The
 * GetInstance overloads read rows back from a DataTable or a DbDataReader through the shared
 * Create.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Welbetor.LS.ICM.Analysis.DBManager.Basic;

namespace Welbetor.LS.ICM.Analysis.DBManager
{
    /// <summary>
    /// プレート(コンテナ)情報(ContainerInfoテーブルの1行)
    /// </summary>
    public class ContainerInfo
    {
        internal static readonly ColumnDefine CID = new ColumnDefine(nameof(ID), typeof(int));
        internal static readonly ColumnDefine CName = new ColumnDefine(nameof(Name), typeof(string));
        internal static readonly ColumnDefine CDescription = new ColumnDefine(nameof(Description), typeof(string));

        public const string Table_Name = "ContainerInfo";
        internal const string Table_Version = "1.0";
        internal const int Table_ID = 5;

        /// <summary>ID</summary>
        public int ID { get; set; }
        /// <summary>コンテナ名</summary>
        public string Name { get; set; }
        /// <summary>説明情報</summary>
        public string Description { get; set; }

        /// <summary>
        /// ID is kept out of this list because InfoTableHelper takes it as a separate argument and
        /// makes it the auto-increment primary key. Listing it here too would add the ID name twice
        /// to ColumnDic, and Dictionary.Add throws on the duplicate.
        /// </summary>
        private static readonly ColumnDefine[] Columns = { CName, CDescription };

        internal static TableStructure GetTableStructure()
        {
            return InfoTableHelper.CreateStructure(Table_Name, CID, Columns);
        }

        internal static TableInfo GetTableInfo()
        {
            return InfoTableHelper.CreateTableInfo(Table_ID, Table_Name, Table_Version, EOriginalTableType.ContainerInfo);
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
            // Example: ID 0 gives two values, Name and Description, and leaves the row's number to
            // the database. ID 12 gives three values, with the ID first.
            if (ID > 0)
            {
                values.Add(CID.ToColumnValue(ID));
            }
            values.Add(CName.ToColumnValue(Name));
            values.Add(CDescription.ToColumnValue(Description));
            return values;
        }

        internal static List<ContainerInfo> GetInstance(DataTable table)
        {
            return InfoTableHelper.GetInstance(table, GetInstance);
        }

        internal static List<ContainerInfo> GetInstance(DbDataReader reader)
        {
            return InfoTableHelper.GetInstance(reader, Create);
        }

        internal static ContainerInfo GetInstance(DataRow row)
        {
            // A null row yields null rather than an instance. For a present row, Create reads a
            // NULL ID as 0 and NULL strings as null.
            return row == null ? null : Create(name => row[name]);
        }

        private static ContainerInfo Create(System.Func<string, object> value)
        {
            return new ContainerInfo()
            {
                ID = InfoTableHelper.ToInt(value(CID.Name)),
                Name = (string)InfoTableHelper.Value(value(CName.Name)),
                Description = (string)InfoTableHelper.Value(value(CDescription.Name)),
            };
        }
    }
}
