/*
 * Wraps one named value of any type for XML storage. ValueData<T> writes the value as element text
 * or, when it implements IValueObject, as a nested Value element. It reads back by checking for
 * that nested element. The non-generic ValueData holds two lookup tables: one pairs each supported
 * value type with an element name, the other pairs each element name with a factory. This lets
 * GetElement() name the element after T and lets a reader pick the matching ValueData<T> from the
 * element name alone.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Primitive
{
    /// <summary>
    /// Round trip example: a ValueData&lt;int&gt; with value 5 and no name becomes a ValueInt
    /// element with text 5. Get_Instance_Function_Dic maps ValueInt back to
    /// ValueData&lt;int&gt;.GetInstance, which parses 5.
    /// </summary>
    public class ValueData<T> : IValueData, IValueObject, ICloneable
    {
        /// <summary> サブノード名称.</summary>
        public const string SubElement_Name = "Value";

        /// <summary>属性 : 名称</summary>
        private string name = null;

        /// <summary>値</summary>
        private T value = default(T);

        /// <summary>
        /// Gets or sets の名称
        /// </summary>
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// Gets or sets の値
        /// </summary>
        public T Value
        {
            get { return value; }
            set { this.value = value; }
        }

        /// <summary>
        /// The to string.
        /// </summary>
        public override string ToString()
        {
            // A null value throws NullReferenceException here, and through it in GetHashCode.
            return "Name:" + name + ", Value:" + value.ToString();
        }

        /// <summary>
        /// The get hash code.
        /// </summary>
        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        #region IValueData メンバ

        /// <summary>
        /// 値の型を取得する
        /// </summary>
        /// <remarks>StringはclassだがValueTypeはSystem.Stringを返す</remarks>
        public Type ValueType
        {
            get { return typeof(T); }
        }

        /// <summary>
        /// ValueObjを取得する
        /// </summary>
        /// <remarks>操作しない場合、T型からobject型に変換して返す</remarks>
        public object ValueObj
        {
            get { return this.value; }
        }

        #endregion IValueData メンバ

        /// <summary>
        /// xmlからインスタンスを生成する
        /// </summary>
        public static ValueData<T> GetInstance(XElement element)
        {
            ValueData<T> instance = new ValueData<T>();
            instance.SetValuesFromXElement(element, ICMSchemaUtil.NS);
            return instance;
        }

        /// <summary>
        /// 各プロパティを格納したXElementを取得する
        /// </summary>
        /// <param name="elementName">カスタムの要素名</param>
        /// <returns>各プロパティを格納したXElement</returns>
        public XElement GetElement(string elementName)
        {
            XNamespace ns = ICMSchemaUtil.NS;

            XElement element = new XElement(ns + elementName);
            if (this.name != null)
            {
                element.SetAttributeValue(ns + "Name", this.Name);
            }

            // The nested element is requested under the name Value, which is what
            // SetValuesFromXElement looks for; a null value leaves the element empty.
            if (this.value is IValueObject)
            {
                // 名前付き要素を追加
                element.Add((this.value as IValueObject).GetElement(SubElement_Name));
            }
            else if (this.value != null)
            {
                element.Value = this.value.ToString();
            }

            return element;
        }

        /// <summary>
        /// 各プロパティを格納したXElementを取得する
        /// </summary>
        /// <returns>各プロパティを格納したXElement</returns>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;

            string elementName = Name;
            // The starting Name is always replaced: types in Element_Name_Dic get their mapped
            // name and all others get the generic name Value.
            if (ValueData.Element_Name_Dic.ContainsKey(ValueType))
            {
                elementName = ValueData.Element_Name_Dic[ValueType];
            }
            else
            {
                elementName = SubElement_Name;
            }

            XElement element = new XElement(ns + elementName);
            if (this.name != null)
            {
                element.SetAttributeValue(ns + "Name", this.Name);
            }

            if (this.value is IValueObject)
            {
                // 名前付き要素を追加
                element.Add((this.value as IValueObject).GetElement(SubElement_Name));
            }
            else if (this.value is bool)
            {
                // bool.ToString gives True or False; lowering gives true and false, the form XML
                // booleans use.
                element.Value = this.value.ToString().ToLower();
            }
            else
            {
                // Unlike GetElement(string), this branch has no null check, so a null value throws
                // NullReferenceException.
                element.Value = this.value.ToString();
            }

            return element;
        }

        /// <summary>
        /// 格納したXElementからインスタンスを生成する
        /// </summary>
        /// <param name="element">XElement</param>
        /// <param name="ns">ネームスペース</param>
        protected void SetValuesFromXElement(XElement element, XNamespace ns)
        {
            XAttribute name = element.Attribute(ns + "Name");
            if (name != null)
            {
                this.Name = (string)name;
            }

            // A child named Value marks a value written as an IValueObject; without one, the
            // element text is parsed as T. ICMSchemaUtil does the conversion in both cases.
            XElement subElement = element.Element(ns + SubElement_Name);
            if (subElement != null)
            {
                this.Value = ICMSchemaUtil.FromXElementUseGetInstanceMethod<T>(subElement);
            }
            else
            {
                this.Value = ICMSchemaUtil.FromStringUseParseMethod<T>(element.Value);
            }
        }

        #region ICloneable メンバ

        public object Clone()
        {
            // MemberwiseClone copies only the reference of a class-typed value, so IValueObject
            // values are cloned again to keep the copy independent; other reference types stay
            // shared.
            ValueData<T> newValueData = this.MemberwiseClone() as ValueData<T>;

            if (this.Value is IValueObject)
            {
                newValueData.Value = (T)(this.Value as IValueObject).Clone();
            }

            return newValueData;
        }

        #endregion ICloneable メンバ
    }

    /// <summary>
    /// Static-only holder for the element name tables; the private constructor prevents instances.
    /// </summary>
    public class ValueData
    {
        #region 定数

        /// <summary> 基準ノードの名称.</summary>
        public const string Element_Name = "Value";

        /// <summary>
        /// One element name per supported value type, used as keys in both tables below.
        /// </summary>
        public const string BoolElement_Name = "ValueBool";
        public const string IntElement_Name = "ValueInt";
        public const string DoubleElement_Name = "ValueDouble";
        public const string DecimalElement_Name = "ValueDecimal";
        public const string StringElement_Name = "ValueString";
        public const string MinMaxIntElement_Name = "ValueMinMaxInt";
        public const string MinMaxDoubleElement_Name = "ValueMinMaxDouble";
        public const string MinMaxDecimalElement_Name = "ValueMinMaxDecimal";

        #endregion 定数

        #region 変数

        /// <summary>
        /// Used by ValueData&lt;T&gt;.GetElement() to name the element. A type missing here is
        /// written as Value, which has no entry in Get_Instance_Function_Dic.
        /// </summary>
        public static readonly Dictionary<Type, string> Element_Name_Dic = new Dictionary<Type, string>()
        {
            { typeof(bool), BoolElement_Name },
            { typeof(int), IntElement_Name },
            { typeof(double), DoubleElement_Name },
            { typeof(decimal), DecimalElement_Name },
            { typeof(string), StringElement_Name },
            { typeof(MinMax<int>), MinMaxIntElement_Name },
            { typeof(MinMax<double>), MinMaxDoubleElement_Name },
            { typeof(MinMax<decimal>), MinMaxDecimalElement_Name },
        };

        /// <summary>
        /// Reverse of Element_Name_Dic, looking up the reader by element name; supporting a new
        /// type means adding it to both tables.
        /// </summary>
        public static readonly Dictionary<string, Func<XElement, IValueData>> Get_Instance_Function_Dic = new Dictionary<string, Func<XElement, IValueData>>()
        {
            { BoolElement_Name, GetInstance<bool> },
            { IntElement_Name, GetInstance<int> },
            { DoubleElement_Name, GetInstance<double> },
            { DecimalElement_Name, GetInstance<decimal> },
            { StringElement_Name, GetInstance<string> },
            { MinMaxIntElement_Name, GetInstance<MinMax<int>> },
            { MinMaxDoubleElement_Name, GetInstance<MinMax<double>> },
            { MinMaxDecimalElement_Name, GetInstance<MinMax<decimal>> },
        };

        #endregion 変数

        #region コンストラクタ

        private ValueData()
        {
        }

        #endregion コンストラクタ

        #region 代理メソッド

        /// <summary>
        /// Adapts ValueData&lt;T&gt;.GetInstance to the IValueData return type, so one generic
        /// method fills every table entry.
        /// </summary>
        private static IValueData GetInstance<T>(XElement element)
        {
            return ValueData<T>.GetInstance(element);
        }

        #endregion 代理メソッド
    }
}
