/*
 * Shared helpers for the info tables' schema and reading. CreateStructure and CreateColumnsInfo
 * put the ID column first and then the given columns in order. CreateTableInfo builds the table's
 * own InfoTable entry. The two GetInstance overloads turn each DataTable row or each reader row
 * into an object through a factory supplied by the row type, and Value and ToInt map database
 * NULLs to null and 0 for those factories.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Welbetor.LS.ICM.Analysis.DBManager.Basic;

namespace Welbetor.LS.ICM.Analysis.DBManager
{
    /// <summary>
    /// 情報テーブル(WellInfo, ContainerInfo, ReagentInfo など)の構造と読み出しの共通処理
    /// </summary>
    internal static class InfoTableHelper
    {
        /// <summary>
        /// 自動採番の主キーIDと、NULLを許すカラムからなるテーブル構造
        /// </summary>
        internal static TableStructure CreateStructure(string tableName, ColumnDefine id, params ColumnDefine[] columns)
        {
            var ts = new TableStructure() { TableName = tableName };
            var csID = new ColumnStructure()
            {
                ColumnName = id.Name,
                ColumnType = id.DBStructureType,
                IsAutoIncrement = true,
                IsIdentity = true,
                IsNullValue = false,
                IsPrimaryKey = true,
            };
            // The ID column goes into both PrimaryKeyList and ColumnDic. ColumnDic.Add throws if a
            // later column reuses the ID's name or repeats another column's name, so each name
            // must be unique.
            ts.PrimaryKeyList.Add(csID);
            ts.ColumnDic.Add(id.Name, csID);
            foreach (var column in columns)
            {
                // Only the ID is non-null. Every extra column passed here allows NULL, and columns
                // that must not be NULL have to be added to ColumnDic after this returns.
                ts.ColumnDic.Add(column.Name, new ColumnStructure() { ColumnName = column.Name, ColumnType = column.DBStructureType, IsNullValue = true });
            }
            return ts;
        }

        /// <summary>
        /// 固定カラムのカラム情報(先頭がID)
        /// </summary>
        internal static List<ColumnInfo> CreateColumnsInfo(int tableID, ColumnDefine id, params ColumnDefine[] columns)
        {
            var list = new List<ColumnInfo>()
            {
                new ColumnInfo() { TableID = tableID, Name = id.Name, Caption = id.Caption, Type = id.DataType, IsPrimary = true, IsFeature = false, DataFlags = EDataFlags.Fixed },
            };
            foreach (var column in columns)
            {
                list.Add(new ColumnInfo() { TableID = tableID, Name = column.Name, Caption = column.Caption, Type = column.DataType, IsPrimary = false, IsFeature = false, DataFlags = EDataFlags.Fixed });
            }
            return list;
        }

        /// <summary>
        /// 情報テーブル自身のTableInfo
        /// </summary>
        internal static TableInfo CreateTableInfo(int id, string name, string version, EOriginalTableType type)
        {
            return new TableInfo()
            {
                ID = id,
                Name = name,
                SourceName = name,
                Caption = name,
                Version = version,
                OriginalType = type,
                Type = ETableType.InfoTable,
                CalcStatisticsW = false,
                CalcStatisticsWT = false,
            };
        }

        /// <summary>
        /// DataTableの各行からインスタンスを作る(tableがnullなら空)
        /// </summary>
        internal static List<T> GetInstance<T>(DataTable table, Func<DataRow, T> create)
        {
            var list = new List<T>();
            if (table == null)
            {
                return list;
            }
            // A null table gives an empty list, not null, so callers can loop over the result
            // without checking.
            foreach (DataRow row in table.Rows)
            {
                list.Add(create(row));
            }
            return list;
        }

        /// <summary>
        /// リーダーの各行からインスタンスを作る(readerがnullなら空)
        /// </summary>
        internal static List<T> GetInstance<T>(DbDataReader reader, Func<Func<string, object>, T> create)
        {
            var list = new List<T>();
            if (reader == null)
            {
                return list;
            }
            while (reader.Read())
            {
                // The delegate reads the reader's current row, which moves on at the next Read, so
                // create must take every value it needs before returning. The reader is read to
                // its end here but not closed.
                list.Add(create(name => reader[name]));
            }
            return list;
        }

        /// <summary>
        /// DBNullをnullにする
        /// </summary>
        internal static object Value(object value)
        {
            return value is DBNull ? null : value;
        }

        /// <summary>
        /// 整数カラムの値(NULLなら既定値)
        /// </summary>
        internal static int ToInt(object value)
        {
            // DBNull and null both become 0, so a NULL ID can't be told apart from ID 0.
            // Convert.ToInt32 throws OverflowException for a long outside the int range, e.g.
            // 3000000000.
            return value is DBNull || value == null ? 0 : Convert.ToInt32(value);
        }
    }
}
