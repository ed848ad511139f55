using System;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.ViewModels;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// A new image has been taken: the image and the position (well, field, Z, time, channel) it was
    /// taken at.
    /// </summary>
    public class ImageUpdateEventArg : EventArgs
    {
        public YCVImage Image { get; set; }

        public FootPrintCursor FootPrintCursor { get; set; }

        /// <summary>
        /// Images taken since the previous event that were not sent one by one.
        /// </summary>
        public int ImageUpdateSkipCount { get; set; }
    }
}
