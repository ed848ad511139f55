namespace Welbetor.LS.ICM.ImageLib.Images
{
    /// <summary>
    /// 一つのチャネルで撮る Z スライス
    /// </summary>
    public class ChannelInfo
    {
        /// <summary>すべてのスライスを撮るか</summary>
        public bool IsAll { get; set; }

        /// <summary>撮るスライスの番号(1 始まり)</summary>
        public int[] ZPosNoCollection { get; set; }
    }
}
