/*
 * Represents the laser adjustment settings file: a structure version, file metadata and a list of
 * per-light-source laser specifications, all in one XML document. Load parses a file through
 * ICMSchemaUtil and passes the root to GetInstance. Save stamps the metadata and then writes
 * GetElement's output back. GetElement and SetValuesFromXElement mirror each other: both use a
 * StructVersion attribute, a FileInformation child and a LaserSpecificationList child whose items
 * LaserSpecification converts. The GenDefault_ICM overloads build a fresh document whose laser
 * list comes from a chosen default generator.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// レーザー調整パラメータ
    /// </summary>
    [System.Serializable]
    public class AdjustmentParameter
    {
        #region Version Definition
        private const string Struct_Version = "1.0";
        #endregion

        #region VersionCode Definition : ICM x.x.x.x Version Conversion
        #region Struct Version
        /// <summary>現在のバージョンコード</summary>
        public const string Current_Version = "1.0";
        #endregion
        #endregion

        #region Element Names
        /// <summary>XML要素名</summary>
        public const string Element_Name = "AdjustmentParameter";
        /// <summary>レーザー仕様一覧のXML要素名</summary>
        public const string Laser_Specification_List_Element_Name = "LaserSpecificationList";
        #endregion
        #region File Definition
        /// <summary>ファイル名</summary>
        public const string File_Name = "AdjustmentParameter.xml";
        #endregion

        #region Fields
        private string structVersion;
        private FileInformation fileInformation;
        private List<LaserSpecification> laserSpecificationList;
        #endregion

        #region Constructors
        /// <summary>
        /// インスタンスを初期化します。
        /// </summary>
        public AdjustmentParameter()
        {
            // Gives objects made with new a version; GetInstance then overwrites it with whatever
            // the loaded element holds.
            this.StructVersion = Struct_Version;
        }
        #endregion

        #region Properties

        /// <summary>構造バージョン</summary>
        public string StructVersion { get => structVersion; set => structVersion = value; }

        /// <summary>ファイル情報</summary>
        public FileInformation FileInformation { get => fileInformation; set => fileInformation = value; }
        /// <summary>レーザー仕様一覧</summary>
        public List<LaserSpecification> LaserSpecificationList { get => laserSpecificationList; set => laserSpecificationList = value; }
        #endregion
        #region Methods
        /// <summary>
        /// 指定されたファイルからインスタンスを生成します。
        /// ファイルが存在しない場合は例外が発生します。
        /// </summary>
        /// <param name="path">ファイルパス</param>
        /// <returns>新しいインスタンス</returns>
        public static AdjustmentParameter Load(string path)
        {
            // The parsed root goes straight to GetInstance, so the file's root must be the element
            // GetElement writes.
            return GetInstance(ICMSchemaUtil.Load(path));
        }
        /// <summary>
        /// 新しいファイルを生成して保存します。
        /// ファイルが既に存在している場合は上書きされます。
        /// </summary>
        /// <param name="path">ファイルパス</param>
        public void Save(string path)
        {
            // Both the create stamp and the update stamp use the current OS account name.
            string loginName = Environment.UserName;

            // Creation time and user are set only when the file does not yet exist, so overwriting
            // an existing file keeps the values carried by this object. FileInformation must be
            // non-null before Save.
            if (File.Exists(path) == false)
            {
                this.FileInformation.CreateTime = DateTimeOffset.Now;
                this.FileInformation.CreateUser = loginName;
            }

            // Update stamps are refreshed on every save, even when nothing else changed.
            this.FileInformation.LastUpdateTime = DateTimeOffset.Now;
            this.FileInformation.LastUpdateUser = loginName;

            // The element is built after the stamps are set, so the written file contains them.
            ICMSchemaUtil.Save(path, GetElement(), null);
        }

        /// <summary>
        /// 指定されたエレメントからインスタンスを生成します。
        /// </summary>
        /// <param name="element">エレメント</param>
        /// <returns>新しいインスタンス</returns>
        public static AdjustmentParameter GetInstance(XElement element)
        {
            var info = new AdjustmentParameter();
            info.SetValuesFromXElement(element, ICMSchemaUtil.NS);

            return info;
        }

        /// <summary>
        /// XElement形式でインスタンスの値を取得します。
        /// </summary>
        /// <returns>XElementインスタンス</returns>
        public XElement GetElement()
        {
            var ns = ICMSchemaUtil.NS;
            var element = new XElement(ns + Element_Name);

            // Written as a namespaced attribute; SetValuesFromXElement looks it up with the same
            // namespace, and a plain unqualified attribute would not be found.
            element.SetAttributeValue(ns + "StructVersion", this.StructVersion);
            element.Add(FileInformation.GetElement("FileInformation"));
            element.Add(GetElementLaserSpecificationList());

            return element;
        }

        private void SetValuesFromXElement(XElement element, XNamespace ns)
        {
            // The string cast yields null when the attribute is absent, so the constructor's
            // version is replaced by null rather than causing a failure.
            this.StructVersion = (string)element.Attribute(ns + "StructVersion");
            this.FileInformation = FileInformation.GetInstance(element.Element(ns + "FileInformation"));
            // Element returns null if the list element is missing, and
            // GetInstanceLaserSpecificationList then throws NullReferenceException. The
            // FileInformation child is passed as found to FileInformation.GetInstance.
            this.LaserSpecificationList = GetInstanceLaserSpecificationList(element.Element(ns + Laser_Specification_List_Element_Name));
        }

        private XElement GetElementLaserSpecificationList()
        {
            XElement element = new XElement(ICMSchemaUtil.NS + Laser_Specification_List_Element_Name);

            // An empty list writes an empty list element, which reads back as an empty list.
            foreach (var laser in this.LaserSpecificationList)
            {
                element.Add(laser.GetElement());
            }

            return element;
        }

        /// <summary>
        /// 指定されたエレメントからインスタンスを生成します。
        /// </summary>
        /// <param name="element">エレメント</param>
        /// <returns>新しいインスタンス</returns>
        private static List<LaserSpecification> GetInstanceLaserSpecificationList(XElement element)
        {
            List<LaserSpecification> list = new List<LaserSpecification>();

            // Every child element is taken in document order, whatever its name, and each becomes
            // one LaserSpecification.
            foreach (var l in element.Elements())
            {
                list.Add(LaserSpecification.GetInstance(l));
            }

            return list;
        }

        /// <summary>
        /// カメラの種類別にデフォルト値で初期化されたインスタンスを生成します。
        /// </summary>
        /// <param name="camera">カメラの種類</param>
        /// <returns>新しいインスタンス</returns>
        public static AdjustmentParameter GenDefault_ICM(CameraName camera)
        {
            Func<List<LaserSpecification>> genDefaultLaserSpecificationFunc;

            // Only the single CameraName value tested here selects GenDefault_Zyla; every other
            // value gets GenDefault_Orca.
            if (camera == CameraName.Zyla_EN_BU) { genDefaultLaserSpecificationFunc = LaserSpecification.GenDefault_Zyla; }
            else { genDefaultLaserSpecificationFunc = LaserSpecification.GenDefault_Orca; }

            return GenDefault_ICM(genDefaultLaserSpecificationFunc);
        }
        /// <summary>
        /// デフォルト値で初期化されたインスタンスを生成します。
        /// </summary>
        /// <returns>新しいインスタンス</returns>
        public static AdjustmentParameter GenDefault_ICM(Func<List<LaserSpecification>> genDefaultLaserSpecificationFunc)
        {
            // CreateTime is the moment the default is generated. If the file does not yet exist,
            // Save replaces it; if the file exists, Save keeps it. The last-update fields are not
            // set here.
            return new AdjustmentParameter
            {
                StructVersion = Current_Version,
                FileInformation = new FileInformation
                {
                    Name = Element_Name,
                    Version = Current_Version,
                    CreateTime = DateTimeOffset.Now,
                    CreateUser = "Welbetor",
                },
                LaserSpecificationList = genDefaultLaserSpecificationFunc(),
            };
        }
        /// <summary>
        /// Veros CV1000用 デフォルト値で初期化されたインスタンスを生成します。
        /// </summary>
        /// <returns>新しいインスタンス</returns>
        public static AdjustmentParameter GenDefault_CV1000(CameraName camera)
        {
            return null;
        }
        #endregion
    }
}
