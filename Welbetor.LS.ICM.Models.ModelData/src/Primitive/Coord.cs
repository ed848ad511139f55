/*
 * A mutable decimal plane coordinate that clones by member copy and converts explicitly to the
 * generic Coord<decimal>.
 */
using System;

namespace Welbetor.LS.ICM.Models.ModelData.Primitive
{
    /// <summary>
    /// 平面上の座標(単位は使う側による)
    /// </summary>
    [Serializable]
    public class Coord : ICloneable
    {
        /// <summary> X </summary>
        public decimal X { get; set; }

        /// <summary> Y </summary>
        public decimal Y { get; set; }

        /// <summary>
        /// 原点 (0, 0)(呼ぶたびに新しいインスタンス)
        /// </summary>
        public static Coord Zero
        {
            // A new instance each call, so a caller that changes it does not change anyone else's
            // zero.
            get { return new Coord(); }
        }

        public static explicit operator Coord<decimal>(Coord source)
        {
            return new Coord<decimal> { X = source.X, Y = source.Y };
        }

        public object Clone()
        {
            // A member-wise copy suffices because X and Y are decimals.
            return this.MemberwiseClone();
        }

        public override string ToString()
        {
            return "(" + this.X + ", " + this.Y + ")";
        }
    }
}
