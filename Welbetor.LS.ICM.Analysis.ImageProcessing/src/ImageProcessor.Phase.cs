/*
 * Estimates the shift between two images by phase correlation, and computes quantitative phase
 * from a Z stack with the transport-of-intensity equation, writing the result as one float image.
 * Each public QPM method picks a derivative scheme: CentralDerivative around the middle or a
 * chosen slice, or LeastSquaresDerivative over all slices. It then turns the derivative into a
 * Poisson source, usually with TIESource, solves it with SolvePoisson and writes it through
 * SavePhase. SolvePoisson and Convolve share Transform2D, which keeps data row-major with height
 * rows of width columns. ReadSlice reads every slice through OcvImageData as 32-bit float pixels.
 */
using System;
using System.Linq;
using System.Numerics;
using MathNet.Numerics.IntegralTransforms;
using OpenCvSharp;
using Point3D = System.Windows.Media.Media3D.Point3D;

namespace Welbetor.LS.ICM.Analysis.ImageProcessing
{
    /// <summary>
    /// 画像間のずれ量の検出と、Zスタックからの定量位相(強度輸送方程式: TIE)の計算。
    /// <para/>
    /// 位相は ∇²ψ = -(∂I/∂z) / I0 の解 ψ = φ/k (k は波数、横方向の長さの単位は画素、∂I/∂z は
    /// deltaZ を単位とするZ間隔あたり)として求め、32bit浮動小数点のTIFFでfileNameに書き込む。
    /// 変種は次の組み合わせ:
    /// ∂I/∂z の求め方 … Adridged: 中心スライスと前後1枚の中心差分、4THOrder: 前後2枚の4次精度の差分、
    /// HighOrder: 指定スライスを中心に order 次精度の差分、Full: 全スライスの最小二乗の傾き。
    /// 境界の扱い … EvenBC: 鏡像に折り返して(偶対称)解く、Ap: 画像端を Hann 窓で弱めて周期境界で解く、
    /// DCT: 鏡像に折り返す(離散コサイン変換と同じ)。
    /// highPassParameter は画像1辺あたりの周期数で表す低周波の遮断(0で遮断しない)。
    /// </summary>
    public partial class ImageProcessor
    {
        #region Correlation

        /// <summary>
        /// 2つの画像の先頭スライスの位相相関から、image2がimage1に対して(X, Y)[pixel]ずれた量を求める(Zは0)
        /// </summary>
        public Point3D Convolve(IImageData image1, IImageData image2)
        {
            // CheckSameSize rejects null or non-F32 images and a differing width or height, so
            // both spectra share one layout.
            CheckSameSize(image1, image2);
            int width = image1.Width, height = image1.Height;
            // Subtracting each image's mean removes its constant offset, so the zero-frequency bin
            // is near zero before the product.
            var a = ToSpectrum(RemoveMean(ReadSlice(image1, 0)), width, height);
            var b = ToSpectrum(RemoveMean(ReadSlice(image2, 0)), width, height);
            var cross = new Complex[a.Length];
            for (int i = 0; i < cross.Length; i++)
            {
                // Conjugate(a)·b divided by its magnitude keeps only the phase difference at each
                // frequency, and its inverse transform peaks at the shift of image2 against
                // image1. Bins with a magnitude at or below 1e-12 are set to zero rather than
                // divided.
                var c = Complex.Conjugate(a[i]) * b[i];
                double magnitude = c.Magnitude;
                cross[i] = magnitude > 1e-12 ? c / magnitude : Complex.Zero;
            }
            Transform2D(cross, height, width, false);
            // This is a linear search for the largest real part; on ties the first index wins.
            int peak = 0;
            for (int i = 1; i < cross.Length; i++)
            {
                if (cross[i].Real > cross[peak].Real)
                {
                    peak = i;
                }
            }
            // The flat index is row-major, so the column is peak % width and the row is peak /
            // width. Shifts past half the size wrap to negative values: with width 64, dx 62
            // becomes -2, while dx 32 stays 32.
            int dx = peak % width, dy = peak / width;
            return new Point3D(dx > width / 2 ? dx - width : dx, dy > height / 2 ? dy - height : dy, 0);
        }

