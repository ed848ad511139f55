/*
 * A plane coordinate of any value type, whose equality and hash come from X and Y through the
 * default comparer of T.
 */
using System;
using System.Collections.Generic;

namespace Welbetor.LS.ICM.Models.ModelData.Primitive
{
    /// <summary>
    /// 平面上の座標(値の型と単位は使う側による)。X と Y が等しければ等しい(辞書のキーにできる)。
    /// </summary>
    [Serializable]
    public class Coord<T> : IEquatable<Coord<T>>
    {
        /// <summary> X </summary>
        public T X { get; set; }

        /// <summary> Y </summary>
        public T Y { get; set; }

        public bool Equals(Coord<T> other)
        {
            return other != null
                && EqualityComparer<T>.Default.Equals(this.X, other.X)
                && EqualityComparer<T>.Default.Equals(this.Y, other.Y);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Coord<T>);
        }

        public override int GetHashCode()
        {
            // Consistent with Equals: equal coordinates give equal hashes. Changing X or Y of a
            // coordinate already used as a dictionary key moves its hash, so the key can no longer
            // be found.
            return EqualityComparer<T>.Default.GetHashCode(this.X) * 31 + EqualityComparer<T>.Default.GetHashCode(this.Y);
        }

        public override string ToString()
        {
            return "(" + this.X + ", " + this.Y + ")";
        }
    }
}
