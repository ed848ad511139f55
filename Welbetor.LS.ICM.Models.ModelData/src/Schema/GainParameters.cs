/*
 * Two gain forms share IGainParameter. GainSelectParameter picks a camera gain option by index and
 * always reports type Index. GainValueParameter carries a numeric gain whose type defaults to
 * PhysicalValue. GainParameterIO writes either one to a Gain element, records which class it was
 * in a Kind attribute, and on load uses Kind alone to choose the class. Shallow clones suffice
 * because their state is value types and strings.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;
using static Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraParameter;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// カメラのゲイン選択肢の番号で指定するゲイン(Type は Index)
    /// </summary>
    [Serializable]
    public class GainSelectParameter : IGainParameter
    {
        /// <summary>選択肢の番号</summary>
        public int? Index { get; set; }

        /// <summary>選択肢の表示文字列</summary>
        public string Text { get; set; }

        /// <summary>番号(未選択なら 0)</summary>
        public int Value
        {
            // An unset index reads as 0, and GainParameterIO saves this Value, so an unselected
            // gain reloads with index 0 rather than null.
            get { return Index ?? 0; }
            set { Index = value; }
        }

        /// <summary>
        /// Returns the nullable index boxed, so unlike Value it is null when nothing is selected.
        /// </summary>
        public object Gain { get { return Index; } }

        public ECameraGainType Type { get { return ECameraGainType.Index; } }

        public string Unit { get { return ""; } }

        public string Caption { get { return "Gain"; } }

        public object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>表示文字列、無ければ番号</summary>
        public override string ToString()
        {
            return Text ?? Value.ToString();
        }
    }

    /// <summary>
    /// ゲインを値で指定するゲイン(Type は既定で PhysicalValue)
    /// </summary>
    [Serializable]
    public class GainValueParameter : IGainParameter
    {
        /// <summary>ゲイン値</summary>
        public int Value { get; set; }

        /// <summary>ゲインの種類</summary>
        public ECameraGainType Type { get; set; } = ECameraGainType.PhysicalValue;

        /// <summary>値で指定するので番号は無い</summary>
        public int? Index { get { return null; } set { } }

        /// <summary>
        /// The setter discards input; Text always mirrors Value, just as Index always stays null.
        /// </summary>
        public string Text { get { return Value.ToString(); } set { } }

        public object Gain { get { return Value; } }

        public string Unit { get { return ""; } }

        public string Caption { get { return "Gain"; } }

        public object Clone()
        {
            return MemberwiseClone();
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }

    /// <summary>
    /// ゲイン設定の XML 入出力(CameraSetting の Gain 要素)
    /// </summary>
    internal static class GainParameterIO
    {
        public const string Element_Name = "Gain";

        public static XElement GetElement(IGainParameter gain)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            var element = new XElement(ns + Element_Name);
            // Any IGainParameter other than GainSelectParameter is recorded as Value kind and
            // therefore reloads as a GainValueParameter.
            element.SetAttributeValue(ns + "Kind", gain is GainSelectParameter ? "Select" : "Value");
            element.SetAttributeValue(ns + "Type", gain.Type);
            element.SetAttributeValue(ns + "Value", gain.Value);
            if (gain is GainSelectParameter && gain.Text != null)
            {
                element.SetAttributeValue(ns + "Text", gain.Text);
            }
            return element;
        }

        public static IGainParameter GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            if (element == null)
            {
                return null;
            }
            // A missing Value attribute reads as 0 for either kind.
            int value = (int?)element.Attribute(ns + "Value") ?? 0;
            // Only an exact "Select" gives a GainSelectParameter; a missing or other Kind gives a
            // value gain. The select branch ignores Type because that class's type is fixed.
            if ((string)element.Attribute(ns + "Kind") == "Select")
            {
                return new GainSelectParameter { Index = value, Text = (string)element.Attribute(ns + "Text") };
            }
            var type = (string)element.Attribute(ns + "Type");
            return new GainValueParameter
            {
                Value = value,
                Type = type == null ? ECameraGainType.PhysicalValue : (ECameraGainType)Enum.Parse(typeof(ECameraGainType), type),
            };
        }
    }
}
