/*
 * Maps schema objects to and from XML by reflection, with no code written for each type. ToElement
 * walks the properties from GetProperties and writes each one as an attribute, a child element or
 * a list of item elements. FromElement creates the instance, using the Type attribute when
 * present, and hands it to Fill. Fill reads back the same shapes using the same naming helpers, so
 * the rules for writing and reading must change together. All names go in the ICMSchemaUtil.NS
 * namespace except the Type attribute, which has no namespace.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 試料容器・アタッチメント定義の XML 入出力。公開の読み書き可能なプロパティ
    /// (<see cref="XmlIgnoreAttribute"/> を除く)を、単純型は属性、クラスは子要素、リストは項目要素(クラスは型名、単純型は Item。
    /// プロパティ名が項目の型名と同じリストと XmlElement の付いたリストは包む要素なしで並べる)として書く。
    /// 宣言型と実際の型が異なるときは Type 属性に型名を書き、読込時にその型で生成する。
    /// </summary>
    internal static class SchemaObjectIO
    {
        private const string TypeAttribute = "Type";
        private const string ItemElement = "Item";

        /// <summary>
        /// オブジェクトを要素にする。
        /// </summary>
        public static XElement ToElement(object source, string name, Type declaredType)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            var element = new XElement(ns + name);
            Type type = source.GetType();
            if (type != declaredType)
            {
                // This is written only when the runtime type differs from the declared type, for
                // example a Microplate held as a SampleContainer. The full type name plus the
                // assembly's simple name lets Type.GetType find the type when reading.
                element.SetAttributeValue(TypeAttribute, type.FullName + ", " + type.Assembly.GetName().Name);
            }

            foreach (PropertyInfo property in GetProperties(type))
            {
                object value = property.GetValue(source, null);
                // A null value leaves nothing in the XML, so when reading, the property keeps
                // whatever value the constructor set.
                if (value == null)
                {
                    continue;
                }

                Type propertyType = property.PropertyType;
                if (IsSimple(propertyType))
                {
                    element.SetAttributeValue(ns + property.Name, ToText(value));
                }
                else if (GetItemType(propertyType) is Type itemType)
                {
                    string itemName = ItemName(itemType);
                    // An unwrapped list adds its items directly to the parent element; any other
                    // list puts them under a wrapper element named after the property.
                    var list = IsUnwrapped(property, itemName) ? element : new XElement(ns + property.Name);
                    foreach (object item in (IEnumerable)value)
                    {
                        // Simple items become Item elements holding text. Class items recurse with
                        // the item type as the declared type, so items of a subclass carry a Type
                        // attribute.
                        list.Add(IsSimple(itemType) ? new XElement(ns + itemName, ToText(item)) : ToElement(item, itemName, itemType));
                    }

                    if (list != element)
                    {
                        element.Add(list);
                    }
                }
                else
                {
                    element.Add(ToElement(value, property.Name, propertyType));
                }
            }

            return element;
        }

        /// <summary>
        /// 要素からオブジェクトを生成する。要素にない項目は生成時の値のまま残る。
        /// </summary>
        public static object FromElement(XElement element, Type declaredType)
        {
            string typeName = (string)element.Attribute(TypeAttribute);
            // Passing true makes Type.GetType throw on an unknown type name instead of returning
            // null.
            Type type = typeName == null ? declaredType : Type.GetType(typeName, true);
            // Activator accepts a non-public parameterless constructor, and any property missing
            // from the element keeps the value that constructor set.
            return Fill(element, Activator.CreateInstance(type, true));
        }

        /// <summary>
        /// 要素の項目を既存のオブジェクトに読み込む。
        /// </summary>
        public static object Fill(XElement element, object target)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            foreach (PropertyInfo property in GetProperties(target.GetType()))
            {
                Type propertyType = property.PropertyType;
                if (IsSimple(propertyType))
                {
                    // A missing attribute leaves the property as it is. Present values are parsed
                    // by FromText for the property's type, including nullable types.
                    XAttribute attribute = element.Attribute(ns + property.Name);
                    if (attribute != null)
                    {
                        property.SetValue(target, FromText(attribute.Value, propertyType), null);
                    }

                    continue;
                }

                Type itemType = GetItemType(propertyType);
                bool unwrapped = itemType != null && IsUnwrapped(property, ItemName(itemType));
                // For an unwrapped list, the items are read directly from under this element.
                XElement child = unwrapped ? element : element.Element(ns + property.Name);
                // An unwrapped list without items is as absent as a missing element: it keeps its value (a null array stays null).
                if (child == null || (unwrapped && child.Element(ns + ItemName(itemType)) == null))
                {
                    continue;
                }

                if (itemType != null)
                {
                    // A list type of its own (one deriving from List<T>) is made as itself.
                    IList items = (IList)Activator.CreateInstance(propertyType.IsArray ? typeof(List<>).MakeGenericType(itemType) : propertyType);
                    // Only child elements named after the item type are read, so other children
                    // that share the parent in the unwrapped case are skipped.
                    foreach (XElement itemElement in child.Elements(ns + ItemName(itemType)))
                    {
                        items.Add(IsSimple(itemType) ? FromText(itemElement.Value, itemType) : FromElement(itemElement, itemType));
                    }

                    // Arrays are collected in a List first because their length is unknown until
                    // the items are counted, then copied into an array of exactly that size.
                    if (propertyType.IsArray)
                    {
                        Array array = Array.CreateInstance(itemType, items.Count);
                        items.CopyTo(array, 0);
                        property.SetValue(target, array, null);
                    }
                    else
                    {
                        property.SetValue(target, items, null);
                    }
                }
                else
                {
                    property.SetValue(target, FromElement(child, propertyType), null);
                }
            }

            return target;
        }

        private static IEnumerable<PropertyInfo> GetProperties(Type type)
        {
            // Only public instance properties with a public setter and no index parameters are
            // mapped. Grouping by name keeps one property per name, so a property redeclared with
            // new in a subclass is not mapped twice.
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0)
                .Where(p => !p.IsDefined(typeof(XmlIgnoreAttribute), true))
                .GroupBy(p => p.Name)
                .Select(g => g.First());
        }

        /// <summary>
        /// リストの項目要素の名前: クラスは型名、単純型は Item。
        /// </summary>
        private static string ItemName(Type itemType)
        {
            // For example, List<string> items become Item elements, and items of a class named
            // Resource become Resource elements.
            return IsSimple(itemType) ? ItemElement : itemType.Name;
        }

        /// <summary>
        /// 包む要素なしで項目を並べるリスト: プロパティ名が項目の名前と同じもの、または XmlElement の付いたもの(XmlSerializer と同じ)。
        /// </summary>
        private static bool IsUnwrapped(PropertyInfo property, string itemName)
        {
            // For example, a List<Resource> property named Resource is written without a wrapper
            // element.
            return property.Name == itemName || property.IsDefined(typeof(XmlElementAttribute), true);
        }

        private static Type GetItemType(Type type)
        {
            if (type.IsArray)
            {
                return type.GetElementType();
            }

            // This walks up the base types so that a class deriving from List<T> is still treated
            // as a list of T. Other collections return null here and go to the class branch.
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                {
                    return t.GetGenericArguments()[0];
                }
            }

            return null;
        }

        private static bool IsSimple(Type type)
        {
            // A Nullable<T> is judged by T, so decimal? is written as an attribute just as decimal
            // is.
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
                || type == typeof(DateTime) || type == typeof(DateTimeOffset);
        }

        private static string ToText(object value)
        {
            switch (value)
            {
                case bool b: return XmlConvert.ToString(b);
                case DateTime d: return XmlConvert.ToString(d, XmlDateTimeSerializationMode.RoundtripKind);
                case DateTimeOffset o: return XmlConvert.ToString(o);
                // An enum member with an XmlEnum attribute is written under that name. A
                // combination of flags has no matching field and falls back to ToString.
                case Enum e: return value.GetType().GetField(e.ToString())?.GetCustomAttribute<XmlEnumAttribute>()?.Name ?? e.ToString();
                // Numbers are formatted with the invariant culture, so a decimal such as 0.17
                // always uses a dot, whatever the machine's culture.
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        private static object FromText(string text, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string)) return text;
            // XmlEnum names are matched first, then Enum.Parse is used, which throws on text it
            // does not recognise.
            if (type.IsEnum) return type.GetFields().FirstOrDefault(f => f.GetCustomAttribute<XmlEnumAttribute>()?.Name == text)?.GetValue(null) ?? Enum.Parse(type, text);
            if (type == typeof(bool)) return XmlConvert.ToBoolean(text);
            if (type == typeof(DateTime)) return XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.RoundtripKind);
            if (type == typeof(DateTimeOffset)) return XmlConvert.ToDateTimeOffset(text);
            // Other primitive types and decimal are parsed with the invariant culture, matching
            // the format ToText writes.
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
