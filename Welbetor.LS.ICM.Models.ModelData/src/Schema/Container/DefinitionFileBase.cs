/*
 * Shared base for container and attachment definition files. Derived types supply the root element
 * name and type, and GetElement builds the one element used for file saving, XmlSerializer output
 * and hashing. The hash covers the content without FileInformation and LegacyHashList, so the
 * timestamps written by Save do not change it. The hash is cached until UpdateDataHash is called.
 * ReadXml and WriteXml let the object sit inside XmlSerializer output with the same content as its
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 装置定義ファイル(試料容器・アタッチメント)の共通部分。ファイル情報、読込パス、
    /// プロトコルからの参照を照合する内容のハッシュ値と、ファイルの入出力を持つ。
    /// XmlSerializer(測定情報の保存)でも、ファイルと同じ要素の内容で読み書きする。
    /// </summary>
    [Serializable]
    public abstract class DefinitionFileBase : IXmlSerializable
    {
        /// <summary> 構造バージョン </summary>
        private const string Struct_Version = "1.0";

        /// <summary> 定義内容のハッシュ値(未計算なら null) </summary>
        [NonSerialized]
        private int? xmlDataHash;

        /// <summary> 構造バージョン </summary>
        public string StructVersion { get; set; } = Struct_Version;

        /// <summary> ファイル情報 </summary>
        public FileInformation FileInformation { get; set; }

        /// <summary> 以前の版の定義内容のハッシュ値(プロトコルの参照照合用) </summary>
        public List<string> LegacyHashList { get; set; } = new List<string>();

        /// <summary> 読み込んだフォルダの種別(保存しない) </summary>
        [XmlIgnore]
        public ETargetFolder TargetFolder { get; set; }

        /// <summary> 読み込んだファイルのパス(保存しない) </summary>
        [XmlIgnore]
        public string ReadPath { get; set; }

        /// <summary> ルート要素名 </summary>
        protected abstract string RootElementName { get; }

        /// <summary> ルート要素の宣言型(読込時、要素の Type 属性が無ければこの型で生成する) </summary>
        protected abstract Type RootType { get; }

        /// <summary>
        /// 定義内容のハッシュ値(ファイル情報と旧ハッシュ一覧を除いた内容から求める)。
        /// 初回の参照で求めた値を保持し、<see cref="UpdateDataHash"/> で求め直す。
        /// </summary>
        [XmlIgnore]
        public int XMLDataHash
        {
            get
            {
                // Computed on the first read only; later edits do not change the returned value
                // until UpdateDataHash runs. The field is NonSerialized, so a binary-deserialized
                // copy computes the hash again.
                if (this.xmlDataHash == null)
                {
                    this.UpdateDataHash();
                }

                return this.xmlDataHash.Value;
            }
        }

        /// <summary>
        /// 現在の定義内容からハッシュ値を求め直す。
        /// </summary>
        public void UpdateDataHash()
        {
            // Disabling formatting keeps indentation whitespace out of the text, so equal content
            // always gives the same hashed string.
            string text = this.GetHashInformationElement().ToString(SaveOptions.DisableFormatting);
            using (var md5 = MD5.Create())
            {
                // Only the first four bytes of the MD5 digest are kept, read as an Int32 in the
                // machine's byte order, so different contents can share a hash.
                this.xmlDataHash = BitConverter.ToInt32(md5.ComputeHash(Encoding.UTF8.GetBytes(text)), 0);
            }
        }

        /// <summary>
        /// 同一性判定に使う内容の要素(ファイル情報と旧ハッシュ一覧を除く)。
        /// </summary>
        public XElement GetHashInformationElement()
        {
            // GetElement builds a new element on each call, so removing children here leaves the
            // object and other callers' elements untouched.
            XElement element = this.GetElement();
            XNamespace ns = ICMSchemaUtil.NS;
            // Removing these two children keeps file metadata and the hash history out of the
            // hash.
            element.Elements(ns + nameof(this.FileInformation)).Remove();
            element.Elements(ns + nameof(this.LegacyHashList)).Remove();
            return element;
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        public XElement GetElement()
        {
            return SchemaObjectIO.ToElement(this, this.RootElementName, this.RootType);
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // XNode.ReadFrom consumes the whole current element from the reader, and Fill sets
            // this object's properties from it.
            SchemaObjectIO.Fill((XElement)XNode.ReadFrom(reader), this);
        }

        public void WriteXml(XmlWriter writer)
        {
            // XmlSerializer has already written the start tag, so only the root's attributes and
            // child nodes are copied; the root name from GetElement is dropped.
            XElement element = this.GetElement();
            foreach (XAttribute attribute in element.Attributes())
            {
                writer.WriteAttributeString(attribute.Name.LocalName, attribute.Name.NamespaceName, attribute.Value);
            }

            foreach (XNode node in element.Nodes())
            {
                node.WriteTo(writer);
            }
        }

        /// <summary>
        /// ファイルから読み込む。
        /// </summary>
        protected static T Load<T>(string path, bool setReadPath) where T : DefinitionFileBase
        {
            // ReadPath is set only on request, and TargetFolder is not set here.
            var item = (T)SchemaObjectIO.FromElement(ICMSchemaUtil.Load(path), typeof(T));
            if (setReadPath)
            {
                item.ReadPath = path;
            }

            return item;
        }

        /// <summary>
        /// ファイルに保存します(作成者・作成日時は新しいファイルのときだけ記録)。
        /// </summary>
        public void Save(string path)
        {
            // Creation fields are set only when no file exists at the path; when a file is
            // overwritten, the creation values the object already holds are saved unchanged.
            if (!File.Exists(path))
            {
                this.FileInformation.CreateTime = DateTimeOffset.Now;
                this.FileInformation.CreateUser = Environment.UserName;
            }

            // Update time and user are set on every save.
            this.FileInformation.LastUpdateTime = DateTimeOffset.Now;
            this.FileInformation.LastUpdateUser = Environment.UserName;
            ICMSchemaUtil.Save(path, this.GetElement());
        }

        /// <summary>
        /// 既定定義のファイル情報を作る。
        /// </summary>
        protected static FileInformation CreateFileInformation(string name, string version)
        {
            // Default definitions get a fixed creator name and the time of this call as their
            // creation time.
            return new FileInformation { Name = name, Version = version, CreateTime = DateTimeOffset.Now, CreateUser = "Welbetor" };
        }
    }
}
