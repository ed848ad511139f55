/*
 * Creates and converts ImageProcessor images, thresholds them, and labels binary images into
 * objects that span Z slices. A labeled image stores object numbers as the raw uint bits of its
 * F32 pixels. CreateLabelImage turns such a number array into per-slice 2D labels, their
 * rectangles and the 3D grouping later read through ZstackLink; DivideEachRegion and GrowRegion3D
 * both end there. GetObjectIndexImage, GetMinMaxXYZ and GetContours therefore expect an image
 * produced that way. Long loops call AbortIfStopping between slices, so setting isStoping ends the
 * work with AbortedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Media.Media3D;
using OpenCvSharp;
using OpenCvSharp.Blob;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Models.ModelData.Primitive;

namespace Welbetor.LS.ICM.Analysis.ImageProcessing
{
    /// <summary>
    /// 画像の作成・変換と、2値画像のラベリング、ラベル領域の拡張
    /// </summary>
    public partial class ImageProcessor
    {
        #region Fields

        /// <summary>
        /// 1画素の大きさ(X, Y, Z)。特徴量はこの倍率を掛けて返す。
        /// </summary>
        private Point3D pixelRate = new Point3D(1, 1, 1);

        /// <summary>
        /// 処理の中断要求
        /// </summary>
        private volatile bool isStoping = false;

        #endregion

        #region Image Data

        /// <summary>
        /// 画素値0の画像を作る
        /// </summary>
        public IImageData CreateIImageData(ImageType type, int width, int height, int numImages)
        {
            // Release goes through ReleaseIImageData, which disposes only OcvImageData instances
            // and ignores any other type or null.
            return new OcvImageData(type, width, height, numImages);
        }

        /// <summary>
        /// 画像の領域を解放する
        /// </summary>
        public void ReleaseIImageData(IImageData image)
        {
            (image as OcvImageData)?.Dispose();
        }

        /// <summary>
        /// 16bit画像のスタックを、スライス番号の順に並べた32bit浮動小数点の画像にする
        /// </summary>
        public unsafe IImageData ConvertYCVImageToIImageData(ImageStack<YCVImage> stack)
        {
            // An empty stack throws from First; the first slice fixes the size that every other
            // slice must match.
            var first = stack.Values.First();
            var image = new OcvImageData(ImageType.F32, first.Width, first.Height, stack.Count);
            int z = 0;
            foreach (var slice in stack.Values)
            {
                if (slice.Width != first.Width || slice.Height != first.Height)
                {
                    throw new ArgumentException("Invalid Parameter (image size differs)", nameof(stack));
                }
                var ipl = image.OImage[z++];
                for (int y = 0; y < slice.Height; y++)
                {
                    float* line = (float*)(ipl.ImageDataPtr + y * ipl.WidthStep);
                    for (int x = 0; x < slice.Width; x++)
                    {
                        // Source pixels are packed row by row, while each destination row starts
                        // at its WidthStep offset; each value is converted to float.
                        line[x] = slice.data[y * slice.Width + x];
                    }
                }
            }
            return image;
        }

        /// <summary>
        /// 画素値がthreshold以上の画素を255、それ以外を0にした画像を返す
        /// </summary>
        public unsafe IImageData Threshold(IImageData src, double threshold)
        {
            if (src == null || src.Type != ImageType.F32)
            {
                throw new ArgumentException("Invalid Parameter", nameof(src));
            }
            var source = src as OcvImageData;
            var dst = new OcvImageData(ImageType.F32, src.Width, src.Height, src.NumImages);
            for (int z = 0; z < src.NumImages; z++)
            {
                var from = source.OImage[z];
                var to = dst.OImage[z];
                for (int y = 0; y < src.Height; y++)
                {
                    float* pFrom = (float*)(from.ImageDataPtr + y * from.WidthStep);
                    float* pTo = (float*)(to.ImageDataPtr + y * to.WidthStep);
                    for (int x = 0; x < src.Width; x++)
                    {
                        // A pixel equal to the threshold counts as foreground; the float pixel is
                        // widened to double for the comparison.
                        pTo[x] = pFrom[x] >= threshold ? 255f : 0f;
                    }
                }
            }
            return dst;
        }

        /// <summary>
        /// 3D物体ごとの最小・最大の(X, Y, Z)をpixelRate倍して返す(ZstackLinkの順)
        /// </summary>
        public void GetMinMaxXYZ(IImageData imgLabel, out Point3D[] min, out Point3D[] max)
        {
            if (imgLabel == null || imgLabel.Type != ImageType.F32)
            {
                throw new ArgumentException("Invalid Parameter", nameof(imgLabel));
            }
            OcvImageData img = imgLabel as OcvImageData;
            // Only labeled images carry ZstackLink, so unlabeled input is rejected.
            if (img.ZstackLink == null)
            {
                throw new ArgumentException("Invalid Parameter (ZstackLink == null)", nameof(imgLabel));
            }
            // Each point is multiplied component-wise by pixelRate, so with the default rate of 1
            // the values stay in pixel units.
            min = img.ZMinXYZ.Values.Select(Scale).ToArray();
            max = img.ZMaxXYZ.Values.Select(Scale).ToArray();
        }

        public void GetMaxXYZ(IImageData imgLabel, out Point3D[] max)
        {
            // The minimum is computed as well and discarded.
            GetMinMaxXYZ(imgLabel, out _, out max);
        }

        /// <summary>
        /// 画像の画素値(Zスライス、行、列の順)
        /// </summary>
        public unsafe float[] GetVoxelValues(IImageData image)
        {
            var img = image as OcvImageData;
            // The flat index is z*plane + y*width + x. For a 4x3 image, pixel x=1, y=2 on slice 1
            // sits at 12 + 8 + 1 = 21.
            int plane = img.Width * img.Height;
            var values = new float[plane * img.NumImages];
            for (int z = 0; z < img.NumImages; z++)
            {
                for (int y = 0; y < img.Height; y++)
                {
                    float* line = (float*)(img.OImage[z].ImageDataPtr + y * img.OImage[z].WidthStep);
                    for (int x = 0; x < img.Width; x++)
                    {
                        values[z * plane + y * img.Width + x] = line[x];
                    }
                }
            }
            return values;
        }

        /// <summary>
        /// ラベル画像の画素(Zスライス、行、列の順)ごとの3D物体の番号(ZstackLinkの順に1から、背景は0)
        /// </summary>
        public unsafe int[] GetObjectIndexImage(IImageData imgLabel)
        {
            if (imgLabel == null || imgLabel.Type != ImageType.F32)
            {
                throw new ArgumentException("Invalid Parameter", nameof(imgLabel));
            }
            var img = imgLabel as OcvImageData;
            var number = new Dictionary<LabelInfo, int>();
            // Each 2D label maps to its object's position in ZstackLink plus one, so background
            // can stay 0.
            for (int i = 0; i < img.ZstackLink.Count; i++)
            {
                foreach (var label in img.ZstackLink.Values[i])
                {
                    number[label] = i + 1;
                }
            }
            int plane = img.Width * img.Height;
            var result = new int[plane * img.NumImages];
            for (int z = 0; z < img.NumImages; z++)
            {
                for (int y = 0; y < img.Height; y++)
                {
                    // Label pixels are read as uint bits, not as float values.
                    uint* line = (uint*)(img.OImage[z].ImageDataPtr + y * img.OImage[z].WidthStep);
                    for (int x = 0; x < img.Width; x++)
                    {
                        // A label absent from ZstackLink leaves its pixel at 0, the same as
                        // background.
                        if (line[x] != 0 && number.TryGetValue(new LabelInfo(z, line[x]), out int n))
                        {
                            result[z * plane + y * img.Width + x] = n;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 3D物体ごと(ZstackLinkの順)の輪郭: その2Dラベルの外輪郭の点列(画像の座標、ZはZスライス)
        /// </summary>
        public List<List<List<Point3D>>> GetContours(IImageData imgLabel)
        {
            var img = imgLabel as OcvImageData;
            var contours = img.Feature2D.BlobsContourPolygon;
            // Labels without an entry in BlobsContourPolygon are skipped, so an object's list can
            // be shorter than its label list.
            return img.ZstackLink.Values.Select(labels => labels.Where(contours.ContainsKey).Select(label => contours[label]).ToList()).ToList();
        }

        private Point3D Scale(Point3D point)
        {
            return new Point3D(pixelRate.X * point.X, pixelRate.Y * point.Y, pixelRate.Z * point.Z);
        }

        /// <summary>
        /// fromInclusiveからtoExclusiveまでをnumThread並列で実行する。isAbortedがtrueになれば中断する。
        /// </summary>
        internal static void ParallelFor(int fromInclusive, int toExclusive, int numThread, Func<bool> isAborted, Action<int> body)
        {
            // Math.Max keeps the degree at least 1, since ParallelOptions rejects 0 and treats -1
            // as no limit.
            var options = new ParallelOptions() { MaxDegreeOfParallelism = Math.Max(1, numThread) };
            Parallel.For(fromInclusive, toExclusive, options, (i, state) =>
            {
                if (isAborted())
                {
                    // Stop keeps new iterations from starting; iterations already running still
                    // finish their body.
                    state.Stop();
                    return;
                }
                body(i);
            });
            // Checked again after the loop so the caller sees an abort that arrived after the last
            // iteration began.
            if (isAborted())
            {
                throw new AbortedException(MethodBase.GetCurrentMethod().Name);
            }
        }

        #endregion

        #region Labeling

        /// <summary>
        /// 2値画像(0以外が前景)を領域ごとにラベリングする。各スライスの8近傍で連結した領域が2Dラベルになり、
        /// 隣のスライスと画素が重なる2Dラベルは同じ3D物体として組になる。
        /// </summary>
        public unsafe IImageData DivideEachRegion(IImageData src)
        {
            if (src == null || src.Type != ImageType.F32)
            {
                throw new ArgumentException("Invalid Parameter", nameof(src));
            }
            var source = src as OcvImageData;
            int width = src.Width, height = src.Height, plane = width * height;
            var labels = new uint[plane * src.NumImages];
            for (int z = 0; z < src.NumImages; z++)
            {
                AbortIfStopping();
                // Scratch images are created and disposed for each slice.
                using (var mask = Cv.CreateImage(new CvSize(width, height), BitDepth.U8, 1))
                using (var label = Cv.CreateImage(new CvSize(width, height), BitDepth.F32, 1))
                using (var blobs = new CvBlobs())
                {
                    // A binary threshold at 0 sets pixels above 0 to 255 in the 8-bit mask, so
                    // zero and negative pixels stay background.
                    Cv.Threshold(source.OImage[z], mask, 0, 255, ThresholdType.Binary);
                    // A fresh CvBlobs labels each slice, so label numbers restart per slice and a
                    // number alone does not identify a region.
                    blobs.Label(mask, label);
                    for (int y = 0; y < height; y++)
                    {
                        uint* line = (uint*)(label.ImageDataPtr + y * label.WidthStep);
                        for (int x = 0; x < width; x++)
                        {
                            labels[z * plane + y * width + x] = line[x];
                        }
                    }
                }
            }

            // 2D labels that overlap between neighbouring slices join one 3D object.
            var parent = new Dictionary<long, long>();
            // Union-find over keys of (slice << 32) | label, which makes a label unique across
            // slices. An absent key is its own root, and without path compression Find walks the
            // whole chain on each call.
            long Find(long key)
            {
                while (parent.TryGetValue(key, out var next) && next != key)
                {
                    key = next;
                }
                return key;
            }
            for (int z = 1; z < src.NumImages; z++)
            {
                for (int p = 0; p < plane; p++)
                {
                    uint below = labels[(z - 1) * plane + p];
                    uint above = labels[z * plane + p];
                    if (below != 0 && above != 0)
                    {
                        // Example: label 3 on slice 0 overlapping label 5 on slice 1 gives keys 3
                        // and 4294967301, whose roots are then joined.
                        long a = Find(((long)(z - 1) << 32) | below);
                        long b = Find(((long)z << 32) | above);
                        if (a != b)
                        {
                            // Linking the larger root under the smaller keeps each root at the
                            // lowest slice, then lowest label, of its object.
                            parent[Math.Max(a, b)] = Math.Min(a, b);
                        }
                    }
                }
            }

            // Objects are renumbered 1, 2, ... in order of their first pixel in slice, row, column
            // order, so the numbers have no gaps.
            var objectID = new Dictionary<long, uint>();
            var ids = new uint[labels.Length];
            for (int i = 0; i < labels.Length; i++)
            {
                if (labels[i] != 0)
                {
                    // i / plane recovers the slice of the flat index, rebuilding the same key used
                    // in the union step.
                    long root = Find(((long)(i / plane) << 32) | labels[i]);
                    if (!objectID.TryGetValue(root, out var id))
                    {
                        id = (uint)objectID.Count + 1;
                        objectID.Add(root, id);
                    }
                    ids[i] = id;
                }
            }
            return CreateLabelImage(width, height, src.NumImages, ids);
        }

        /// <summary>
        /// ラベル領域をregionsの前景へ拡張する(regionsに含まれ、どの物体にも属さない画素だけを取り込む)
        /// </summary>
        private IImageData ExpandRegion3D(IImageData src, IImageData regions, bool mode)
        {
            return GrowRegion3D(src, regions, mode, false);
        }

        /// <summary>
        /// ExpandRegion3Dと同じ拡張に加え、どの物体も届かないregionsの3D領域を新しい物体として加える
        /// </summary>
        private IImageData OrExpandRegion3D(IImageData src, IImageData regions, bool mode)
        {
            return GrowRegion3D(src, regions, mode, true);
        }

        /// <summary>
        /// srcの3D物体を、regionsの前景の画素へ、スライス内の8近傍と上下のスライスの同じ位置をたどって広げる。
        /// mode true(逐次優先)は物体の順に、1つの物体が届く画素を全て取ってから次の物体を広げる。
        /// mode false(同時拡張)は全物体を1画素ずつ同時に広げ、先に届いた物体が画素を取る。
        /// </summary>
        private unsafe IImageData GrowRegion3D(IImageData src, IImageData regions, bool mode, bool addNewRegion)
        {
            var source = src as OcvImageData;
            var region = regions as OcvImageData;
            int width = src.Width, height = src.Height, num = src.NumImages, plane = width * height;

            // Maps each 2D label of src to its object number, its ZstackLink position plus one,
            // the same numbering GetObjectIndexImage uses.
            var objectOfLabel = new Dictionary<LabelInfo, uint>();
            for (int i = 0; i < source.ZstackLink.Count; i++)
            {
                foreach (var label in source.ZstackLink.Values[i])
                {
                    objectOfLabel[label] = (uint)i + 1;
                }
            }
            var ids = new uint[plane * num];
            var regionLabels = new uint[plane * num];
            for (int z = 0; z < num; z++)
            {
                var labelImage = source.OImage[z];
                var regionImage = region.OImage[z];
                for (int y = 0; y < height; y++)
                {
                    uint* pLabel = (uint*)(labelImage.ImageDataPtr + y * labelImage.WidthStep);
                    uint* pRegion = (uint*)(regionImage.ImageDataPtr + y * regionImage.WidthStep);
                    for (int x = 0; x < width; x++)
                    {
                        int i = z * plane + y * width + x;
                        uint label = pLabel[x];
                        // Label 0, uint.MaxValue and labels missing from ZstackLink leave the
                        // pixel unowned.
                        if (label != 0 && label != uint.MaxValue && objectOfLabel.TryGetValue(new LabelInfo(z, label), out var id))
                        {
                            ids[i] = id;
                        }
                        uint r = pRegion[x];
                        // A region pixel is growable when its uint value is neither 0 nor
                        // uint.MaxValue. The value is kept so leftovers can be grouped into new
                        // objects later.
                        regionLabels[i] = r == uint.MaxValue ? 0 : r;
                    }
                }
            }

            var seeds = new Queue<int>();
            // Breadth-first flood from the queued pixels. Each neighbour that is unowned and
            // inside regions takes the owner of the pixel that reached it and is queued in turn.
            // Owned pixels, including the original objects, are never reassigned.
            void Spread()
            {
                while (seeds.Count > 0)
                {
                    int i = seeds.Dequeue();
                    int z = i / plane, y = i % plane / width, x = i % width;
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        for (int dy = -1; dy <= 1; dy++)
                        {
                            for (int dx = -1; dx <= 1; dx++)
                            {
                                // In-plane 8-neighbours, and only the same pixel on the slices above and below.
                                if ((dz != 0 && (dx != 0 || dy != 0)) || (dz == 0 && dx == 0 && dy == 0))
                                {
                                    continue;
                                }
                                int nz = z + dz, ny = y + dy, nx = x + dx;
                                if (nz < 0 || nz >= num || ny < 0 || ny >= height || nx < 0 || nx >= width)
                                {
                                    continue;
                                }
                                int n = nz * plane + ny * width + nx;
                                if (ids[n] == 0 && regionLabels[n] != 0)
                                {
                                    ids[n] = ids[i];
                                    seeds.Enqueue(n);
                                }
                            }
                        }
                    }
                }
            }

            // Pixels are grouped by object number in ascending order; numbers with no pixel in src
            // do not appear.
            var pixelsOfObject = Enumerable.Range(0, ids.Length).Where(i => ids[i] != 0).GroupBy(i => ids[i]).OrderBy(group => group.Key);
            foreach (var pixels in pixelsOfObject)
            {
                AbortIfStopping();
                foreach (var i in pixels)
                {
                    seeds.Enqueue(i);
                }
                // In sequential mode each object floods completely before the next is seeded, so
                // lower numbers win every contested pixel.
                if (mode)
                {
                    Spread();
                }
            }
            // In simultaneous mode this single flood grows all seeds layer by layer, so a pixel
            // goes to the object that reaches it in the fewest steps, with ties going to whichever
            // was queued first. In sequential mode the queue is already empty here.
            Spread();

            if (addNewRegion)
            {
                // New objects are numbered after the existing ones: with 4 objects in ZstackLink,
                // leftovers get 5, 6, and so on.
                uint next = (uint)source.ZstackLink.Count + 1;
                var newObject = new Dictionary<LabelInfo, uint>();
                for (int i = 0; i < ids.Length; i++)
                {
                    if (ids[i] == 0 && regionLabels[i] != 0)
                    {
                        // Leftover pixels are grouped by the representative of their region label,
                        // so every 2D region sharing a representative becomes one new object;
                        // regions must be a labeled image with RepLabel.
                        var rep = region.RepLabel[new LabelInfo(i / plane, regionLabels[i])];
                        if (!newObject.TryGetValue(rep, out var id))
                        {
                            id = next++;
                            newObject.Add(rep, id);
                        }
                        ids[i] = id;
                    }
                }
            }
            return CreateLabelImage(width, height, num, ids);
        }

        /// <summary>
        /// 3D物体の番号(0は背景)を画素に持つ画像から、スライスごとの2Dラベルとその特徴量、3Dの組を作る
        /// </summary>
        private unsafe OcvImageData CreateLabelImage(int width, int height, int num, uint[] ids)
        {
            int plane = width * height;
            var dst = new OcvImageData(ImageType.F32, width, height, num);
            var zStack3D = new Dictionary<uint, List<LabelInfo>>();
            var rects = new List<Dictionary<uint, MinRect>>();
            for (int z = 0; z < num; z++)
            {
                var rect = new Dictionary<uint, MinRect>();
                var image = dst.OImage[z];
                for (int y = 0; y < height; y++)
                {
                    uint* line = (uint*)(image.ImageDataPtr + y * image.WidthStep);
                    for (int x = 0; x < width; x++)
                    {
                        uint id = ids[z * plane + y * width + x];
                        // The object number is stored as raw uint bits in the F32 pixel, not as a
                        // float value.
                        line[x] = id;
                        if (id == 0)
                        {
                            continue;
                        }
                        // Widens the per-slice bounding rectangle of the object pixel by pixel.
                        rect[id] = rect.TryGetValue(id, out var r)
                            ? new MinRect() { MinX = Math.Min(r.MinX, x), MaxX = Math.Max(r.MaxX, x), MinY = Math.Min(r.MinY, y), MaxY = Math.Max(r.MaxY, y) }
                            : new MinRect() { MinX = x, MaxX = x, MinY = y, MaxY = y };
                        // One empty list per object number present anywhere, in order of first
                        // appearance. CreateIplImageWith2DLabel receives the map by reference for
                        // each slice, and SetRepLabelAndZstackLink then takes it.
                        if (!zStack3D.ContainsKey(id))
                        {
                            zStack3D.Add(id, new List<LabelInfo>());
                        }
                    }
                }
                rects.Add(rect);
            }
            for (int z = 0; z < num; z++)
            {
                AbortIfStopping();
                // Runs only after every rectangle is known, one slice at a time, checking the stop
                // flag before each.
                CreateIplImageWith2DLabel(ref dst, z, rects[z], ref zStack3D);
            }
            SetRepLabelAndZstackLink(ref dst, zStack3D);
            return dst;
        }

        private void AbortIfStopping()
        {
            // Called between slices and objects, so a stop request takes effect only at the next
            // such check.
            if (isStoping)
            {
                throw new AbortedException(MethodBase.GetCurrentMethod().Name);
            }
        }

        #endregion
    }
}
