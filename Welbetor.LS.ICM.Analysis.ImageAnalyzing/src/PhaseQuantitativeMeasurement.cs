/*
 * Each method converts a stack of YCVImage frames to IImageData with the shared ImageProcessor and
 * hands it, with the caller's parameters and fileName, to one matching ImageProcessor routine.
 * Nothing is returned, so any output or failure comes only from that routine. The class keeps no
 * state of its own beyond the processor instance.
 */
using Welbetor.LS.ICM.Analysis.ImageProcessing;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Models.ModelData.Primitive;

namespace Welbetor.LS.ICM.Analysis.ImageAnalyzing
{
    public class PhaseQuantitativeMeasurement
    {
        /// <summary>
        /// One processor per instance, reused for both the conversion and the processing call in
        /// every method here.
        /// </summary>
        private ImageProcessor pro = new ImageProcessor();

        /// <summary>
        /// Passes only the converted stack and fileName, with no deltaZ or filter parameter.
        /// </summary>
        public void ExecDiff(ImageStack<YCVImage> stack, string fileName)
        {
            pro.Diff(pro.ConvertYCVImageToIImageData(stack), fileName);
        }

        public void Exec_Adridged_EvenBC(ImageStack<YCVImage> stack, double deltaZ, int highPassParameter, string fileName)
        {
            pro.QPM_TIEFilter_EvenBC(pro.ConvertYCVImageToIImageData(stack), deltaZ, highPassParameter, fileName);
        }

        public void Exec_Adridged_Ap(ImageStack<YCVImage> stack, double deltaZ, int highPassParameter, string fileName)
        {
            pro.QPM_TIEFileter_Ap(pro.ConvertYCVImageToIImageData(stack), deltaZ, highPassParameter, fileName);
        }

        /// <summary>
        /// Unlike most methods here, this one also takes alpha and forwards both alpha and
        /// highPassFiler unchanged.
        /// </summary>
        public void Exec_MDFilter(ImageStack<YCVImage> stack, double deltaZ, double alpha, int highPassFiler, string fileName)
        {
            pro.QPM_MBFiler(pro.ConvertYCVImageToIImageData(stack), deltaZ, alpha, highPassFiler, fileName);
        }

        public void Exec_Full_Ap(ImageStack<YCVImage> stack, double deltaZ, int highPassParameter, string fileName)
        {
            pro.QPM_Full_Ap(pro.ConvertYCVImageToIImageData(stack), deltaZ, highPassParameter, fileName);
        }

        public void Exec_Full_EvenBC(ImageStack<YCVImage> stack, double deltaZ, int highPassParameter, string fileName)
        {
            pro.QPM_Full_EvenBC(pro.ConvertYCVImageToIImageData(stack), deltaZ, highPassParameter, fileName);
        }

        public void Exec4THOrder(ImageStack<YCVImage> stack, double deltaZ, int highPassParameter, string fileName)
        {
            pro.QPM_4THOrder(pro.ConvertYCVImageToIImageData(stack), deltaZ, highPassParameter, fileName);
        }

        /// <summary>
        /// The order and centerZ values go ahead of deltaZ, in the same order as they are received.
        /// </summary>
        public void ExecHighOrder(ImageStack<YCVImage> stack, int order, int centerZ, double deltaZ, int highPassParameter, string fileName)
        {
            pro.QPM_HighOrder(pro.ConvertYCVImageToIImageData(stack), order, centerZ, deltaZ, highPassParameter, fileName);
        }

        public void Exec_DCT_Adridged_Ap(ImageStack<YCVImage> stack, double deltaZ, int highPassParameter, string fileName)
        {
            pro.QPM_DCT_Adridged_Ap(pro.ConvertYCVImageToIImageData(stack), deltaZ, highPassParameter, fileName);
        }

        /// <summary>
        /// The target routine takes fileName before iteration, the reverse of this method's own
        /// parameter order, so any change to either signature must keep the arguments matched.
        /// </summary>
        public void Exec_CEfect_Adridged_EvenBC(ImageStack<YCVImage> stack, double deltaZ, int highPassParameter, int iteration, string fileName)
        {
            pro.QPM_CEffect_Adridged_EvenBC(pro.ConvertYCVImageToIImageData(stack), deltaZ, highPassParameter, fileName, iteration);
        }

        /// <summary>
        /// This one takes alpha but no high-pass parameter, unlike the other deltaZ-based methods.
        /// </summary>
        public void Exec_LocalPhase_Adridged_EvebBC(ImageStack<YCVImage> stack, double deltaZ, double alpha, string fileName)
        {
            pro.QPM_LocalPhase_Adridged_EvenBC(pro.ConvertYCVImageToIImageData(stack), deltaZ, alpha, fileName);
        }
    }
}
