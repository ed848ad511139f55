/*
 * Describes one laser light source by index and name, with optional beam-center and shading
 * tolerances, and converts it to and from attributes of one XML element. The tolerances are
 * nullable. GetElement omits the attribute for a null value, and SetValuesFromXElement turns a
 * missing attribute back into null, so an absent tolerance survives a save and load. Two static
 * generators return the four-entry default lists that AdjustmentParameter chooses between by
 * camera type.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// レーザー仕様
    /// </summary>
    [System.Serializable]
    public class LaserSpecification
    {
        #region Element Names
        /// <summary>XML要素名</summary>
        public const string Element_Name = "LaserSpecification";
        #endregion

        #region Fields
        private int lightSourceIndex;
        private string name;
        /// <summary>
        /// These initializers only affect instances made with new. Loading from XML overwrites both
        /// tolerances, giving null rather than 10 or 50 when the attribute is missing.
        /// </summary>
        private double? toleranceBeamCenter =  10.0; // default value : 10.0
        private double? toleranceShading = 50.0; // default value : 50.0
        #endregion

        #region Properties
        /// <summary>Sutter VS140 光源インデックス</summary>
        public int LightSourceIndex { get => lightSourceIndex; set => lightSourceIndex = value; }
        /// <summary>名前</summary>
        public string Name { get => name; set => name = value; }
        /// <summary>測定結果の基準値のLensSpecの許容誤差[um]</summary>
        public double? ToleranceBeamCenter { get => toleranceBeamCenter; set => toleranceBeamCenter = value; }
        /// <summary>測定結果の基準値のLensSpecの許容誤差[um]</summary>
        public double? ToleranceShading { get => toleranceShading; set => toleranceShading = value; }
        #endregion

        #region Methods
        /// <summary>
        /// 指定されたエレメントからインスタンスを生成します。
        /// </summary>
        /// <param name="element">エレメント</param>
        /// <returns>新しいインスタンス</returns>
        public static LaserSpecification GetInstance(XElement element)
        {
            var info = new LaserSpecification();
            info.SetValuesFromXElement(element, ICMSchemaUtil.NS);

            return info;
        }

        /// <summary>
        /// XElement形式でインスタンスの値を取得します。
        /// </summary>
        /// <returns>XElementインスタンス</returns>
        public XElement GetElement()
        {
            var ns = ICMSchemaUtil.NS;
            var element = new XElement(ns + Element_Name);

            element.SetAttributeValue(ns + nameof(LightSourceIndex), LightSourceIndex);
            // A null Name is not written, because SetAttributeValue removes the attribute for a
            // null value; it reads back as null.
            element.SetAttributeValue(ns + nameof(Name), Name);
            // Null tolerances are skipped so that no attribute exists; the reader's nullable
            // conversion relies on that absence to mean null.
            if(ToleranceBeamCenter != null)
            {
                element.SetAttributeValue(ns + nameof(ToleranceBeamCenter), ToleranceBeamCenter.Value);
            }
            if(ToleranceShading != null)
            {
                element.SetAttributeValue(ns + nameof(ToleranceShading), ToleranceShading.Value);
            }

            return element;
        }

        private void SetValuesFromXElement(XElement element, XNamespace ns)
        {
            // LightSourceIndex is required and throws ArgumentNullException when missing; the
            // other three values tolerate absence.
            LightSourceIndex = (int)element.Attribute(ns + nameof(LightSourceIndex));
            Name = (string)element.Attribute(ns + nameof(Name));
            // Doubles are written and parsed through XmlConvert, so the text does not depend on
            // culture; for example, 15 round-trips as 15.
            ToleranceBeamCenter = (double?)element.Attribute(ns + nameof(ToleranceBeamCenter));
            ToleranceShading = (double?)element.Attribute(ns + nameof(ToleranceShading));
        }

        /// <summary>
        /// Zyla用でデフォルト値で初期化されたインスタンスを生成します。
        /// </summary>
        /// <returns>新しいインスタンス</returns>
        public static List<LaserSpecification> GenDefault_Zyla()
        {
            return new List<LaserSpecification>
            {
                new LaserSpecification
                {
                    // Indices 1 to 4 map to the four wavelengths. The fourth source has no
                    // tolerances, so its element carries only the index and the name.
                    LightSourceIndex = 1,
                    Name = "405nm",
                    ToleranceBeamCenter = 15d,
                    ToleranceShading = 50d
                },
                new LaserSpecification
                {
                    LightSourceIndex = 2,
                    Name = "488nm",
                    ToleranceBeamCenter = 10d,
                    ToleranceShading = 50d
                },
                new LaserSpecification
                {
                    LightSourceIndex = 3,
                    Name = "561nm",
                    ToleranceBeamCenter = 15d,
                    ToleranceShading = 50d
                },
                new LaserSpecification
                {
                    LightSourceIndex = 4,
                    Name = "640nm",
                    ToleranceBeamCenter = null,
                    ToleranceShading = null
                },
            };
        }
        /// <summary>
        /// Orca用でデフォルト値で初期化されたインスタンスを生成します。
        /// </summary>
        /// <returns>新しいインスタンス</returns>
        public static List<LaserSpecification> GenDefault_Orca()
        {
            return new List<LaserSpecification>
            {
                new LaserSpecification
                {
                    // Same sources and beam-center tolerances as the other default list; only the
                    // shading tolerance differs, 60 instead of 50.
                    LightSourceIndex = 1,
                    Name = "405nm",
                    ToleranceBeamCenter = 15d,
                    ToleranceShading = 60d
                },
                new LaserSpecification
                {
                    LightSourceIndex = 2,
                    Name = "488nm",
                    ToleranceBeamCenter = 10d,
                    ToleranceShading = 60d
                },
                new LaserSpecification
                {
                    LightSourceIndex = 3,
                    Name = "561nm",
                    ToleranceBeamCenter = 15d,
                    ToleranceShading = 60d
                },
                new LaserSpecification
                {
                    LightSourceIndex = 4,
                    Name = "640nm",
                    ToleranceBeamCenter = null,
                    ToleranceShading = null
                },
            };
        }
        #endregion
    }
}
