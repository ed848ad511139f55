namespace Welbetor.LS.ICM.ImageLib.Images
{
    /// <summary>
    /// 画像データベースの中の位置(指定の無い次元は null)
    /// </summary>
    public class ImageCursor
    {
        /// <summary>ウェル番号</summary>
        public int? WellNumber { get; set; }

        /// <summary>フィールド番号(1 始まり)</summary>
        public int? FieldIndex { get; set; }

        /// <summary>タイムポイント(1 始まり)</summary>
        public int? TimePointIndex { get; set; }
    }
}
