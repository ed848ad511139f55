/*
 * Laser light source with the same XML, parameter, equality and clone pattern as Lamp. It adds a
 * wavelength, an optional NDFilter child element and a PowerCalibrationSetting that is neither
 * read nor written here. Static factories make four preset lasers, each with power set to 10
 * within a 0–100% range.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// レーザー光源
    /// </summary>
    [Serializable]
    public class Laser : ILightSource
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "Laser";

        /// <summary> 光源番号 </summary>
        public int LightSourceIndex { get; set; }

        /// <summary> 光源名(例: "488nm") </summary>
        public string Name { get; set; }

        /// <summary> 波長[nm] </summary>
        public int WaveLength { get; set; }

        /// <summary> 出力設定[%] </summary>
        public NumericSettingItemBase<decimal> Power { get; set; } = new NumericSettingItemBase<decimal>();

        /// <summary> シャッター設定 </summary>
        public Shutter Shutter { get; set; } = new Shutter();

        /// <summary> 出力校正(LaserCalibrationList から設定し、装置構成ファイルには書かない) </summary>
        public PowerCalibrationSetting PowerCalibrationSetting { get; set; }

        /// <summary> 出力を位置で設定する ND フィルタ(無ければ null) </summary>
        public ProductInformation NDFilter { get; set; }

        /// <summary>
        /// xmlからインスタンスを生成する(LightSourceIndex, Name, Power は必須)
        /// </summary>
        public static Laser GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // LightSourceIndex, Name and WaveLength are required, and a missing one throws.
            // DoShutterManagement defaults to false. NDFilter is parsed only when its child
            // element is present, otherwise it is null.
            return new Laser
            {
                LightSourceIndex = (int)element.Attribute(ns + nameof(LightSourceIndex)),
                Name = element.Attribute(ns + nameof(Name)).Value,
                WaveLength = (int)element.Attribute(ns + nameof(WaveLength)),
                Power = NumericSettingItemBase<decimal>.GetInstance(element.Element(ns + nameof(Power))),
                Shutter = new Shutter { DoShutterManagement = (bool?)element.Attribute(ns + nameof(Schema.Shutter.DoShutterManagement)) ?? false },
                NDFilter = element.Element(ns + nameof(NDFilter)) is XElement ndFilter ? ProductInformation.GetInstance(ndFilter) : null,
            };
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(LightSourceIndex), this.LightSourceIndex);
            element.SetAttributeValue(ns + nameof(Name), this.Name);
            element.SetAttributeValue(ns + nameof(WaveLength), this.WaveLength);
            element.SetAttributeValue(ns + nameof(Schema.Shutter.DoShutterManagement), this.Shutter.DoShutterManagement);
            element.Add(this.Power.GetElement(nameof(Power)));
            // With no ND filter, no child element is written, so GetInstance reads back null.
            if (this.NDFilter != null)
            {
                XElement ndFilter = this.NDFilter.GetElement();
                // The element from ProductInformation.GetElement is renamed to NDFilter so that
                // GetInstance finds it under that name.
                ndFilter.Name = ns + nameof(NDFilter);
                element.Add(ndFilter);
            }
            return element;
        }

        /// <summary>
        /// 光源パラメータに変換します(出力は現在の設定値、露光時間は未設定)。
        /// </summary>
        public LightSourceParameter ToLightSourceParameter()
        {
            // Exposure stays 0. Target points back to this laser.
            return new LightSourceParameter
            {
                LightSourceIndex = this.LightSourceIndex,
                Name = this.Name,
                Type = LightSourceType.Laser,
                Caption = this.Name,
                WaveLength = this.WaveLength,
                Power = this.Power.Value,
                Target = this,
            };
        }

        /// <summary>
        /// 種類と名前が同じなら同じ光源とみなす(どの光源番号に置いたかは問わない。管理ツールが
        /// 装置構成の光源を選択可能な光源の一覧から探す)。
        /// </summary>
        public bool Equals(ILightSource other)
        {
            // Equality ignores LightSourceIndex and WaveLength: two lasers with the same Name are
            // equal.
            return other is Laser && this.Name == other.Name;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as ILightSource);
        }

        public override int GetHashCode()
        {
            return this.Name == null ? 0 : this.Name.GetHashCode();
        }

        public object Clone()
        {
            // Power and Shutter are replaced by their Clone results. NDFilter and
            // PowerCalibrationSetting stay as references copied by MemberwiseClone.
            var clone = (Laser)this.MemberwiseClone();
            clone.Power = (NumericSettingItemBase<decimal>)this.Power.Clone();
            clone.Shutter = (Shutter)this.Shutter.Clone();
            return clone;
        }

        /// <summary>405nm レーザー(光源番号 1)</summary>
        public static Laser GenDefault_405nm()
        {
            // The four presets use indices 1–4 in order of wavelength, with the name equal to the
            // wavelength plus "nm".
            return GenDefault(1, "405nm", 405);
        }

        /// <summary>488nm レーザー(光源番号 2)</summary>
        public static Laser GenDefault_488nm()
        {
            return GenDefault(2, "488nm", 488);
        }

        /// <summary>561nm レーザー(光源番号 3)</summary>
        public static Laser GenDefault_561nm()
        {
            return GenDefault(3, "561nm", 561);
        }

        /// <summary>640nm レーザー(光源番号 4)</summary>
        public static Laser GenDefault_640nm()
        {
            return GenDefault(4, "640nm", 640);
        }

        private static Laser GenDefault(int index, string name, int waveLength)
        {
            // Shutter keeps its initializer default, and NDFilter and PowerCalibrationSetting stay
            // null. The power item's caption and name repeat the laser name.
            return new Laser
            {
                LightSourceIndex = index,
                Name = name,
                WaveLength = waveLength,
                Power = new NumericSettingItemBase<decimal>
                {
                    Attribute = new ItemAttr { Caption = name, Name = name, Unit = "%" },
                    Value = 10M,
                    Default = 10M,
                    Minimum = 0M,
                    Maximum = 100M,
                },
            };
        }
    }
}
