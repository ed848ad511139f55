// Stand-in for System.Windows.Media.Imaging.TiffCompressOption (PresentationCore), so that the
// image library's TIFF writing, which names this enum, runs under Mono. Same members and values.
namespace System.Windows.Media.Imaging
{
    /// <summary>
    /// Compression of a TIFF image.
    /// </summary>
    public enum TiffCompressOption
    {
        Default = 0,
        None = 1,
        Ccitt3 = 2,
        Ccitt4 = 3,
        Lzw = 4,
        Rle = 5,
        Zip = 6,
    }
}
