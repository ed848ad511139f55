/*
 * Describes one named resource entry and maps it to and from a Resource XML element. The name is
 * stored as a Name attribute and the file name as the element's text. The constants hold default
 * file names. GenDefault builds the list of entries, one per resource feature named in it.
 * GetInstance creates an entry and fills it from the element, GetElement writes it back, and Clone
 * returns a copy of the two strings.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// Resource（モデルクラス）
    /// </summary>
    [Serializable]
    public class Resource : ICloneable
    {
        /// <summary>
        /// Element Name.
        /// </summary>
        public const string Element_Name = "Resource";

        /// <summary>
        /// RTFファイル名（デフォルト）
        /// </summary>
        public const string resource_FileName_Default_Rtf = "LicenseAgreement.rtf";

        /// <summary>
        /// DEFファイル名（デフォルト）
        /// </summary>
        public const string resource_FileName_Default_AlmDef = "AlarmDefine.xml";

        /// <summary>
        /// ICOアイコンファイル名（デフォルト）
        /// </summary>
        public const string resource_FileName_Default_Icon = "DefaultAppIcon.ico";

        /// <summary>
        /// PNG画像ファイル名（デフォルト）
        /// </summary>
        public const string resource_FileName_Default_Pict = "DefaultLogo_W260.png";

        /// <summary>
        /// ICOアイコンファイル名（CQ1）
        /// </summary>
        public const string resource_FileName_CQ1_Icon = "CQ1AppIcon.ico";

        /// <summary>
        /// 製品情報PNG画像ファイル名（CQ1）
        /// </summary>
        public const string resource_FileName_CQ1_AbtPict = "CQ1Logo_W260.png";

        /// <summary>
        /// ログイン情報PNG画像ファイル名（CQ1）
        /// </summary>
        public const string resource_FileName_CQ1_LiPict = "CQ1Logo_Posi_W88.png";

        /// <summary>
        /// ICOアイコンファイル名（ACQ)
        /// </summary>
        private const string resource_FileName_ACQ_Icon = "AcqAppIcon.ico";

        /// <summary>
        /// 製品情報PNG画像ファイル名（ACQ)
        /// </summary>
        private const string resource_FileName_ACQ_AbtPict = "AcqLogo_W260.png";

        /// <summary>
        /// デフォルトアプリ
        /// </summary>
        public const string resource_FileName_Default_MeasurementMode = "CQ";

        #region メンバ定義

        #region フィールド

        /// <summary>
        /// 名前
        /// </summary>
        private string name;

        /// <summary>
        /// ファイル名
        /// </summary>
        private string fileName;

        #endregion フィールド

        #region プロパティ

        /// <summary>
        /// 規約資源ライセンスファイル名（デフォルト）
        /// </summary>
        public static string DefaultLicenseAgreementResourcePath
        {
            get
            {
                // The prefix is joined to the RTF default name, giving
                // "LicenseAgreement.LicenseAgreement.rtf". GenDefault uses this joined value, not
                // resource_FileName_Default_Rtf alone, as the RTF entry's file name.
                return "LicenseAgreement." + resource_FileName_Default_Rtf;
            }
        }

        /// <summary>
        /// 名前
        /// </summary>
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// ファイル名
        /// </summary>
        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }

        #endregion プロパティ

        #endregion メンバ定義

        /// <summary>
        /// インスタンスの取得
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public static Resource GetInstance(XElement element)
        {
            Resource data = new Resource();

            data.SetValuesFromXElement(element, ICMSchemaUtil.NS);

            return data;
        }

        /// <summary>
        /// XMLエレメントの取得
        /// </summary>
        /// <returns></returns>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            // A null Name leaves the attribute out, because SetAttributeValue removes an attribute
            // that is set to null.
            element.SetAttributeValue(ns + "Name", this.Name);
            // The file name becomes the element's text content. A null is written as empty text,
            // so a null FileName reads back as an empty string after a round trip.
            element.Value = this.FileName ?? string.Empty;

            return element;
        }

        /// <summary>
        /// XMLエレメントから値の取得
        /// </summary>
        /// <param name="element"></param>
        /// <param name="ns"></param>
        private void SetValuesFromXElement(XElement element, XNamespace ns)
        {
            // The string cast gives null when the Name attribute is missing, so an entry without a
            // name still loads. Value joins all text inside the element and is empty, never null,
            // for an element with no text.
            this.Name = (string)element.Attribute(ns + "Name");
            this.FileName = element.Value;
        }

        /// <summary>
        /// デフォルト値の生成
        /// </summary>
        /// <returns></returns>
        public static List<Resource> GenDefault()
        {
            // Builds six entries, each keyed by the ToString text of the EResourceFeature value
            // named here. AbtPict and LiPict both point at the same default PNG, and the
            // MeasurementMode entry holds the text "CQ" in its FileName.
            List<Resource> list = new List<Resource>()
            {
                new Resource(){ Name=EResourceFeature.RTF.ToString(), FileName=DefaultLicenseAgreementResourcePath},
                new Resource(){ Name=EResourceFeature.AlmDef.ToString(), FileName=resource_FileName_Default_AlmDef},
                new Resource(){ Name=EResourceFeature.MeasurementMode.ToString(), FileName=resource_FileName_Default_MeasurementMode},
                new Resource(){ Name=EResourceFeature.Icon.ToString(), FileName=resource_FileName_Default_Icon},
                new Resource(){ Name=EResourceFeature.AbtPict.ToString(), FileName=resource_FileName_Default_Pict},
                new Resource(){ Name=EResourceFeature.LiPict.ToString(), FileName=resource_FileName_Default_Pict},
            };
            return list;
        }

        public object Clone()
        {
            // MemberwiseClone copies both string references. That is enough for an independent
            // copy, because strings cannot be changed in place.
            return (Resource)MemberwiseClone();
        }

        /// <summary>
        /// デフォルトのコンストラクタ
        /// </summary>
        public Resource()
        {
        }
    }
}
