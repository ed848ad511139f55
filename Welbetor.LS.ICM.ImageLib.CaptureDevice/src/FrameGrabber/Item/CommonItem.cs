/*
 * Holds the grab counters, rotation setting and frame geometry that a grabber shares, and wraps a
 * raw buffer pointer in a YCVImage sized by frameWidth and frameHeight.
 */
using System;
using Welbetor.LS.ICM.ImageLib.Images;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Item
{
    class CommonItem
    {
        public uint GrabEndNumber { get; set; }
        public uint CurrentNumber { get; set; }
        public System.Drawing.RotateFlipType FlipRotateType { get; set; }

        public YCVImage currentImage;
        public int frameWidth;
        public int frameHeight;
        public int frameBitPerPix;

        public int frameWidthDefault;
        public int frameHeightDefault;

        public void ImageCopy(IntPtr pImgBuf, out YCVImage image)
        {
            // Each call stamps the image with the current local time and a fresh GUID, so two
            // images built from the same buffer still differ in UUID.
            image = new YCVImage(pImgBuf, frameWidth, frameHeight);

            //画像の生成日時を追加
            image.Description.TimeStamp = DateTime.Now;
            image.Description.UUID = Guid.NewGuid();
        }
    }
}
