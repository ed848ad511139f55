using System;

namespace Welbetor.LS.ICM.Util.Extensions
{
    /// <summary>
    /// 値を範囲に収める
    /// </summary>
    public static class ComparableExtensions
    {
        /// <summary>
        /// min より小さければ min、max より大きければ max、それ以外は value を返す(min を先に見る)。
        /// </summary>
        public static T Clamp<T>(this T value, T min, T max) where T : IComparable<T>
        {
            if (value.CompareTo(min) < 0)
            {
                return min;
            }
            if (value.CompareTo(max) > 0)
            {
                return max;
            }
            return value;
        }
    }
}
