/*
 * Defines the per-object link data table, named after the object plus "LinkData". Each row has an
 * auto-increment ID, and each link column holds the ID of a linked object as a 64-bit integer.
 * GetTableStructure and GetColumnsInfo both take the same list of (column name, caption) pairs, so
 * the schema and the column metadata describe the same link columns. AppendLinkData reads rows of
 * such a table and copies each link column's value into the DataDic of the ObjectData that has the
 * same ID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Welbetor.LS.ICM.Analysis.DBManager.Basic;

namespace Welbetor.LS.ICM.Analysis.DBManager
{
    /// <summary>
    /// オブジェクトのリンクデータテーブル([オブジェクト名]LinkData)を管理する。
    /// 各リンク列には、リンク先オブジェクトのIDを保持する。
    /// </summary>
    internal class ObjectLinkData : IEquatable<ObjectLinkData>
    {
        public long ID { get { return id; } set { id = value; } }

        private long id;

        public override int GetHashCode()
        {
            // Identity is the ID alone, which matches Equals.
            return ID.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return obj is ObjectLinkData && Equals((ObjectLinkData)obj);
        }

        public bool Equals(ObjectLinkData other)
        {
            return id == other.id;
        }



        /// <summary>テーブル名</summary>
        public const string Suffix_Table_Name = "LinkData";
        /// <summary>テーブルバージョン</summary>
        internal const string Table_Version = "1.0";

        internal static readonly ColumnDefine CID = new ColumnDefine(nameof(ObjectLinkData.ID), typeof(long));
        /// <summary>
        /// Serves only as a type template for link columns. Its own name "LinkIDTemplate" never
        /// becomes a column name.
        /// </summary>
        internal static readonly ColumnDefine CLinkIDTemplate = new ColumnDefine("LinkIDTemplate", typeof(long));

        internal static TableStructure GetTableStructure(string objectName, List<System.Tuple<string, string>> linkList)
        {
            TableStructure ret = new TableStructure();
            // For example, objectName "Cell" gives the table "CellLinkData".
            ret.TableName = objectName + Suffix_Table_Name;
            ColumnStructure col;

            //ID
            col = new ColumnStructure();
            col.ColumnName = CID.Name; col.ColumnType = CID.DBStructureType; col.IsAutoIncrement = true; col.IsIdentity = true; col.IsNullValue = false; col.IsPrimaryKey = true;
            ret.PrimaryKeyList.Add(col);
            ret.ColumnDic.Add(CID.Name, col);
            //link
            foreach (System.Tuple<string, string> item in linkList)
            {
                string linkName = item.Item1;
                string linkCaption = item.Item2;
                // Item1 is the column name and Item2 its caption. Every link column gets the
                // 64-bit integer type.
                ColumnStructure colInfo = new ColumnStructure() { ColumnName = linkName, ColumnType = CLinkIDTemplate.DBStructureType, CaptionName=linkCaption };
                ret.ColumnDic.Add(linkName, colInfo);
                // Each link column gets its own index, named "Index_ObjectLinkData_" plus the
                // column name.
                ret.IndexList.Add(new IndexStructure("Index_ObjectLinkData_" + linkName, linkName));
            }


            return ret;
        }

        /// <summary>
        /// 当クラスが管理するdbのオブジェクトのテーブルの情報を返す
        /// </summary>
        /// <returns></returns>
        internal static TableInfo GetTableInfo(string tableName, string tableCaption, string sourceName)
        {
            // The name, caption and source all come from the caller. No table ID is set here.
            return new TableInfo()
            {
                Name = tableName,
                SourceName = sourceName,
                Caption = tableCaption,
                Version = Table_Version,
                OriginalType = EOriginalTableType.ObectLinkData,
                Type = ETableType.DataTable,
                CalcStatisticsW = false,
                CalcStatisticsWT = false,
            };
        }

        internal static List<ColumnInfo> GetColumnsInfo(int tableID, List<System.Tuple<string, string>> linkList)
        {
            //ColumnInfo 
            List<ColumnInfo> ret = new List<ColumnInfo>()
            {
                new ColumnInfo()
                {
                    TableID = tableID, Name = CID.Name, Caption = CID.Caption, Type = CID.DataType,
                    IsPrimary = true, IsFeature = false, DataFlags = EDataFlags.Fixed,
                }
            };
            // Link columns are marked as features, unlike the ID column, and are typed from
            // CLinkIDTemplate.
            foreach (System.Tuple<string, string> item in linkList)
            {
                ColumnInfo info = new ColumnInfo()
                {
                    TableID = tableID,
                    Name = item.Item1,
                    Caption = item.Item2,
                    Type = CLinkIDTemplate.DataType,
                    IsPrimary = false,
                    IsFeature = true,
                    DataFlags = EDataFlags.Fixed,
                };
                ret.Add(info);
            }
            return ret;
        }

        /// <summary>
        /// The list itself is never replaced; only the DataDic of its elements changes.
        /// </summary>
        internal static void AppendLinkData(DataTable table, List<ColumnInfo> columnInfoList, ref List<ObjectData> dataList)
        {
            if (table == null || columnInfoList == null || columnInfoList.Count == 0)
            { return; }

            //idを列挙
            ColumnInfo idInfo = null;
            List<ColumnInfo> targetColInfoList = new List<ColumnInfo>();

            foreach (ColumnInfo colInfo in columnInfoList)
            {
                if (colInfo.Name == ObjectLinkData.CID.Name)
                { idInfo = colInfo; }
                else
                { targetColInfoList.Add(colInfo); }
            }

            // Both an ID column and at least one link column are needed. If either is missing,
            // nothing is changed.
            if (idInfo == null || targetColInfoList.Count == 0)
            { return; }


            // Maps each object ID to its position in dataList. For IDs [10, 20] the map is {10:0,
            // 20:1}. Duplicate IDs in dataList make Dictionary.Add throw.
            Dictionary<long, int> dataCash = new Dictionary<long, int>();
            for (int i = 0; i < dataList.Count; i++)
            {
                dataCash.Add(dataList[i].ID, i);
            }

            foreach (DataRow row in table.Rows)
            {
                // The ID must be boxed as a long, and it must be present in dataList, otherwise
                // the lookup throws KeyNotFoundException. With the map above, a row ID of 20
                // selects dataList[1].
                long id = (long)row[idInfo.Name];
                Dictionary<string, object> valDic = dataList[dataCash[id]].DataDic;
                foreach (ColumnInfo info in targetColInfoList)
                {
                    // Values are copied as stored, so DBNull is copied too. Add throws if the
                    // object's DataDic already holds a key with this column's name.
                    valDic.Add(info.Name, row[info.Name]);
                }
            }

        }
    }
}
