/*
 * Sets or clears flag bits in an enum value by converting both values to long, applying OR or
 * AND-NOT, and converting back: flags 0b0101 with flag 0b0100 and on false gives 0b0001.
 */
using System;

namespace Welbetor.LS.ICM.Util.Extensions
{
    /// <summary>
    /// フラグの列挙値を操作する
    /// </summary>
    public static class EnumExtensions
    {
        /// <summary>
        /// on なら flag のビットを立て、そうでなければ落とした値を返す。
        /// </summary>
        public static T Turn<T>(this T flags, T flag, bool on) where T : struct, Enum
        {
            long value = Convert.ToInt64(flags);
            long bits = Convert.ToInt64(flag);
            return (T)Enum.ToObject(typeof(T), on ? value | bits : value & ~bits);
        }
    }
}