        #endregion

        #region Phase

        /// <summary>∂I/∂z(Adridged)をfileNameに書き込む</summary>
        public void Diff(IImageData stack, string fileName)
        {
            // A deltaZ of 1 gives the derivative per slice step. The centre slice NumImages/2
            // needs one slice on each side, so a stack of fewer than three slices throws.
            var derivative = CentralDerivative(stack, 1, stack.NumImages / 2, 1, out _);
            SaveSlice(derivative, stack.Width, stack.Height, fileName);
        }

        public void QPM_TIEFilter_EvenBC(IImageData stack, double deltaZ, int highPassParameter, string fileName)
        {
            // This uses a three-slice central difference at the middle slice and the centre slice
            // as I0, solved on the mirrored image with no regularization and no local subtraction.
            var source = TIESource(CentralDerivative(stack, 1, stack.NumImages / 2, deltaZ, out var focus), focus);
            SavePhase(stack, SolvePoisson(source, stack.Width, stack.Height, true, false, highPassParameter, 0, 0), fileName);
        }

        public void QPM_TIEFileter_Ap(IImageData stack, double deltaZ, int highPassParameter, string fileName)
        {
            // The source is the same as in the EvenBC variant, but it is Hann-windowed and solved
            // as periodic, without mirroring.
            var source = TIESource(CentralDerivative(stack, 1, stack.NumImages / 2, deltaZ, out var focus), focus);
            SavePhase(stack, SolvePoisson(source, stack.Width, stack.Height, false, true, highPassParameter, 0, 0), fileName);
        }

        /// <summary>
        /// EvenBCで、逆ラプラシアンを 1/(k² + alpha) で正則化する
        /// </summary>
        public void QPM_MBFiler(IImageData stack, double deltaZ, double alpha, int highPassParameter, string fileName)
        {
            // alpha is added to k² in the inverse Laplacian, so components with k² much smaller
            // than alpha are scaled by about -1/alpha instead of growing as -1/k². An alpha of 0
            // gives the same result as QPM_TIEFilter_EvenBC.
            var source = TIESource(CentralDerivative(stack, 1, stack.NumImages / 2, deltaZ, out var focus), focus);
            SavePhase(stack, SolvePoisson(source, stack.Width, stack.Height, true, false, highPassParameter, alpha, 0), fileName);
        }

        public void QPM_Full_Ap(IImageData stack, double deltaZ, int highPassParameter, string fileName)
        {
            // The least-squares slope over all slices serves as ∂I/∂z, and the per-pixel mean of
            // all slices serves as I0.
            var source = TIESource(LeastSquaresDerivative(stack, deltaZ, out var mean), mean);
            SavePhase(stack, SolvePoisson(source, stack.Width, stack.Height, false, true, highPassParameter, 0, 0), fileName);
        }

        public void QPM_Full_EvenBC(IImageData stack, double deltaZ, int highPassParameter, string fileName)
        {
            var source = TIESource(LeastSquaresDerivative(stack, deltaZ, out var mean), mean);
            SavePhase(stack, SolvePoisson(source, stack.Width, stack.Height, true, false, highPassParameter, 0, 0), fileName);
        }

        public void QPM_4THOrder(IImageData stack, double deltaZ, int highPassParameter, string fileName)
        {
            // With m = 2, two slices on each side are used with weights 2/3 and -1/12, so at least
            // five slices are needed around NumImages/2.
            var source = TIESource(CentralDerivative(stack, 2, stack.NumImages / 2, deltaZ, out var focus), focus);
            SavePhase(stack, SolvePoisson(source, stack.Width, stack.Height, true, false, highPassParameter, 0, 0), fileName);
        }

        /// <summary>
        /// centerZ(0始まり)のスライスを中心に、前後 order/2 枚から order 次精度の差分で ∂I/∂z を求める
        /// </summary>
        public void QPM_HighOrder(IImageData stack, int order, int centerZ, double deltaZ, int highPassParameter, string fileName)
        {
            // An order of 2 gives the same three-slice difference as the Adridged variants, but
            // centred on centerZ instead of the middle.
            if (order < 2 || order % 2 != 0)
            {
                throw new ArgumentException("Invalid Parameter (order must be even)", nameof(order));
            }
            // CentralDerivative throws when centerZ is fewer than order/2 slices from either end
            // of the stack.
            var source = TIESource(CentralDerivative(stack, order / 2, centerZ, deltaZ, out var focus), focus);
            SavePhase(stack, SolvePoisson(source, stack.Width, stack.Height, true, false, highPassParameter, 0, 0), fileName);
        }

