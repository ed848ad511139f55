/*
 * Holds three flags that choose which kinds of image are saved, and reads and writes them as
 * required attributes of one element. GetActualSaveSetting adjusts a copy of the flags to the
 * number of Z slices, so callers should use its result rather than the stored flags.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 保存する画像の種類(スライス画像、最大値投影、加算投影)
    /// </summary>
    [Serializable]
    public class SaveImageFileInfo : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "SaveImageFileInfo";

        /// <summary> スライス画像を保存するかどうか </summary>
        public bool ExistsSlice { get; set; } = true;

        /// <summary> 最大値投影(MIP)画像を保存するかどうか </summary>
        public bool ExistsMIP { get; set; }

        /// <summary> 加算投影(SUM)画像を保存するかどうか </summary>
        public bool ExistsSUM { get; set; }

        /// <summary>
        /// 既定値(スライス画像のみ保存)のインスタンスを生成する
        /// </summary>
        public static SaveImageFileInfo GenDefault()
        {
            return new SaveImageFileInfo();
        }

        /// <summary>
        /// xmlからインスタンスを生成する(属性はすべて必須)
        /// </summary>
        public static SaveImageFileInfo GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // Each (bool) cast throws ArgumentNullException when its attribute is missing and
            // FormatException when the text is not an XML boolean such as true, false, 1 or 0.
            return new SaveImageFileInfo
            {
                ExistsSlice = (bool)element.Attribute(ns + nameof(ExistsSlice)),
                ExistsMIP = (bool)element.Attribute(ns + nameof(ExistsMIP)),
                ExistsSUM = (bool)element.Attribute(ns + nameof(ExistsSUM)),
            };
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            // Booleans are written as lowercase true or false, which the casts in GetInstance
            // accept.
            element.SetAttributeValue(ns + nameof(ExistsSlice), this.ExistsSlice);
            element.SetAttributeValue(ns + nameof(ExistsMIP), this.ExistsMIP);
            element.SetAttributeValue(ns + nameof(ExistsSUM), this.ExistsSUM);
            return element;
        }

        /// <summary>
        /// Z が zSlices 枚のときに実際に保存する種類(1 枚なら投影はスライスと同じなので、スライスだけ保存する)
        /// </summary>
        public SaveImageFileInfo GetActualSaveSetting(int zSlices)
        {
            // Works on a copy, so the stored user setting stays unchanged.
            var actual = (SaveImageFileInfo)this.Clone();
            // Zero, negative and single-slice stacks all give slice only; for example, 1 slice
            // with MIP and SUM on saves just the slice. With 5 slices the flags pass through
            // unchanged, even when all three are false.
            if (zSlices <= 1)
            {
                actual.ExistsSlice = true;
                actual.ExistsMIP = false;
                actual.ExistsSUM = false;
            }
            return actual;
        }

        public object Clone()
        {
            // A shallow copy is complete here because every field is a bool.
            return this.MemberwiseClone();
        }

        /// <summary>
        /// 保存する種類の名前(Slice, MIP, SUM の順にカンマで区切る)
        /// </summary>
        public override string ToString()
        {
            var kinds = new System.Collections.Generic.List<string>();
            if (this.ExistsSlice) kinds.Add("Slice");
            if (this.ExistsMIP) kinds.Add("MIP");
            if (this.ExistsSUM) kinds.Add("SUM");
            // Gives an empty string when all three flags are false.
            return string.Join(", ", kinds);
        }
    }
}
