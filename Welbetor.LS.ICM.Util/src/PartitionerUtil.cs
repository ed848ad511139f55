using System;
using System.Collections.Concurrent;

namespace Welbetor.LS.ICM.Util
{
    /// <summary>
    /// 並列処理の分割のユーティリティ
    /// </summary>
    public static class PartitionerUtil
    {
        /// <summary>画像の画素を分ける区間の大きさ(512 x 512 画素)</summary>
        private const int Image_Range_Size = 512 * 512;

        /// <summary>
        /// 画素数 length の画像を、512 x 512 画素ずつの区間 [開始, 終了) に分ける。
        /// </summary>
        public static OrderablePartitioner<Tuple<int, int>> CreateImagePartitioner(int length)
        {
            return Partitioner.Create(0, length, Image_Range_Size);
        }
    }
}
