/*
 * Holds the control software's miscellaneous environment settings and round-trips them as one XML
 * element whose settings are child elements, not attributes. When reading, the first seven
 * children are required; the later ones are optional and fall back to private constants or
 * literals when absent, so older files that lack them still load. GetInstance starts from a plain
 * new instance, not GenDefault, so only those fallbacks and the field initializers supply defaults
 * on load. GetElement always writes every setting, so a file it saves contains all children.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 制御ソフトウェアにおける環境設定項目で使用するパラメータ。
    /// ただし、CancelObjectiveLensRestrictionのみ認識アプリ向けの項目。
    /// </summary>
    [Serializable]
    public class OtherSystemParameters
    {
        public const string Element_Name = "OtherSystemParameters";

        /// <summary>
        /// These fallbacks are shared by GenDefault and SetValuesFromXElement, so changing one
        /// constant changes both the default instance and the value used when a file lacks the
        /// element.
        /// </summary>
        private const int Number_Of_SUPPRESS_GC = 1_000;
        private const int SYSTEM_DRIVE_MARGIN_GB = 30;
        private const int DATA_DRIVE_MARGIN_GB = 1;
        private const int DISK_SPACE_CHECK_TIME = 60;
        /// <summary>
        /// Only SetValuesFromXElement uses these; GenDefault writes 409M and 316M as literals, so
        /// the two places must be kept equal by hand.
        /// </summary>
        private static readonly decimal STAGE_CENTER_OFFSET_X = 409M;
        private static readonly decimal STAGE_CENTER_OFFSET_Y = 316M;

        private int systemLogFileSavingCount;
        private bool suppressesTraceLog;
        private int imageFileMaxByFolder;
        private bool cancelObjectiveLensRestriction;
        private double enabledWellOccupancyRatioOfSameArea;
        private double enabledWellOccupancyRatioOfEachArea;
        private int delayAfterExciterPowerOff;
        private decimal stageCenterOffsetX;
        private decimal stageCenterOffsetY;
        private int numberOfSuppressGCWithImageStackMerge;
        private int systemDriveMarginGB;
        private int dataDriveMarginGB;
        private int diskSpaceCheckTime;
        /// <summary>
        /// The initializer, the fallback in SetValuesFromXElement and GenDefault all give true.
        /// </summary>
        private bool isCheckDisplayDPI = true;

        /// <summary>容器 AF の最適レンズ制限を使うかどうか(乾燥レンズと、給水対象でない水浸レンズに使う)</summary>
        public bool OptimalLensRestrictionForContainerAF { get; set; }

        /// <summary>チャネルに対する対物レンズの制限を解除するかどうか</summary>
        public bool CancelChannelRestrictionOfObjectiveLens { get; set; }

        /// <summary>ウェルを撮像できるウェルとみなす、ウェル半径に対する外側の比率(1 ならウェルの縁まで)</summary>
        public double OuterRatioForDeterminingEnabledWell { get; set; } = 1.0;

        /// <summary>システムログファイルの保存数</summary>
        public int SystemLogFileSavingCount
        {
            get { return systemLogFileSavingCount; }
            set { systemLogFileSavingCount = value; }
        }

        /// <summary>トレースログ出力を抑制するかどうか</summary>
        public bool SuppressesTraceLog
        {
            get { return suppressesTraceLog; }
            set { suppressesTraceLog = value; }
        }

        /// <summary>
        /// Well-Plate 内の測定点保存用フォルダ[XY(n)_Image00]内にImageFileMaxByFolder に指定した数の画像が格納されると[XY(n)_Image01]を生成して測定点保存する
        /// 0 なら分割しない
        /// </summary>
        public int ImageFileMaxByFolder
        {
            get { return imageFileMaxByFolder; }
            set { imageFileMaxByFolder = value; }
        }

        /// <summary>測定条件の対物レンズ制限を解除するかどうか</summary>
        public bool CancelObjectiveLensRestriction
        {
            get { return cancelObjectiveLensRestriction; }
            set { cancelObjectiveLensRestriction = value; }
        }

        /// <summary>有効ウェルの面積占有率=ウェルが含まれる領域の面積に対する当該ウェルの面積の比の、ウェル内焦点合わせの倍率選択で使用する閾値</summary>
        public double EnabledWellOccupancyRatioOfSameArea
        {
            get { return enabledWellOccupancyRatioOfSameArea; }
            set { enabledWellOccupancyRatioOfSameArea = value; }
        }

        /// <summary>有効ウェルの面積占有率=ウェルが含まれる領域の面積に対する当該ウェルの面積の比の、Area間焦点合わせの倍率選択で使用する閾値</summary>
        public double EnabledWellOccupancyRatioOfEachArea
        {
            get { return enabledWellOccupancyRatioOfEachArea; }
            set { enabledWellOccupancyRatioOfEachArea = value; }
        }

        /// <summary>
        /// ウェル切換/XY軸移動後にON入力待ち設定された装置（照明装置、蛍光装置）の電源をOFFする待機時間（秒）
        /// </summary>
        public int DelayAfterExciterPowerOff
        {
            get { return delayAfterExciterPowerOff; }
            set { delayAfterExciterPowerOff = value; }
        }

        /// <summary>ステージ座標系の中心オフセット値X</summary>
        public decimal StageCenterOffsetX
        {
            get { return stageCenterOffsetX; }
            set { stageCenterOffsetX = value; }
        }

        /// <summary>ステージ座標系の中心オフセット値Y</summary>
        public decimal StageCenterOffsetY
        {
            get { return stageCenterOffsetY; }
            set { stageCenterOffsetY = value; }
        }

        /// <summary>
        /// 測定処理において画像データをマージ処理する際に、
        /// GC.Collect()によるガベージコレクションを何面処理実行するかを示す数
        /// </summary>
        public int NumberOfSuppressGCWithImageStackMerge
        {
            get { return numberOfSuppressGCWithImageStackMerge; }
            set { numberOfSuppressGCWithImageStackMerge = value; }
        }

        /// <summary>システムドライブに必要な空き容量（GB単位）</summary>
        public int SystemDriveMarginGB
        {
            get { return systemDriveMarginGB; }
            set { systemDriveMarginGB = value; }
        }

        /// <summary>データ格納ドライブに必要な空き容量（GB単位）</summary>
        public int DataDriveMarginGB
        {
            get { return dataDriveMarginGB; }
            set { dataDriveMarginGB = value; }
        }

        /// <summary>ドライブ空き容量チェック間隔（分単位）</summary>
        public int DiskSpaceCheckTime
        {
            get { return diskSpaceCheckTime; }
            set { diskSpaceCheckTime = value; }
        }

        /// <summary>ディスプレイDPI チェックを実施するかどうか</summary>
        /// <remarks>
        /// 制御アプリ v1.3.0.0 で追加された設定項目。上位アプリは認識していない。
        /// 過去バージョンとの互換性を保つための対応で、本来は OtherSystemParameters の必須項目とすべき。
        /// </remarks>
        public bool IsCheckDisplayDPI
        {
            get { return isCheckDisplayDPI; }
            set { isCheckDisplayDPI = value; }
        }

        /// <summary>
        /// The new instance's zero and false values never survive a load: required settings throw
        /// when missing, and optional ones are always assigned a fallback.
        /// </summary>
        public static OtherSystemParameters GetInstance(XElement element)
        {
            OtherSystemParameters parameter = new OtherSystemParameters();
            parameter.SetValuesFromXElement(element, ICMSchemaUtil.NS);
            return parameter;
        }

        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);

            // Values are written in XmlConvert form, so the explicit XElement conversions used
            // when reading parse them back unchanged.
            element.Add(new XElement(ns + "SystemLogFileSavingCount", this.SystemLogFileSavingCount));
            element.Add(new XElement(ns + "SuppressesTraceLog", this.SuppressesTraceLog));
            element.Add(new XElement(ns + "ImageFileMaxByFolder", this.ImageFileMaxByFolder));
            element.Add(new XElement(ns + "CancelObjectiveLensRestriction", this.CancelObjectiveLensRestriction));
            element.Add(new XElement(ns + "EnabledWellOccupancyRatioOfSameArea", this.EnabledWellOccupancyRatioOfSameArea));
            element.Add(new XElement(ns + "EnabledWellOccupancyRatioOfEachArea", this.EnabledWellOccupancyRatioOfEachArea));
            element.Add(new XElement(ns + "DelayAfterExciterPowerOff", this.DelayAfterExciterPowerOff));
            element.Add(new XElement(ns + "StageCenterOffsetX", StageCenterOffsetX));
            element.Add(new XElement(ns + "StageCenterOffsetY", StageCenterOffsetY));
            element.Add(new XElement(ns + "NumberOfSuppressGCWithImageStackMerge", NumberOfSuppressGCWithImageStackMerge));
            element.Add(new XElement(ns + "SystemDriveMarginGB", SystemDriveMarginGB));
            element.Add(new XElement(ns + "DataDriveMarginGB", DataDriveMarginGB));
            element.Add(new XElement(ns + "DiskSpaceCheckTime", DiskSpaceCheckTime));
            element.Add(new XElement(ns + "IsCheckDisplayDPI", IsCheckDisplayDPI));
            element.Add(new XElement(ns + "OptimalLensRestrictionForContainerAF", OptimalLensRestrictionForContainerAF));
            element.Add(new XElement(ns + "CancelChannelRestrictionOfObjectiveLens", CancelChannelRestrictionOfObjectiveLens));
            element.Add(new XElement(ns + "OuterRatioForDeterminingEnabledWell", OuterRatioForDeterminingEnabledWell));
            return element;
        }

        private void SetValuesFromXElement(XElement element, XNamespace ns)
        {
            // Required: the explicit int, bool and double conversions of XElement throw
            // ArgumentNullException when the element is missing, so the first seven settings must
            // be present.
            this.SystemLogFileSavingCount = (int)element.Element(ns + "SystemLogFileSavingCount");
            this.SuppressesTraceLog = (bool)element.Element(ns + "SuppressesTraceLog");
            this.ImageFileMaxByFolder = (int)element.Element(ns + "ImageFileMaxByFolder");
            this.CancelObjectiveLensRestriction = (bool)element.Element(ns + "CancelObjectiveLensRestriction");
            this.EnabledWellOccupancyRatioOfSameArea = (double)(double)element.Element(ns + "EnabledWellOccupancyRatioOfSameArea");
            this.EnabledWellOccupancyRatioOfEachArea = (double)(double)element.Element(ns + "EnabledWellOccupancyRatioOfEachArea");
            this.DelayAfterExciterPowerOff = (int)element.Element(ns + "DelayAfterExciterPowerOff");
            // The nullable conversion returns null for a missing element, so the fallback applies;
            // for example, a file without StageCenterOffsetX gets 409. An element that is present
            // but not a number still throws FormatException.
            this.StageCenterOffsetX = (decimal?)element.Element(ns + "StageCenterOffsetX") ?? STAGE_CENTER_OFFSET_X;
            this.StageCenterOffsetY = (decimal?)element.Element(ns + "StageCenterOffsetY") ?? STAGE_CENTER_OFFSET_Y;

            var suppressCount = element.Element(ns + "NumberOfSuppressGCWithImageStackMerge");
            // The explicit null check has the same effect as the nullable-cast pattern above: a
            // missing element gives 1000 and a present one must parse as int.
            this.NumberOfSuppressGCWithImageStackMerge = suppressCount != null ? (int)suppressCount : Number_Of_SUPPRESS_GC;

            var drvSys = element.Element(ns + "SystemDriveMarginGB");
            this.SystemDriveMarginGB = drvSys != null ? (int)drvSys : SYSTEM_DRIVE_MARGIN_GB;

            var marginGB = element.Element(ns + "DataDriveMarginGB");
            this.DataDriveMarginGB = marginGB != null ? (int)marginGB : DATA_DRIVE_MARGIN_GB;

            var time = element.Element(ns + "DiskSpaceCheckTime");
            this.DiskSpaceCheckTime = time != null ? (int)time : DISK_SPACE_CHECK_TIME;

            var checkFlag = element.Element(ns + "IsCheckDisplayDPI");
            this.IsCheckDisplayDPI = checkFlag != null ? (bool)checkFlag : true; // デフォルト値でチェックするように設定

            // The fallbacks false, false and 1.0 match the values a new instance already holds.
            this.OptimalLensRestrictionForContainerAF = (bool?)element.Element(ns + "OptimalLensRestrictionForContainerAF") ?? false;
            this.CancelChannelRestrictionOfObjectiveLens = (bool?)element.Element(ns + "CancelChannelRestrictionOfObjectiveLens") ?? false;
            this.OuterRatioForDeterminingEnabledWell = (double?)element.Element(ns + "OuterRatioForDeterminingEnabledWell") ?? 1.0;
        }

        /// <summary>
        /// OptimalLensRestrictionForContainerAF, CancelChannelRestrictionOfObjectiveLens and
        /// OuterRatioForDeterminingEnabledWell are not set here, so they take false, false and 1.0
        /// from their types and initializer.
        /// </summary>
        public static OtherSystemParameters GenDefault()
        {
            return new OtherSystemParameters
            {
                SystemLogFileSavingCount = 365,
                SuppressesTraceLog = false,
                ImageFileMaxByFolder = 1000,
                CancelObjectiveLensRestriction = false,
                EnabledWellOccupancyRatioOfSameArea = 0.8,
                EnabledWellOccupancyRatioOfEachArea = 0.6,
                DelayAfterExciterPowerOff = 0,
                StageCenterOffsetX = 409M,
                StageCenterOffsetY = 316M,
                NumberOfSuppressGCWithImageStackMerge = Number_Of_SUPPRESS_GC,
                SystemDriveMarginGB = SYSTEM_DRIVE_MARGIN_GB,
                DataDriveMarginGB = DATA_DRIVE_MARGIN_GB,
                DiskSpaceCheckTime = DISK_SPACE_CHECK_TIME,
                IsCheckDisplayDPI = true,
            };
        }
    }
}
