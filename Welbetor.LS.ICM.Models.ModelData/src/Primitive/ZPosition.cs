/*
 * Value type for a Z imaging position: a name plus a micron value held in a Position field.
 * Value_um is marked XmlIgnore, so XmlSerializer stores only Name, and a deserialized instance
 * keeps the default position.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;

namespace Welbetor.LS.ICM.Models.ModelData.Primitive
{
    /// <summary>
    /// 撮影Z方位置オブジェクト
    /// </summary>
    [Serializable]
    [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "double")]
    public struct ZPosition : ICloneable
    {
        /// <summary> Z位置のゼロ値 </summary>
        public static readonly ZPosition Zero;

        /// <summary> 撮影Z方位置プロトコル名 </summary>
        private string az;

        /// <summary> xmlに保存されない値 </summary>
        private Position value;

        /// <summary>
        /// Z方位置プロトコル名プロパティ
        /// </summary>
        public string Name
        {
            get
            {
                return this.az;
            }

            set
            {
                this.az = value;
            }
        }

        /// <summary>
        /// Z方位置の絶対値プロパティ
        /// </summary>
        [XmlIgnore()]
        public decimal Value_um
        {
            get { return this.value.Micron; }
            set { this.value.Micron = value; }
        }

        /// <summary>
        /// Clone
        /// </summary>
        /// <returns>複製したオブジェクト</returns>
        public object Clone()
        {
            // MemberwiseClone returns a boxed copy of this struct; plain assignment already copies
            // it, so Clone mainly serves callers that use ICloneable.
            return this.MemberwiseClone();
        }
    }
}
