/*
 * Holds a 3-D image as a list of OpenCV slices, plus, for label images, the 2-D blob features and
 * the links that group 2-D labels into 3-D objects. The 3-D features are computed lazily from
 * Feature2D and ZstackLink on the first read. A null zVolume marks that all four caches must be
 * rebuilt, and replacing Feature2D or ZstackLink sets it to null. UpdateFeature3D filters caches
 * that have already been computed by position, and Dispose releases every slice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using OpenCvSharp;
using Welbetor.LS.ICM.Models.ModelData.Primitive;

namespace Welbetor.LS.ICM.Analysis.ImageProcessing
{
    /// <summary>
    /// OpenCVの画像で持つ3次元画像。ラベル画像のときは、スライスごとの2Dラベルの特徴量(Feature2D)と、
    /// Zをまたいで同じ物体をなす2Dラベルの組(ZstackLink: 代表ラベル → 組、RepLabel: ラベル → 代表ラベル)を持つ。
    /// 3Dの特徴量(ZVolume など)はZstackLinkの順に並び、Feature2DとZstackLinkから求める。
    /// </summary>
    internal class OcvImageData : IImageData, IDisposable
    {
        private OcvImageDataFeature2D feature2D = new OcvImageDataFeature2D();
        private SortedList<LabelInfo, List<LabelInfo>> zstackLink = new SortedList<LabelInfo, List<LabelInfo>>();
        /// <summary>
        /// SetFeature3D always fills these four caches together, with the same keys as zstackLink.
        /// </summary>
        private SortedList<LabelInfo, double> zVolume;
        private SortedList<LabelInfo, Point3D> zCentroid;
        private SortedList<LabelInfo, Point3D> zMinXYZ;
        private SortedList<LabelInfo, Point3D> zMaxXYZ;

        /// <summary>
        /// 画素値0の画像を作る
        /// </summary>
        public OcvImageData(ImageType type, int width, int height, int numImages)
        {
            Type = type;
            Width = width;
            Height = height;
            OImage = new List<IplImage>(numImages);
            for (int i = 0; i < numImages; i++)
            {
                // Each slice is allocated as a one-channel 32-bit float image and zeroed, whatever
                // the given type.
                var image = Cv.CreateImage(new CvSize(width, height), BitDepth.F32, 1);
                image.SetZero();
                OImage.Add(image);
            }
        }

        public ImageType Type { get; }

        public int Width { get; }

        public int Height { get; }

        public int NumImages => OImage.Count;

        /// <summary>Zスライスの画像</summary>
        public List<IplImage> OImage { get; }

        public OcvImageDataFeature2D Feature2D
        {
            get => feature2D;
            set
            {
                feature2D = value;
                zVolume = null;
            }
        }

        /// <summary>
        /// Setting RepLabel does not clear the 3-D caches.
        /// </summary>
        public SortedList<LabelInfo, LabelInfo> RepLabel { get; set; } = new SortedList<LabelInfo, LabelInfo>();

        public SortedList<LabelInfo, List<LabelInfo>> ZstackLink
        {
            get => zstackLink;
            set
            {
                zstackLink = value;
                zVolume = null;
            }
        }

        /// <summary>3D物体ごとの体積[voxel]</summary>
        public SortedList<LabelInfo, double> ZVolume => GetFeature3D(() => zVolume);

        /// <summary>3D物体ごとの重心[pixel]</summary>
        public SortedList<LabelInfo, Point3D> ZCentroid => GetFeature3D(() => zCentroid);

        /// <summary>3D物体ごとの最小の(X, Y, Z)</summary>
        public SortedList<LabelInfo, Point3D> ZMinXYZ => GetFeature3D(() => zMinXYZ);

        /// <summary>3D物体ごとの最大の(X, Y, Z)</summary>
        public SortedList<LabelInfo, Point3D> ZMaxXYZ => GetFeature3D(() => zMaxXYZ);

        /// <summary>
        /// The field is passed as a delegate so it is read after SetFeature3D has replaced it;
        /// passing the field's value directly would return the old null.
        /// </summary>
        private T GetFeature3D<T>(Func<T> field)
        {
            if (zVolume == null)
            {
                SetFeature3D();
            }
            return field();
        }

        /// <summary>
        /// 各3D物体の2Dラベルの面積と座標の和、外接矩形から3Dの特徴量を求める
        /// </summary>
        private void SetFeature3D()
        {
            zVolume = new SortedList<LabelInfo, double>(zstackLink.Count);
            zCentroid = new SortedList<LabelInfo, Point3D>(zstackLink.Count);
            zMinXYZ = new SortedList<LabelInfo, Point3D>(zstackLink.Count);
            zMaxXYZ = new SortedList<LabelInfo, Point3D>(zstackLink.Count);
            foreach (var stack in zstackLink)
            {
                double volume = 0, sumX = 0, sumY = 0, sumZ = 0;
                var min = new Point3D(double.MaxValue, double.MaxValue, double.MaxValue);
                var max = new Point3D(double.MinValue, double.MinValue, double.MinValue);
                // Labels in a link that have no area entry are skipped. Volume is the summed area
                // of the 2-D labels, and the centroid is the summed coordinates divided by that
                // volume. An object with no counted labels gets volume 0, a centroid at the
                // origin, and min and max left at double.MaxValue and double.MinValue.
                foreach (var label in stack.Value.Where(item => feature2D.BlobsArea.ContainsKey(item)))
                {
                    volume += feature2D.BlobsArea[label];
                    sumX += feature2D.BlobsSumX[label];
                    sumY += feature2D.BlobsSumY[label];
                    sumZ += feature2D.BlobsSumZ[label];
                    // The Z bounds come from each label's own Z, not from Feature2D.
                    min = new Point3D(Math.Min(min.X, feature2D.BlobsMinX[label]), Math.Min(min.Y, feature2D.BlobsMinY[label]), Math.Min(min.Z, label.Z));
                    max = new Point3D(Math.Max(max.X, feature2D.BlobsMaxX[label]), Math.Max(max.Y, feature2D.BlobsMaxY[label]), Math.Max(max.Z, label.Z));
                }
                zVolume.Add(stack.Key, volume);
                zCentroid.Add(stack.Key, volume > 0 ? new Point3D(sumX / volume, sumY / volume, sumZ / volume) : new Point3D());
                zMinXYZ.Add(stack.Key, min);
                zMaxXYZ.Add(stack.Key, max);
            }
        }

        /// <summary>
        /// 3Dの特徴量のうち、ZstackLinkの順でkeepがtrueの物体だけを残す
        /// </summary>
        public void UpdateFeature3D(bool[] keep)
        {
            // When the caches are empty nothing is computed here, and the next read rebuilds them
            // from all links.
            if (zVolume == null)
            {
                return;
            }
            // Only the caches are filtered; zstackLink keeps every object.
            zVolume = Keep(zVolume, keep);
            zCentroid = Keep(zCentroid, keep);
            zMinXYZ = Keep(zMinXYZ, keep);
            zMaxXYZ = Keep(zMaxXYZ, keep);
        }

        private static SortedList<LabelInfo, T> Keep<T>(SortedList<LabelInfo, T> list, bool[] keep)
        {
            var kept = new SortedList<LabelInfo, T>();
            // keep is indexed by position in the sorted list, so it must have at least Count
            // entries; the kept entries stay in key order.
            for (int i = 0; i < list.Count; i++)
            {
                if (keep[i])
                {
                    kept.Add(list.Keys[i], list.Values[i]);
                }
            }
            return kept;
        }

        public void Dispose()
        {
            // Null slices are skipped, and the list is cleared after disposal.
            foreach (var image in OImage)
            {
                image?.Dispose();
            }
            OImage.Clear();
        }
    }
}
