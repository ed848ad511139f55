/*
 * Holds the system-wide settings as one object made of many sub-settings, and loads them from and
 * saves them to an XML file. Load reads the file through ICMSchemaUtil and hands the root element
 * to GetInstance, which fills a fresh object through SetValuesFromXElement. Save stamps
 * FileInformation and writes the tree built by GetElement. On load, each sub-setting is either
 * required in the file, replaced by a default when missing, or left null when missing. GenDefault
 * builds an object with every part set except SimpleDiagnosisParameter, and GetElement relies on
 * the required parts being present.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema.Robot;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// SystemSetting（モデルクラス）
    /// </summary>
    [Serializable]
    public class SystemSetting
    {
        /// <summary>
        /// Struct Version. 
        /// </summary>
        private const string Struct_Version = "1.0";

        /// <summary>
        /// CurrentVersion.
        /// </summary>
        public const string Current_Version = "7.0";

        /// <summary>
        /// CurrentVersion6.
        /// </summary>
        public const string Current_Version_6 = "6.0";

        /// <summary>
        /// CurrentVersion5.
        /// </summary>
        public const string Current_Version_5 = "5.0";

        /// <summary>
        /// CurrentVersion4.
        /// </summary>
        public const string Current_Version_4 = "4.0";

        /// <summary>
        /// CurrentVersion3.
        /// </summary>
        public const string Current_Version_3 = "3.0";

        /// <summary>
        /// CurrentVersion2.
        /// </summary>
        public const string Current_Version_2 = "2.0";

        /// <summary>
        /// CurrentVersion1.
        /// </summary>
        public const string Current_Version_1 = "1.0";

        /// <summary>
        /// Element Name.
        /// </summary>
        public const string Element_Name = "SystemSetting";

        /// <summary>
        /// File Name.
        /// </summary>
        public const string File_Name = "SystemSetting.xml";

        /// <summary>
        /// Each new instance starts with StructVersion "1.0", which is separate from the file
        /// version "7.0" that GenDefault puts in FileInformation. The field initializers run before
        /// this body, so five sub-settings already hold defaults here.
        /// </summary>
        public SystemSetting()
        {
            this.StructVersion = Struct_Version;
        }

        #region メンバ定義

        #region フィールド

        /// <summary>
        /// Struct Version
        /// </summary>
        private string structVersion;

        /// <summary>
        /// ファイル情報
        /// </summary>
        private FileInformation fileInformation;

        /// <summary>
        /// シリアル通信
        /// </summary>
        private SerialCommunication serialCommunication;

        /// <summary>
        /// バックラッシュ設定
        /// </summary>
        private BacklashSetting backlashSetting;

        /// <summary>
        /// Ch別Z位置
        /// </summary>
        private ZPositions zPositions;

        /// <summary>
        /// オートフォーカスのリトライ
        /// </summary>
        private AutoFocusRetryParameter autoFocusRetryParameter;

        /// <summary>
        /// 試料容器のテスト時の測定点
        /// </summary>
        private SampleContainerTestPointList sampleContainerTestPointList;

        /// <summary>
        /// レンズ毎の試料容器底面厚さ測定点
        /// </summary>
        private MeasureBottomThicknessLensList measureBottomThicknessLensList;

        /// <summary>
        /// 撮影系パラメータ
        /// </summary>
        private AcquisitionParameter acquisitionParameter;

        /// <summary>
        /// 逐次取得
        /// </summary>
        private SequentialAcquisitionParameter sequentialAcquisitionParameter;

        /// <summary>
        /// 領域測定パラメータ
        /// </summary>
        private MapParameter mapParameter;

        /// <summary>
        /// 最低限スレッドパラメータ
        /// </summary>
        private MinThreadParameter minThreadParameter;

        /// <summary>
        /// ポストプロセッサ設定
        /// </summary>
        private PostProcessorSetting postProcessorSetting = PostProcessorSetting.GenDefault();
        /// <summary>
        /// CellPathfinderSetting starts from its default here, and GenDefault does not set it, so a
        /// default object keeps this value. The loader replaces it with the file's value, or with
        /// another default when the element is missing.
        /// </summary>
        private CellPathfinderSetting cellPathfinderSetting = CellPathfinderSetting.GenDefault();

        /// <summary>
        /// その他のシステムパラメータ
        /// </summary>
        private OtherSystemParameters otherSystemParameters;

        /// <summary>
        /// OME 設定
        /// </summary>
        private OMEOptions omeOptions;

        /// <summary>
        /// デプロイ 設定
        /// </summary>
        private DeploySetting deploySetting;

        /// <summary>
        /// 外部制御設定
        /// </summary>
        private ExternalControlSetting externalControlSetting;        

        /// <summary>
        /// 頂点方向歪み補正のトリミングパラメータ
        /// </summary>
        private TrimmingParameterLimit trimmingParameterLimitOfGeometry = TrimmingParameterLimit.GenDefaultOfGeometryCorrection();

        /// <summary>
        /// ガスミキサー設定
        /// </summary>
        private GasMixerParameter gasMixerParameter;

        /// <summary>
        /// CV8kメタデータの設定
        /// </summary>
        private CV8kMetadataSystemParameter cvMetadataSystemParameter = CV8kMetadataSystemParameter.GenDefault();

        /// <summary>
        /// 自己診断パラメータ
        /// </summary>
        private SelfDiagnosisParameter selfDiagnosisParameter = SelfDiagnosisParameter.GenDefault();

        /// <summary>
        /// 簡易診断パラメータ(無ければ簡易診断のメニューを出さない)
        /// </summary>
        private SimpleDiagnosisParameter simpleDiagnosisParameter;

        #endregion フィールド

        #region プロパティ

        /// <summary>
        /// Struct Version
        /// </summary>
        public string StructVersion
        {
            get { return structVersion; }
            set { structVersion = value; }
        }

        /// <summary>
        /// ファイル情報
        /// </summary>
        public FileInformation FileInformation
        {
            get { return fileInformation; }
            set { fileInformation = value; }
        }

        /// <summary>
        /// シリアル通信
        /// </summary>
        public SerialCommunication SerialCommunication
        {
            get { return serialCommunication; }
            set { serialCommunication = value; }
        }

        /// <summary>
        /// バックラッシュ設定
        /// </summary>
        public BacklashSetting BacklashSetting
        {
            get { return backlashSetting; }
            set { backlashSetting = value; }
        }

        /// <summary>
        /// Ch別Z位置
        /// </summary>
        public ZPositions ZPositions
        {
            get { return zPositions; }
            set { zPositions = value; }
        }

        /// <summary>
        /// オートフォーカスのリトライ
        /// </summary>
        public AutoFocusRetryParameter AutoFocusRetryParameter
        {
            get { return autoFocusRetryParameter; }
            set { autoFocusRetryParameter = value; }
        }

        /// <summary>
        /// 試料容器のテスト時の測定点
        /// </summary>
        public SampleContainerTestPointList SampleContainerTestPointList
        {
            get { return sampleContainerTestPointList; }
            set { sampleContainerTestPointList = value; }
        }

        /// <summary>
        /// レンズ毎の試料容器底面厚さ測定点
        /// </summary>
        public MeasureBottomThicknessLensList MeasureBottomThicknessLensList
        {
            get { return measureBottomThicknessLensList; }
            set { measureBottomThicknessLensList = value; }
        }

        /// <summary>
        /// 撮影系パラメータ
        /// </summary>
        public AcquisitionParameter AcquisitionParameter
        {
            get { return acquisitionParameter; }
            set { acquisitionParameter = value; }
        }

        /// <summary>
        /// 逐次取得
        /// </summary>
        public SequentialAcquisitionParameter SequentialAcquisitionParameter
        {
            get { return sequentialAcquisitionParameter; }
            set { sequentialAcquisitionParameter = value; }
        }

        /// <summary>
        /// 領域測定パラメータ
        /// </summary>
        public MapParameter MapParameter
        {
            get { return mapParameter; }
            set { mapParameter = value; }
        }

        /// <summary>
        /// 最低限スレッドパラメータ
        /// </summary>
        public MinThreadParameter MinThreadParameter
        {
            get { return minThreadParameter; }
            set { minThreadParameter = value; }
        }

        /// <summary>
        /// ポストプロセッサ設定
        /// </summary>
        public PostProcessorSetting PostProcessorSetting
        {
            get { return postProcessorSetting; }
            set { postProcessorSetting = value; }
        }

        /// <summary>
        /// The CellPathfinder analysis program's setting
        /// </summary>
        public CellPathfinderSetting CellPathfinderSetting
        {
            get { return cellPathfinderSetting; }
            set { cellPathfinderSetting = value; }
        }

        /// <summary>
        /// その他のシステムパラメータ
        /// </summary>
        public OtherSystemParameters OtherSystemParameters
        {
            get { return otherSystemParameters; }
            set { otherSystemParameters = value; }
        }

        /// <summary>
        /// OME 設定
        /// </summary>
        public OMEOptions OMEOptions
        {
            get { return omeOptions; }
            set { omeOptions = value; }
        }

        /// <summary>
        /// デプロイ 設定
        /// </summary>
        public DeploySetting DeploySetting
        {
            get { return deploySetting; }
            set { deploySetting = value; }
        }

        /// <summary>
        /// 外部制御設定
        /// </summary>
        public ExternalControlSetting ExternalControlSetting
        {
            get { return externalControlSetting; }
            set { externalControlSetting = value; }
        }   

        /// <summary>
        /// 頂点方向歪み補正のトリミングパラメータ
        /// </summary>
        public TrimmingParameterLimit TrimmingParameterLimitOfGeometry
        {
            get { return trimmingParameterLimitOfGeometry; }
            set { trimmingParameterLimitOfGeometry = value; }
        }      
    
        /// <summary>
        /// ガスミキサー設定
        /// </summary>
        public GasMixerParameter GasMixerParameter
        {
            get { return gasMixerParameter; }
            set { gasMixerParameter = value; }
        }

        /// <summary>
        /// CV8kメタデータ設定
        /// </summary>
        public CV8kMetadataSystemParameter CVMetadataSystemParameter
        {
            get { return this.cvMetadataSystemParameter; }
            set { this.cvMetadataSystemParameter = value; }
        }

        /// <summary>
        /// 自己診断パラメータ
        /// </summary>
        public SelfDiagnosisParameter SelfDiagnosisParameter
        {
            get { return this.selfDiagnosisParameter; }
            set { this.selfDiagnosisParameter = value; }
        }

        /// <summary>
        /// 簡易診断パラメータ
        /// </summary>
        public SimpleDiagnosisParameter SimpleDiagnosisParameter
        {
            get { return this.simpleDiagnosisParameter; }
            set { this.simpleDiagnosisParameter = value; }
        }

        #endregion プロパティ

        #endregion メンバ定義

        /// <summary>
        /// ファイルからロードして作る。
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static SystemSetting Load(string path)
        {
            // No exception is caught here. An error raised while reading the file or while
            // building a sub-setting reaches the caller.
            return GetInstance(ICMSchemaUtil.Load(path));
        }

        /// <summary>
        /// ファイルに保存する
        /// </summary>
        /// <param name="path"></param>
        public void Save(string path)
        {
            // Creation time and user are stamped only when no file exists yet at the path, so
            // overwriting a file keeps the values loaded from it. FileInformation must be
            // non-null. It is changed in memory even if the write then fails.
            if (!System.IO.File.Exists(path))
            {
                this.FileInformation.CreateTime = DateTimeOffset.Now;
                this.FileInformation.CreateUser = Environment.UserName;
            }
            // The last-update stamp is set on every save, before the element tree is built, so the
            // written file carries this save's time and the current user name.
            this.FileInformation.LastUpdateTime = DateTimeOffset.Now;
            this.FileInformation.LastUpdateUser = Environment.UserName;
            // The tree is built only now, so the stamps set above are included in it.
            ICMSchemaUtil.Save(path, this.GetElement());
        }

        public static SystemSetting GetInstance(XElement element)
        {
            // A fresh instance keeps the constructor and field-initializer defaults for any part
            // the loader does not overwrite. Examples are TrimmingParameterLimitOfGeometry and
            // CVMetadataSystemParameter when their elements are missing.
            SystemSetting data = new SystemSetting();

            // The namespace passed here is ICMSchemaUtil.NS, the same one GetElement uses for the
            // root, its attribute and every child name read here.
            data.SetValuesFromXElement(element, ICMSchemaUtil.NS);

            return data;
        }

        /// <summary>
        /// The parts written without a null check must all be set first, or this method throws.
        /// Instances from GenDefault or GetInstance meet this. Parts the loader may leave null, such
        /// as DeploySetting and ExternalControlSetting, are left out when null.
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);

            // StructVersion is an attribute of the root. A null value leaves the attribute out,
            // and the loader then reads it back as null.
            element.SetAttributeValue(ns + "StructVersion", this.StructVersion);

            // Children are added in a fixed order, which sets the layout of the saved file. The
            // loader looks each child up by name, so it does not depend on this order.
            element.Add(this.FileInformation.GetElement("FileInformation"));
            element.Add(this.SerialCommunication.GetElement());
            element.Add(this.BacklashSetting.GetElement());
            element.Add(this.ZPositions.GetElement());
            element.Add(this.AutoFocusRetryParameter.GetElement());
            // These two are checked for null here, although the loader always gives them a value,
            // either from the file or from GenDefault.
            if (this.SampleContainerTestPointList != null) element.Add(this.SampleContainerTestPointList.GetElement());
            if (this.MeasureBottomThicknessLensList != null) element.Add(this.MeasureBottomThicknessLensList.GetElement());
            element.Add(this.AcquisitionParameter.GetElement());
            element.Add(this.SequentialAcquisitionParameter.GetElement());
            element.Add(this.MapParameter.GetElement());
            if (this.MinThreadParameter != null) element.Add(this.MinThreadParameter.GetElement());
            // PostProcessorSetting and CellPathfinderSetting start with field defaults and are
            // always set by the loader. A caller may still set them to null, and then they are
            // left out.
            if (this.PostProcessorSetting != null) element.Add(this.PostProcessorSetting.GetElement());
            if (this.CellPathfinderSetting != null) element.Add(this.CellPathfinderSetting.GetElement());
            element.Add(this.OtherSystemParameters.GetElement());
            element.Add(this.OMEOptions.GetElement());
            if (this.DeploySetting != null) element.Add(this.DeploySetting.GetElement());
            if (this.ExternalControlSetting != null) element.Add(this.ExternalControlSetting.GetElement());
            // The geometry trimming limits are written under the property's own name, which is the
            // same name the loader looks up, so this part round-trips through the file.
            element.Add(this.TrimmingParameterLimitOfGeometry.GetElement(nameof(TrimmingParameterLimitOfGeometry)));
            element.Add(this.CVMetadataSystemParameter.GetElement());
            // GasMixerParameter has no null check, so an object must have one before it is saved.
            // The loader and GenDefault both supply it.
            element.Add(this.GasMixerParameter.GetElement());
            if (this.SelfDiagnosisParameter != null) element.Add(this.SelfDiagnosisParameter.GetElement());
            // SimpleDiagnosisParameter is written only when present, and the loader leaves it null
            // when its element is missing. An absent element therefore stays absent across a load
            // and save.
            if (this.SimpleDiagnosisParameter != null) element.Add(this.SimpleDiagnosisParameter.GetElement());

            return element;
        }

        private void SetValuesFromXElement(XElement element, XNamespace ns)
        {
            // The string cast yields null when StructVersion is missing, and that null replaces
            // the constructor's value.
            this.StructVersion = (string)element.Attribute(ns + "StructVersion");

            // These five parts are required. Element returns null for a missing child, and that
            // null is passed straight to GetInstance. BacklashSetting.GetInstance, for one, then
            // fails when it reads attributes from the null element.
            this.FileInformation = Schema.FileInformation.GetInstance(element.Element(ns + "FileInformation"));
            this.SerialCommunication = Schema.SerialCommunication.GetInstance(element.Element(ns + "SerialCommunication"));
            this.BacklashSetting = Schema.BacklashSetting.GetInstance(element.Element(ns + "BacklashSetting"));
            this.ZPositions = Schema.ZPositions.GetInstance(element.Element(ns + "ZPositions"));
            this.AutoFocusRetryParameter = Schema.AutoFocusRetryParameter.GetInstance(element.Element(ns + "AutoFocusRetryParameter"));
            {
                // Each block below has its own scope, so the local name el can be reused. A
                // missing element here is replaced by the GenDefault value, so a file without this
                // part still loads with a full list.
                var el = element.Element(ns + "SampleContainerTestPointList");
                if (el != null)
                {
                    this.SampleContainerTestPointList = Schema.SampleContainerTestPointList.GetInstance(el);
                }
                else
                {
                    this.SampleContainerTestPointList = Schema.SampleContainerTestPointList.GenDefault();
                }
            }
            {
                var el = element.Element(ns + "MeasureBottomThicknessLensList");
                if (el != null)
                {
                    this.MeasureBottomThicknessLensList = Schema.MeasureBottomThicknessLensList.GetInstance(el);
                }
                else
                {
                    this.MeasureBottomThicknessLensList = Schema.MeasureBottomThicknessLensList.GenDefault();
                }
            }
            {
                var el = element.Element(ns + "AcquisitionParameter");
                // This uses the same fallback in conditional form: the element's values when it is
                // present, otherwise AcquisitionParameter.GenDefault.
                this.AcquisitionParameter = el != null ? Schema.AcquisitionParameter.GetInstance(el) : Schema.AcquisitionParameter.GenDefault();
            }
            // SequentialAcquisitionParameter and MapParameter have no fallback. Like the required
            // parts above, their GetInstance receives null when the element is missing.
            this.SequentialAcquisitionParameter = Schema.SequentialAcquisitionParameter.GetInstance(element.Element(ns + "SequentialAcquisitionParameter"));
            this.MapParameter = Schema.MapParameter.GetInstance(element.Element(ns + "MapParameter"));
            {
                var el = element.Element(ns + "MinThreadParameter");
                this.MinThreadParameter = el != null ? Schema.MinThreadParameter.GetInstance(el) : Schema.MinThreadParameter.GenDefault();
            }
            {
                var el = element.Element(ns + "PostProcessorSetting");
                this.PostProcessorSetting = el != null ? Schema.PostProcessorSetting.GetInstance(el) : Schema.PostProcessorSetting.GenDefault();
            }
            {
                // This lookup uses the class's Element_Name constant instead of a literal, so the
                // name read is whatever that constant holds.
                var el = element.Element(ns + Schema.CellPathfinderSetting.Element_Name);
                this.CellPathfinderSetting = el != null ? Schema.CellPathfinderSetting.GetInstance(el) : Schema.CellPathfinderSetting.GenDefault();
            }
            // OtherSystemParameters and OMEOptions are also read without a fallback.
            this.OtherSystemParameters = Schema.OtherSystemParameters.GetInstance(element.Element(ns + "OtherSystemParameters"));
            this.OMEOptions = Schema.OMEOptions.GetInstance(element.Element(ns + "OMEOptions"));

            {
                // DeploySetting has no field initializer. A file without it therefore loads with
                // DeploySetting null, and GetElement then skips it.
                if (element.Element(ns + "DeploySetting") != null)
                {
                    this.DeploySetting = Schema.DeploySetting.GetInstance(element.Element(ns + "DeploySetting"));
                }
            }

            {
                // nameof gives the plain text "ExternalControlSetting", so the element name read
                // here follows the property name.
                var el = element.Element(ns + nameof(ExternalControlSetting));
                if (el != null)
                {
                    // A missing element leaves ExternalControlSetting null, because no field
                    // initializer supplies one. GetElement then leaves it out.
                    this.ExternalControlSetting = ExternalControlSetting.GetInstance(el);
                }
            }

            {
                // When this element is missing, the GenDefaultOfGeometryCorrection value from the
                // field initializer stays in place instead of becoming null.
                var el = element.Element(ns + nameof(TrimmingParameterLimitOfGeometry));
                if (el != null)
                {
                    this.TrimmingParameterLimitOfGeometry = TrimmingParameterLimit.GetInstance(el);
                }
            }
            {
                var el = element.Element(ns + nameof(CVMetadataSystemParameter));
                if (el != null)
                {
                    // A missing element likewise keeps the CV8kMetadataSystemParameter.GenDefault
                    // value from the field initializer.
                    this.CVMetadataSystemParameter = CV8kMetadataSystemParameter.GetInstance(el);
                }
            }
            {
                var el = element.Element(ns + nameof(GasMixerParameter));
                // The loader and GenDefault call different factories for this part when no file
                // value exists: GenDefaultICM here, and GasMixerParameter.GenDefault in
                // GenDefault.
                this.GasMixerParameter = el != null ? Schema.GasMixerParameter.GetInstance(el) : Schema.GasMixerParameter.GenDefaultICM();
            }
            {
                var el = element.Element(ns + nameof(SelfDiagnosisParameter));
                // The field already holds a default, but this assignment replaces it with a new
                // GenDefault instance when the element is missing.
                this.SelfDiagnosisParameter = el != null ? Schema.SelfDiagnosisParameter.GetInstance(el) : Schema.SelfDiagnosisParameter.GenDefault();
            }
            {
                var el = element.Element(ns + SimpleDiagnosisParameter.Element_Name);
                // Unlike the other optional parts, a missing element sets this to null instead of
                // a default.
                this.SimpleDiagnosisParameter = el != null ? Schema.SimpleDiagnosisParameter.GetInstance(el) : null;
            }
        }

        /// <summary>
        /// デフォルト値を生成する
        /// </summary>
        /// <returns></returns>
        public static SystemSetting GenDefault()
        {
            // The initializer sets every part that GetElement writes without a null check, so the
            // result can be saved directly. PostProcessorSetting is replaced with a new default.
            // CellPathfinderSetting and SelfDiagnosisParameter keep their field defaults, and
            // SimpleDiagnosisParameter stays null. FileInformation carries the class's element
            // name and Current_Version "7.0", and its last-update fields are left for Save to
            // stamp.
            var instance = new SystemSetting()
            {
                StructVersion = Struct_Version,

                FileInformation = new FileInformation()
                {
                    Name = Element_Name,
                    Version = SystemSetting.Current_Version,
                    CreateTime = DateTimeOffset.Now,
                    CreateUser = "Welbetor"
                },
                SerialCommunication = Schema.SerialCommunication.GenDefaultICM(),
                BacklashSetting = Schema.BacklashSetting.GenDefault(),
                ZPositions = Schema.ZPositions.GenDefault(),
                AutoFocusRetryParameter = Schema.AutoFocusRetryParameter.GenDefault(),
                SampleContainerTestPointList = Schema.SampleContainerTestPointList.GenDefault(),
                MeasureBottomThicknessLensList = Schema.MeasureBottomThicknessLensList.GenDefault(),
                AcquisitionParameter = Schema.AcquisitionParameter.GenDefault(),
                SequentialAcquisitionParameter = Schema.SequentialAcquisitionParameter.GenDefault(),
                MapParameter = Schema.MapParameter.GenDefault(),
                MinThreadParameter = Schema.MinThreadParameter.GenDefault(),
                PostProcessorSetting = Schema.PostProcessorSetting.GenDefault(),
                OtherSystemParameters = Schema.OtherSystemParameters.GenDefault(),
                OMEOptions = Schema.OMEOptions.GenDefault(),
                DeploySetting = Schema.DeploySetting.GenDefault(),
                ExternalControlSetting = Robot.ExternalControlSetting.GenDefaultICM(),                
                TrimmingParameterLimitOfGeometry = TrimmingParameterLimit.GenDefaultOfGeometryCorrection(),
                CVMetadataSystemParameter = CV8kMetadataSystemParameter.GenDefault(),
                GasMixerParameter = GasMixerParameter.GenDefault(),
            };

            return instance;
        }
    }
}
