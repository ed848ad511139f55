/*
 * Joins the field images of one area, stored as TIFF files in row order, into one tiled picture.
 * CalcMontageImage loads every tile, measures each tile's shift against the tile to its left (or
 * above, at the start of a row), and sums these shifts from the first tile onward.
 * MakeMontageImage loads the tiles again, places each one on a grid spaced by the tile size minus
 * the overlap, adds its shift, and saves the result. The caller passes the shift lists from the
 * first call to the second.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using Welbetor.LS.ICM.ImageLib.Images;

namespace Welbetor.LS.ICM.OperationWindowICM.Tasks
{
    /// <summary>
    /// 1 エリアの視野画像(columns x rows 枚、行ごとに左から)を 1 枚のタイル画像につなぐ。
    /// 隣り合う視野は overlapPixel 画素だけ重ねて置き、CalcMontageImage で求めたずれ
    /// (視野ごとの X、Y 方向の画素数)だけ動かす。
    /// </summary>
    public class TileMaker
    {
        /// <summary>
        /// 視野ごとのずれを求めて movXList、movYList に入れる(視野の順、最初の視野は 0)。
        /// 重なりが無いときはすべて 0。重なりがあるときは、左(行の先頭では上)の視野との重なりで、
        /// dark より明るい画素の差の平均が最も小さくなるずれを、重なりの半分の範囲で探す。
        /// </summary>
        public void CalcMontageImage(List<string> sourceFilePaths, string destFilePath, int columns, int rows, int area, int dark,
            int overlapPixel, List<int> movXList, List<int> movYList)
        {
            // The lists are emptied first, so that after the loop entry i holds the shift of tile
            // i.
            movXList.Clear();
            movYList.Clear();
            var images = sourceFilePaths.Select(path => YCVImageLoader.LoadFromStandardTiffFile(new FileInfo(path))).ToList();
            // With an overlap of 32 pixels, shifts from -16 to 16 are tried on each axis; an
            // overlap of 0 or 1 gives range 0, and then every shift is 0.
            int range = Math.Max(0, overlapPixel / 2);
            for (int index = 0; index < images.Count; index++)
            {
                // With 3 columns, index 4 is column 1 of row 1.
                int column = index % columns;
                int row = index / columns;
                if (index == 0 || range == 0)
                {
                    movXList.Add(0);
                    movYList.Add(0);
                    continue;
                }
                bool toLeft = column > 0;
                // A tile at the start of a row has no left neighbour, so it is matched against the
                // tile straight above it (index - columns).
                int neighbour = toLeft ? index - 1 : index - columns;
                FindShift(images[neighbour], images[index], toLeft, overlapPixel, range, dark, out int dx, out int dy);
                // Shifts add up along the chain: if the neighbour sits 3 pixels right and this
                // tile finds dx = -1, this tile sits 2 pixels right.
                movXList.Add(movXList[neighbour] + dx);
                movYList.Add(movYList[neighbour] + dy);
            }
        }

        /// <summary>
        /// タイル画像を作って destFilePath に TIFF で書き、その画像を返す。説明は最初の視野の画像から
        /// 写し、ファイルのパスを書き換える。ずれの一覧が視野の数より短いときは、足りない分を 0 とする。
        /// </summary>
        public YCVImage MakeMontageImage(List<string> sourceFilePaths, string destFilePath, string outputPath, int columns, int rows, int area,
            int timePoint, int overlapPixel, List<int> movXList, List<int> movYList, TiffCompressOption compressOption)
        {
            var images = sourceFilePaths.Select(path => YCVImageLoader.LoadFromStandardTiffFile(new FileInfo(path))).ToList();
            // The first tile's size sets the grid spacing for all tiles.
            int width = images[0].Width;
            int height = images[0].Height;
            int stepX = width - overlapPixel;
            int stepY = height - overlapPixel;
            // For 512-pixel tiles, a 32-pixel overlap and 3 columns, the step is 480 and the width
            // is 3 × 480 + 32 = 1472.
            var montage = new YCVImage(stepX * columns + overlapPixel, stepY * rows + overlapPixel);
            for (int index = 0; index < images.Count; index++)
            {
                // A missing shift entry counts as 0.
                int left = (index % columns) * stepX + (index < movXList.Count ? movXList[index] : 0);
                int top = (index / columns) * stepY + (index < movYList.Count ? movYList[index] : 0);
                Paste(montage, images[index], left, top);
            }
            // The montage takes the first tile's Description object, and the path, T and F fields
            // are then set on it.
            montage.Description = images[0].Description;
            montage.Description.FileNameFullPath = destFilePath;
            montage.Description.FileNameRelativePath = outputPath;
            montage.Description.T = timePoint;
            montage.Description.F = area;
            ImageDatabase.SaveTiffImage(montage, compressOption);
            return montage;
        }

        /// <summary>
        /// Pixels that fall outside the target are skipped, so shifted tiles are cut at the edges.
        /// A tile pasted later overwrites earlier tiles where they overlap.
        /// </summary>
        private static void Paste(YCVImage target, YCVImage source, int left, int top)
        {
            for (int y = 0; y < source.Height; y++)
            {
                int ty = top + y;
                if (ty < 0 || ty >= target.Height)
                {
                    continue;
                }
                for (int x = 0; x < source.Width; x++)
                {
                    int tx = left + x;
                    if (tx >= 0 && tx < target.Width)
                    {
                        target.data[ty * target.Width + tx] = source.data[y * source.Width + x];
                    }
                }
            }
        }

        /// <summary>
        /// 前の視野(first)に対する次の視野(second)のずれを探す。toLeft のときは first が左、
        /// そうでなければ first が上。
        /// </summary>
        private static void FindShift(YCVImage first, YCVImage second, bool toLeft, int overlap, int range, int dark, out int bestX, out int bestY)
        {
            bestX = 0;
            bestY = 0;
            // Because the test is strict, a tie keeps the shift found first in scan order. If
            // every score is MaxValue, the result stays (0, 0).
            double best = double.MaxValue;
            for (int dy = -range; dy <= range; dy++)
            {
                for (int dx = -range; dx <= range; dx++)
                {
                    double score = Difference(first, second, toLeft, overlap, dx, dy, dark);
                    if (score < best)
                    {
                        best = score;
                        bestX = dx;
                        bestY = dy;
                    }
                }
            }
        }

        private static double Difference(YCVImage first, YCVImage second, bool toLeft, int overlap, int dx, int dy, int dark)
        {
            // second の画素 (x, y) は first の (x + offsetX, y + offsetY) に重なる。
            int offsetX = (toLeft ? first.Width - overlap : 0) + dx;
            // Left case: for a 512-wide first tile, an overlap of 32 and dx = 2, column 0 of
            // second lies over column 482 of first.
            int offsetY = (toLeft ? 0 : first.Height - overlap) + dy;
            long sum = 0;
            int count = 0;
            for (int y = 0; y < second.Height; y++)
            {
                int fy = y + offsetY;
                if (fy < 0 || fy >= first.Height)
                {
                    continue;
                }
                for (int x = 0; x < second.Width; x++)
                {
                    int fx = x + offsetX;
                    if (fx < 0 || fx >= first.Width)
                    {
                        continue;
                    }
                    int a = first.data[fy * first.Width + fx];
                    int b = second.data[y * second.Width + x];
                    // Pairs where both pixels are at or below dark are left out, so empty
                    // background does not favour any shift.
                    if (a > dark || b > dark)
                    {
                        sum += Math.Abs(a - b);
                        count++;
                    }
                }
            }
            // A shift with no counted pairs scores MaxValue, so it never beats a shift that has
            // data.
            return count == 0 ? double.MaxValue : (double)sum / count;
        }
    }
}
