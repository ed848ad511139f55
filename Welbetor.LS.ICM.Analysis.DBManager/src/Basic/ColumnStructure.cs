/*
 * Holds the description of one database column as a plain mutable record. It stores a numeric ID,
 * name, .NET type and display caption, flags for primary key, nullability, identity and auto
 * increment, and an optional default value. Every property reads and writes its own backing field
 * directly, with one exception: assigning DefaultValue also updates the read-only IsDefaultValue
 * flag.
 */
using System;

namespace Welbetor.LS.ICM.Analysis.DBManager.Basic
{
    /// <summary>
    /// データベース構造情報
    /// </summary>
    internal class ColumnStructure
    {
        private int id;
        private string columnName;
        private Type columnType;
        /// <summary>
        /// All flags start false and the default value starts null. A new structure therefore
        /// describes a non-key, non-nullable column with no default until its properties are set.
        /// </summary>
        private bool isPrimaryKey = false;
        private string captionName;
        private bool isNullValue = false;
        private bool isIdentity = false;
        private bool isAutoIncrement = false;
        private bool isDefaultValue = false;
        private string defaultValue = null;
        
        /// <summary>
        /// カラムID
        /// </summary>
        public int ID
        {
            get => id;
            set => id = value;
        }

        /// <summary>
        /// 名称
        /// </summary>
        public string ColumnName
        {
            get => columnName;
            set => columnName = value;
        }

        /// <summary>
        /// 種類
        /// </summary>
        public Type ColumnType
        {
            get => columnType;
            set => columnType = value;
        }

        /// <summary>
        /// 主キーか
        /// </summary>
        public bool IsPrimaryKey
        {
            get => isPrimaryKey;
            set => isPrimaryKey = value;
        }

        /// <summary>
        /// 表示上の名称
        /// </summary>
        public string CaptionName
        {
            get => captionName;
            set => captionName = value;
        }
        
        /// <summary>
        /// NULL値を取りうるか
        /// </summary>
        public bool IsNullValue
        {
            get => isNullValue;
            set => isNullValue = value;
        }

        /// <summary>
        /// IDENTITY-Columnとして設定されているか
        /// </summary>
        public bool IsIdentity
        {
            get => isIdentity;
            set => isIdentity=value;
        }

        /// <summary>
        /// AUTO INCREMENTとして設定されているか
        /// </summary>
        public bool IsAutoIncrement
        {
            get => isAutoIncrement;
            set => isAutoIncrement = value;
        }

        /// <summary>
        /// デフォルト値が設定されているか
        /// </summary>
        public bool IsDefaultValue => isDefaultValue;

        /// <summary>
        /// デフォルト値
        /// </summary>
        public string DefaultValue {
            get => defaultValue;
            set
            {
                // IsDefaultValue has no setter of its own and only changes here. Assigning null
                // clears it, and any non-null string, even an empty one, marks the column as
                // having a default.
                isDefaultValue=value!=null;
                defaultValue = value;
            }
        }
    }
}
