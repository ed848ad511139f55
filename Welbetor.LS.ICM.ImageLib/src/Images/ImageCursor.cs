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

        /// <summary> 撮像するウェルの中の位置(1 始まり) </summary>
        public int? WellIndex { get; set; }

        /// <summary> Z スライスの位置(1 始まり) </summary>
        public int? Zindex { get; set; }

        /// <summary> Z スライスの数 </summary>
        public int? ZMax { get; set; }

        /// <summary> チャネルの位置(1 始まり) </summary>
        public int? ChannelIndex { get; set; }

        /// <summary> チャネル番号 </summary>
        public int? ChannelNumber { get; set; }

        /// <summary> 最大値投影(MIP)の画像を指す(指定が無ければ null: 投影でない) </summary>
        public bool? Mip { get; set; }

        /// <summary> 積算投影(SUM)の画像を指す(指定が無ければ null: 投影でない) </summary>
        public bool? Sum { get; set; }

        /// <summary> プレビュー(保存前)の画像を指す </summary>
        public bool IsPreviewMode { get; set; }
    }
}
