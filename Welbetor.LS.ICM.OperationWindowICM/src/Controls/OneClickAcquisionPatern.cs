namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// How a one-click acquisition takes its images; the name is the command parameter.
    /// SamePlaceColor takes every enabled channel at the same place.
    /// </summary>
    public enum OneClickAcquisionPatern
    {
        SamePlaceColor,
    }

    /// <summary>
    /// Row length in bytes of an image's pixel buffer, for BitmapSource.Create.
    /// </summary>
    public static class Stride
    {
        public static int ConvertTo(ImageLib.Images.YCVImage image)
        {
            return (image.Width * image.Description.PixelFormat.BitsPerPixel + 7) / 8;
        }
    }
}
