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
        /// <summary>ウェルの通し番号(1 始まり、番号は画像索引が求める)</summary>
        public int? WellIndex { get; set; }
        /// <summary>エリアの通し番号(1 始まり)</summary>
        public int? AreaIndex { get; set; }
        /// <summary>Z スライス(1 始まり)</summary>
        public int? Zindex { get; set; }
        /// <summary>Z スライスの数</summary>
        public int? ZMax { get; set; }
        /// <summary>最大値投影画像を指すか</summary>
        public bool Mip { get; set; }
        /// <summary>積算画像を指すか</summary>
        public bool Sum { get; set; }
        /// <summary>プレビューで保存した画像を指すか</summary>
        public bool IsPreviewMode { get; set; }
    }
}
