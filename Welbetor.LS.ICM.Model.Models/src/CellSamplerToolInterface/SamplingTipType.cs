namespace Welbetor.LS.ICM.Model.CellSamplerToolInterface
{
    /// <summary>
    /// The tip the cell sampler picks cells with. No file names the tip kinds or their sizes, so
    /// only the standard tip stands here; its diameters are the ones the viewer draws with when no
    /// tip is chosen.
    /// </summary>
    public enum SamplingTipType
    {
        Standard,
    }

    public static class SamplingTipTypeExtensions
    {
        /// <summary> Outer diameter of the tip, in the units the sampling marker is drawn in. </summary>
        public static double GetOuterDiameter(this SamplingTipType tipType)
        {
            return 1d;
        }

        /// <summary> Inner diameter of the tip, in the units the sampling marker is drawn in. </summary>
        public static double GetInnerDiameter(this SamplingTipType tipType)
        {
            return 1d;
        }
    }

    /// <summary>
    /// A view model that knows which sampling tip is chosen.
    /// </summary>
    public interface ITipLoaderViewModel
    {
        SamplingTipType? SelectedTipType { get; }
    }

    /// <summary>
    /// The tip and sample loader tab's view model; the tab template selectors pick its template.
    /// </summary>
    public interface ITipSampleLoaderViewModel : ITipLoaderViewModel
    {
    }

    /// <summary>
    /// The sampling restrictions (where the cell sampler may pick) that the main program hands to
    /// the cell sampler tool. No caller in this program reads it through the interface.
    /// </summary>
    public interface ISamplingRestrictedModel
    {
    }
}
