namespace Welbetor.LS.ICM.ImageLib.Images
{
    /// <summary>
    /// 画像データベースの中の位置(指定の無い次元は null)
    /// </summary>
    public class ImageCursor : System.ICloneable
    {
        /// <summary>ウェル番号</summary>
        public int? WellNumber { get; set; }

        /// <summary>フィールド番号(1 始まり)</summary>
        public int? FieldIndex { get; set; }

        /// <summary>タイムポイント(1 始まり)</summary>
        public int? TimePointIndex { get; set; }

        /// <summary> 撮像するウェルの中の位置(1 始まり) </summary>
        public int? WellIndex { get; set; }

        /// <summary> エリアの通し番号(1 始まり) </summary>
        public int? AreaIndex { get; set; }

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

        /// <summary> プレビューの画像のフィールド番号(ウェルの中の通し番号、null: FieldIndex のまま) </summary>
        public int? PreviewFieldIndex { get; set; }

        /// <summary> プレビューの画像のウェル番号(null: ウェルの指定のまま) </summary>
        public int? PreviewWellIndex { get; set; }

        /// <summary> 撮影日時(画像の索引に書く値。位置の指定には使わない) </summary>
        public System.DateTime? TimeStamp { get; set; }

        /// <summary> ウェルの列番号(索引に書く値) </summary>
        public int? ColumnIndex { get; set; }

        /// <summary> ウェルの行番号(索引に書く値) </summary>
        public int? RowIndex { get; set; }

        /// <summary> 画像の中心の X 座標[um](索引に書く値) </summary>
        public decimal? XPos_um { get; set; }

        /// <summary> 画像の中心の Y 座標[um](索引に書く値) </summary>
        public decimal? YPos_um { get; set; }

        /// <summary> 画像の Z 座標[um](索引に書く値) </summary>
        public decimal? ZPos_um { get; set; }

        /// <summary> 画像の UUID(索引に書く値) </summary>
        public System.Guid? GUID { get; set; }

        /// <summary> 測定フォルダから見た画像ファイルのパス(索引に書く値) </summary>
        public string FilePath { get; set; }

        /// <summary> 同じ位置を指す別のカーソル </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
