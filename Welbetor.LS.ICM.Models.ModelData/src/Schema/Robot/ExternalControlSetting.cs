/*
 * Holds whether the instrument accepts external control, together with its settings, and maps them
 * to and from one XML element. GetInstance and GetElement handle only the four persisted values.
 * The properties marked XmlIgnore hold runtime values that neither method touches.
 */
using System;
using System.Xml.Linq;
using System.Xml.Serialization;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema.Robot
{
    /// <summary>
    /// 外部制御設定
    /// </summary>
    [Serializable]
    public class ExternalControlSetting
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "ExternalControlSetting";

        /// <summary> 外部制御を受け付けるかどうか </summary>
        public bool IsEnabled { get; set; }

        /// <summary> 外部制御サービスの URI </summary>
        public string ServiceURI { get; set; }

        /// <summary> イベント受信側の証明書失効リストのシリアル番号 </summary>
        public string CrlSerialNumberOfEventReceiver { get; set; }

        /// <summary> アラームを自動で抑止するかどうか </summary>
        public bool AutoSuppressAlarmMode { get; set; }

        /// <summary> 管理ツールで編集を始めたときの URI(予約を消すために覚える。保存しない) </summary>
        [XmlIgnore]
        public string TempServiceURI { get; set; }

        /// <summary> 起動元プロセスの ID(保存しない) </summary>
        [XmlIgnore]
        public int? ProcessID { get; set; }

        /// <summary> 起動元との通信パイプのアドレス(保存しない) </summary>
        [XmlIgnore]
        public string PipeAddress { get; set; }

        /// <summary>
        /// インスタンスを取得します。IsEnabled は必須、他は省略可。
        /// </summary>
        public static ExternalControlSetting GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            return new ExternalControlSetting
            {
                IsEnabled = (bool)element.Attribute(ns + nameof(IsEnabled)),
                ServiceURI = (string)element.Attribute(ns + nameof(ServiceURI)),
                CrlSerialNumberOfEventReceiver = (string)element.Attribute(ns + nameof(CrlSerialNumberOfEventReceiver)),
                AutoSuppressAlarmMode = (bool?)element.Attribute(ns + nameof(AutoSuppressAlarmMode)) ?? false,
            };
        }

        /// <summary>
        /// XElement を取得します。
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(IsEnabled), this.IsEnabled);
            // A null ServiceURI or CRL serial number leaves that attribute out, and GetInstance
            // reads it back as null.
            element.SetAttributeValue(ns + nameof(ServiceURI), this.ServiceURI);
            element.SetAttributeValue(ns + nameof(CrlSerialNumberOfEventReceiver), this.CrlSerialNumberOfEventReceiver);
            element.SetAttributeValue(ns + nameof(AutoSuppressAlarmMode), this.AutoSuppressAlarmMode);
            return element;
        }

        /// <summary>
        /// ICM 用のデフォルト値(外部制御なし、URI 無し: 管理ツールで http か https の URI を設定する)を生成します。
        /// </summary>
        public static ExternalControlSetting GenDefaultICM()
        {
            // The CRL serial number is also left null, so neither string attribute is written on
            // save until it is set.
            return new ExternalControlSetting
            {
                IsEnabled = false,
                AutoSuppressAlarmMode = false,
            };
        }
    }
}
