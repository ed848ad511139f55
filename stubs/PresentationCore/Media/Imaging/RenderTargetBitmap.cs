// Stand-in for System.Windows.Media.Imaging.RenderTargetBitmap (PresentationCore), declared only,
// so that classes holding one in a field (the ICE export's mask renderer) load under Mono. Nothing
// renders here: code that draws into it needs WPF.
namespace System.Windows.Media.Imaging
{
    /// <summary>
    /// A bitmap that WPF visuals are rendered into.
    /// </summary>
    public sealed class RenderTargetBitmap
    {
    }
}
