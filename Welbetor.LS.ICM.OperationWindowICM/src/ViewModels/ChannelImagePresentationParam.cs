using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// How one channel's image is shown in the viewer: the channel and the display setting
    /// (colour, visibility, contrast) the viewer uses for it.
    /// </summary>
    public class ChannelImagePresentationParam
    {
        public Channel Channel { get; set; }

        public ViewSetting ViewSetting { get; set; } = new ViewSetting();
    }
}
