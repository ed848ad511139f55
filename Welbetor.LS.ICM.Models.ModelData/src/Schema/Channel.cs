/*
 * Holds one imaging channel's settings and maps them to and from an XML element in the schema
 * namespace. GetInstance reads what GetElement writes, and supplies defaults for attributes and
 * children the element may lack. ViewSetting is neither written nor read, so it does not survive
 * an XML round trip. Clone copies the plain fields with MemberwiseClone and then replaces each
 * nested settings object with the result of that object's own Clone.
 */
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

        /// <summary> 観察方法 </summary>
        public MethodType Method { get; set; }

        /// <summary> 使う対物レンズ(ImagingProtocol.ObjectiveList のインデックス) </summary>
        public int ObjectiveIndex { get; set; }

        /// <summary> 表示設定(XML には保存しない) </summary>
        public ViewSetting ViewSetting { get; set; } = new ViewSetting();

        /// <summary> 撮像するか </summary>
        public bool IsEnabled { get; set; } = true;

        /// <summary> Z スタックの撮り方 </summary>
        public ZParameter ZParameter { get; set; } = new ZParameter();

        /// <summary> 共焦点ユニット(CSU)を通して撮るか(明視野で使う) </summary>
        public bool UseCSU { get; set; }

        /// <summary> 撮れるチャネルか(カメラが割り当てられている) </summary>
        public bool IsAvailable => this.CameraSetting?.Camera != null;

        /// <summary> DPC 画像を作るパラメータ(DPC のチャネルだけ。他は null) </summary>
        public DPCParameter DPCParameter { get; set; }

        /// <summary> ランプの手法(共焦点蛍光以外)で、共焦点ユニットを通る光路を使うか </summary>
        public bool IsConfocalPathWithLampMethod()
        {
            // With ConfocalFluorescence the result is false whatever UseCSU holds; every other
            // method follows UseCSU.
            return this.UseCSU && this.Method != MethodType.ConfocalFluorescence;
        }

        /// <summary>
        /// 番号、光源名、フィルタ名からなる表示名(例: "Ch1_488nm_BP525/50")。
        /// </summary>
        public override string ToString()
        {
            // The filter part and its underscore are left out when Emission is null; e.g. Number
            // 2, light source name "Lamp" and no filter give "Ch2_Lamp".
            return "Ch" + this.Number + "_" + this.LightSource.Name + (this.Emission == null ? string.Empty : "_" + this.Emission.Name);
        }

        /// <summary>
        /// xmlからインスタンスを生成する(蛍光フィルタ、観察方法、対物レンズ番号は省略可)
        /// </summary>
        public static Channel GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement emission = element.Element(ns + EmissionFilterSetting.Element_Name);
            // Method is read as text so that a missing attribute gives the enum's default value; a
            // present value must be an enum member name or Enum.Parse throws.
            string method = (string)element.Attribute(ns + nameof(Method));
            // Number is required: the explicit int cast throws when the attribute is missing. The
            // other defaults are ObjectiveIndex 0, IsEnabled true, UseCSU false, a new ZParameter
            // when its child is missing, and a null DPCParameter when its child is missing.
            return new Channel
            {
                Number = (int)element.Attribute(ns + nameof(Number)),
                Method = method == null ? default(MethodType) : (MethodType)Enum.Parse(typeof(MethodType), method),
                ObjectiveIndex = (int?)element.Attribute(ns + nameof(ObjectiveIndex)) ?? 0,
                Name = (string)element.Attribute(ns + nameof(Name)),
                LightSource = LightSourceParameter.GetInstance(element.Element(ns + LightSourceParameter.Element_Name)),
                Emission = emission == null ? null : EmissionFilterSetting.GetInstance(emission),
                CameraSetting = CameraSetting.GetInstance(element.Element(ns + CameraSetting.Element_Name)),
                IsEnabled = (bool?)element.Attribute(ns + nameof(IsEnabled)) ?? true,
                UseCSU = (bool?)element.Attribute(ns + nameof(UseCSU)) ?? false,
                ZParameter = element.Element(ns + ZParameter.Element_Name) == null ? new ZParameter() : ZParameter.GetInstance(element.Element(ns + ZParameter.Element_Name)),
                DPCParameter = element.Element(ns + DPCParameter.Element_Name) == null ? null : DPCParameter.GetInstance(element.Element(ns + DPCParameter.Element_Name)),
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
            // The enum is written as its member name, which is the text GetInstance parses back.
            element.SetAttributeValue(ns + nameof(Method), this.Method);
            element.SetAttributeValue(ns + nameof(ObjectiveIndex), this.ObjectiveIndex);
            // Children are found by name when reading, so their order here does not affect
            // GetInstance.
            element.Add(this.LightSource.GetElement());
            if (this.Emission != null)
            {
                element.Add(this.Emission.GetElement());
            }

            element.Add(this.CameraSetting.GetElement());
            element.SetAttributeValue(ns + nameof(IsEnabled), this.IsEnabled);
            element.SetAttributeValue(ns + nameof(UseCSU), this.UseCSU);
            // The Z element is written every time, so a channel read back from this output never
            // falls into the new-ZParameter default.
            element.Add(this.ZParameter.GetElement());
            // Only channels with a DPC parameter get this child; its absence reads back as null.
            if (this.DPCParameter != null)
            {
                element.Add(this.DPCParameter.GetElement());
            }
            return element;
        }

        /// <summary>
        /// 光源、蛍光フィルタ、カメラ設定、表示設定も複製する
        /// </summary>
        public object Clone()
        {
            // The shallow copy would leave the nested settings objects shared with the original,
            // so each is replaced below.
            var clone = (Channel)this.MemberwiseClone();
            clone.LightSource = (LightSourceParameter)this.LightSource.Clone();
            // The null-conditional calls keep null for a channel without a filter, view setting, Z
            // parameter or DPC parameter.
            clone.Emission = (EmissionFilterSetting)this.Emission?.Clone();
            clone.CameraSetting = (CameraSetting)this.CameraSetting.Clone();
            clone.ViewSetting = (ViewSetting)this.ViewSetting?.Clone();
            clone.ZParameter = (ZParameter)this.ZParameter?.Clone();
            clone.DPCParameter = (DPCParameter)this.DPCParameter?.Clone();
            return clone;
        }
    }
}
