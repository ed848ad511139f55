namespace Welbetor.LS.ICM.Utility.CV8kMetadataCreator
{
    /// <summary>
    /// メタデータの出力先フォルダ種別.
    /// </summary>
    public enum OutputFolderType
    {
        /// <summary>
        /// 計測フォルダ. スライス画像と射影画像の両方を対象とする.
        /// </summary>
        Measurement,

        /// <summary>
        /// 画像フォルダ. スライス画像のみを対象とする.
        /// </summary>
        Image,

        /// <summary>
        /// 射影フォルダ. 射影(MIP/Sum)画像のみを対象とする.
        /// </summary>
        Projection,
    }

    /// <summary>
    /// 変換生成パラメータ. 出力先フォルダ1つにつき1つ作る.
    /// </summary>
    public class CV8kMetadataCreateParameter
    {
        /// <summary>
        /// 出力先フォルダ種別.
        /// </summary>
        public OutputFolderType OutputFolderType { get; set; }

        /// <summary>
        /// 同じチャンネルのスライス画像と射影画像に別々のチャンネル番号を割り当てるならtrue.
        /// </summary>
        public bool IsSplitChannelOfSameIndex { get; set; }
    }
}
