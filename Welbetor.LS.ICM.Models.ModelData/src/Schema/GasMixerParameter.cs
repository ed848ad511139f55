/*
 * Groups the gas mixer's serial link settings with its retry and concentration monitoring values,
 * and converts both to and from XML in the schema namespace. GasMixerParameter owns one
 * SerialCommunication and one GasMixerInfo and writes each as a child element. When reading, it
 * treats the GasMixerInfo child as optional and falls back to that class's built-in values.
 * GasMixerInfo stores its five numeric settings as attributes named after the properties;
 * GetElement writes neither its warning display item nor its product constant.
 */
using System;
using System.Xml.Linq;
using System.Xml.Serialization;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// ガスミキサーパラメータ
    /// </summary>
    [System.Serializable]
    public class GasMixerParameter
    {
        #region Element Names
        /// <summary>XML要素名</summary>
        public const string Element_Name = "GasMixerParameter";
        /// <summary>ICMミキサー通信用ボーレート115200 bps</summary>
        public const int BaudRateICM = 115200;
        #endregion

        #region フィールド
        private SerialCommunication serialCommunication;
        private GasMixerInfo gasMixerInfo;
        #endregion

        #region Constructors
        /// <summary>
        /// 規定値で初期化されたインスタンスを生成します。
        /// </summary>
        public GasMixerParameter()
        {
            // Both members are created here so that an instance is usable without loading;
            // SetValuesFromXElement later replaces them.
            this.SerialCommunication = new SerialCommunication();
            this.GasMixerInfo = new GasMixerInfo();
        }
        #endregion

        #region Properties
        /// <summary>シリアル通信設定</summary>
        public SerialCommunication SerialCommunication { get => serialCommunication; set => serialCommunication = value; }
        /// <summary>ガスミキサー情報</summary>
        public GasMixerInfo GasMixerInfo { get => gasMixerInfo; set => gasMixerInfo = value; }
        #endregion

        #region Methods
        /// <summary>
        /// 指定されたエレメントからインスタンスを生成します。
        /// </summary>
        /// <param name="element">エレメント</param>
        /// <returns>新しいインスタンス</returns>
        public static GasMixerParameter GetInstance(XElement element)
        {
            var cp = new GasMixerParameter();
            cp.SetValuesFromXElement(element, ICMSchemaUtil.NS);

            return cp;
        }

        /// <summary>
        /// XElement形式でインスタンスの値を取得します。
        /// </summary>
        /// <returns>XElementインスタンス</returns>
        public XElement GetElement()
        {
            var ns = ICMSchemaUtil.NS;
            var element = new XElement(ns + Element_Name);

            // Both members must be non-null; the reader finds each child by name, so their order
            // in the element does not matter.
            element.Add(this.SerialCommunication.GetElement());
            element.Add(this.GasMixerInfo.GetElement());

            return element;
        }

        private void SetValuesFromXElement(XElement element, XNamespace ns)
        {
            // The serial child is looked up by a literal name and passed as found to
            // SerialCommunication.GetInstance, so the name must match the element that class
            // writes.
            this.SerialCommunication = SerialCommunication.GetInstance(element.Element(ns + "SerialCommunication"));
            var elmGasMixerInfo = element.Element(ns + GasMixerInfo.Element_Name);
            // An element without mixer info still loads, and the new GasMixerInfo gets its
            // initializer values: 1 retry, a 10 s wait, 40 min, 30 s and a limit of 18.
            this.GasMixerInfo = (elmGasMixerInfo != null) ? GasMixerInfo.GetInstance(elmGasMixerInfo) : new GasMixerInfo();
        }

        /// <summary>
        /// デフォルト値で初期化されたインスタンスを生成します。
        /// </summary>
        /// <returns>新しいインスタンス</returns>
        public static GasMixerParameter GenDefault()
        {
            // Returns exactly what GenDefaultICM returns.
            return GenDefaultICM();
        }

        /// <summary>
        /// ICM用にデフォルト値で初期化されたインスタンスを生成します。
        /// </summary>
        /// <returns>新しいインスタンス</returns>
        public static GasMixerParameter GenDefaultICM()
        {
            // The default link uses a fixed serial port name and the 115200 bps rate, with
            // DummyDevice left null.
            return new GasMixerParameter
            {
                SerialCommunication = new SerialCommunication
                {
                    SerialPort = "COM4",
                    Name = "Default COM Port",
                    BaudRate = BaudRateICM,
                    DummyDevice = null

                },
                GasMixerInfo = new GasMixerInfo(),
            };
        }
        #endregion
    }

    /// <summary>
    /// ガスミキサーパラメータ
    /// </summary>
    [Serializable]
    public class GasMixerInfo
    {
        #region Element Names
        /// <summary>XML要素名</summary>
        public const string Element_Name = "GasMixerInfo";
        #endregion

        #region プロパティ
        /// <summary>
        /// 通信リトライリミット回数
        /// </summary>
        public int RetryResetCount { get; set; } = 1;
        /// <summary>
        /// ステータス失敗時リセットまでの待機時間[秒]
        /// </summary>
        public int RetryResetWaitSeconds { get; set; } = 10;
        /// <summary>
        /// ステータス失敗時ガスミキサーパラメータログ保存時間[分]
        /// </summary>
        public int StatusStableTimerMinutes { get; set; } = 40;
        /// <summary>
        /// 濃度低下検知秒数
        /// </summary>
        public int ConcentrationDecreaseDetectionSeconds { get; set; } = 30;
        /// <summary>
        /// 濃度限界値
        /// </summary>
        public int ConcentrationLimit { get; set; } = 18;

        /// <summary>
        /// 濃度警告のバー表示
        /// </summary>
        [XmlIgnore]
        public BoolSettingItemBase WarningDisplay { get; set; } = new BoolSettingItemBase
        {
            Attribute = new ItemAttr { Caption = "CO2 WARNING", Description = "CO2 Concentration Control is Unstable." },
        };

        /// <summary>
        /// ガスミキサー製品
        /// </summary>
        [XmlIgnore]
        public static string PRODUCT { get; } = "CQGASMX";
        #endregion

        #region メソッド
        /// <summary>
        /// 指定されたエレメントからインスタンスを生成します。
        /// </summary>
        /// <param name="element">エレメント</param>
        /// <returns>新しいインスタンス</returns>
        public static GasMixerInfo GetInstance(XElement element)
        {
            // Unlike the parent's optional handling of this element, here every attribute must
            // exist once the element is present.
            var cp = new GasMixerInfo();
            cp.SetValuesFromXElement(element, ICMSchemaUtil.NS);

            return cp;
        }

        /// <summary>
        /// XElement形式でインスタンスの値を取得します。
        /// </summary>
        /// <returns>XElementインスタンス</returns>
        public XElement GetElement()
        {
            var ns = ICMSchemaUtil.NS;
            var element = new XElement(ns + Element_Name);

            // The attribute names come from nameof, so renaming a property changes the stored
            // format.
            element.SetAttributeValue(ns + nameof(RetryResetCount), this.RetryResetCount);
            element.SetAttributeValue(ns + nameof(RetryResetWaitSeconds), this.RetryResetWaitSeconds);
            element.SetAttributeValue(ns + nameof(StatusStableTimerMinutes), this.StatusStableTimerMinutes);
            element.SetAttributeValue(ns + nameof(ConcentrationDecreaseDetectionSeconds), this.ConcentrationDecreaseDetectionSeconds);
            element.SetAttributeValue(ns + nameof(ConcentrationLimit), this.ConcentrationLimit);

            return element;
        }

        private void SetValuesFromXElement(XElement element, XNamespace ns)
        {
            // A missing attribute makes the int conversion throw ArgumentNullException. The
            // initializer values therefore apply only when the whole element is absent, not
            // attribute by attribute.
            RetryResetCount = (int)element.Attribute(ns + nameof(RetryResetCount));
            RetryResetWaitSeconds = (int)element.Attribute(ns + nameof(RetryResetWaitSeconds));
            StatusStableTimerMinutes = (int)element.Attribute(ns + nameof(StatusStableTimerMinutes));
            ConcentrationDecreaseDetectionSeconds = (int)element.Attribute(ns + nameof(ConcentrationDecreaseDetectionSeconds));
            ConcentrationLimit = (int)element.Attribute(ns + nameof(ConcentrationLimit));
        }
        #endregion
    }
}
