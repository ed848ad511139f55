using System;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// The protocol's channel of an image (by the channel number of its description), through the
    /// lookup the program sets at its start.
    /// </summary>
    public static class YCVImageWrapper
    {
        public static Func<int, Channel> GetChannelFromChannelNumberDeleg { get; set; }

        public static Channel GetChannel(YCVImage image)
        {
            return GetChannelFromChannelNumberDeleg(image.Description.ChannelNumber);
        }
    }
}
