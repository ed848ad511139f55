using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// チャンネルのカメラ設定
    /// </summary>
    [Serializable]
    public class CameraSetting : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "CameraSetting";

        /// <summary> ビニング </summary>
        public int Binning { get; set; } = 1;

        /// <summary> 使うカメラの番号(EquipmentConfiguration.CameraPortInfos の Number) </summary>
        public int Number { get; set; }

        /// <summary> 接続しているカメラの情報(XML には保存しない) </summary>
        public CameraConnectionInfo CameraConnectionInfo { get; set; } = new CameraConnectionInfo();

        /// <summary> 割り当てたカメラ(実行時に割り当て、保存しない) </summary>
        public Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraAccessor Camera { get; set; }

        /// <summary> カメラ名 </summary>
        public string Name { get; set; } = "";

        /// <summary> 表示名 </summary>
        public string Caption { get; set; } = "";

        /// <summary> ゲイン </summary>
        public IGainParameter Gain { get; set; }

        /// <summary> 使うカメラのキー(EquipmentConfiguration.CameraPortInfos の CameraParameterKey) </summary>
        public string Key { get; set; }

        /// <summary> シリアル番号を除いたキー </summary>
        public string SimpleCameraParameterKey
        {
            get { return GetSimpleKey(this.Key); }
        }

        /// <summary>
        /// キーの先頭 3 項目(ポート、撮像素子、機種名)を返す。例: "Port1,CMOS58 2560 x 2160,Zyla_5_5,S.No.xxx," は
        /// "Port1,CMOS58 2560 x 2160,Zyla_5_5"。項目が 3 つに満たないキーはそのまま返す。
        /// </summary>
        public static string GetSimpleKey(string key)
        {
            if (key == null)
            {
                return null;
            }
            // A key written with a trailing comma splits into one more item than it has fields,
            // the last being empty. Only the first three are kept, so the trailing part never
            // matters.
            var items = key.Split(',');
            // For example, "Port1,CMOS" has two items and is returned as is. An empty string gives
            // one item and stays empty.
            return items.Length < 3 ? key : string.Join(",", items, 0, 3);
        }

        /// <summary>
        /// xmlからインスタンスを生成する(Binning は必須、Number は省略可)
        /// </summary>
        public static CameraSetting GetInstance(XElement element)
        {
            // Binning uses a non-nullable cast, so a missing Binning attribute throws. Number
            // falls back to 0, Name and Caption fall back to "", and a missing Key stays null.
            return new CameraSetting
            {
                Binning = (int)element.Attribute(ICMSchemaUtil.NS + nameof(Binning)),
                Number = (int?)element.Attribute(ICMSchemaUtil.NS + nameof(Number)) ?? 0,
                Name = (string)element.Attribute(ICMSchemaUtil.NS + nameof(Name)) ?? "",
                Caption = (string)element.Attribute(ICMSchemaUtil.NS + nameof(Caption)) ?? "",
                Key = (string)element.Attribute(ICMSchemaUtil.NS + nameof(Key)),
                Gain = GainParameterIO.GetInstance(element.Element(ICMSchemaUtil.NS + GainParameterIO.Element_Name)),
            };
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            // CameraConnectionInfo and Camera are never written, so a setting read back from XML
            // has a fresh connection info and no camera until one is assigned at run time.
            element.SetAttributeValue(ns + nameof(Binning), this.Binning);
            element.SetAttributeValue(ns + nameof(Number), this.Number);
            element.SetAttributeValue(ns + nameof(Name), this.Name);
            element.SetAttributeValue(ns + nameof(Caption), this.Caption);
            // SetAttributeValue with a null value writes no attribute, so a null Key reads back as
            // null. A null Name or Caption reads back as "".
            element.SetAttributeValue(ns + nameof(Key), this.Key);
            // With no gain, no gain element is written.
            if (this.Gain != null)
            {
                element.Add(GainParameterIO.GetElement(this.Gain));
            }
            return element;
        }

        /// <summary>
        /// 接続情報は共有する
        /// </summary>
        public object Clone()
        {
            // The memberwise copy shares CameraConnectionInfo and Camera with the original, so
            // changes to those objects show in both. Only Gain gets its own copy.
            var clone = (CameraSetting)this.MemberwiseClone();
            clone.Gain = (IGainParameter)this.Gain?.Clone();
            return clone;
        }
    }
}
