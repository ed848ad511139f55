/*
 * Describes the LinkInfo table and turns its rows into objects and back. Each LinkInfo row records
 * one link: which link table points to which target table through which column. GetTableStructure
 * gives the physical schema. GetTableInfo and GetColumnsInfo give the matching table and column
 * metadata under the fixed table ID 4. The two GetInstance overloads build objects from a
 * DataTable or a single DataRow, and GetColumnValue turns an instance back into column values for
 * inserting or updating a row. Equality and hashing compare the ID and the three name fields and
 * ignore Description.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;
using Welbetor.LS.ICM.Analysis.DBManager.Basic;

namespace Welbetor.LS.ICM.Analysis.DBManager
{
    /// <summary>
    /// オブジェクトのリンクテーブルとリンク先テーブル、リンクに使用する列の対応(LinkInfoテーブル)を管理する。
    /// </summary>
    public class LinkInfo : IEquatable<LinkInfo>
    {
        public int ID { get { return id; } set { id = value; } }
        public string ObjectLinkTableName { get { return objectLinkTableName; } set { objectLinkTableName = value; } }
        public string TargetObjectTableName { get { return targetObjectTableName; } set { targetObjectTableName = value; } }
        public string LinkColumnName { get { return linkColumnName; } set { linkColumnName = value; } }
        /// <summary>
        /// Free text. It is not compared in Equals or GetHashCode, so two links that differ only
        /// here count as equal.
        /// </summary>
        public string Description { get { return description; } set { description = value; } }

        private int id;
        private string objectLinkTableName;
        private string targetObjectTableName;
        private string linkColumnName;
        private string description;

        /// <summary>
        /// XORs the hashes of the same four fields that Equals compares, so equal instances always
        /// hash alike. Calling it on an instance with a null name field throws
        /// NullReferenceException.
        /// </summary>
        public override int GetHashCode()
        {
            int idHashCode = ID.GetHashCode();
            int objectLinkTableNameHashCode = objectLinkTableName.GetHashCode();
            int targetObjectTableNameHashCode = targetObjectTableName.GetHashCode();
            int linkColumnNameHashCode = linkColumnName.GetHashCode();

            return idHashCode ^ objectLinkTableNameHashCode ^ targetObjectTableNameHashCode ^ linkColumnNameHashCode;
        }

        public override bool Equals(object obj)
        {
            return obj is LinkInfo && Equals((LinkInfo)obj);
        }

        /// <summary>
        /// Compares by value: ID and the three name fields must all match, using ordinal string
        /// equality.
        /// </summary>
        public bool Equals(LinkInfo other)
        {
            return id == other.id && objectLinkTableName == other.objectLinkTableName && targetObjectTableName == other.targetObjectTableName &&
                linkColumnName == other.linkColumnName;
        }


        /// <summary>テーブル名</summary>
        public const string Table_Name = "LinkInfo";
        /// <summary>テーブルバージョン</summary>
        internal const string Table_Version = "1.0";
        /// <summary>テーブルのID</summary>
        internal const int Table_ID = 4;

        /// <summary>ID</summary>
        internal static readonly ColumnDefine CID = new ColumnDefine(nameof(LinkInfo.ID), typeof(int));
        /// <summary>LinkTable名</summary>
        internal static readonly ColumnDefine CObjectLinkTableName = new ColumnDefine(nameof(LinkInfo.ObjectLinkTableName), typeof(string));
        /// <summary>TargetTable名</summary>
        internal static readonly ColumnDefine CTargetObjectTableName = new ColumnDefine(nameof(LinkInfo.TargetObjectTableName), typeof(string));
        /// <summary>Linkに使用しているColumn名</summary>
        internal static readonly ColumnDefine CLinkColumnName = new ColumnDefine(nameof(LinkInfo.LinkColumnName), typeof(string));
        /// <summary>説明</summary>
        internal static readonly ColumnDefine CDescription = new ColumnDefine(nameof(LinkInfo.Description), typeof(string));

        /// <summary>
        /// このクラスで管理するテーブルの構成を返す
        /// </summary>
        /// <returns></returns>
        internal static TableStructure GetTableStructure()
        {
            TableStructure ret = new TableStructure();
            ret.TableName = Table_Name;
            ColumnStructure col;
            //ID
            col = new ColumnStructure();
            // The ID column is the only primary key. It is auto-increment, identity and non-null,
            // and it is registered both in PrimaryKeyList and in ColumnDic.
            col.ColumnName = CID.Name; col.ColumnType = CID.DBStructureType; col.IsAutoIncrement = true; col.IsIdentity = true; col.IsNullValue = false; col.IsPrimaryKey = true;
            ret.PrimaryKeyList.Add(col);
            ret.ColumnDic.Add(CID.Name, col);
            //LinkTable名
            ret.ColumnDic.Add(CObjectLinkTableName.Name, new ColumnStructure() { ColumnName = CObjectLinkTableName.Name, ColumnType = CObjectLinkTableName.DBStructureType });
            //TargetTable名
            ret.ColumnDic.Add(CTargetObjectTableName.Name, new ColumnStructure() { ColumnName = CTargetObjectTableName.Name, ColumnType = CTargetObjectTableName.DBStructureType });
            //Linkに使用しているColumn名
            ret.ColumnDic.Add(CLinkColumnName.Name, new ColumnStructure() { ColumnName = CLinkColumnName.Name, ColumnType = CLinkColumnName.DBStructureType });
            //説明
            ret.ColumnDic.Add(CDescription.Name, new ColumnStructure() { ColumnName = CDescription.Name, ColumnType = CDescription.DBStructureType, DefaultValue = "" });

            return ret;
        }

        /// <summary>
        /// 当クラスが管理するdbのオブジェクトのテーブルの情報を返す
        /// </summary>
        /// <returns></returns>
        internal static TableInfo GetTableInfo()
        {
            // Marks the table as an info table with the fixed ID 4, and turns off both statistics
            // flags.
            return new TableInfo()
            {
                ID = Table_ID,
                Name = Table_Name,
                SourceName = Table_Name,
                Caption = Table_Name,
                Version = Table_Version,
                OriginalType = EOriginalTableType.LinkInfo,
                Type = ETableType.InfoTable,
                CalcStatisticsW = false,
                CalcStatisticsWT = false,
            };
        }

        /// <summary>
        /// Column metadata in step with GetTableStructure: one entry per column, all under
        /// Table_ID. Only ID is primary, none is a feature, and all are Fixed.
        /// </summary>
        internal static List<ColumnInfo> GetColumnsInfo()
        {
            return new List<ColumnInfo>()
            {
                new ColumnInfo()
                {
                    TableID = Table_ID, Name = CID.Name, Caption = CID.Caption, Type = CID.DataType,
                    IsPrimary = true, IsFeature = false, DataFlags = EDataFlags.Fixed,
                },
                new ColumnInfo()
                {
                    TableID = Table_ID, Name = CObjectLinkTableName.Name, Caption = CObjectLinkTableName.Caption, Type = CObjectLinkTableName.DataType,
                    IsPrimary = false, IsFeature = false, DataFlags = EDataFlags.Fixed,
                },
                new ColumnInfo()
                {
                    TableID = Table_ID, Name = CTargetObjectTableName.Name, Caption = CTargetObjectTableName.Caption, Type = CTargetObjectTableName.DataType,
                    IsPrimary = false, IsFeature = false, DataFlags = EDataFlags.Fixed,
                },
                new ColumnInfo()
                {
                    TableID = Table_ID, Name = CLinkColumnName.Name, Caption = CLinkColumnName.Caption, Type = CLinkColumnName.DataType,
                    IsPrimary = false, IsFeature = false, DataFlags = EDataFlags.Fixed,
                },
                new ColumnInfo()
                {
                    TableID = Table_ID, Name = CDescription.Name, Caption = CDescription.Caption, Type = CDescription.DataType,
                    IsPrimary = false, IsFeature = false, DataFlags = EDataFlags.Fixed,
                },
            };
        }

        /// <summary>
        /// Rowからインスタンスの生成
        /// </summary>
        /// <param name="table">インスタンス生成元のRowを持つTable</param>
        /// <returns>インスタンスリスト</returns>
        internal static List<LinkInfo> GetInstance(DataTable table)
        {
            List<LinkInfo> ret = new List<LinkInfo>();
            // A null table gives an empty list, not null.
            if (table == null)
            { return ret; }

            foreach (DataRow row in table.Rows)
            {
                LinkInfo inst = GetInstance(row);
                if (inst != null)
                {
                    ret.Add(inst);
                }
            }
            return ret;
        }

        /// <summary>
        /// １行分のRowからインスタンスを生成
        /// </summary>
        /// <param name="row"></param>
        /// <returns></returns>
        internal static LinkInfo GetInstance(DataRow row)
        {
            if (row == null)
            { return null; }
            // The ID value must be boxed as a 64-bit integer for the unboxing to long to work,
            // after which it is narrowed to int. Each name column and Description must hold a
            // string, since the direct cast throws on anything else, including DBNull.
            return new LinkInfo()
            {
                ID = (int)((long)row[CID.Name]),
                ObjectLinkTableName = (string)row[CObjectLinkTableName.Name],
                TargetObjectTableName = (string)row[CTargetObjectTableName.Name],
                LinkColumnName = (string)row[CLinkColumnName.Name],
                Description = (string)row[CDescription.Name],
            };
        }

        /// <summary>
        /// Row追加、更新用の<see cref="IColumnValue"/>のリストを返す
        /// </summary>
        /// <returns>Row追加、更新用のIColumnValueのリスト</returns>
        internal List<IColumnValue> GetColumnValue()
        {
            List<IColumnValue> ret = new List<IColumnValue>();
            // An ID of zero or less, as on a new instance, is left out, so no ID value is written
            // and the auto-increment ID column is left to supply one.
            if (ID > 0)
            { ret.Add(CID.ToColumnValue(id)); }

            ret.Add(CObjectLinkTableName.ToColumnValue(objectLinkTableName));
            ret.Add(CTargetObjectTableName.ToColumnValue(targetObjectTableName));
            ret.Add(CLinkColumnName.ToColumnValue(linkColumnName));
            // A null description is left out rather than written. The schema gives this column a
            // default value of "".
            if (description != null)
            { ret.Add(CDescription.ToColumnValue(description)); }

            return ret;
        }

        public override string ToString()
        {
            Type t = GetType();
            StringBuilder strb = new StringBuilder();
            // Reflects over the public instance properties, so any property added later shows up
            // here automatically.
            foreach (PropertyInfo info in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (info.CanRead)
                {
                    // Each readable property becomes "Name=value, ". A null value leaves nothing
                    // after "=", for example "Description=, ". The full type name is added last.
                    strb.Append(info.Name + "=" + info.GetValue(this)?.ToString() + ", ");
                }
            }
            strb.Append(t.FullName);
            return strb.ToString();
        }
    }
}
