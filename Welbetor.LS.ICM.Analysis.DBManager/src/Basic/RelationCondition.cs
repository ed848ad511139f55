/*
 * Describes a relation to another table. It holds the table's name, the column the relation is
 * made on, a list of column conditions and a connection kind from SQLite.ColumnConnectionEnum.
 * Clone gives the copy a fresh list filled with each condition's own Clone result. Adding or
 * removing conditions on the copy therefore leaves the original's list unchanged.
 */
using System;
using System.Collections.Generic;

namespace Welbetor.LS.ICM.Analysis.DBManager.Basic
{
    /// <summary>
    /// 連結条件
    /// </summary>
    internal struct RelationCondition : ICloneable
    {
        private string tableName;
        private string relationColumn;
        /// <summary>
        /// A default-constructed struct leaves this null. Clone enumerates it, so it must be
        /// assigned before cloning.
        /// </summary>
        private List<IColumnValue> conditions;
        private SQLite.ColumnConnectionEnum connection;

        /// <summary>
        /// 対象テーブル名
        /// </summary>
        internal string TableName
        {
            get => tableName;
            set => tableName = value;
        }

        /// <summary>
        /// 関連付けを行うカラム名
        /// </summary>
        internal string RelationColumn
        {
            get => relationColumn;
            set => relationColumn = value;
        }

        /// <summary>
        /// 条件
        /// </summary>
        internal List<IColumnValue> Conditions
        {
            get => conditions;
            set => conditions = value;
        }

        /// <summary>
        /// 結合条件
        /// </summary>
        internal SQLite.ColumnConnectionEnum Connection
        {
            get => connection;
            set => connection = value;
        }

        /// <summary>
        /// クローン生成
        /// </summary>
        /// <returns>クローンオブジェクト</returns>
        public object Clone()
        {
            // TableName, RelationColumn and Connection are copied directly, and Conditions starts
            // as a new empty list that the loop fills.
            var relationCondition = new RelationCondition()
            {
                TableName = TableName,
                RelationColumn = RelationColumn,
                Conditions = new List<IColumnValue>(),
                Connection = connection
            };
            foreach (var item in Conditions)
            {
                // Each condition is cloned through IColumnValue and cast back, so ColumnValue and
                // SelectColumnValue entries keep their concrete types and fields.
                relationCondition.Conditions.Add((IColumnValue)item.Clone());
            }
            return relationCondition;
        }

        /// <summary>
        /// 文字列表示
        /// </summary>
        /// <returns>文字列</returns>
        public override string ToString()
        {
            var type = GetType();
            var sb = new System.Text.StringBuilder();
            // Only public properties are listed. All four properties of this struct are internal,
            // so the result contains just the full type name.
            foreach (var item in type.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                if (item.CanRead)
                {
                    sb.Append(item.Name + "=" + item.GetValue(this) + ", ");
                }
            }
            sb.Append(type.FullName);
            return sb.ToString();
        }
    }
}
