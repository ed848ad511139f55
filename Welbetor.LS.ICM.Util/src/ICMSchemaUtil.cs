/*
 * Writes XElement trees to XML files under the icm namespace, and builds objects from XML or text
 * through reflection. Both Save overloads end in SaveDocument, which RSSSchemaUtil also calls with
 * its own prefix and URI. SaveDocument declares the prefix on the root, wraps the root in a new
 * XDocument, and validates it when a schema name is given and a schema set is found. It then
 * creates the target folder and serializes. The two FromX methods look up a public static method
 * on T and call it through InvokeStatic, which unwraps reflection's wrapper so callers see the
 * method's own exception.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Xml.Linq;

namespace Welbetor.LS.ICM.Util
{
    /// <summary>
    /// ICM スキーマ(設定・プロトコル XML)の読み書きを行うクラス。
    /// 読み込み、既定ファイルの生成などは <see cref="XMLUtil"/> のものを使う。
    /// </summary>
    public class ICMSchemaUtil : XMLUtil
    {
        /// <summary>ICM スキーマの名前空間接頭辞</summary>
        public const string NS_Prefix = "icm";

        /// <summary>ICM スキーマの名前空間 URI</summary>
        public const string NS_URI = "http://www.welbetor.co.jp/LSC/ICMSchema/1.0";

        /// <summary>ICM スキーマの名前空間</summary>
        public static readonly XNamespace NS = NS_URI;

        /// <summary>
        /// 要素をファイルに保存する。
        /// </summary>
        /// <param name="path">保存先のパス</param>
        /// <param name="element">ルート要素</param>
        public static void Save(string path, XElement element)
        {
            // A null schema name skips validation entirely.
            Save(path, element, null);
        }

        /// <summary>
        /// 要素をファイルに保存する。
        /// </summary>
        /// <param name="path">保存先のパス</param>
        /// <param name="element">ルート要素</param>
        /// <param name="schemaName">
        /// スキーマ名。アプリケーションのフォルダに "スキーマ名.xsd" があれば、保存前にそれで検証する。
        /// </param>
        public static void Save(string path, XElement element, string schemaName)
        {
            // The same steps serve RSSSchemaUtil, which differs only in the prefix and URI it
            // passes.
            SaveDocument(path, element, schemaName, NS_Prefix, NS_URI);
        }

        /// <summary>
        /// 名前空間接頭辞を付けて保存する(検証はスキーマファイルがあるときだけ)。
        /// </summary>
        internal static void SaveDocument(string path, XElement element, string schemaName, string prefix, string uri)
        {
            // The declaration is added only when missing, so an existing xmlns attribute for this
            // prefix is left as it is, even if its URI differs.
            if (element.Attribute(XNamespace.Xmlns + prefix) == null)
            {
                element.SetAttributeValue(XNamespace.Xmlns + prefix, uri);
            }

            // If the element already belongs to another tree, LINQ to XML adds a copy here, so the
            // caller's tree is not moved.
            var doc = new XDocument(element);
            if (schemaName != null)
            {
                // For schema name "Setting" the file looked up is <startup folder>\Setting.xsd; a
                // null set (no schema file) means the document is written unvalidated.
                var schemaSet = GetXmlSchemaSet(Path.Combine(FolderUtil.GetAppStartupFolder(), schemaName + ".xsd"), uri);
                if (schemaSet != null)
                {
                    // Validation runs before the folder is created and the file is written, so
                    // whatever Validate does with an invalid document happens before anything
                    // touches disk.
                    Validate(doc, schemaSet);
                }
            }

            // 初めて書く設定ファイル(カメラ設定の Camera\機種名\ など)のフォルダは作る
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            SerializeXML(path, doc);
        }

        /// <summary>
        /// 型 T の静的メソッド GetInstance(XElement) でインスタンスを生成する。
        /// </summary>
        public static T FromXElementUseGetInstanceMethod<T>(XElement element)
        {
            // Only a public static GetInstance taking an XElement is found; an instance or
            // non-public method gives the MissingMethodException below.
            MethodInfo method = typeof(T).GetMethod("GetInstance", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(XElement) }, null);
            if (method == null)
            {
                throw new MissingMethodException(typeof(T).FullName, "GetInstance");
            }

            // A returned object that is not a T fails this cast with InvalidCastException.
            return (T)InvokeStatic(method, element);
        }

        /// <summary>
        /// 文字列を型 T に変換する。文字列はそのまま、列挙型は名前で、その他は T.Parse(string) で変換する。
        /// </summary>
        public static T FromStringUseParseMethod<T>(string value)
        {
            Type type = typeof(T);
            // A string type returns the input unchanged, null included.
            if (type == typeof(string))
            {
                return (T)(object)value;
            }

            if (type.IsEnum)
            {
                // Enum.Parse accepts a member name, case-sensitively, or a numeric string.
                return (T)Enum.Parse(type, value);
            }

            // For example, with T = int this finds int.Parse(string), so "12" becomes 12.
            MethodInfo method = type.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
            if (method == null)
            {
                throw new MissingMethodException(type.FullName, "Parse");
            }

            return (T)InvokeStatic(method, value);
        }

        /// <summary>
        /// 静的メソッドを呼ぶ。メソッドが投げた例外はそのまま投げ直す。
        /// </summary>
        private static object InvokeStatic(MethodInfo method, object argument)
        {
            try
            {
                // Reflection wraps anything the target method throws in a
                // TargetInvocationException.
                return method.Invoke(null, new[] { argument });
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                // This rethrows the inner exception with its original stack trace kept.
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                // This is never reached; it only satisfies the compiler's rule that every path
                // returns or throws.
                throw;
            }
        }
    }
}
