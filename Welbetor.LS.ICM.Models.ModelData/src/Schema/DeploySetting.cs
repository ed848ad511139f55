/*
 * Holds deployment settings (product name, maker, start-up password, feature switches and a
 * resource list) and converts them to and from XML by hand rather than through SchemaObjectIO.
 * GetInstance and GetElement use the same attribute names (the property names in ICMSchemaUtil.NS)
 * and the same ResourceSet child element, so the two must change together. GenDefault turns
 * analysis on, turns on-the-fly off, and takes Resource's default list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// デプロイ設定(製品名、機能の有効・無効、参照するリソース)
    /// </summary>
    [Serializable]
    public class DeploySetting
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "DeploySetting";

        /// <summary> ファイル名 </summary>
        public const string File_Name = "DeploySetting.xml";

        /// <summary> リソース一覧の要素名 </summary>
        public const string ResourceSet_Element_Name = "ResourceSet";

        /// <summary> 製品名 </summary>
        public string ProductName { get; set; } = string.Empty;

        /// <summary> 製造元 </summary>
        public string Manufacturer { get; set; } = string.Empty;

        /// <summary> 起動時に確認するパスワード(空なら確認しない) </summary>
        public string Password { get; set; } = string.Empty;

        /// <summary> 解析機能を使うかどうか </summary>
        public bool AnalysisEnabled { get; set; }

        /// <summary> 解析の特徴量表示(特徴量チャート・テーブル)を使うかどうか(省略時は AnalysisEnabled と同じ) </summary>
        public bool AnalysisFeatureEnabled { get; set; }

        /// <summary> オンザフライ撮影を使うかどうか </summary>
        public bool OnTheFlyEnabled { get; set; }

        /// <summary> オンザフライ解析を使うかどうか </summary>
        public bool AnalysisOnTheFlyEnabled { get; set; }

        /// <summary> 参照するリソースファイル </summary>
        public List<Resource> ResourceSet { get; set; } = new List<Resource>();

        /// <summary>
        /// ファイルから読み込みます。
        /// </summary>
        public static DeploySetting Load(string path)
        {
            // GetInstance parses the element that ICMSchemaUtil.Load returns, so files must meet
            // the same rules for required attributes.
            return GetInstance(ICMSchemaUtil.Load(path));
        }

        /// <summary>
        /// インスタンスを取得します。フラグは必須、文字列とリソースは省略可。
        /// </summary>
        public static DeploySetting GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // The explicit bool casts on XAttribute throw when the attribute is missing, so
            // AnalysisEnabled, OnTheFlyEnabled and AnalysisOnTheFlyEnabled are required, while the
            // strings fall back to empty. AnalysisFeatureEnabled is read as bool? and copies
            // AnalysisEnabled when absent. For example, a file with AnalysisEnabled="true" and no
            // feature attribute turns both on.
            var setting = new DeploySetting
            {
                ProductName = (string)element.Attribute(ns + nameof(ProductName)) ?? string.Empty,
                Manufacturer = (string)element.Attribute(ns + nameof(Manufacturer)) ?? string.Empty,
                Password = (string)element.Attribute(ns + nameof(Password)) ?? string.Empty,
                AnalysisEnabled = (bool)element.Attribute(ns + nameof(AnalysisEnabled)),
                AnalysisFeatureEnabled = (bool?)element.Attribute(ns + nameof(AnalysisFeatureEnabled)) ?? (bool)element.Attribute(ns + nameof(AnalysisEnabled)),
                OnTheFlyEnabled = (bool)element.Attribute(ns + nameof(OnTheFlyEnabled)),
                AnalysisOnTheFlyEnabled = (bool)element.Attribute(ns + nameof(AnalysisOnTheFlyEnabled)),
            };
            // Without a ResourceSet element, the list stays the empty list from the property
            // initializer. Inside the element, only Resource elements in the namespace are read.
            XElement resources = element.Element(ns + ResourceSet_Element_Name);
            if (resources != null)
            {
                setting.ResourceSet = resources.Elements(ns + Resource.Element_Name).Select(Resource.GetInstance).ToList();
            }

            return setting;
        }

        /// <summary>
        /// XElement を取得します。
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(ProductName), this.ProductName);
            element.SetAttributeValue(ns + nameof(Manufacturer), this.Manufacturer);
            element.SetAttributeValue(ns + nameof(Password), this.Password);
            // SetAttributeValue stores a bool in XML form as true or false, which the bool casts
            // in GetInstance read back.
            element.SetAttributeValue(ns + nameof(AnalysisEnabled), this.AnalysisEnabled);
            element.SetAttributeValue(ns + nameof(AnalysisFeatureEnabled), this.AnalysisFeatureEnabled);
            element.SetAttributeValue(ns + nameof(OnTheFlyEnabled), this.OnTheFlyEnabled);
            element.SetAttributeValue(ns + nameof(AnalysisOnTheFlyEnabled), this.AnalysisOnTheFlyEnabled);
            // The ResourceSet element is always written, even with no resources, so a saved file
            // reads back as an empty list.
            element.Add(new XElement(ns + ResourceSet_Element_Name, this.ResourceSet.Select(r => r.GetElement())));
            return element;
        }

        /// <summary>
        /// デフォルト値を生成します(解析あり、既定のリソース)。
        /// </summary>
        public static DeploySetting GenDefault()
        {
            // The string properties keep their empty initial values, so the default has no product
            // name and an empty password.
            return new DeploySetting
            {
                AnalysisEnabled = true,
                AnalysisFeatureEnabled = true,
                OnTheFlyEnabled = false,
                AnalysisOnTheFlyEnabled = false,
                ResourceSet = Resource.GenDefault(),
            };
        }
    }
}
