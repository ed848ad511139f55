using System;
using System.Linq;

namespace Welbetor.LS.ICM.Models.ModelData.Primitive
{
    /// <summary>
    /// Z スライスの番号(1 始まり)の並びを作る
    /// </summary>
    public static class NumericSequence
    {
        /// <summary>
        /// 中央の一枚(例: 5 枚なら 3、4 枚なら 2)
        /// </summary>
        public static int[] GetCenter1(int count)
        {
            return new[] { (count + 1) / 2 };
        }

        /// <summary>
        /// 1 枚目から step 枚おき(例: 10 枚を 3 おきで 1, 4, 7, 10)
        /// </summary>
        public static int[] GetExpressedSequence(int count, int step)
        {
            return Enumerable.Range(0, (count - 1) / Math.Max(step, 1) + 1).Select(i => 1 + i * Math.Max(step, 1)).ToArray();
        }

        /// <summary>
        /// 中央の number 枚(例: 10 枚の中央 3 枚は 4, 5, 6)。number が count より多ければ全部。
        /// </summary>
        public static int[] GetCenterNSequence(int count, int number)
        {
            int n = Math.Min(number, count);
            return Enumerable.Range((count - n) / 2 + 1, n).ToArray();
        }
    }
}