        public void QPM_DCT_Adridged_Ap(IImageData stack, double deltaZ, int highPassParameter, string fileName)
        {
            var source = TIESource(CentralDerivative(stack, 1, stack.NumImages / 2, deltaZ, out var focus), focus);
            // Both mirroring and the Hann window are applied before the solve.
            SavePhase(stack, SolvePoisson(source, stack.Width, stack.Height, true, true, highPassParameter, 0, 0), fileName);
        }

        /// <summary>
        /// 強度の不均一を考えた ∇·(I0∇ψ) = -∂I/∂z を、一様強度の解から iteration 回の補正で解く(EvenBC)
        /// </summary>
        public void QPM_CEffect_Adridged_EvenBC(IImageData stack, double deltaZ, int highPassParameter, string fileName, int iteration)
        {
            // The first solve divides only by the mean of the focus slice, so it treats intensity
            // as uniform. Each iteration then measures how far ∇·(I0∇ψ) of the current phase
            // misses -∂I/∂z, solves a uniform-intensity Poisson problem for that residual and adds
            // the correction. An iteration count of 0 returns the first solve unchanged.
            int width = stack.Width, height = stack.Height;
            var derivative = CentralDerivative(stack, 1, stack.NumImages / 2, deltaZ, out var focus);
            // The floor of 1e-12 keeps the division finite when the focus slice averages to zero
            // or less.
            double meanIntensity = Math.Max(focus.Average(), 1e-12);
            var phase = SolvePoisson(derivative.Select(value => -value / meanIntensity).ToArray(), width, height, true, false, highPassParameter, 0, 0);
            for (int n = 0; n < iteration; n++)
            {
                var divergence = Divergence(focus, phase, width, height);
                var residual = new double[phase.Length];
                for (int i = 0; i < residual.Length; i++)
                {
                    // This residual of the full equation is scaled by the same mean, so the
                    // correction has the units of ψ.
                    residual[i] = (-derivative[i] - divergence[i]) / meanIntensity;
                }
                var correction = SolvePoisson(residual, width, height, true, false, highPassParameter, 0, 0);
                for (int i = 0; i < phase.Length; i++)
                {
                    phase[i] += correction[i];
                }
            }
            SavePhase(stack, phase, fileName);
        }

        /// <summary>
        /// EvenBCの位相から、幅 alpha[pixel] のガウシアンで平滑した位相を引いた局所的な位相
        /// </summary>
        public void QPM_LocalPhase_Adridged_EvenBC(IImageData stack, double deltaZ, double alpha, string fileName)
        {
            var source = TIESource(CentralDerivative(stack, 1, stack.NumImages / 2, deltaZ, out var focus), focus);
            // highPassParameter is fixed at 0 and alpha becomes localSigma, so the filter removes
            // the part of the phase that a Gaussian blur of width alpha would keep.
            SavePhase(stack, SolvePoisson(source, stack.Width, stack.Height, true, false, 0, 0, alpha), fileName);
        }

