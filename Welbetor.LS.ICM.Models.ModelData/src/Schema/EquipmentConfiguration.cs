/*
 * Holds a machine's equipment configuration and is the entry point at file level. Load parses a
 * file through ICMSchemaUtil and GetInstance. Save stamps FileInformation and writes the tree
 * built by GetElement back through ICMSchemaUtil. Conversion mixes the types' own converters for
 * file, product, light source, filter and lens data with the generic SchemaObjectIO for option
 * units, motors, pinhole disks and camera ports. Missing optional parts fall back to defaults. The
 * GenDefault factories build ICM and CV1000 configurations that differ only in machine type,
 * option units and product information.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 装置構成(搭載している光源と蛍光フィルタ)
    /// </summary>
    [Serializable]
    public class EquipmentConfiguration
    {
        /// <summary> 構造バージョン </summary>
        private const string Struct_Version = "1.0";

        /// <summary> 現在のファイルバージョン </summary>
        public const string Current_Version = "1.0";

        /// <summary> XML要素名 </summary>
        public const string Element_Name = "EquipmentConfiguration";

        /// <summary> ファイル名 </summary>
        public const string File_Name = "EquipmentConfiguration.xml";

        /// <summary> 蛍光フィルタ一覧の要素名 </summary>
        public const string EmissionFilters_Element_Name = "EmissionFilters";

        /// <summary> 対物レンズ一覧の要素名 </summary>
        public const string ObjectiveLenses_Element_Name = "ObjectiveLenses";

        /// <summary> カメラ接続先一覧の要素名 </summary>
        public const string CameraPortInfos_Element_Name = "CameraPortInfos";

        /// <summary> カメラ接続先の要素名 </summary>
        private const string CameraPortInformation_Element_Name = "CameraPortInformation";

        /// <summary>
        /// インスタンスを初期化します。
        /// </summary>
        public EquipmentConfiguration()
        {
            // Sets the structure version for an instance created without an initializer.
            // GetInstance overwrites it afterwards with the attribute value, which may be null.
            this.StructVersion = Struct_Version;
        }

        /// <summary> 構造バージョン </summary>
        public string StructVersion { get; set; }

        /// <summary> ファイル情報 </summary>
        public FileInformation FileInformation { get; set; }

        /// <summary> 光源一覧 </summary>
        public LightSourceList LightSourceList { get; set; } = new LightSourceList();

        /// <summary> 蛍光フィルタ一覧 </summary>
        public EmissionFilterList EmissionFilters { get; set; } = new EmissionFilterList();

        /// <summary> 搭載オプションユニット(ICM、無ければ null) </summary>
        public OptionUnitsICM OptionUnitsICM { get; set; }

        /// <summary> 搭載オプションユニット(CV1000、無ければ null) </summary>
        public OptionUnitsCV1000 OptionUnitsCV1000 { get; set; }

        /// <summary> カメラの接続先一覧 </summary>
        public List<CameraPortInformation> CameraPortInfos { get; set; } = new List<CameraPortInformation>();

        /// <summary> 機種 </summary>
        public EMachineType MachineType { get; set; } = EMachineType.ICM;

        /// <summary> 付いているハンドリング装置(ファイルに無ければ無し) </summary>
        public EHandlingMachineType HandlingMachineType { get; set; } = EHandlingMachineType.NotExist;

        /// <summary> 搭載している対物レンズ </summary>
        public List<ObjectiveLens> ObjectiveLenses { get; set; } = new List<ObjectiveLens>();

        /// <summary> 搭載しているピンホールディスク </summary>
        public List<PinholeDisk> PinholeDisks { get; set; } = new List<PinholeDisk>();

        /// <summary> 装置の製品情報(機種名 ModelType、ファイルに無ければ空) </summary>
        public ProductInformation ProductInformation { get; set; } = new ProductInformation();

        /// <summary> モーターの仕様(ファイルに無ければ既定値) </summary>
        public MotorsSpecification MotorsSpecification { get; set; } = MotorsSpecification.GenDefault();

        /// <summary> 装着した対物レンズ(レボルバーの位置)を装置が検出するか </summary>
        public bool ObjectiveLensAutomaticDetection { get; set; }

        /// <summary>
        /// ファイルから読み込みます。
        /// </summary>
        public static EquipmentConfiguration Load(string path)
        {
            // The root element returned by ICMSchemaUtil.Load goes straight to GetInstance, so any
            // required child it lacks causes an exception there.
            return GetInstance(ICMSchemaUtil.Load(path));
        }

        /// <summary>
        /// ファイルに保存します(作成者・作成日時は新しいファイルのときだけ記録)。
        /// </summary>
        public void Save(string path)
        {
            // Creation stamps are set only for a file that does not yet exist. When an existing
            // file is overwritten, the creation values held in FileInformation are kept.
            if (!File.Exists(path))
            {
                // FileInformation must not be null here. The parameterless constructor leaves it
                // null, while GenDefault and GetInstance both supply one.
                this.FileInformation.CreateTime = DateTimeOffset.Now;
                this.FileInformation.CreateUser = Environment.UserName;
            }

            // Update stamps are set on every save, before the tree is built, so they are part of
            // what is written.
            this.FileInformation.LastUpdateTime = DateTimeOffset.Now;
            this.FileInformation.LastUpdateUser = Environment.UserName;
            ICMSchemaUtil.Save(path, this.GetElement());
        }

        /// <summary>
        /// xmlからインスタンスを生成する(すべて必須)
        /// </summary>
        public static EquipmentConfiguration GetInstance(XElement element)
        {
            // FileInformation and EmissionFilters are read without a null check, and both readers
            // dereference the element. A missing FileInformation or EmissionFilters child
            // therefore throws NullReferenceException.
            XNamespace ns = ICMSchemaUtil.NS;
            // The machine types are stored as integers and cast to the enum without a range check,
            // so an unknown value such as 7 is kept as an undefined enum member. Missing
            // attributes give ICM and NotExist. A missing product gives an empty
            // ProductInformation, a missing MotorsSpecification gives GenDefault values, and
            // missing lens, pinhole disk or camera port containers give empty lists.
            return new EquipmentConfiguration
            {
                StructVersion = (string)element.Attribute(ns + "StructVersion"),
                FileInformation = FileInformation.GetInstance(element.Element(ns + "FileInformation")),
                LightSourceList = LightSourceList.GetInstance(element.Element(ns + LightSourceList.Element_Name)),
                EmissionFilters = EmissionFilterList.GetInstance(element.Element(ns + EmissionFilters_Element_Name)),
                OptionUnitsICM = GetOptional<OptionUnitsICM>(element, OptionUnitsICM.Element_Name),
                OptionUnitsCV1000 = GetOptional<OptionUnitsCV1000>(element, OptionUnitsCV1000.Element_Name),
                MotorsSpecification = GetOptional<MotorsSpecification>(element, MotorsSpecification.Element_Name) ?? MotorsSpecification.GenDefault(),
                ProductInformation = element.Element(ns + ProductInformation.Element_Name) is XElement product ? ProductInformation.GetInstance(product) : new ProductInformation(),
                ObjectiveLensAutomaticDetection = (bool?)element.Attribute(ns + nameof(ObjectiveLensAutomaticDetection)) ?? false,
                MachineType = (EMachineType?)(int?)element.Attribute(ns + nameof(MachineType)) ?? EMachineType.ICM,
                HandlingMachineType = (EHandlingMachineType?)(int?)element.Attribute(ns + nameof(HandlingMachineType)) ?? EHandlingMachineType.NotExist,
                ObjectiveLenses = element.Element(ns + ObjectiveLenses_Element_Name)?.Elements(ns + ObjectiveLens.Element_Name).Select(ObjectiveLens.GetInstance).ToList()
                    ?? new List<ObjectiveLens>(),
                PinholeDisks = element.Element(ns + nameof(PinholeDisks))?.Elements(ns + nameof(PinholeDisk))
                    .Select(e => (PinholeDisk)SchemaObjectIO.FromElement(e, typeof(PinholeDisk))).ToList()
                    ?? new List<PinholeDisk>(),
                CameraPortInfos = element.Element(ns + CameraPortInfos_Element_Name)?.Elements(ns + CameraPortInformation_Element_Name)
                    .Select(e => (CameraPortInformation)SchemaObjectIO.FromElement(e, typeof(CameraPortInformation))).ToList()
                    ?? new List<CameraPortInformation>(),
            };
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            // Attributes are written before children. Both machine types are written as integers,
            // the form GetInstance reads back.
            element.SetAttributeValue(ns + "StructVersion", this.StructVersion);
            element.SetAttributeValue(ns + nameof(MachineType), (int)this.MachineType);
            element.SetAttributeValue(ns + nameof(HandlingMachineType), (int)this.HandlingMachineType);
            element.SetAttributeValue(ns + nameof(ObjectiveLensAutomaticDetection), this.ObjectiveLensAutomaticDetection);
            // The element name is passed here because FileInformation takes its element name from
            // the caller.
            element.Add(this.FileInformation.GetElement("FileInformation"));
            // A product without a Name is left out entirely, together with any other values it
            // holds. Reading then supplies an empty ProductInformation.
            if (this.ProductInformation.Name != null)
            {
                element.Add(this.ProductInformation.GetElement());
            }
            element.Add(this.LightSourceList.GetElement());
            XElement filters = this.EmissionFilters.GetElement();
            // The list writes itself as EmissionFilterList. Renaming it to EmissionFilters matches
            // the name GetInstance looks for.
            filters.Name = ns + EmissionFilters_Element_Name;
            element.Add(filters);
            // Option units and the motor specification are left out when null. When the motor
            // specification is missing, reading supplies GenDefault values.
            AddOptional(element, this.OptionUnitsICM, OptionUnitsICM.Element_Name);
            AddOptional(element, this.OptionUnitsCV1000, OptionUnitsCV1000.Element_Name);
            AddOptional(element, this.MotorsSpecification, MotorsSpecification.Element_Name);
            // The three container elements are written even when empty, so reading sees an empty
            // container rather than falling back for a missing one.
            element.Add(new XElement(ns + ObjectiveLenses_Element_Name, this.ObjectiveLenses.Select(lens => lens.GetElement())));
            element.Add(new XElement(ns + nameof(PinholeDisks), this.PinholeDisks.Select(disk => SchemaObjectIO.ToElement(disk, nameof(PinholeDisk), typeof(PinholeDisk)))));
            element.Add(new XElement(ns + CameraPortInfos_Element_Name,
                this.CameraPortInfos.Select(port => SchemaObjectIO.ToElement(port, CameraPortInformation_Element_Name, typeof(CameraPortInformation)))));
            return element;
        }

        /// <summary>
        /// 省略可能な子要素を読む(無ければ null)。
        /// </summary>
        private static T GetOptional<T>(XElement element, string name) where T : class
        {
            // Only the first direct child with that name in the schema namespace is used.
            XElement child = element.Element(ICMSchemaUtil.NS + name);
            // The result is cast to T, so an object of another type throws InvalidCastException.
            return child == null ? null : (T)SchemaObjectIO.FromElement(child, typeof(T));
        }

        /// <summary>
        /// 省略可能な子要素を書く(null なら書かない)。
        /// </summary>
        private static void AddOptional(XElement element, object value, string name)
        {
            if (value != null)
            {
                // The parameter is typed as object, so value.GetType() supplies the runtime type
                // to SchemaObjectIO.
                element.Add(SchemaObjectIO.ToElement(value, name, value.GetType()));
            }
        }

        /// <summary>
        /// 4 本のレーザーと BP525/50 フィルタを持つ構成を生成します。
        /// </summary>
        public static EquipmentConfiguration GenDefault()
        {
            // The creation stamps set here survive only if the configuration is saved over an
            // existing file. Saving to a new path replaces them with the save time and the current
            // user.
            return new EquipmentConfiguration
            {
                StructVersion = Struct_Version,
                FileInformation = new FileInformation
                {
                    Name = Element_Name,
                    Version = Current_Version,
                    CreateTime = DateTimeOffset.Now,
                    CreateUser = "Welbetor",
                },
                LightSourceList = new LightSourceList { Laser.GenDefault_405nm(), Laser.GenDefault_488nm(), Laser.GenDefault_561nm(), Laser.GenDefault_640nm() },
                EmissionFilters = new EmissionFilterList { EmissionFilter.GenDefault_BP525_50() },
                OptionUnitsICM = new OptionUnitsICM { IsTemperatureControlUnit = true, IsAutoFocusUnit = true },
                ProductInformation = new ProductInformation { Name = "ICM", ModelType = "ICM" },
                ObjectiveLenses = new List<ObjectiveLens> { ObjectiveLens.GenDefault_UPLSAPO10X2() },
            };
        }

        /// <summary>
        /// ICM の既定構成(GenDefault と同じ)
        /// </summary>
        public static EquipmentConfiguration GenDefaultICM()
        {
            return GenDefault();
        }

        /// <summary>
        /// CV1000 の既定構成(光源・フィルタ・レンズは GenDefault と同じで、オプションユニットは CV1000 のもの)
        /// </summary>
        public static EquipmentConfiguration GenDefaultCV1000()
        {
            // Each call gets a fresh GenDefault instance, so the changes below affect no other
            // configuration.
            var config = GenDefault();
            config.MachineType = EMachineType.CV1000;
            // The ICM option units are cleared so that GetElement writes only the CV1000 block.
            config.OptionUnitsICM = null;
            config.OptionUnitsCV1000 = new OptionUnitsCV1000 { IsTemperatureControlUnit = true };
            config.ProductInformation = new ProductInformation { Name = "CV1000", ModelType = "CV1000" };
            return config;
        }
    }
}
