/*
 * Wraps XML reading and writing, schema validation and XmlSerializer round trips. Every writer
 * uses the same settings: UTF-8, an XML declaration and indentation, whether the target is a file
 * or a string. Load<T> and the object overload of SerializeXML work as a pair for XmlSerializer
 * types. ReadAndCreateDefaultFile uses reflection to call a type's own Load, GenDefault and Save
 * methods, and falls back to a default object when reading fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Welbetor.LS.ICM.Util
{
    public class XMLUtil
    {
        /// <summary>
        /// ラムダ式で指定したプロパティの名前を取得(XML の属性名に使う)
        /// </summary>
        /// <typeparam name="T">プロパティの型</typeparam>
        /// <param name="property">() =&gt; obj.Property の形の式</param>
        /// <returns>プロパティ名</returns>
        public static string GetName<T>(Expression<Func<T>> property)
        {
            // This works only when the lambda body is a member access, so () => obj.Count gives
            // "Count"; any other body, such as a method call or a boxing conversion, fails the
            // cast with InvalidCastException.
            return ((MemberExpression)property.Body).Member.Name;
        }

        /// <summary>
        /// スキーマ情報設定 XmlSchemaSetを取得
        /// </summary>
        /// <param name="path">XMLファイルPath</param>
        /// <param name="ns_uri">Namespace</param>
        /// <returns>XmlSchmeaSet。ファイルが存在しない場合はnull</returns>
        public static XmlSchemaSet GetXmlSchemaSet(string path, string ns_uri)
        {
            // A missing schema file yields null instead of an exception, so callers can treat the
            // schema as optional.
            if (!File.Exists(path))
            {
                return null;
            }

            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                var xss = new XmlSchemaSet();

                // Add reads the whole schema at once, so the stream may close when the using block
                // ends; a malformed schema throws here, and a null ns_uri takes the schema's own
                // targetNamespace.
                xss.Add(ns_uri, new XmlTextReader(fs));
                return xss;
            }
        }

        /// <summary>
        /// Validate
        /// </summary>
        /// <param name="doc">ドキュメント</param>
        /// <param name="xmlSchemaSet">Xmlのスキーマ</param>
        public static void Validate(XDocument doc, XmlSchemaSet xmlSchemaSet)
        {
            List<String> messages = new List<string>();
            // Only errors are collected and warnings are ignored; because a handler is supplied,
            // validation runs to the end instead of throwing at the first problem.
            doc.Validate(xmlSchemaSet, (sender, e) =>
            {
                if (e.Severity == XmlSeverityType.Error)
                {
                    messages.Add(e.Message);
                }
            });

            if (messages.Count > 0)
            {
                // Only the first message is reported, as a plain Exception, even when several
                // errors were collected.
                System.Exception exception = new Exception(messages[0]);
                throw exception;
            }
        }


        /// <summary>
        /// XmlSerializeを行う
        /// </summary>
        /// <param name="path"> 保存先のPath </param>
        /// <param name="target"> 対象オブジェクト </param>
        public static void SerializeXML(string path, XDocument target)
        {
            // Encoding.UTF8 writes a byte order mark, and with OmitXmlDeclaration false the file
            // starts with a declaration naming utf-8.
            XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
            xmlWriterSettings.Encoding = System.Text.Encoding.UTF8;
            xmlWriterSettings.OmitXmlDeclaration = false;
            xmlWriterSettings.Indent = true;

            // FileMode.Create overwrites an existing file or creates a new one; the writer is
            // disposed before the stream, so all content is flushed.
            using (FileStream fs = new FileStream(path, FileMode.Create))
            using (XmlWriter xmlWriter = XmlWriter.Create(fs, xmlWriterSettings))
            {
                target.Save(xmlWriter);
            }
        }


        /// <summary>
        /// XmlSerializeを行う
        /// </summary>
        /// <param name="path"> 保存先のPath </param>
        /// <param name="target"> 対象オブジェクト </param>
        public static void SerializeXML(string path, XElement target)
        {
            // The settings and overwrite behavior match the XDocument overload, with the element
            // written as the document root.
            XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
            xmlWriterSettings.Encoding = System.Text.Encoding.UTF8;
            xmlWriterSettings.OmitXmlDeclaration = false;
            xmlWriterSettings.Indent = true;

            using (FileStream fs = new FileStream(path, FileMode.Create))
            using (XmlWriter xmlWriter = XmlWriter.Create(fs, xmlWriterSettings))
            {
                target.Save(xmlWriter);
            }
        }


        /// <summary>
        /// XmlSerializeを行う
        /// </summary>
        /// <param name="path"> 保存先のPath </param>
        /// <param name="target"> 対象オブジェクト </param>
        public static void SerializeXML(string path, object target, string defaultprefix, string defaultNameSpace)
        {
            // The serializer is built for the runtime type of target, so a subclass serializes
            // with its own members; a null target throws at GetType.
            var Item = GetXmlSerializeItem(target.GetType(), defaultprefix, defaultNameSpace);

            using (FileStream fs = new FileStream(path, FileMode.Create))
            using (XmlWriter xmlWriter = XmlWriter.Create(fs, Item.Settings))
            {
                // Namespaces maps defaultprefix to defaultNameSpace, so elements in that namespace
                // are written with that prefix.
                Item.Serializer.Serialize(xmlWriter, target, Item.Namespaces);
            }
        }


        /// <summary>
        /// SerializeXML
        /// </summary>
        /// <param name="target"> 対象XML(XElement型) </param>
        /// <returns> シリアライズしたString </returns>
        public static string SerializeXML(XElement target)
        {
            // The same writer settings are used here, but the output goes to memory and comes back
            // as a string.
            XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
            xmlWriterSettings.Encoding = System.Text.Encoding.UTF8;
            xmlWriterSettings.OmitXmlDeclaration = false;
            xmlWriterSettings.Indent = true;

            string ret = null;

            using (MemoryStream ms = new MemoryStream())
            {
                // The writer is disposed before reading so all output is flushed into the
                // MemoryStream; the declaration names utf-8, and StreamReader drops the byte order
                // mark while decoding.
                using (XmlWriter xmlWriter = XmlWriter.Create(ms, xmlWriterSettings))
                {
                    target.Save(xmlWriter);
                }

                // The stream is rewound so that ReadToEnd sees everything that was written.
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    ret = reader.ReadToEnd();
                }
            }

            return ret;
        }


        /// <summary>
        /// This struct bundles the serializer, writer settings and namespace map that the object
        /// overload of SerializeXML needs, so they are set up in one place.
        /// </summary>
        private struct XMLSerializeItem
        {
            public XmlSerializer Serializer { get; set; }

            public XmlWriterSettings Settings { get; set; }

            public XmlSerializerNamespaces Namespaces { get; set; }

        }

        private static XMLSerializeItem GetXmlSerializeItem(Type type, string defaultprefix, string defaultNameSpace)
        {
            // A new XmlSerializer is built on every call for the given type.
            XmlSerializer serializer = new XmlSerializer(type);

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = System.Text.Encoding.UTF8;
            settings.OmitXmlDeclaration = false;
            settings.Indent = true;

            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            // Only one prefix-to-namespace pair is added; an empty prefix makes defaultNameSpace
            // the default namespace.
            namespaces.Add(defaultprefix, defaultNameSpace);

            return new XMLSerializeItem()
            {
                Serializer = serializer,
                Settings = settings,
                Namespaces = namespaces,
            };
        }

        /// <summary>
        /// XmlFileを読んでオブジェクトにデシリアライズ
        /// </summary>
        /// <typeparam name="T"> 読み込んだXmlオブジェクトを受けるクラスのタイプ。
        ///                      XmlSerializable型であること </typeparam>
        /// <param name="path"> 読み込むXmlのPath</param>
        /// <returns> 読んだオブジェクト </returns>
        public static T Load<T>(string path)
        {
            // The check reads the TypeAttributes.Serializable bit that [Serializable] sets, so a
            // type without that attribute fails before any file is opened.
            if ((typeof(T).Attributes & TypeAttributes.Serializable) == 0)
            {
                throw new ArgumentException("クラス" + typeof(T).Name + "にはSerializable属性が設定されていません。");
            }

            XmlSerializer serializer = new XmlSerializer(typeof(T));

            // The file is opened read-only; a missing file throws FileNotFoundException from
            // FileStream, and malformed XML or a mismatched root throws InvalidOperationException
            // from Deserialize.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            using (StreamReader reader = new StreamReader(fs))
            {
                return (T)serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// XmlFileを読んでオブジェクトにデシリアライズ(XElement型)
        /// </summary>
        /// <param name="path"> 読み込むXmlのPath</param>
        /// <returns> 読んだオブジェクト </returns>
        public static XElement Load(string path)
        {
            // The check comes first so that a missing file produces a FileNotFoundException whose
            // message is the path.
            if (!File.Exists(path))
            {
                // 指定したパスにファイルがない場合は例外発生
                throw new FileNotFoundException(path);
            }
            XElement ret;
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                using (StreamReader reader = new StreamReader(fs))
                {
                    // Only the root element is returned, so the declaration and any comments
                    // outside the root are dropped.
                    ret = XDocument.Load(reader).Root;
                    reader.Close();
                }

                fs.Close();
            }

            return ret;
        }

        /// <summary>
        /// StringからXElement型に変換
        /// </summary>
        /// <param name="xmlStr">変換対象String</param>
        /// <returns>XElement</returns>
        public static XElement StringToXElement(string xmlStr)
        {
            return XElement.Parse(xmlStr);
        }


        /// <summary>
        /// ファイルを読み込む。ファイルが無い場合はGenDefaultでデフォルトを生成して返却する。
        /// </summary>
        /// <typeparam name="T">本来のなりたい型</typeparam>
        /// <param name="path">読み込みたいファイルのパス</param>
        /// <param name="createFile">ファイルを生成するかのフラグ</param>
        /// <returns>変換後のオブジェクト</returns>
        public static T ReadAndCreateDefaultFile<T>(string path, bool createFile = true)
            where T : class
        {
            // T must provide, by name, a static Load(string) and a static parameterless
            // GenDefault(), both returning T, plus an instance Save(string); reflection finds them
            // at run time.
            T retValue = default(T);

            Type type = typeof(T);

            try
            {
                if (File.Exists(path))
                {
                    // A null target means Load is called as a static method; any exception it
                    // throws arrives wrapped in TargetInvocationException and still ends in the
                    // catch.
                    retValue = (T)type.InvokeMember("Load",
                                        BindingFlags.InvokeMethod,
                                        null,
                                        null,
                                        new object[] { path });
                }
                else
                {
                    retValue = (T)type.InvokeMember("GenDefault",
                                        BindingFlags.InvokeMethod,
                                        null,
                                        null,
                                        new object[] { });

                    // The fresh default is saved so that the next call finds the file and loads
                    // it; with createFile false, the default is returned and nothing is written.
                    if (createFile)
                    {
                        type.InvokeMember("Save",
                                            BindingFlags.InvokeMethod,
                                            null,
                                            retValue,
                                            new object[] { path });
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptionが発生した場合
                // ３つ
                // 1.Xmlのフォーマットが破損していた場合
                // 2.GenDefaultの実装がそもそもおかしかった場合
                // 3.必要なメソッドが見つからない場合（Disposeされていた場合など）
                Trace.WriteLine("ReadAndCreateDefaultFile error:" + ex.Message);
                // Any failure in Load, GenDefault or Save, such as a corrupt file or a missing
                // method, is logged through Trace and replaced by a new default; an existing file
                // is left as it is, and an exception from GenDefault here reaches the caller.
                retValue = (T)type.InvokeMember("GenDefault",
                                        BindingFlags.InvokeMethod,
                                        null,
                                        null,
                                        new object[] { });
            }

            return retValue;
        }
    }
}