        /// <summary>
        /// centerZ の前後 m 枚から、2m 次精度の中心差分で ∂I/∂z を求める。focus は中心スライスの強度。
        /// </summary>
        private double[] CentralDerivative(IImageData stack, int m, int centerZ, double deltaZ, out double[] focus)
        {
            // The stencil needs slices centerZ - m through centerZ + m. For NumImages 4 and
            // centerZ 2, an m of 2 reaches slice 4 and throws.
            if (centerZ - m < 0 || centerZ + m >= stack.NumImages)
            {
                throw new ArgumentException("Invalid Parameter (not enough slices around the center)", nameof(stack));
            }
            focus = ReadSlice(stack, centerZ);
            var derivative = new double[focus.Length];
            // For m 1 the single weight is 1/2, giving (I[c+1] - I[c-1])/(2·deltaZ); for m 2 the
            // weights are 2/3 and -1/12. Factorials are combined as logarithms so that a large m
            // does not overflow.
            for (int k = 1; k <= m; k++)
            {
                // Central difference weight of offset k for a first derivative of order 2m:
                // (-1)^(k+1) (m!)^2 / (k (m-k)! (m+k)!).
                double weight = (k % 2 == 1 ? 1 : -1) * Math.Exp(2 * LogFactorial(m) - LogFactorial(m - k) - LogFactorial(m + k)) / k;
                var above = ReadSlice(stack, centerZ + k);
                var below = ReadSlice(stack, centerZ - k);
                for (int i = 0; i < derivative.Length; i++)
                {
                    // Each pair adds weight·(above - below)/deltaZ, so the result is per unit of
                    // deltaZ; the centre slice itself has no weight in a central first derivative.
                    derivative[i] += weight * (above[i] - below[i]) / deltaZ;
                }
            }
            return derivative;
        }

        private static double LogFactorial(int n)
        {
            // The sum of log i for i from 2 to n is log n!; n of 0 or 1 gives 0, which is log 1.
            double sum = 0;
            for (int i = 2; i <= n; i++)
            {
                sum += Math.Log(i);
            }
            return sum;
        }

        /// <summary>
        /// 全スライスの最小二乗の傾きで ∂I/∂z を求める。mean は全スライスの平均強度。
        /// </summary>
        private double[] LeastSquaresDerivative(IImageData stack, double deltaZ, out double[] mean)
        {
            int n = stack.NumImages;
            if (n < 2)
            {
                throw new ArgumentException("Invalid Parameter (NumImages < 2)", nameof(stack));
            }
            // Centring the slice indices removes the intercept from the fit: slope = Σ(k - c)·I_k
            // / Σ(k - c)², divided by deltaZ.
            double center = (n - 1) / 2.0;
            // For n 3 the centre is 1 and the sum is 2, so the slope reduces to (I2 -
            // I0)/(2·deltaZ), the same as the three-slice central difference. For n 2 it becomes
            // (I1 - I0)/deltaZ.
            double denominator = Enumerable.Range(0, n).Sum(k => (k - center) * (k - center)) * deltaZ;
            mean = new double[stack.Width * stack.Height];
            var derivative = new double[mean.Length];
            for (int k = 0; k < n; k++)
            {
                var slice = ReadSlice(stack, k);
                for (int i = 0; i < slice.Length; i++)
                {
                    derivative[i] += (k - center) * slice[i] / denominator;
                    // mean is accumulated in the same pass, so each slice is read once.
                    mean[i] += slice[i] / n;
                }
            }
            return derivative;
        }

        /// <summary>
        /// -(∂I/∂z) / I0 (強度の無い画素は0)
        /// </summary>
        private static double[] TIESource(double[] derivative, double[] focus)
        {
            var source = new double[derivative.Length];
            for (int i = 0; i < source.Length; i++)
            {
                // Pixels whose focus intensity is at or below 1e-12, negative values included, get
                // a source of 0 instead of a division by near zero.
                source[i] = focus[i] > 1e-12 ? -derivative[i] / focus[i] : 0;
            }
            return source;
        }

