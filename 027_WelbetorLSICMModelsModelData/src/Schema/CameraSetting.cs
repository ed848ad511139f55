using System;
using System.Xml.Linq;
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
        public Welbetor.LS.ICM.ImageLib.ICaptureDevice.ICameraAccessor Camera { get; set; }

        /// <summary>
        /// xmlからインスタンスを生成する(Binning は必須、Number は省略可)
        /// </summary>
        public static CameraSetting GetInstance(XElement element)
        {
            return new CameraSetting
            {
                Binning = (int)element.Attribute(ICMSchemaUtil.NS + nameof(Binning)),
                Number = (int?)element.Attribute(ICMSchemaUtil.NS + nameof(Number)) ?? 0,
            };
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(Binning), this.Binning);
            element.SetAttributeValue(ns + nameof(Number), this.Number);
            return element;
        }

        /// <summary>
        /// 接続情報は共有する
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
