/*
 * Public properties are mapped to XML by reflection. Scalars become attributes and arrays become a
 * child element holding one Value element per item; null values and properties marked XmlIgnore
 * are skipped. SetElement reverses this mapping. Enums, DateTimeOffset and other types each get
 * their own parsing path, and array elements are rebuilt into correctly typed arrays. Every name
 * is placed in the ICMSchemaUtil.NS namespace.
 */
using System;
using System.Linq;

// 参照追加
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.Camera
{
    /// <summary>
    /// XElementとの相互変換を実現するクラス
    /// ただし、使いまわしは出来ず、変換するたびにインスタンスの生成が必要
    /// </summary>
    public abstract class ElementsConvertible
    {

        /// <summary>
        /// 公開プロパティをXElementに変換する
        /// </summary>
        public XElement GetElement(XName name = null)
        {
            // nullの場合、型名で置換する
            // null でも任意に指定する場合に利用する
            var result = new XElement(
                name ??
                ICMSchemaUtil.NS + GetType().Name );

            foreach (var pi in GetType().GetProperties())
            {
                // XmlIgnoreAttribute が指定されているプロパティは書き出さない
                if (pi.CustomAttributes.Any(x => x.AttributeType == typeof(System.Xml.Serialization.XmlIgnoreAttribute)))
                {
                    continue;
                }

                object value = pi.GetValue(this);
                // nullの場合、書き出し不要
                if (value == null )
                {
                    // A null property writes nothing, so reading it back leaves the property at
                    // its initial value instead of null.
                    continue;
                }
                // Arrayの場合とそうでない場合で分ける
                else if (pi.PropertyType.IsArray)
                {
                    // For example, an int[] of {1, 2} becomes a property-named element holding two
                    // Value children with texts 1 and 2; a null item writes an empty Value, which
                    // reads back as null.
                    var element = new XElement(ICMSchemaUtil.NS + pi.Name);
                    foreach (object v in (Array)value)
                    {
                        element.Add(new XElement(ICMSchemaUtil.NS + "Value", v));
                    }
                    result.Add(element);
                }
                else
                {
                    // XElement formats the value itself: enums are written by name, and
                    // DateTimeOffset in a form the explicit cast in SetElement accepts.
                    result.SetAttributeValue(ICMSchemaUtil.NS + pi.Name, value);
                }
            }
            return result;
        }


        /// <summary>
        /// 名前空間 nn の、型名の要素に変換する
        /// </summary>
        public XElement GetElement(XNamespace nn)
        {
            // The element name is the namespace nn plus the runtime type name, for example nn +
            // "FileInformation".
            return GetElement(nn + GetType().Name);
        }

        /// <summary>
        /// 要素から T を生成する(要素が無ければ既定値のまま)
        /// </summary>
        protected static T CreateFromElement<T>(XElement element) where T : ElementsConvertible, new()
        {
            // A null element leaves the new instance at its constructor defaults, because
            // SetElement returns immediately.
            var instance = new T();
            instance.SetElement(element);
            return instance;
        }

        /// <summary>
        /// エレメント情報からインスタンスの初期化値を再現する
        /// このメソッドを外部からコールすることはほぼ無く、 各派生クラスの同名メソッド内で利用される
        /// </summary>
        /// <param name="element"></param>
        public void SetElement(XElement element)
        {
            if (element == null) { return; }

            foreach (var pi in GetType().GetProperties())
            {
                if (pi.PropertyType.IsArray)
                {
                    var subelemetn = element.Element(ICMSchemaUtil.NS + pi.Name);
                    // An absent element, or one with no children, leaves the property unchanged,
                    // so an empty array that was written reads back as the property's previous
                    // value.
                    if (subelemetn != null && subelemetn.HasElements)
                    {
                        // 配列を一度格納して、、新しく配列を作る(まとめて処理できないので、冗長だが・・・)
                        var baseType = pi.PropertyType.GetElementType();
                        var srcValues = subelemetn.Elements().Select(x => ChangeType(x.IsEmpty ? null : x.Value, baseType)).ToArray();

                        // A typed array is created because an object[] could not be assigned to,
                        // for example, an int[] property.
                        var destArray = Array.CreateInstance(baseType, srcValues.Length);
                        Array.Copy(srcValues, destArray, srcValues.Length);

                        pi.SetValue(this, destArray);
                    }

                }
                else
                {
                    // A missing attribute leaves the property at its current value.
                    var sa = element.Attribute(ICMSchemaUtil.NS + pi.Name);
                    if (sa != null)
                    {
                        if(pi.PropertyType.IsEnum)
                        {
                            // 列挙型の場合には、変換ではパースできないのでEnumパースする
                            pi.SetValue(this, Enum.Parse(pi.PropertyType, sa.Value, true));
                        }
                        else if (pi.PropertyType == typeof(DateTimeOffset))
                        {
                            // DateTimeOffsetの場合には、変換ではパースできないので、明示的にパースする
                            pi.SetValue(this, (DateTimeOffset)sa);
                        }
                        else
                        {
                            // 汎用的なキャスト
                            pi.SetValue(this, ChangeType(sa.Value, pi.PropertyType));
                        }
                    }
                }
            }
        }


        /// <summary>
        /// A null value passes through as null. For Nullable&lt;int&gt; the value is converted to
        /// int, and the boxed int is accepted when setting an int? property.
        /// </summary>
        static object ChangeType(string value, Type type)
        {
            if (value == null) { return null; }

            // Nullableの場合には、基になる型に変換する
            var baseType = Nullable.GetUnderlyingType(type) ?? type;


            // Conversion uses the invariant culture, in which XElement writes numbers, so they
            // read back alike in any culture.
            return System.Convert.ChangeType(value, baseType, System.Globalization.CultureInfo.InvariantCulture);
        }

        // 今後の拡張に備えて、Constructorを空でも定義しておく
        protected ElementsConvertible()
        {

        }
    }
}
