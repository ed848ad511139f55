/*
 * Pairs a column name with a value and its type to describe one column's data, plus a flag saying
 * whether the value is an expression. Three constructors cover an explicit type, a type with no
 * value yet, and a type taken from the value; all start with the flag off. Clone builds a new
 * instance and deep-copies the value only when it implements ICloneable. ToString lists every
 * readable public property by reflection.
 */
using System;
using System.Reflection;
using System.Text;

namespace Welbetor.LS.ICM.Analysis.DBManager.Basic
{
    internal struct ColumnValue : IColumnValue
    {
        #region Private Field

        private string column;
        private object value;
        private Type type;
        /// <summary>
        /// Defaults to false in every constructor and is only changed through IsExpression or by
        /// Clone copying it.
        /// </summary>
        private bool isExpression;

        #endregion

        #region Constructor

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="column">カラム名</param>
        /// <param name="value">値</param>
        /// <param name="type">値の型式</param>
        public ColumnValue(string column, object value, Type type)
        {
            this.column = column;
            this.type = type;
            this.value = value;
            isExpression = false;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="column">カラム名</param>
        /// <param name="type">値の型式</param>
        public ColumnValue(string column, Type type)
        {
            this.column = column;
            this.type = type;
            value = null;
            isExpression = false;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="column">カラム名</param>
        /// <param name="value">値</param>
        public ColumnValue(string column, object value)
        {
            this.column = column;
            this.value = value;
            // The type is the runtime type of the value, so a boxed 5 gives typeof(int). The value
            // must not be null here, because GetType is called on it; for a null value use the
            // constructor that takes a Type.
            this.type = value.GetType();
            isExpression = false;
        }

        #endregion

        #region IColumnValue Property

        /// <summary>
        /// カラム名
        /// </summary>
        public string Column
        {
            get => column;
            set => this.column = value;
        }

        /// <summary>
        /// 値
        /// </summary>
        public object Value
        {
            get => value;
            set => this.value = value;
        }

        /// <summary>
        /// 値の型式
        /// </summary>
        public Type Type
        {
            get => type;
            set => type = value;
        }

        /// <summary>
        /// 式を設定するか
        /// </summary>
        public bool IsExpression
        {
            get => isExpression;
            set => isExpression = value;
        }
        
        #endregion IColumnValue Property

        #region IClonable Inherited

        /// <summary>
        /// クローン生成
        /// </summary>
        /// <returns>クローンオブジェクト</returns>
        public object Clone()
        {
            // Builds the copy through the (column, type) constructor, then sets the flag and value
            // with an object initializer. A value implementing ICloneable is replaced by its own
            // clone; any other value is assigned as-is, so a reference-type value is shared by
            // original and copy.
            return new ColumnValue(Column, Type)
            {
                IsExpression = isExpression,
                Value = Value is ICloneable ? (Value as ICloneable).Clone() : Value
            };
        }

        #endregion IClonable Inherited

        #region Object Inherited

        /// <summary>
        /// 文字列表示
        /// </summary>
        /// <returns>文字列</returns>
        public override string ToString()
        {
            // Reflects over the struct's own public instance properties, giving text like
            // "Column=..., Value=..., Type=..., IsExpression=..., " followed by the full type
            // name. Property order comes from reflection and is not guaranteed.
            var type = GetType();
            var sb = new StringBuilder();
            foreach (var item in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (item.CanRead)
                {
                    sb.Append(item.Name + "=" + item.GetValue(this) + ", ");
                }
            }
            sb.Append(type.FullName);
            return sb.ToString();
        }
        
        #endregion Object Inherited
    }
}
