/*
 * Holds small helper types for image processing: an inclusive bounding rectangle, a record of one
 * hole to fill inside a label ordered by label and then hole number, and an exception for aborted
 * processing.
 */
using System;
using Welbetor.LS.ICM.Models.ModelData.Primitive;

namespace Welbetor.LS.ICM.Analysis.ImageProcessing
{
    /// <summary>
    /// 輝点を囲む矩形(両端を含む)
    /// </summary>
    internal struct MinRect
    {
        public int MinX { get; set; }
        public int MaxX { get; set; }
        public int MinY { get; set; }
        public int MaxY { get; set; }
    }

    /// <summary>
    /// 穴埋めする穴(ラベルの内部輪郭)1つ分の情報。ラベル、穴の番号の順に並ぶ。
    /// </summary>
    internal class HoleInfo : IComparable<HoleInfo>
    {
        public LabelInfo labelInfo;
        public int holeID;
        public int minX;
        public int minY;
        public int width;
        public int height;

        public HoleInfo(LabelInfo labelInfo, int holeID, int minX, int maxX, int minY, int maxY)
        {
            this.labelInfo = labelInfo;
            this.holeID = holeID;
            this.minX = minX;
            this.minY = minY;
            // Bounds are inclusive, so a minX of 3 and a maxX of 5 give a width of 3.
            width = maxX - minX + 1;
            height = maxY - minY + 1;
        }

        public int CompareTo(HoleInfo other)
        {
            // Holes are ordered by label first, and the hole number only breaks ties within one
            // label.
            int result = labelInfo.CompareTo(other.labelInfo);
            return result != 0 ? result : holeID.CompareTo(other.holeID);
        }
    }

    /// <summary>
    /// 画像処理が中断されたときの例外
    /// </summary>
    [Serializable]
    public class AbortedException : Exception
    {
        public AbortedException(string message) : base(message)
        {
        }
    }
}
