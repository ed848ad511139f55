using System;
using System.Collections.Generic;
using Welbetor.LS.ICM.ImageLib.ImageProcessingLib;
using Welbetor.LS.ICM.ImageLib.Images;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// The Z stack of one channel of the current field (key: the slice Z of the image's
    /// description), with its maximum projection (MIP) and sum (first slice plus the following
    /// slices less the dark image, or less the dark offset when there is no dark image), kept up to
    /// date as slices are added.
    /// </summary>
    public class ImageStackProjection : Dictionary<int, YCVImage>
    {
        private SumImageProjector sumProjector;

        public int DarkOffsetValue { get; set; }

        public YCVImage DarkImage { get; set; }

        public YCVImage MipImage { get; private set; }

        public YCVImage SumImage { get; private set; }

        public void Add(YCVImage image, bool makesMip = true, bool makesSum = true)
        {
            this[image.Description.Z] = image;
            if (makesMip)
            {
                if (this.MipImage == null || this.Count == 1)
                {
                    this.MipImage = CloneWithDescription(image);
                }
                else
                {
                    Projection_ushort.GetMaxmumIntensityProjectedImage2Para(this.MipImage.data, image.data);
                }
            }
            if (makesSum)
            {
                if (this.sumProjector == null || this.Count == 1)
                {
                    this.sumProjector = new SumImageProjector(image.data);
                    this.SumImage = CloneWithDescription(image);
                }
                else if (this.DarkImage != null)
                {
                    this.sumProjector.AddImage(image.data, this.DarkImage.data);
                }
                else
                {
                    this.sumProjector.AddImage(image.data, this.DarkOffsetValue);
                }
                ushort[] data = this.SumImage.data;
                this.sumProjector.SetSumImageToUshort(ref data);
                this.SumImage.data = data;
            }
        }

        private static YCVImage CloneWithDescription(YCVImage image)
        {
            var clone = (YCVImage)image.Clone();
            clone.Description = (ImageDescription)image.Description.Clone();
            return clone;
        }

        public new void Clear()
        {
            base.Clear();
            this.MipImage = null;
            this.SumImage = null;
            this.sumProjector = null;
        }
    }
}
