using System;
using GalaSoft.MvvmLight;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// The mouse moved over an image viewer: the pixel under it in the shown image (null when the
    /// mouse left the image) and the binning of that image, so that the position can be told in
    /// sensor pixels and micrometres.
    /// </summary>
    public class MouseMoveOnImageEventArg : EventArgs
    {
        public double? PosX { get; set; }

        public double? PosY { get; set; }

        public int BinningNumber { get; set; } = 1;
    }

    /// <summary>
    /// The brightness under the mouse in one channel's image, with the channel's acquisition
    /// values; null values are not known (no image under the mouse).
    /// </summary>
    public class Brightness : ViewModelBase
    {
        private double? brightnessValue;

        public int ChannelNumber { get; set; }

        public string ChannelName { get; set; }

        public double? BrightnessValue { get => brightnessValue; set { brightnessValue = value; RaisePropertyChanged(nameof(BrightnessValue)); } }

        public decimal? Power { get; set; }

        public decimal? ExposureTime { get; set; }

        /// <summary>The gain as the image's description tells it (its gain text, or the percentage)</summary>
        public string Gain { get; set; }
    }
}
