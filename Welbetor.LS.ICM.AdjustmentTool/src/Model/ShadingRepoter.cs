/*
 * Measures brightness fall-off in an image by comparing the means of five equal blocks. Four
 * blocks sit near the corners, inset by half a block from both edges. The fifth sits at the image
 * centre or at a chosen point. The CalcShading methods return the mean of the four corner averages
 * divided by the centre average, and hand back the five averages in the order centre, top-left,
 * top-right, bottom-left, bottom-right. GetShadingRect yields matching rectangles, the
 * CalcShadingCenter methods locate a bright spot, and AddColorBarBitmap stacks an image over a
 * colour gauge. Pixel calculations mostly come as a double[,] version indexed [row, column] and a
 * ushort[] version over a flat row-major buffer.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Welbetor.LS.ICM.AdjustmentTool.Control;

namespace Welbetor.LS.ICM.AdjustmentTool.Model
{
    /// <summary>
    /// シェーディング計算レポータクラス
    /// </summary>
    public class ShadingRepoter
    {
        /// <summary>
        /// double型の輝度情報から指定画素数のダークシェーディングを計算し結果を返す
        /// </summary>
        /// <param name="imageData">分析する画像情報</param>
        /// <param name="width">画像の横幅</param>
        /// <param name="height">画像の縦幅</param>
        /// <param name="blockIntensity">各ブロック平均輝度値</param>
        /// <param name="margin">割合の指定</param>
        public double CalcShading(double[,] imageData, int width, int height, double margin, out double[] blockIntensity)
        {
            double[,] inputImageData = imageData;
            int inputWidth = width;
            int inputHeight = height;

            // Any exception, such as an index outside the image when margin is large, is swallowed
            // and reported as -1 with an empty blockIntensity.
            try
            {
                double[] cornerIntensity = new double[4] { 0, 0, 0, 0 };    //四点それぞれのブロック積算輝度値
                double centerIntensity = 0;                                 //中央ブロック積算輝度値

                // Block size is margin times each dimension, rounded up. For example, a 1000 x 800
                // image with margin 0.1 gives 100 x 80 pixel blocks.
                int calcPixelSizeWidth = (int)Math.Ceiling(inputWidth * margin);    // (横)輝度値抽出画素数
                int calcPixelSizeHeight = (int)Math.Ceiling(inputHeight * margin);  // (縦)輝度値抽出画素数

                // Corner blocks are inset by half a block, so in the example the top-left block
                // starts at column 50, row 40.
                int stX = calcPixelSizeWidth / 2;                                   // (横)輝度値開始データ番号
                int stY = calcPixelSizeHeight / 2;                                  // (縦)輝度値開始データ番号

                // Mirrors that inset on the right and bottom. 1000 - 50 - 100 = 850, so the right
                // blocks cover columns 850..949 and leave 50 columns free, like the left side.
                // Likewise the bottom blocks cover rows 680..759.
                int stNumX = inputWidth - stX - calcPixelSizeWidth;                 // 中央から右側に移った一つ目のブロックの横幅開始座標開始位置
                int stNumY = inputHeight - stY - calcPixelSizeHeight;               // 中央から下側に移った一つ目のブロックの増坂開始座標開始位置


                //中心座標
                int centerX = (int)(Math.Round((inputWidth - 1) / 2.0, MidpointRounding.AwayFromZero) - stX);
                // The centre block starts half a block before the middle pixel, with halves
                // rounded away from zero. In the example, 999 / 2 = 499.5 rounds to 500, giving
                // start column 450, and row 400 gives start row 360.
                int centerY = (int)(Math.Round((inputHeight - 1) / 2.0, MidpointRounding.AwayFromZero) - stY);


                //各ブロックの素子輝度情報の積算輝度値を算出
                for (int y = 0; y < calcPixelSizeHeight; y++)
                {
                    for (int x = 0; x < calcPixelSizeWidth; x++)
                    {
                        // 左上ブロックの輝度積算
                        cornerIntensity[0] += inputImageData[stY + y, stX + x];

                        // 右上ブロックの輝度積算
                        cornerIntensity[1] += inputImageData[stY + y, stNumX + x];

                        // 左下ブロックの輝度積算
                        cornerIntensity[2] += inputImageData[stNumY + y, stX + x];

                        // 右下ブロックの輝度積算
                        cornerIntensity[3] += inputImageData[stNumY + y, stNumX + x];

                        // 中央ブロックの輝度積算
                        centerIntensity += inputImageData[centerY + y, centerX + x];
                    }
                }

                // Every block has exactly this many pixels, so one divisor serves all five.
                int totalPixel = calcPixelSizeHeight * calcPixelSizeWidth;

                //各ブロック毎の輝度平均値
                blockIntensity = new double[] {centerIntensity / totalPixel, cornerIntensity[0] / totalPixel, cornerIntensity[1] / totalPixel,
                                               cornerIntensity[2] / totalPixel, cornerIntensity[3] / totalPixel };

                // The mean of the four corner averages divided by the centre average. For example,
                // corners 80, 90, 85 and 85 with centre 100 give 0.85. A centre average of 0 does
                // not throw with doubles and yields infinity or NaN rather than -1.
                return (((cornerIntensity[0] / totalPixel) + (cornerIntensity[1] / totalPixel) + (cornerIntensity[2] / totalPixel) + (cornerIntensity[3] / totalPixel)) / 4) / (centerIntensity / totalPixel);
            }
            catch
            {
                // On failure the array is zero-length, so callers that read five entries must
                // check for the -1 result first.
                blockIntensity = new double[0] { };
                return -1;
            }
        }

        /// <summary>
        /// ushort型の輝度情報から指定画素数のダークシェーディングを計算し結果を返す
        /// </summary>
        /// <param name="imageData">分析する画像情報</param>
        /// <param name="width">画像の横幅</param>
        /// <param name="height">画像の縦幅</param>
        /// <param name="blockIntensity">各ブロック平均輝度値</param>
        /// <param name="margin">割合の指定</param>
        public double CalcShading(ushort[] imageData, int width, int height, double margin, out double[] blockIntensity)
        {
            int inputWidth = width;
            int inputHeight = height;

            try
            {
                double[] cornerIntensity = new double[4] { 0, 0, 0, 0 };    //四点それぞれのブロック積算輝度値
                double centerIntensity = 0;                                 //中央ブロック積算輝度値

                int calcPixelSizeWidth = (int)Math.Ceiling(inputWidth * margin);    // (横)輝度値抽出画素数
                int calcPixelSizeHeight = (int)Math.Ceiling(inputHeight * margin);  // (縦)輝度値抽出画素数

                int stX = calcPixelSizeWidth / 2;                                   // (横)輝度値開始データ番号
                int stY = calcPixelSizeHeight / 2;                                  // (縦)輝度値開始データ番号

                int stNumX = inputWidth - stX - calcPixelSizeWidth;                 // 中央から右側に移った一つ目のブロックの横幅開始座標開始位置
                int stNumY = inputHeight - stY - calcPixelSizeHeight;               // 中央から下側に移った一つ目のブロックの増坂開始座標開始位置


                //中心座標
                int centerX = (int)(Math.Round((inputWidth - 1) / 2.0, MidpointRounding.AwayFromZero) - stX);
                int centerY = (int)(Math.Round((inputHeight - 1) / 2.0, MidpointRounding.AwayFromZero) - stY);


                //各ブロックの素子輝度情報の積算輝度値を算出
                for (int y = 0; y < calcPixelSizeHeight; y++)
                {
                    // Same geometry as the double[,] overload, but each pixel is read from the
                    // flat buffer at row * width + column and summed as a double.
                    for (int x = 0; x < calcPixelSizeWidth; x++)
                    {
                        // 左上ブロックの輝度積算
                        cornerIntensity[0] += imageData[((stY + y) * width) + stX + x];

                        // 右上ブロックの輝度積算
                        cornerIntensity[1] += imageData[((stY + y) * width) + stNumX + x];

                        // 左下ブロックの輝度積算
                        cornerIntensity[2] += imageData[((stNumY + y) * width) + stX + x];

                        // 右下ブロックの輝度積算
                        cornerIntensity[3] += imageData[((stNumY + y) * width) + stNumX + x];

                        // 中央ブロックの輝度積算
                        centerIntensity += imageData[((centerY + y) * width) + centerX + x];
                    }
                }

                int totalPixel = calcPixelSizeHeight * calcPixelSizeWidth;

                //各ブロック毎の輝度平均値
                blockIntensity = new double[] {centerIntensity / totalPixel, cornerIntensity[0] / totalPixel, cornerIntensity[1] / totalPixel,
                                               cornerIntensity[2] / totalPixel, cornerIntensity[3] / totalPixel };

                // Same ratio as the double[,] overload. A buffer shorter than width * height makes
                // an index throw, and the catch turns that into -1.
                return (((cornerIntensity[0] / totalPixel) + (cornerIntensity[1] / totalPixel) + (cornerIntensity[2] / totalPixel) + (cornerIntensity[3] / totalPixel)) / 4) / (centerIntensity / totalPixel);
            }
            catch
            {
                blockIntensity = new double[0] { };
                return -1;
            }
        }

        /// <summary>
        /// 周辺部での最小部を取得
        /// </summary>
        private double CalcShading_Min(double[] blockIntensity)
        {
            if (blockIntensity.Length < 0)
            {
                return -1;
            }

            //中心の除く周辺の最小
            double min = double.MaxValue;
            // Starts at 1 to skip the centre entry, and ignores corner averages of 0 or below. For
            // example, [100, 80, 90, 0, 85] gives min 80. If no corner is positive, min stays
            // double.MaxValue.
            for (int i = 1; i < blockIntensity.Length; i++)
            {
                if (min > blockIntensity[i] && blockIntensity[i] > 0)
                {
                    min = blockIntensity[i];
                }
            }
            // Divides by the centre average, so the example gives 80 / 100 = 0.8.
            return min / blockIntensity[0];
        }

        /// <summary>
        /// double型の輝度情報から指定座標を中心としたの指定画素数のダークシェーディングを計算し結果を返す
        /// </summary>
        /// <param name="imageData">分析する画像情報</param>
        /// <param name="width">画像の横幅</param>
        /// <param name="height">画像の縦幅</param>
        /// <param name="blockIntensity">各ブロック平均輝度値</param>
        /// <param name="minShading">最小周辺光度</param>
        /// <param name="margin">割合の指定</param>
        /// <param name="centerX">中心座標X(ピクセル)</param>
        /// <param name="centerY">中心座標Y(ピクセル)</param>
        public double CalcShading_SelectCenter(double[,] imageData, int width, int height, double margin, double centerX, double centerY, out double[] blockIntensity, out double minShading)
        {
            double[,] inputImageData = imageData;
            int inputWidth = width;
            int inputHeight = height;

            try
            {
                double[] cornerIntensity = new double[4] { 0, 0, 0, 0 };    //四点それぞれのブロック積算輝度値
                // count includes only the centre pixels that fall inside the image, so the centre
                // average covers just the visible part of the block.
                int count = 0;
                double centerIntensity = 0;                                 //中央ブロック積算輝度値

                int calcPixelSizeWidth = (int)Math.Ceiling(inputWidth * margin);    // (横)輝度値抽出画素数
                int calcPixelSizeHeight = (int)Math.Ceiling(inputHeight * margin);  // (縦)輝度値抽出画素数

                int stX = calcPixelSizeWidth / 2;                                   // (横)輝度値開始データ番号
                int stY = calcPixelSizeHeight / 2;                                  // (縦)輝度値開始データ番号

                int stNumX = inputWidth - stX - calcPixelSizeWidth;                 // 中央から右側に移った一つ目のブロックの横幅開始座標開始位置
                int stNumY = inputHeight - stY - calcPixelSizeHeight;               // 中央から下側に移った一つ目のブロックの増坂開始座標開始位置


                //中心座標
                int centerX_temp = (int)(Math.Round(centerX, MidpointRounding.AwayFromZero) - stX);
                // The centre block is placed around the given point, rounded away from zero, minus
                // half a block. The corner blocks stay where CalcShading puts them. For example,
                // centerX 20 with 100-pixel blocks starts at column -30.
                int centerY_temp = (int)(Math.Round(centerY, MidpointRounding.AwayFromZero) - stY);


                //各ブロックの素子輝度情報の積算輝度値を算出
                for (int y = 0; y < calcPixelSizeHeight; y++)
                {
                    for (int x = 0; x < calcPixelSizeWidth; x++)
                    {
                        // 左上ブロックの輝度積算
                        cornerIntensity[0] += inputImageData[stY + y, stX + x];

                        // 右上ブロックの輝度積算
                        cornerIntensity[1] += inputImageData[stY + y, stNumX + x];

                        // 左下ブロックの輝度積算
                        cornerIntensity[2] += inputImageData[stNumY + y, stX + x];

                        // 右下ブロックの輝度積算
                        cornerIntensity[3] += inputImageData[stNumY + y, stNumX + x];

                        // 中央ブロックの輝度積算
                        if (0 <= centerX_temp + x && centerX_temp + x < inputWidth && 0 <= centerY_temp + y && centerY_temp + y < inputHeight)
                        {
                            // Reached only for pixels inside the image. In the example, columns
                            // -30..-1 are skipped, so 70 of the 100 columns count.
                            centerIntensity += inputImageData[centerY_temp + y, centerX_temp + x];
                            count++;
                        }
                    }
                }

                // Corner blocks are always whole, so they still divide by the full pixel count,
                // while the centre divides by count.
                int totalPixel = calcPixelSizeHeight * calcPixelSizeWidth;

                //各ブロック毎の輝度平均値
                blockIntensity = new double[] {count > 0 ? centerIntensity / count : 0, cornerIntensity[0] / totalPixel, cornerIntensity[1] / totalPixel,
                                               cornerIntensity[2] / totalPixel, cornerIntensity[3] / totalPixel };

                // The same numerator as in CalcShading, here read back from the stored averages.
                double shading = ((blockIntensity[1] + blockIntensity[2] + blockIntensity[3] + blockIntensity[4]) / 4);

                // Reports the darkest positive corner relative to the centre, alongside the
                // mean-based ratio returned below.
                minShading = CalcShading_Min(blockIntensity);
                // If no centre pixel lies inside the image, the centre entry is 0 and this
                // division yields infinity or NaN instead of throwing.
                return shading / blockIntensity[0];
            }
            catch
            {
                // On failure, both numeric outputs are -1 and the array is empty.
                blockIntensity = new double[0] { };
                minShading = -1;
                return -1;
            }
        }

        /// <summary>
        /// ushort型の輝度情報から指定座標を中心としたの指定画素数のダークシェーディングを計算し結果を返す
        /// </summary>
        /// <param name="imageData">分析する画像情報</param>
        /// <param name="width">画像の横幅</param>
        /// <param name="height">画像の縦幅</param>
        /// <param name="blockIntensity">各ブロック平均輝度値</param>
        /// <param name="margin">割合の指定</param>
        /// <param name="centerX">中心座標X(ピクセル)</param>
        /// <param name="centerY">中心座標Y(ピクセル)</param>
        public double CalcShading_SelectCenter(ushort[] imageData, int width, int height, double margin, double centerX, double centerY, out double[] blockIntensity, out double minShading)
        {
            int inputWidth = width;
            int inputHeight = height;

            try
            {
                double[] cornerIntensity = new double[4] { 0, 0, 0, 0 };    //四点それぞれのブロック積算輝度値
                int count = 0;
                double centerIntensity = 0;                                 //中央ブロック積算輝度値

                int calcPixelSizeWidth = (int)Math.Ceiling(inputWidth * margin);    // (横)輝度値抽出画素数
                int calcPixelSizeHeight = (int)Math.Ceiling(inputHeight * margin);  // (縦)輝度値抽出画素数

                int stX = calcPixelSizeWidth / 2;                                   // (横)輝度値開始データ番号
                int stY = calcPixelSizeHeight / 2;                                  // (縦)輝度値開始データ番号

                int stNumX = inputWidth - stX - calcPixelSizeWidth;                 // 中央から右側に移った一つ目のブロックの横幅開始座標開始位置
                int stNumY = inputHeight - stY - calcPixelSizeHeight;               // 中央から下側に移った一つ目のブロックの増坂開始座標開始位置


                //中心座標
                int centerX_temp = (int)(Math.Round(centerX, MidpointRounding.AwayFromZero) - stX);
                int centerY_temp = (int)(Math.Round(centerY, MidpointRounding.AwayFromZero) - stY);


                //各ブロックの素子輝度情報の積算輝度値を算出
                for (int y = 0; y < calcPixelSizeHeight; y++)
                {
                    for (int x = 0; x < calcPixelSizeWidth; x++)
                    {
                        // 左上ブロックの輝度積算
                        cornerIntensity[0] += imageData[((stY + y) * width) + stX + x];

                        // 右上ブロックの輝度積算
                        cornerIntensity[1] += imageData[((stY + y) * width) + stNumX + x];

                        // 左下ブロックの輝度積算
                        cornerIntensity[2] += imageData[((stNumY + y) * width) + stX + x];

                        // 右下ブロックの輝度積算
                        cornerIntensity[3] += imageData[((stNumY + y) * width) + stNumX + x];

                        // 中央ブロックの輝度積算
                        if (0 <= centerX_temp + x && centerX_temp + x < inputWidth && 0 <= centerY_temp + y && centerY_temp + y < inputHeight)
                        {
                            // The bounds check above keeps centerX_temp + x within the row, so
                            // this flat index never wraps into a neighbouring row.
                            centerIntensity += imageData[(centerY_temp + y) * width + centerX_temp + x];
                            count++;
                        }
                    }
                }

                int totalPixel = calcPixelSizeHeight * calcPixelSizeWidth;

                //各ブロック毎の輝度平均値
                blockIntensity = new double[] {count > 0 ? centerIntensity / count : 0, cornerIntensity[0] / totalPixel, cornerIntensity[1] / totalPixel,
                                               cornerIntensity[2] / totalPixel, cornerIntensity[3] / totalPixel };

                // Shading and minShading are computed exactly as in the double[,] overload.
                double shading = ((blockIntensity[1] + blockIntensity[2] + blockIntensity[3] + blockIntensity[4]) / 4);
                minShading = CalcShading_Min(blockIntensity);
                return shading / blockIntensity[0];
            }
            catch
            {
                blockIntensity = new double[0] { };
                minShading = -1;
                return -1;
            }
        }

        /// <summary>
        /// double型の輝度情報から輝度情報の重心を求める
        /// </summary>
        /// <param name="imageData">分析する画像情報</param>
        /// <param name="width">画像の横幅</param>
        /// <param name="height">画像の縦幅</param>
        /// <param name="x">計算した輝度の中心座標X値"ピクセル"</param>
        /// <param name="y">計算した輝度の中心座標Y値"ピクセル"</param>
        public void CalcShadingCenter(double[,] imageData, int width, int height, out double x, out double y)
        {
            double[,] inputImageData = imageData;
            int inputWidth = width;
            int inputHeight = height;

            int totalX = 0;
            int totalY = 0;
            int totalCount = 0;

            try
            {
                // max starts below any possible pixel value, so the first pixel always becomes the
                // current maximum.
                int max = int.MinValue;

                for (int hIndex = 0; hIndex < inputHeight; hIndex++)
                {
                    for (int wIndex = 0; wIndex < inputWidth; wIndex++)
                    {
                        // Each value is rounded to an integer first, so values such as 99.6 and
                        // 100.4 both count as 100 and tie.
                        int targetPixel = (int)(inputImageData[hIndex, wIndex] + 0.5);


                        // A new maximum discards every position gathered for the old one.
                        if (max < targetPixel)
                        {
                            max = targetPixel;

                            totalX = 0;
                            totalY = 0;
                            totalCount = 0;
                        }

                        // This also runs straight after a reset, so the pixel that set the new
                        // maximum is counted first.
                        if (max == targetPixel)
                        {
                            totalX += wIndex;
                            totalY += hIndex;
                            totalCount++;
                        }

                    }
                }

                // The mean position of every pixel equal to the maximum. For example, ties at (10,
                // 5) and (12, 5) give x 11, y 5. An empty image leaves totalCount at 0 and yields
                // 0, 0.
                x = totalCount > 0 ? (double)totalX / totalCount : 0;
                y = totalCount > 0 ? (double)totalY / totalCount : 0;
            }
            catch
            {
                // -1, -1 signals failure, for example when width or height exceeds the array
                // bounds.
                x = -1;
                y = -1;
            }
        }

        /// <summary>
        /// ushort型の輝度情報から輝度情報の重心を求める
        /// </summary>
        /// <param name="imageData">分析する画像情報</param>
        /// <param name="width">画像の横幅</param>
        /// <param name="height">画像の縦幅</param>
        /// <param name="x">計算した輝度の中心座標X値</param>
        /// <param name="y">計算した輝度の中心座標Y値</param>
        public void CalcShadingCenter(ushort[] imageData, int width, int height, out double x, out double y)
        {
            int inputWidth = width;
            int inputHeight = height;

            int totalX = 0;
            int totalY = 0;
            int totalCount = 0;
            try
            {
                int max = int.MinValue;

                for (int hIndex = 0; hIndex < inputHeight; hIndex++)
                {
                    for (int wIndex = 0; wIndex < inputWidth; wIndex++)
                    {
                        // Reads the raw ushort from the flat row-major buffer, so no rounding is
                        // needed, unlike in the double overload.
                        int targetPixel = imageData[hIndex * inputWidth + wIndex];


                        if (max < targetPixel)
                        {
                            max = targetPixel;
                            totalX = 0;
                            totalY = 0;
                            totalCount = 0;
                        }

                        if (max == targetPixel)
                        {
                            totalX += wIndex;
                            totalY += hIndex;
                            totalCount++;
                        }
                    }
                }

                // Same averaging, and same empty-image result, as the double[,] overload.
                x = totalCount > 0 ? (double)totalX / totalCount : 0;
                y = totalCount > 0 ? (double)totalY / totalCount : 0;
            }
            catch
            {
                x = -1;
                y = -1;
            }
        }

        /// <summary>
        /// レーザー用の中心座標計算
        /// </summary>
        public void CalcShadingCenter_FromLaser(ushort[] imageData, int width, int height, double thresholdRatio, out double x, out double y)
        {
            int inputWidth = width;
            int inputHeight = height;

            // Blocks are 2.5% of each dimension, truncated, so width 2048 gives 51-pixel blocks. A
            // width or height below 40 gives a block size of 0, and the division below then throws
            // DivideByZeroException, which this method does not catch.
            int blockWidth = (int)(inputWidth * 0.025); //素子数2.5%
            int blockHeight = (int)(inputHeight * 0.025);

            // Only whole blocks are used: 2048 / 51 = 40 blocks, covering 2040 columns.
            int xBlockCount = inputWidth / blockWidth;
            int yBlockCount = inputHeight / blockHeight;
            // The leftover pixels are split between both sides, which centres the grid: (2048 -
            // 2040) / 2 = 4.
            int offsetX = (inputWidth - blockWidth * xBlockCount) / 2; //オフセット
            int offsetY = (inputHeight - blockHeight * yBlockCount) / 2;//オフセット
            int[,] blockData = new int[yBlockCount, xBlockCount];

            ///ブロック領域ごとに積算輝度を集計
            {
                // Fills blockData[row, column] with the pixel sum of every block in the grid.
                for (int yBlockIndex = 0; yBlockIndex < yBlockCount; yBlockIndex++)
                {
                    for (int xBlockIndex = 0; xBlockIndex < xBlockCount; xBlockIndex++)
                    {
                        int xPoint = offsetX + xBlockIndex * blockWidth;
                        int yPoint = offsetY + yBlockIndex * blockHeight;
                        int count = 0;
                        for (int yIndex = 0; yIndex < blockHeight; yIndex++)
                        {
                            for (int xIndex = 0; xIndex < blockWidth; xIndex++)
                            {
                                // Row-major index into the flat buffer for the pixel at (xPoint +
                                // xIndex, yPoint + yIndex).
                                int globalIndex = xPoint + xIndex + ((yPoint + yIndex) * inputWidth);
                                // Each block's sum is kept as an int.
                                count = count + imageData[globalIndex];
                            }
                        }

                        blockData[yBlockIndex, xBlockIndex] = count;
                    }
                }
            }

            // The sum of the brightest block, which serves as the 1.0 reference for
            // thresholdRatio.
            int max = int.MinValue;
            {
                //しきい値算出
                //最大値を算出
                for (int yBlockIndex = 0; yBlockIndex < yBlockCount; yBlockIndex++)
                {
                    for (int xBlockIndex = 0; xBlockIndex < xBlockCount; xBlockIndex++)
                    {
                        if (max < blockData[yBlockIndex, xBlockIndex])
                        {
                            max = blockData[yBlockIndex, xBlockIndex];
                        }
                    }
                }

            }

            // These totals give every selected block the same weight.
            int totalCount = 0;
            int totalX = 0;
            int totalY = 0;

            {
                for (int yBlockIndex = 0; yBlockIndex < yBlockCount; yBlockIndex++)
                {
                    for (int xBlockIndex = 0; xBlockIndex < xBlockCount; xBlockIndex++)
                    {
                        // Every block at or above thresholdRatio of the brightest block counts
                        // equally, whatever its brightness. For example, 0.5 selects each block
                        // with at least half the peak sum.
                        if ((double)blockData[yBlockIndex, xBlockIndex] / (double)max >= thresholdRatio)
                        {
                            totalX += xBlockIndex;
                            totalY += yBlockIndex;
                            totalCount++;
                        }
                    }
                }
            }


            // The mean block index of the selected blocks. If none is selected, as when
            // thresholdRatio exceeds 1, totalCount is 0 and the result is NaN.
            double xBlockPos = (double)totalX / (double)totalCount;
            double yBlockPos = (double)totalY / (double)totalCount;

            //基準ブロックを中心に座標系を修正
            double xRef = (blockWidth - 1) / 2.0;
            double yRef = (blockHeight - 1) / 2.0;

            //ブロック素子数から素子位置へ変更
            x = (xBlockPos * blockWidth) + xRef + offsetX;
            y = (yBlockPos * blockHeight) + yRef + offsetY;
        }

        /// <summary>
        /// レーザー用の中心座標計算
        /// </summary>
        public void CalcShadingCenter_FromLaser(ushort[] imageData, int width, int height, out double thresholdRatio, out double x, out double y)
        {
            int inputWidth = width;
            int inputHeight = height;

            // Builds the same block grid as the overload that takes thresholdRatio.
            int blockWidth = (int)(inputWidth * 0.025); //素子数2.5%
            int blockHeight = (int)(inputHeight * 0.025);

            int xBlockCount = inputWidth / blockWidth;
            int yBlockCount = inputHeight / blockHeight;
            int offsetX = (inputWidth - blockWidth * xBlockCount) / 2; //オフセット
            int offsetY = (inputHeight - blockHeight * yBlockCount) / 2;//オフセット
            int[,] blockData = new int[yBlockCount, xBlockCount];

            ///ブロック領域ごとに積算輝度を集計
            {
                for (int yBlockIndex = 0; yBlockIndex < yBlockCount; yBlockIndex++)
                {
                    for (int xBlockIndex = 0; xBlockIndex < xBlockCount; xBlockIndex++)
                    {
                        int xPoint = offsetX + xBlockIndex * blockWidth;
                        int yPoint = offsetY + yBlockIndex * blockHeight;
                        int count = 0;
                        for (int yIndex = 0; yIndex < blockHeight; yIndex++)
                        {
                            for (int xIndex = 0; xIndex < blockWidth; xIndex++)
                            {
                                int globalIndex = xPoint + xIndex + ((yPoint + yIndex) * inputWidth);
                                count = count + imageData[globalIndex];
                            }
                        }

                        blockData[yBlockIndex, xBlockIndex] = count;
                    }
                }
            }

            // The brightest block sum, used as the 1.0 reference for the derived threshold and for
            // the weights.
            int max = int.MinValue;
            {
                //しきい値算出
                //最大値を算出
                for (int yBlockIndex = 0; yBlockIndex < yBlockCount; yBlockIndex++)
                {
                    for (int xBlockIndex = 0; xBlockIndex < xBlockCount; xBlockIndex++)
                    {
                        if (max < blockData[yBlockIndex, xBlockIndex])
                        {
                            max = blockData[yBlockIndex, xBlockIndex];
                        }
                    }
                }

                //ラフに周無の最大/中央の最大比を取る

                //左右
                {
                    // The brightest block on the grid border becomes the threshold, expressed as a
                    // fraction of the overall peak.
                    int edgeMax = int.MinValue;
                    // The first loop covers the leftmost and rightmost columns on every row.
                    int xEdgeIndex = xBlockCount - 1;
                    for (int yBlockIndex = 0; yBlockIndex < yBlockCount; yBlockIndex++)
                    {
                        if (edgeMax < blockData[yBlockIndex, 0])
                        {
                            edgeMax = blockData[yBlockIndex, 0];
                        }

                        if (edgeMax < blockData[yBlockIndex, xEdgeIndex])
                        {
                            edgeMax = blockData[yBlockIndex, xEdgeIndex];
                        }
                    }

                    int yEdgeIndex = yBlockCount - 1;
                    // The second loop covers the top and bottom rows and skips the two corner
                    // columns already covered.
                    for (int xBlockIndex = 1; xBlockIndex < xBlockCount - 1; xBlockIndex++)
                    {
                        if (edgeMax < blockData[0, xBlockIndex])
                        {
                            edgeMax = blockData[0, xBlockIndex];
                        }

                        if (edgeMax < blockData[yEdgeIndex, xBlockIndex])
                        {
                            edgeMax = blockData[yEdgeIndex, xBlockIndex];
                        }
                    }

                    // For example, an edge peak of 300 and an overall peak of 1200 give 0.25, so
                    // blocks with at least a quarter of the peak sum enter the centroid.
                    thresholdRatio = (double)edgeMax / (double)max;
                }
            }

            {
                //重心位置の算出
                double totalCount = 0;
                // These totals are doubles because each block adds its fractional brightness
                // weight.
                double totalX = 0;
                double totalY = 0;
                for (int yBlockIndex = 0; yBlockIndex < yBlockCount; yBlockIndex++)
                {
                    for (int xBlockIndex = 0; xBlockIndex < xBlockCount; xBlockIndex++)
                    {
                        // Each selected block is weighted by its brightness relative to the peak,
                        // unlike the equal weights of the other overload.
                        double peak = (double)blockData[yBlockIndex, xBlockIndex] / (double)max;
                        if (peak >= thresholdRatio)
                        {
                            // Indices are shifted by 1 here and the shift is removed after
                            // dividing, which gives the same weighted mean as unshifted indices.
                            // For example, block 10 at weight 1.0 and block 11 at weight 0.5 give
                            // (11 * 1.0 + 12 * 0.5) / 1.5 - 1 = 10.33.
                            totalX += (xBlockIndex + 1) * peak;
                            totalY += (yBlockIndex + 1) * peak;
                            totalCount += peak;
                        }
                    }
                }

                // Removes the shift of 1 added while summing.
                double xBlockPos = (double)(totalX / totalCount) - 1;
                double yBlockPos = (double)(totalY / totalCount) - 1;

                //基準ブロックを中心に座標系を修正
                double xRef = (blockWidth - 1) / 2.0;
                double yRef = (blockHeight - 1) / 2.0;

                //ブロック素子数から素子位置へ変更
                x = (xBlockPos * blockWidth) + xRef + offsetX;
                y = (yBlockPos * blockHeight) + yRef + offsetY;
            }
        }

        /// <summary>
        /// Returns the five rectangles that CalcShading samples, in blockIntensity order. This
        /// method recomputes the geometry instead of sharing it, so any change to the block layout
        /// must be made in both places.
        /// </summary>
        public List<Rect> GetShadingRect(int width, int height, double margin)
        {
            int calcPixelSizeWidth = (int)Math.Ceiling(width * margin);    // (横)輝度値抽出画素数
            int calcPixelSizeHeight = (int)Math.Ceiling(height * margin);  // (縦)輝度値抽出画素数

            int stX = calcPixelSizeWidth / 2;                                   // (横)輝度値開始データ番号
            int stY = calcPixelSizeHeight / 2;                                  // (縦)輝度値開始データ番号

            int stNumX = width - stX - calcPixelSizeWidth;                 // 中央から右側に移った一つ目のブロックの横幅開始座標開始位置
            int stNumY = height - stY - calcPixelSizeHeight;               // 中央から下側に移った一つ目のブロックの増坂開始座標開始位置


            //中心座標
            int centerX = (int)(Math.Round((width - 1) / 2.0, MidpointRounding.AwayFromZero) - stX);
            int centerY = (int)(Math.Round((height - 1) / 2.0, MidpointRounding.AwayFromZero) - stY);

            // Rect takes x, y, width and height, so each block is placed by its top-left pixel. In
            // the 1000 x 800, margin 0.1 example, the centre rect is (450, 360, 100, 80).
            return new List<Rect>()
            {
                new Rect(centerX,centerY,calcPixelSizeWidth,calcPixelSizeHeight)
                ,new Rect(stX,stY,calcPixelSizeWidth,calcPixelSizeHeight)
                ,new Rect(stNumX,stY,calcPixelSizeWidth,calcPixelSizeHeight)
                ,new Rect(stX,stNumY,calcPixelSizeWidth,calcPixelSizeHeight)
                ,new Rect(stNumX,stNumY,calcPixelSizeWidth,calcPixelSizeHeight)
            };
        }

        /// <summary>
        /// For a chosen centre, returns the five rectangles in the same order as blockIntensity:
        /// centre, top-left, top-right, bottom-left, bottom-right.
        /// </summary>
        public List<Rect> GetShadingRect(int width, int height, double x, double y, double margin)
        {
            // Uses the same geometry as the SelectCenter calculations, so the rectangles line up
            // with the pixels those methods read.
            int calcPixelSizeWidth = (int)Math.Ceiling(width * margin);    // (横)輝度値抽出画素数
            int calcPixelSizeHeight = (int)Math.Ceiling(height * margin);  // (縦)輝度値抽出画素数

            int stX = calcPixelSizeWidth / 2;                                   // (横)輝度値開始データ番号
            int stY = calcPixelSizeHeight / 2;                                  // (縦)輝度値開始データ番号

            int stNumX = width - stX - calcPixelSizeWidth;                 // 中央から右側に移った一つ目のブロックの横幅開始座標開始位置
            int stNumY = height - stY - calcPixelSizeHeight;               // 中央から下側に移った一つ目のブロックの増坂開始座標開始位置


            //中心座標
            int centerX = (int)(Math.Round(x, MidpointRounding.AwayFromZero) - stX);
            int centerY = (int)(Math.Round(y, MidpointRounding.AwayFromZero) - stY);

            // When the centre block crosses an image edge, the size is reduced to the visible
            // part and the position is clamped at 0.
            int width2 = Math.Max(0, Math.Min(centerX + calcPixelSizeWidth, width) - Math.Max(centerX, 0));
            int height2 = Math.Max(0, Math.Min(centerY + calcPixelSizeHeight, height) - Math.Max(centerY, 0));

            // For example, width 1000, margin 0.1 and x 20 put the block start at -30, and width2
            // is min(70, 1000) - 0 = 70. The rect is therefore drawn from column 0 and is 70 wide,
            // matching the 70 columns that CalcShading_SelectCenter counts.
            return new List<Rect>()
            {
                new Rect(centerX > 0 ? centerX : 0,centerY > 0 ? centerY : 0,width2,height2)
                ,new Rect(stX,stY,calcPixelSizeWidth,calcPixelSizeHeight)
                ,new Rect(stNumX,stY,calcPixelSizeWidth,calcPixelSizeHeight)
                ,new Rect(stX,stNumY,calcPixelSizeWidth,calcPixelSizeHeight)
                ,new Rect(stNumX,stNumY,calcPixelSizeWidth,calcPixelSizeHeight)
            };
        }

        /// <summary>
        /// カラーバー付きの画像を作成
        /// </summary>
        public RenderTargetBitmap AddColorBarBitmap(BitmapSource bitmap, int minContrast, int maxContrast, int blockLength)
        {
            // The layout stacks the image on top, a black border line below it, and then a
            // 48-pixel-high colour gauge as wide as the image.
            int xImageSize = (int)bitmap.Width;
            int yImageSizeWithLine = (int)bitmap.Height;

            // A StackPanel stacks its children vertically by default, which gives the
            // top-to-bottom order of the parts.
            StackPanel startPanel = new StackPanel();
            Image image = new Image()
            {
                Source = bitmap,
                Width = xImageSize,
                Height = yImageSizeWithLine,
            };
            startPanel.Children.Add(image);
            // The border has no child, so it appears only as a thin black line between the image
            // and the gauge.
            Border border = new Border()
            {
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(2),
            };
            startPanel.Children.Add(border);
            
            // The gauge is at least 1 pixel wide, even for an empty image.
            int x = xImageSize < 1 ? 1 : xImageSize;
            int y = 48;
            ColorGaugeControl seedlingColorGauge = new ColorGaugeControl();
            seedlingColorGauge.Initialize(minContrast, maxContrast, blockLength);
            seedlingColorGauge.ImageXSize = x;
            seedlingColorGauge.ImageYSize = y;
            seedlingColorGauge.Width = seedlingColorGauge.ImageXSize;
            seedlingColorGauge.Height = seedlingColorGauge.ImageYSize;
            startPanel.Children.Add(seedlingColorGauge);

            // all_height adds the gauge height plus 2 for the border. The bitmap size itself comes
            // from the panel's ActualWidth and ActualHeight after layout, not from this value.
            int all_height = yImageSizeWithLine + y + 2;
            // The panel is never shown on screen, so Arrange and UpdateLayout are needed to give
            // it actual sizes before rendering.
            startPanel.Arrange(new Rect(0, 0, xImageSize, all_height));
            startPanel.UpdateLayout();

            try
            {
                // At 96 dpi one bitmap pixel equals one device-independent unit, so the output has
                // the panel's size in pixels.
                RenderTargetBitmap bmp = new RenderTargetBitmap((int)startPanel.ActualWidth, (int)startPanel.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                DrawingVisual dv = new DrawingVisual();
                using (DrawingContext dc = dv.RenderOpen())
                {
                    // The panel is painted through a VisualBrush onto a DrawingVisual, and that
                    // visual is then rendered into the bitmap.
                    VisualBrush vb = new VisualBrush(startPanel);
                    dc.DrawRectangle(vb, null, new Rect(new Point(), new Size((int)startPanel.ActualWidth, (int)startPanel.ActualHeight)));
                }
                bmp.Render(dv);
                // The gauge is disposed only after rendering, because the brush draws from it.
                seedlingColorGauge.Dispose();
                return bmp;
            }
            catch
            {
                // Any rendering failure returns null, so callers must check the result.
                return null;
            }
        }
    }
}
