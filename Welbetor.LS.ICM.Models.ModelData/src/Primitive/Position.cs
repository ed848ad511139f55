/*
 * Stores a length in micrometres as a decimal and exposes it in micrometres or millimetres, with
 * addition, subtraction and conversion to motor pulses; the default value is zero.
 */
using System;

namespace Welbetor.LS.ICM.Models.ModelData.Primitive
{
    /// <summary>
    /// 位置(長さ)オブジェクト。値は μm で保持し、mm でも読み書きできる。
    /// </summary>
    [Serializable]
    public struct Position
    {
        /// <summary> 位置[μm] </summary>
        private decimal micron;

        /// <summary>
        /// mm 単位の値で初期化する。
        /// </summary>
        /// <param name="milli">位置[mm]</param>
        public Position(decimal milli)
        {
            // For example, 1.5 mm is stored as 1500 μm, and Milli then returns 1500 / 1000 = 1.5.
            this.micron = milli * 1000M;
        }

        /// <summary>
        /// 位置[μm]
        /// </summary>
        public decimal Micron
        {
            get { return this.micron; }
            set { this.micron = value; }
        }

        /// <summary>
        /// 位置[mm]
        /// </summary>
        public decimal Milli
        {
            get { return this.micron / 1000M; }
            set { this.micron = value * 1000M; }
        }
    
        public static Position operator +(Position left, Position right)
        {
            return new Position { micron = left.micron + right.micron };
        }

        public static Position operator -(Position left, Position right)
        {
            return new Position { micron = left.micron - right.micron };
        }

        /// <summary>
        /// モーターのパルス数に換算する(最も近い整数に丸める)。
        /// </summary>
        /// <param name="micronParPulse">1パルスあたりの移動量[μm]</param>
        public int GetPulse(decimal micronParPulse)
        {
            // decimal.Round rounds halves to even: 1 μm at 0.4 μm per pulse gives 2.5, which
            // becomes 2. A zero step throws DivideByZeroException, and a count beyond the int
            // range throws OverflowException.
            return (int)decimal.Round(this.micron / micronParPulse);
        }
    }
}
