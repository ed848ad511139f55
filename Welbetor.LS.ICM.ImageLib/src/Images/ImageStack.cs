using System.Collections.Generic;

namespace Welbetor.LS.ICM.ImageLib.Images
{
    /// <summary>
    /// Z スタック画像(キーはスライス番号、番号順に並ぶ)
    /// </summary>
    public class ImageStack<T> : SortedDictionary<int, T>
    {
        /// <summary>
        /// 最大値投影画像
        /// </summary>
        public T MIPImage { get; set; }

        /// <summary>
        /// 積算画像
        /// </summary>
        public T SumImage { get; set; }
    }
}
