// Stand-in for System.Windows.Media.PixelFormat (PresentationCore) for runs under Mono, so that
// settings that hold a pixel format load there: only the member the program's library code reads.
namespace System.Windows.Media
{
    /// <summary>A pixel format (here only its size).</summary>
    [Serializable]
    public struct PixelFormat
    {
        /// <summary>Bits of one pixel.</summary>
        public int BitsPerPixel { get; }
    }
}
