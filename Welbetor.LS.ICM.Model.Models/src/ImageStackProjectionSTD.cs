/*
 * Builds one image in which each pixel is the population standard deviation of that pixel across a
 * stack of same-sized images, one per focus position. Exec reads the stack from its argument
 * rather than from the dictionary the class itself inherits.
 */
using Welbetor.LS.ICM.Analysis.ImageAnalyzing;
using System;
using System.Collections.Generic;

using Welbetor.LS.ICM.ImageLib.Images;

namespace Welbetor.LS.ICM.Model.Models
{
    public class ImageStackProjectionSTD
        : Dictionary<int, YCVImage>
    {
        /// <summary>
        /// 静止画の標準偏差画像取得
        /// </summary>
        /// <param name="dic">各焦点位置の画像データ群</param>
        /// <returns></returns>
        public YCVImage Exec(Dictionary<int, YCVImage> dic)
        {
            // The stack must use keys 1 to dic.Count with no gaps, and key 1 sets the output size.
            int width = dic[1].Width;
            int height = dic[1].Height;
            int zCount = dic.Count;
            YCVImage resultImg = new YCVImage(width, height);

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    //多重化の要素となるもの。
                    List<ushort> list = new List<ushort>();

                    int index = x + y * width;
                    for (int z = 1; z <= zCount; z++)
                    {
                        list.Add(dic[z].data[index]);
                    }

                    double sum = 0;
                    double sumSq = 0;
                    foreach (ushort val in list)
                    {
                        sum += val;
                        sumSq += (double)val * val;
                    }
                    double ave = sum / zCount;

                    // The variance is the mean of the squares minus the square of the mean. For
                    // the values 2 and 4: sum 6, sumSq 20, ave 3, 20/2 − 9 = 1, so the result is
                    // 1.
                    var result = Math.Sqrt((sumSq / zCount) - (ave * ave));

                    // The cast to ushort drops the fraction, so 1.7 is stored as 1.
                    resultImg.data[index] = (ushort)result;
                }
            }

            return resultImg;
        }
    }
}
