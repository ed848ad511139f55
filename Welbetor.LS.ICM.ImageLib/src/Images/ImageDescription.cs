namespace Welbetor.LS.ICM.ImageLib.Images
{
    /// <summary>
    /// 画像の付帯情報
    /// </summary>
    public class ImageDescription
    {
    }
}