        /// <summary>
        /// ∇²ψ = source をフーリエ変換で解く(平均は0)。evenExtension: 鏡像に折り返す、apodize: Hann 窓を掛ける、
        /// highPass: 画像1辺あたりの周期数での低周波遮断、regularization: 1/(k² + α)、localSigma: 幅σのガウシアン成分を除く。
        /// </summary>
        private static double[] SolvePoisson(double[] source, int width, int height, bool evenExtension, bool apodize, int highPass, double regularization, double localSigma)
        {
            // Working on a copy keeps the window from changing the caller's source array.
            var f = (double[])source.Clone();
            if (apodize)
            {
                // The Hann weight is zero on the first and last rows and columns, so the periodic
                // transform sees a source that fades out at the border.
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        f[y * width + x] *= Hann(x, width) * Hann(y, height);
                    }
                }
            }
            // With mirroring the grid doubles in each direction; otherwise w and h equal the image
            // size and the loop below is a plain copy.
            int w = evenExtension ? 2 * width : width;
            int h = evenExtension ? 2 * height : height;
            var spectrum = new Complex[w * h];
            for (int y = 0; y < h; y++)
            {
                // Indices past the image reflect back, repeating the edge pixel: for height 4, y 4
                // maps to 3 and y 7 maps to 0. The extended image is therefore even about the
                // border.
                int sy = y < height ? y : 2 * height - 1 - y;
                for (int x = 0; x < w; x++)
                {
                    int sx = x < width ? x : 2 * width - 1 - x;
                    spectrum[y * w + x] = f[sy * width + sx];
                }
            }
            Transform2D(spectrum, h, w, true);
            // cutoff is in radians per pixel, based on the longer original side, and kx and ky
            // below are in the same units on the extended grid. For width 512 and highPass 4,
            // cutoff is about 0.049, and a component at that wavenumber keeps 1 - e^-1, about 63
            // %.
            double cutoff = 2 * Math.PI * highPass / Math.Max(width, height);
            for (int y = 0; y < h; y++)
            {
                // Indices above half the length stand for negative frequencies, which puts the
                // wavenumbers in (-π, π] radians per pixel.
                double ky = 2 * Math.PI * (y <= h / 2 ? y : y - h) / h;
                for (int x = 0; x < w; x++)
                {
                    double kx = 2 * Math.PI * (x <= w / 2 ? x : x - w) / w;
                    double k2 = kx * kx + ky * ky;
                    // The zero-frequency term cannot be divided by k², so it is set to zero, which
                    // gives the result a mean of zero.
                    if (k2 == 0)
                    {
                        spectrum[y * w + x] = Complex.Zero;
                        continue;
                    }
                    // ∇² becomes -k² in Fourier space, so inverting it means multiplying by -1/(k²
                    // + regularization).
                    double filter = -1 / (k2 + regularization);
                    if (highPass > 0)
                    {
                        filter *= 1 - Math.Exp(-k2 / (cutoff * cutoff));
                    }
                    if (localSigma > 0)
                    {
                        // 1 - exp(-k²σ²/2) is one minus the transfer of a Gaussian blur with
                        // standard deviation σ pixels, so the blurred part of the solution is
                        // removed.
                        filter *= 1 - Math.Exp(-k2 * localSigma * localSigma / 2);
                    }
                    spectrum[y * w + x] *= filter;
                }
            }
            // Only the top-left width × height block, the original image area, is kept, and the
            // imaginary part is dropped.
            Transform2D(spectrum, h, w, false);
            var result = new double[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    result[y * width + x] = spectrum[y * w + x].Real;
                }
            }
            return result;
        }

        private static double Hann(int i, int n)
        {
            // The weight rises from 0 at i 0 to 1 near the middle and falls back to 0 at i n-1.
            // Sizes below 2 get weight 1, which avoids dividing by zero.
            return n < 2 ? 1 : 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (n - 1));
        }

        /// <summary>
        /// ∇·(I∇ψ) を中心差分で求める(画像端は鏡像)
        /// </summary>
        private static double[] Divergence(double[] intensity, double[] phase, int width, int height)
        {
            // Coordinates are clamped to the nearest edge pixel, so at x 0 the difference is (ψ[1]
            // - ψ[0])/2, half a one-sided difference.
            double At(double[] data, int x, int y) => data[Math.Min(Math.Max(y, 0), height - 1) * width + Math.Min(Math.Max(x, 0), width - 1)];
            var gx = new double[phase.Length];
            var gy = new double[phase.Length];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // gx and gy hold the intensity-weighted phase gradient, I∂ψ/∂x and I∂ψ/∂y, in
                    // pixel units.
                    gx[y * width + x] = intensity[y * width + x] * (At(phase, x + 1, y) - At(phase, x - 1, y)) / 2;
                    gy[y * width + x] = intensity[y * width + x] * (At(phase, x, y + 1) - At(phase, x, y - 1)) / 2;
                }
            }
            var divergence = new double[phase.Length];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Differencing gx and gy again with the same clamped central differences gives
                    // ∇·(I∇ψ).
                    divergence[y * width + x] = (At(gx, x + 1, y) - At(gx, x - 1, y)) / 2 + (At(gy, x, y + 1) - At(gy, x, y - 1)) / 2;
                }
            }
            return divergence;
        }

        #endregion

        #region Helpers

        private static void CheckSameSize(IImageData image1, IImageData image2)
        {
            if (image1 == null || image1.Type != ImageType.F32)
            {
                throw new ArgumentException("Invalid Parameter", nameof(image1));
            }
            if (image2 == null || image2.Type != ImageType.F32 || image2.Width != image1.Width || image2.Height != image1.Height)
            {
                throw new ArgumentException("Invalid Parameter", nameof(image2));
            }
        }

        private static unsafe double[] ReadSlice(IImageData image, int z)
        {
            // Rows are addressed through WidthStep because an OpenCV row can be padded beyond
            // Width floats.
            var ipl = (image as OcvImageData).OImage[z];
            var data = new double[image.Width * image.Height];
            for (int y = 0; y < image.Height; y++)
            {
                float* line = (float*)(ipl.ImageDataPtr + y * ipl.WidthStep);
                for (int x = 0; x < image.Width; x++)
                {
                    data[y * image.Width + x] = line[x];
                }
            }
            return data;
        }

        /// <summary>
        /// 行ごと、次に列ごとの1次元フーリエ変換による2次元変換(逆変換は1/Nで正規化)
        /// </summary>
        private static void Transform2D(Complex[] data, int rows, int columns, bool forward)
        {
            // Rows are transformed first and then columns of the result; this order gives the same
            // 2-D transform, and one buffer of each kind is reused.
            var row = new Complex[columns];
            for (int r = 0; r < rows; r++)
            {
                Array.Copy(data, r * columns, row, 0, columns);
                Transform1D(row, forward);
                Array.Copy(row, 0, data, r * columns, columns);
            }
            var column = new Complex[rows];
            for (int c = 0; c < columns; c++)
            {
                for (int r = 0; r < rows; r++)
                {
                    column[r] = data[r * columns + c];
                }
                Transform1D(column, forward);
                for (int r = 0; r < rows; r++)
                {
                    data[r * columns + c] = column[r];
                }
            }
        }

        private static void Transform1D(Complex[] data, bool forward)
        {
            if (forward)
            {
                // AsymmetricScaling leaves the forward transform unscaled and divides the inverse
                // by the length, so a forward pass followed by an inverse pass returns the input.
                Fourier.Forward(data, FourierOptions.AsymmetricScaling);
            }
            else
            {
                Fourier.Inverse(data, FourierOptions.AsymmetricScaling);
            }
        }

        private static double[] RemoveMean(double[] data)
        {
            double mean = data.Average();
            // The result is a new array, and the input is not changed.
            return data.Select(value => value - mean).ToArray();
        }

        private static Complex[] ToSpectrum(double[] data, int width, int height)
        {
            // Real values are stored with a zero imaginary part and transformed in place,
            // row-major.
            var spectrum = data.Select(value => new Complex(value, 0)).ToArray();
            Transform2D(spectrum, height, width, true);
            return spectrum;
        }

        private void SavePhase(IImageData stack, double[] phase, string fileName)
        {
            // Only the stack's size is used; the phase values are written unchanged.
            SaveSlice(phase, stack.Width, stack.Height, fileName);
        }

        private static unsafe void SaveSlice(double[] data, int width, int height, string fileName)
        {
            // A one-channel 32-bit float image is filled row by row through WidthStep, with values
            // narrowed from double to float. OpenCV chooses the file format from fileName, and the
            // image is released when the using block ends.
            using (var image = Cv.CreateImage(new CvSize(width, height), BitDepth.F32, 1))
            {
                for (int y = 0; y < height; y++)
                {
                    float* line = (float*)(image.ImageDataPtr + y * image.WidthStep);
                    for (int x = 0; x < width; x++)
                    {
                        line[x] = (float)data[y * width + x];
                    }
                }
                Cv.SaveImage(fileName, image);
            }
        }

        #endregion
    }
}
