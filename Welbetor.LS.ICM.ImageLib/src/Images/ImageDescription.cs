namespace Welbetor.LS.ICM.ImageLib.Images
{
    /// <summary>
    /// 画像の付帯情報
    /// </summary>
    public class ImageDescription
    {
        /// <summary>
        /// 画像を取り込んだ日時
        /// </summary>
        public System.DateTime TimeStamp { get; set; }

        /// <summary>
        /// 画像の識別子
        /// </summary>
        public System.Guid UUID { get; set; }
    }
}
