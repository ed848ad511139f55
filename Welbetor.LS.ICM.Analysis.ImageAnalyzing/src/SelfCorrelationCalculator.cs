/*
 * Wraps each of two images in its own one-entry ImageStack, converts both with the shared
 * ImageProcessor, and returns the Point3D that Convolve produces for the pair.
 */
using Welbetor.LS.ICM.Analysis.ImageProcessing;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Util;

using System.Windows.Media.Media3D;

namespace Welbetor.LS.ICM.Analysis.ImageAnalyzing
{
    public class SelfCorrelationCalculator
    {
        private ImageProcessor pro = new ImageProcessor();


        public Point3D Exec(YCVImage ycvImage1, YCVImage ycvImage2)
        {

            ImageStack<YCVImage> stack1 = new ImageStack<YCVImage>();
            ImageStack<YCVImage> stack2 = new ImageStack<YCVImage>();

            // Both stacks use key 1 for their single image.
            stack1.Add(1, ycvImage1);
            stack2.Add(1, ycvImage2);

            return pro.Convolve(pro.ConvertYCVImageToIImageData(stack1), pro.ConvertYCVImageToIImageData(stack2));
        }
    }
}
