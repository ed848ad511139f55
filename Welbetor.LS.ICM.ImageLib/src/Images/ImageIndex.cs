using System;

namespace Welbetor.LS.ICM.ImageLib.Images
{
    /// <summary>
    /// 画像データベースの索引(画像ファイルの置き方と、測定の次元の範囲、ウェル番号やチャネルの Z の求め方)
    /// </summary>
    public class ImageIndex
    {
        /// <summary>画像保存フォルダの分割方法</summary>
        public EFolderDividingMethod FolderDividingMethod { get; set; }

        /// <summary>ウェルの数</summary>
        public int WellCount { get; private set; }

        /// <summary>タイムポイントの数</summary>
        public int TimePointCount { get; private set; }

        /// <summary>Z スライスの数</summary>
        public int ZCount { get; private set; }

        /// <summary>チャネルの数</summary>
        public int ChannelCount { get; private set; }

        /// <summary>ウェルの通し番号からウェル番号を求める</summary>
        public Func<int, int> GetWellNumberDelegate { get; set; }

        /// <summary>ウェル・フィールドの通し番号とチャネルの通し番号から、そのチャネルを撮る Z を求める</summary>
        public Func<int, int, int, ChannelInfo> GetZSlicesCountFromChannelIndexDelegate { get; set; }

        /// <summary>ウェル・フィールドの通し番号から、そこで撮るチャネルの数を求める</summary>
        public Func<int, int, int?> GetChannelIndexMaxFromSubItemDelegate { get; set; }

        /// <summary>
        /// 測定の次元の範囲と、フォルダの分割方法を設定する
        /// </summary>
        public void SetDimensionsRange(int wellCount, int timePointCount, int zCount, int channelCount, EFolderDividingMethod folderDividingMethod)
        {
            this.WellCount = wellCount;
            this.TimePointCount = timePointCount;
            this.ZCount = zCount;
            this.ChannelCount = channelCount;
            this.FolderDividingMethod = folderDividingMethod;
        }

        /// <summary>
        /// ウェルの通し番号のウェル番号(求め方が無ければ通し番号のまま)
        /// </summary>
        public int GetWellNumber(int wellIndex)
        {
            return this.GetWellNumberDelegate == null ? wellIndex : this.GetWellNumberDelegate(wellIndex);
        }
    }
}
