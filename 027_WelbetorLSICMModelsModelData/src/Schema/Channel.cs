using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 撮影チャンネル(番号、名前、光源、蛍光フィルタ、カメラ設定)
    /// </summary>
    [Serializable]
    public class Channel : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "Channel";

        /// <summary> チャンネル番号(1 起点) </summary>
        public int Number { get; set; }

        /// <summary> チャンネル名 </summary>
        public string Name { get; set; }

        /// <summary> 光源 </summary>
        public LightSourceParameter LightSource { get; set; } = new LightSourceParameter();

        /// <summary> 蛍光フィルタ(無ければ null) </summary>
        public EmissionFilterSetting Emission { get; set; }

        /// <summary> カメラ設定 </summary>
        public CameraSetting CameraSetting { get; set; } = new CameraSetting();

        /// <summary>
        /// 番号、光源名、フィルタ名からなる表示名(例: "Ch1_488nm_BP525/50")。
        /// </summary>
        public override string ToString()
        {
            return "Ch" + this.Number + "_" + this.LightSource.Name + (this.Emission == null ? string.Empty : "_" + this.Emission.Name);
        }

        /// <summary>
        /// xmlからインスタンスを生成する(蛍光フィルタは省略可)
        /// </summary>
        public static Channel GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement emission = element.Element(ns + EmissionFilterSetting.Element_Name);
            return new Channel
            {
                Number = (int)element.Attribute(ns + nameof(Number)),
                Name = (string)element.Attribute(ns + nameof(Name)),
                LightSource = LightSourceParameter.GetInstance(element.Element(ns + LightSourceParameter.Element_Name)),
                Emission = emission == null ? null : EmissionFilterSetting.GetInstance(emission),
                CameraSetting = CameraSetting.GetInstance(element.Element(ns + CameraSetting.Element_Name)),
            };
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(Number), this.Number);
            element.SetAttributeValue(ns + nameof(Name), this.Name);
            element.Add(this.LightSource.GetElement());
            if (this.Emission != null)
            {
                element.Add(this.Emission.GetElement());
            }

            element.Add(this.CameraSetting.GetElement());
            return element;
        }

        public object Clone()
        {
            var clone = (Channel)this.MemberwiseClone();
            clone.LightSource = (LightSourceParameter)this.LightSource.Clone();
            clone.Emission = (EmissionFilterSetting)this.Emission?.Clone();
            clone.CameraSetting = (CameraSetting)this.CameraSetting.Clone();
            return clone;
        }
    }
}
