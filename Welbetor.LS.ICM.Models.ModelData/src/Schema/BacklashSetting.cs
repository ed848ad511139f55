/*
 * Holds the backlash options for the Z and XY axes and converts them to and from one XML element.
 * There is an on/off flag and a move distance for each axis, plus a flag for doing the XY backlash
 * on every XY move. GetInstance builds an empty object and fills it from the element's attributes
 * through SetValuesFromXElement. GetElement writes the same five attributes back under
 * ICMSchemaUtil.NS, and GenDefault gives fixed starting values. Reading and writing use the same
 * attribute names and namespace, so an element written by GetElement reads back to equal values.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// バックラッシュ設定
    /// </summary>
    [Serializable]
    public class BacklashSetting
    {
        /// <summary>
        /// 要素名
        /// </summary>
        public const string Element_Name = "BacklashSetting";


        #region アクセサメソッド定義

        #region フィールド定義

        /// <summary>
        /// Z軸はバックラッシュする 
        /// </summary>
        private bool doZBacklash;

        /// <summary>
        /// Z軸のバックラッシュ移動距離 
        /// </summary>
        private int zBackDistance;

        /// <summary>
        /// XY軸はバックラッシュする 
        /// </summary>
        private bool doXYBacklash;

        /// <summary>
        /// 毎回XY移動にてバックラッシュを行うかを設定します。
        /// </summary>
        private bool doEveryTimeXYBacklash;

        /// <summary>
        /// XY軸のバックラッシュ移動距離 
        /// </summary>
        private int xyBackDistance;

        #endregion フィールド定義

        #region プロパティ定義

        /// <summary>
        /// Z軸はバックラッシュする 
        /// </summary>
        public bool DoZBacklash
        {
            get { return doZBacklash; }
            set { doZBacklash = value; }
        }

        /// <summary>
        /// Z軸のバックラッシュ移動距離 
        /// </summary>
        public int ZBackDistance
        {
            get { return zBackDistance; }
            set { zBackDistance = value; }
        }

        /// <summary>
        /// XY軸はバックラッシュする 
        /// </summary>
        public bool DoXYBacklash
        {
            get { return doXYBacklash; }
            set { doXYBacklash = value; }
        }

        /// <summary>
        /// 毎回XY移動にてバックラッシュを行うかを設定します。
        /// </summary>
        public bool DoEveryTimeXYBacklash
        {
            get { return doEveryTimeXYBacklash; }
            set { doEveryTimeXYBacklash = value; }
        }


        /// <summary>
        /// XY軸のバックラッシュ移動距離 
        /// </summary>
        public int XYBackDistance
        {
            get { return xyBackDistance; }
            set { xyBackDistance = value; }
        }

        #endregion プロパティ定義

        #endregion アクセサメソッド定義

        /// <summary>
        /// インスタンスの取得
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public static BacklashSetting GetInstance(XElement element)
        {
            BacklashSetting data = new BacklashSetting();

            // All five attributes are required. The element itself must also be non-null, because
            // the reader calls Attribute on it directly.
            data.SetValuesFromXElement(element, ICMSchemaUtil.NS);

            return data;
        }

        /// <summary>
        /// XMLエレメントの取得
        /// </summary>
        /// <returns></returns>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            // SetAttributeValue turns each bool into "true" or "false" and each int into its
            // decimal text, which are the forms the casts in SetValuesFromXElement accept. The
            // attribute names carry the namespace as well as the element name.
            element.SetAttributeValue(ns + "DoZBacklash", this.DoZBacklash);
            element.SetAttributeValue(ns + "ZBackDistance", this.ZBackDistance);
            element.SetAttributeValue(ns + "DoXYBacklash", this.DoXYBacklash);
            element.SetAttributeValue(ns + "DoEveryTimeXYBacklash", this.DoEveryTimeXYBacklash);
            element.SetAttributeValue(ns + "XYBackDistance", this.XYBackDistance);

            return element;
        }

        /// <summary>
        /// XMLエレメントから値の取得
        /// </summary>
        /// <param name="element"></param>
        /// <param name="ns"></param>
        private void SetValuesFromXElement(XElement element, XNamespace ns)
        {
            // Each explicit cast throws ArgumentNullException when its attribute is absent, and
            // FormatException when its text is not a valid boolean or integer. A partial element
            // therefore fails the whole load instead of keeping default values.
            this.DoZBacklash = (bool)element.Attribute(ns + "DoZBacklash");
            this.ZBackDistance = (int)element.Attribute(ns + "ZBackDistance");
            this.DoXYBacklash = (bool)element.Attribute(ns + "DoXYBacklash");
            this.DoEveryTimeXYBacklash = (bool)element.Attribute(ns + "DoEveryTimeXYBacklash");
            this.XYBackDistance = (int)element.Attribute(ns + "XYBackDistance");
        }

        /// <summary>
        /// Default生成
        /// </summary>
        /// <returns></returns>
        public static BacklashSetting GenDefault()
        {
            // Distances are plain ints with no unit in this class. The defaults are 150 for Z and
            // 300 for XY, with backlash on for both axes and per-move XY backlash off.
            BacklashSetting data = new BacklashSetting()
            {
                DoZBacklash = true,
                ZBackDistance = 150,
                DoXYBacklash = true,
                DoEveryTimeXYBacklash = false,
                XYBackDistance = 300
            };

            return data;
        }

    }
}
