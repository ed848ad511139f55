/*
 * Gathers the small helper types used to describe tables and queries. SecureStringValue keeps a
 * string inside a SecureString and can turn it back into a plain string. IndexStructure is an
 * index definition that names itself from its columns when no name is given. ColumnDefine is a
 * public column definition that turns a value into a ColumnValue tagged with its
 * database-structure type. SelectColumnValue is a column value that also carries a comparison
 * condition. The types share no state, and ToColumnValue is the only place one of them builds
 * another.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;

namespace Welbetor.LS.ICM.Analysis.DBManager.Basic
{
    #region Secure String

    /// <summary>
    /// セキュアストリングを管理するクラス
    /// </summary>
    internal class SecureStringValue : IDisposable
    {
        /// <summary>
        /// Created empty up front, so SetSecureString and RestoreSecureString work without any
        /// prior setup. Dispose releases whichever instance is held at that moment, including one
        /// assigned through SecureValue.
        /// </summary>
        private SecureString secureValue = new SecureString();
        #region Public Property
        /// <summary>
        /// セキュアストリング
        /// </summary>
        public SecureString SecureValue
        {
            get => secureValue;
            set => secureValue = value;
        }

        #endregion Public Property

        #region Public Method

        /// <summary>
        /// セキュアストリングを設定
        /// </summary>
        /// <param name="value"></param>
        public void SetSecureString(string value)
        {
            // Clears first, so repeated calls replace the secret rather than append to it. The
            // string is then copied in one character at a time through AppendChar. A null value
            // throws when enumerated, after the old content has already been cleared.
            secureValue.Clear();
            foreach (var item in value)
            {
                secureValue.AppendChar(item);
            }
        }
        
        /// <summary>
        /// セキュアストリングを復元
        /// </summary>
        /// <returns></returns>
        public string RestoreSecureString()
        {
            // Copies the secret into unmanaged memory as UTF-16, reads exactly Length characters
            // into a managed array and builds the result from it. An empty secure string yields an
            // empty string.
            var secureStrP = IntPtr.Zero;
            var str = "";
            try
            {
                var csharpString = new char[secureValue.Length];
                secureStrP = Marshal.SecureStringToCoTaskMemUnicode(secureValue);
                Marshal.Copy(secureStrP, csharpString, 0, csharpString.Length);
                str = new string(csharpString);
            }
            finally
            {
                // The unmanaged copy is zeroed and freed even if copying throws. If the conversion
                // itself failed, the pointer is still Zero and nothing is freed.
                if (secureStrP != IntPtr.Zero)
                {
                    Marshal.ZeroFreeCoTaskMemUnicode(secureStrP);
                }
            }
            return str;
        }

        /// <summary>
        /// デストラクタ
        /// </summary>
        ~SecureStringValue()
        {
            Dispose();
        }

        /// <summary>
        /// 破棄
        /// </summary>
        public void Dispose()
        {
            secureValue.Dispose();
            // Suppressing finalization after an explicit Dispose stops the finalizer from running
            // Dispose a second time.
            GC.SuppressFinalize(this);
        }
        #endregion Public Method
    }
    #endregion Secure String

    /// <summary>
    /// Indexの定義
    /// </summary>
    internal class IndexStructure
    {
        private string name;
        /// <summary>
        /// Starts as an empty list so the constructors can add columns to it before the name is
        /// derived.
        /// </summary>
        private List<string> targetColumnName = new List<string>();
        /// <summary>
        /// Indexの名称
        /// </summary>
        public string Name {
            get => name;
            set => name = value;
        }
        /// <summary>
        /// 対象カラム名
        /// </summary>
        public List<string> TargetColumnName {
            get => targetColumnName;
            set => targetColumnName = value;
        }
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public IndexStructure() { }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="name">Indexの名称</param>
        /// <param name="column">単一カラム名</param>
        public IndexStructure(string name, string column)
        {
            // The column must be added before the name is chosen, because GetDefaultName reads
            // this list. With a null or empty name and column "Age", the name becomes "Index_Age".
            targetColumnName.Add(column);
            this.Name = (name == null || name == "")?GetDefaultName():name;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="name">Indexの名称</param>
        /// <param name="column">制約に起用するカラム名リスト</param>
        public IndexStructure(string name, string[] column)
        {
            // AddRange throws on a null array. With no name, columns { "A", "B" } produce
            // "Index_AB", because the column names are joined with no separator.
            targetColumnName.AddRange(column);
            this.Name = (name == null || name == "") ? GetDefaultName() : name;
        }
        /// <summary>
        /// デフォルトの名称を取得
        /// </summary>
        /// <returns>デフォルト名称</returns>
        private string GetDefaultName()
        {
            // Reads the list as it stands, which is why both constructors call it only after
            // filling the list. An empty list yields just "Index_".
            string name = "Index_";
            foreach (var item in targetColumnName)
            {
                name += item;
            }

            return name;
        }
    }

    #region Column Value

    /// <summary>
    /// カラム情報
    /// </summary>
    public struct ColumnDefine
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="name">カラム名</param>
        /// <param name="type">型式</param>
        public ColumnDefine(string name, Type type)
        {
            // With only a type given, that type serves both as the data type and as the
            // database-structure type, and the caption falls back to the name.
            this.name = name;
            caption = name;
            dataType = type;
            dbStructureType = type;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="name">カラム名</param>
        /// <param name="caption">表示上のカラム名</param>
        /// <param name="type">型式</param>
        public ColumnDefine(string name, string caption, Type type)
        {
            this.name = name;
            this.caption = caption;
            dataType = type;
            dbStructureType = type;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="name">カラム名</param>
        /// <param name="dataType">カラムの型式</param>
        /// <param name="dbStructureType">データベース構造上の型式</param>
        public ColumnDefine(string name, Type dataType, Type dbStructureType)
        {
            // This overload lets the data type and the database-structure type differ; the caption
            // again copies the name.
            this.name = name;
            this.caption = name;
            this.dataType = dataType;
            this.dbStructureType = dbStructureType;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="name">カラム名</param>
        /// <param name="caption">表示上のカラム名</param>
        /// <param name="dataType">カラムの型式</param>
        /// <param name="dbStructureType">データベース構造上の型式</param>
        public ColumnDefine(string name, string caption, Type dataType, Type dbStructureType)
        {
            this.name = name;
            this.caption = caption;
            this.dataType = dataType;
            this.dbStructureType = dbStructureType;
        }

        private string name;
        private string caption;
        /// <summary>
        /// DBStructureType is the type handed on by ToColumnValue, while DataType is only stored
        /// and exposed through its property.
        /// </summary>
        private Type dbStructureType;
        private Type dataType;
        /// <summary>
        /// カラム名
        /// </summary>
        public string Name
        {
            get => name;
            set => name = value;
        }

        /// <summary>
        /// 表示上のカラム名
        /// </summary>
        public string Caption
        {
            get => caption;
            set => caption = value;
        }

        /// <summary>
        /// データベース構造上の型式
        /// </summary>
        public Type DBStructureType
        {
            get => dbStructureType;
            set => dbStructureType = value;
        }

        /// <summary>
        /// カラムの型式
        /// </summary>
        public Type DataType
        {
            get => dataType;
            set => dataType = value;
        }

        /// <summary>
        /// コンスト列型のカラム値に変更
        /// </summary>
        /// <param name="value">値</param>
        /// <returns>変換結果</returns>
        internal ColumnValue ToColumnValue(object value)
        {
            // Tags the value with the database-structure type, not DataType, and does no
            // conversion. For a column built as ("Count", typeof(int), typeof(long)),
            // ToColumnValue(5) gives a ColumnValue whose Type is typeof(long) while its value
            // stays a boxed int.
            return new ColumnValue(name, value, dbStructureType);
        }

        /// <summary>
        /// 文字列表示
        /// </summary>
        /// <returns>文字列</returns>
        public override string ToString()
        {
            // Uses the same reflective listing as ColumnValue.ToString, giving Name, Caption,
            // DBStructureType and DataType followed by the full type name. Methods such as
            // ToColumnValue are not included.
            var type = GetType();
            var sb = new System.Text.StringBuilder();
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

    #endregion Column Value

    #region Select Column Value

    /// <summary>
    /// 条件付きカラム値
    /// </summary>
    internal class SelectColumnValue:IColumnValue
    {
        #region Enum
        
        /// <summary>
        /// 条件
        /// </summary>
        [Serializable]
        public enum ConditionEnum
        {
            /// <summary>
            /// 等しい
            /// </summary>
            Equal = 0,
            /// <summary>
            /// より大きい
            /// </summary>
            Over,
            /// <summary>
            /// 以上
            /// </summary>
            OverOrEqual,
            /// <summary>
            /// より小さい
            /// </summary>
            Less,
            /// <summary>
            /// 以下
            /// </summary>
            LessOrEqual,
            /// <summary>
            /// 参照値が類似する
            /// </summary>
            Like,
            /// <summary>
            /// 参照値の先頭と一致
            /// </summary>
            StartWith,
            /// <summary>
            /// 参照値の末尾が一致
            /// </summary>
            EndWith,
            /// <summary>
            /// 等しくない
            /// </summary>
            NotEqual = 9,
            /// <summary>
            /// INリストに含まれるか
            /// </summary>
            IN,
        };
        #endregion
        #region Private Field

        private string column;
        private object value;
        private Type type;
        private bool isExpression;
        /// <summary>
        /// Every constructor sets a condition, and uses Equal when none is passed. No constructor
        /// sets isExpression, so it starts false until IsExpression is assigned.
        /// </summary>
        private ConditionEnum condition;

        #endregion

        #region Constructor

        /// <summary>
        /// Full form that takes the column, the value, the value's type and the comparison to
        /// apply.
        /// </summary>
        public SelectColumnValue(string column, object value, Type type, ConditionEnum condition)
        {
            this.column = column;
            this.type = type;
            this.value = value;
            Condition = condition;
        }
        
        /// <summary>
        /// Same as the full form, with Equal as the implied comparison.
        /// </summary>
        public SelectColumnValue(string column, object value, Type type)
        {
            this.column = column;
            this.type = type;
            this.value = value;
            Condition = ConditionEnum.Equal;
        }
        
        /// <summary>
        /// The value starts null and can be supplied later through Value, for example when building
        /// the condition before the compared value is known.
        /// </summary>
        public SelectColumnValue(string column, Type type, ConditionEnum condition)
        {
            this.column = column;
            this.type = type;
            value = null;
            Condition = condition;
        }
        
        /// <summary>
        /// Same as the three-argument form with no value, using Equal as the comparison.
        /// </summary>
        internal SelectColumnValue(string column, Type type)
        {
            this.column = column;
            this.type = type;
            value = null;
            Condition = ConditionEnum.Equal;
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
        
        /// <summary>
        /// 条件
        /// </summary>
        public ConditionEnum Condition
        {
            get => condition;
            set => condition = value;
        }

        #endregion IColumnValue Property

        #region IClonable Inherited

        /// <summary>
        /// クローン生成
        /// </summary>
        /// <returns>クローンオブジェクト</returns>
        public object Clone()
        {
            // The condition goes through the constructor, and the flag and value are set
            // afterwards. As with ColumnValue, only ICloneable values are cloned; any other value
            // is shared with the original.
            return new SelectColumnValue(Column, Type, Condition)
            {
                IsExpression = IsExpression,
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
            // Lists Column, Value, Type, IsExpression and Condition. The condition appears by its
            // enum member name, for example "Condition=LessOrEqual".
            var type = GetType();
            var sb = new System.Text.StringBuilder();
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
        
        #endregion Object Inherited
    }

    #endregion Select Column Value
}
