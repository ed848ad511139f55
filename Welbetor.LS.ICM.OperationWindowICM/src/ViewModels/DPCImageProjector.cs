/*
 * Builds DPC images from a Z stack and finds the Z pair whose pixel difference has the highest
 * variance. The list overload passes either the first and last slices (DPC mode) or every slice
 * (other modes) to DPCCreatorWrapper, which fills a float image. That image is then converted to a
 * 16-bit YImage using the parameter's contrast and scale. The YCVImage overload copies its inputs
 * into YImage objects, runs the same path and returns a YCVImage with a clone of the first input's
 * description. SearchZIndex slides a fixed Z distance over the stack and scores each pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.ImageLib.ImageProcessingLib;
using Welbetor.LS.ICM.ImageLib.ImageProcessingLib.DPCCreatorLoader;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels {
    /// <summary>
    /// DPC画像の圧縮をおこなうクラス
    /// </summary>
    public class DPCImageProjector {
        /// <summary>
        /// Returns null for an empty list or a null first or last slice. Width, height and stride
        /// are taken from the first slice, so every slice must match it.
        /// </summary>
        public static YImage Projection(List<YImage> imageList, DPCParameter parameter) {
            if(imageList.Count == 0)
                return null;

            var topImage = imageList[0];
            var bottomImage = imageList[imageList.Count - 1];

            if(topImage == null || bottomImage == null)
                return null;

            var dpcSchema = parameter;
            var width = topImage.Width;
            var height = topImage.Height;
            var stride = topImage.Stride;

            // The F32 intermediate image is freed once it has been converted to U16.
            YImage dpcImage = new YImage(ImageType.F32, width, height);
            var dpcStride = dpcImage.Stride;

            if(dpcSchema.DPCMode == DPCModeType.DPC)
                DPCCreatorWrapper.CreateDPCImage(topImage.ImageData, bottomImage.ImageData,
                dpcImage.ImageData, width, height, stride, dpcStride,
                parameter.Filter,
                (float)dpcSchema.Alpha,
                (float)dpcSchema.Beta);
            else {
            // Modes other than DPC pass a pointer to every slice, along with the multi-slice
            // energy normalisation, grid size and Z step.
            var imgPtr = new IntPtr[imageList.Count];

                for(int i = 0; i < imageList.Count; i++)
                imgPtr[i] = imageList[i].ImageData;

            DPCCreatorWrapper.CreateDPCImage(imgPtr, dpcImage.ImageData, width, height, stride, dpcStride, parameter.Filter,
                (float)dpcSchema.Alpha, (float)dpcSchema.Beta,
                dpcSchema.DPCMultiParameter.NormalizeEnergy, dpcSchema.DPCMultiParameter.GridSize, dpcSchema.DPCMultiParameter.ZStep);
            }

            // The returned U16 image is owned by the caller, who must dispose it.
            var image = new YImage(ImageType.U16, dpcImage.Width, dpcImage.Height);
            var newStride = image.Stride;
            DPCCreatorWrapper.ConvertImageFolatToUshort(dpcImage.ImageData, image.ImageData, width, height, dpcStride, newStride,
                    (float)dpcSchema.ContrastAbsValue,
                    dpcSchema.Scale);

            dpcImage.Dispose();
            return image;
        }

        /// <summary>
        /// DPC画像圧縮した結果からコントラストとカラーを適用された
        /// ImageDescription情報が設定されているYCVImageのリストを返す
        /// </summary>
        /// <param name="imageList">グレースケールのYImageのリスト</param>
        /// <param name="parameter">DPC化のパラメータ</param>
        /// <returns>DPC画像に変換された結果</returns>
        public static YCVImage Projection(IEnumerable<YCVImage> imageList, DPCParameter parameter) {
            // Each input is copied into a new U16 buffer; these copies are disposed once the
            // projection has been made.
            var greyScales = imageList.Select(x => new YImage(x)).ToList();

            // First() throws on an empty sequence. The description is cloned so the result does
            // not share it with the input.
            var description = imageList.First().Description.Clone() as ImageDescription;
            var master = Projection(greyScales, parameter);
            var image = master.GetYCVImage(description);
            master.Dispose();

            greyScales.ForEach(x => x.Dispose());

            return image;
        }

        /// <summary>
        /// 一番コントラストが高いz番目を求める
        /// </summary>
        /// <param name="loadImageFunc">z番目の画像の取得処理</param>
        /// <param name="range">取得するZ軸の広さ</param>
        /// <returns>コントラストが最大となるz番目の組</returns>
        public static unsafe int[] SearchZIndex(Func<int, YImage> loadImageFunc, int zMin, int zMax, int range) {
            // This default pair is returned when no pair scores above zero.
            var zIndex = new int[] { zMin, zMin + range };
            var maxContrast = 0d;
            var zList = new Dictionary<int, YImage>();

            // The upper index runs from zMin to zMax − range. For example, zMin 1, zMax 10 and
            // range 3 test the pairs (1,4) through (7,10).
            for(int z = zMin; z <= zMax - range; z++) {
                // A lower image kept in zList is reused when the loop reaches its index as the
                // upper image; lower images are always loaded fresh.
                var upper = zList.ContainsKey(z) ? zList[z] : loadImageFunc(z);
                var lowerIndex = z + range;
                var lower = loadImageFunc(lowerIndex);

                if(upper != null && lower != null) {
                    //upperのImageを読んだ後の後処理
                    var upperPointer = (byte*)upper.ImageData.ToPointer();
                    var lowerPointer = (byte*)lower.ImageData.ToPointer();
                    var upperStride = upper.Stride;
                    var lowerStride = lower.Stride;
                    var width = upper.Width;
                    var height = upper.Height;
                    var sum = 0d;
                    var sumPow = 0d;

                    for(int y = 0; y < height; y++) {
                        var upperPointerY = (ushort*)(upperPointer + y * upperStride);
                        var lowerPointerY = (ushort*)(lowerPointer + y * lowerStride);
                        for(int x = 0; x < width; x++) {
                            var val = *upperPointerY - *lowerPointerY;
                            sum += val;
                            sumPow += val * val;

                            upperPointerY++;
                            lowerPointerY++;
                        }
                    }

                    // contrast is the sample variance of the differences, (mean of squares −
                    // square of mean) × N / (N − 1), and it is zero when N is 1. For differences 2
                    // and 4: avg is 3, the mean of squares is 10, and (10 − 9) × 2 × 1 gives 2.
                    var avg = sum / (width * height);
                    var unbiasVariance = width * height - 1 == 0 ? 0 : 1d / (width * height - 1);
                    var contrast = (sumPow / (width * height) - avg * avg) * (width * height) * unbiasVariance;

                    // Negative values from floating-point rounding are clamped to zero.
                    if(contrast < 0) {
                        contrast = 0;
                    }

                    // Because the comparison is strict, the earliest z wins a tie.
                    if(contrast > maxContrast) {
                        zIndex[0] = z;
                        zIndex[1] = lowerIndex;
                        maxContrast = contrast;
                    }

                    //残り処理
                    upper.Dispose();
                    zList.Remove(z);

                    // The lower image is kept only if a later step will use it as the upper image,
                    // that is, if its index is at most zMax − range; otherwise it is freed now.
                    if(zMax - range < lowerIndex) {
                        lower.Dispose();
                    } else {
                        zList.Add(lowerIndex, lower);
                    }
                }
            }

            // Frees any images still cached, for example when a pair was skipped because one of
            // its images was null.
            foreach(var image in zList.Values) {
                image.Dispose();
            }
            return zIndex;
        }
    }
}
