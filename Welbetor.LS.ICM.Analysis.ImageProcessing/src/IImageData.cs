namespace Welbetor.LS.ICM.Analysis.ImageProcessing
{
    /// <summary>
    /// 画素の型式
    /// </summary>
    public enum ImageType
    {
        /// <summary>32bit(浮動小数点の画素値、またはラベル番号を符号なし整数として持つ)</summary>
        F32,
    }

    /// <summary>
    /// 画像処理の入出力となる3次元画像(Zスライスの並び)
    /// </summary>
    public interface IImageData
    {
        /// <summary>画素の型式</summary>
        ImageType Type { get; }

        /// <summary>幅[pixel]</summary>
        int Width { get; }

        /// <summary>高さ[pixel]</summary>
        int Height { get; }

        /// <summary>Zスライス数</summary>
        int NumImages { get; }
    }
}
