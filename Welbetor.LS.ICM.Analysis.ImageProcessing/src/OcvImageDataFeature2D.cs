/*
 * Gathers per-blob 2D features for a stack of labeled image slices: bounding boxes, outer and
 * inner contour polygons built from chain codes, pixel counts with coordinate sums, and optionally
 * intensity statistics. Every table is keyed by a LabelInfo that pairs the slice index Z with the
 * blob label, and labelInfoList holds those keys in the order they were added. The parallel passes
 * use that order as their index. The blob-based constructor fills bounds and contours first, then
 * scans the label images inside each box; GetSumSqsumMinMaxIntensity depends on those bounds.
 * SetStream and GetInstanceFromBinary write and read a header of section offsets followed by the
 * sections, and Clone copies each table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Media.Media3D;
using OpenCvSharp;
using OpenCvSharp.Blob;
using Welbetor.LS.ICM.Models.ModelData.Primitive;

namespace Welbetor.LS.ICM.Analysis.ImageProcessing
{
    /// <summary>VM用"OcvImageDataFeature2D"</summary>
    [Serializable]
    internal class OcvImageDataFeature2D : ICloneable
    {
        public const string Element_Name = "OcvImageDataFeature2D";

        /// <summary>
        /// Number of bytes SetStream skips before the first section, so that the address header can
        /// be written back into this span once all section offsets are known; the header must fit
        /// in it or it overwrites the start of the first section.
        /// </summary>
        private const int AddressByte = 5120;
        public const string DllExtern = "OpenCvSharpExtern";


        /// <summary>
        /// Keys in the order they were added. Index i in the parallel passes refers to this order,
        /// and those passes look up every key in the bound dictionaries with the indexer, so each
        /// key here needs an entry in them.
        /// </summary>
        private List<LabelInfo> labelInfoList;
        /// <summary>
        /// Inclusive pixel bounds of each blob, already shifted by any offset given to
        /// SetBlobFeature; the area and intensity scans run from min to max including both ends.
        /// </summary>
        private Dictionary<LabelInfo, uint> blobsMinX;
        private Dictionary<LabelInfo, uint> blobsMaxX;
        private Dictionary<LabelInfo, uint> blobsMinY;
        private Dictionary<LabelInfo, uint> blobsMaxY;
        /// <summary>
        /// Contour vertices keep the blob's slice index as Z, so polygons from different slices
        /// share one 3D point type.
        /// </summary>
        private Dictionary<LabelInfo, List<Point3D>> blobsContourPolygon;
        private Dictionary<LabelInfo, List<List<Point3D>>> blobsInternalContourPolygon;
        /// <summary>
        /// Area is the count of pixels in the box whose label value matches, and the sums add x, y
        /// and z over those pixels, so sum divided by area gives the centroid. For example,
        /// matching pixels (2,3) and (4,3) on slice 1 give area 2, sumX 6, sumY 6, sumZ 2.
        /// </summary>
        private Dictionary<LabelInfo, double> blobsArea;
        private Dictionary<LabelInfo, double> blobsSumX;
        private Dictionary<LabelInfo, double> blobsSumY;
        private Dictionary<LabelInfo, double> blobsSumZ;
        /// <summary>
        /// The four intensity tables stay null until GetSumSqsumMinMaxIntensity runs; no
        /// constructor sets them, and SetStream does not write them.
        /// </summary>
        private Dictionary<LabelInfo, double> blobsSumIntensity;
        private Dictionary<LabelInfo, double> blobsSqsumIntensity;
        private Dictionary<LabelInfo, double> blobsMinIntensity;
        private Dictionary<LabelInfo, double> blobsMaxIntensity;




        [DllImport(DllExtern, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr /*CvChainCodes*/ CvContourChainCode_chainCode_get(IntPtr obj);

        [DllImport(DllExtern, CallingConvention = CallingConvention.Cdecl)]
        public static extern int CvChainCodes_Count(IntPtr obj);
        [DllImport(DllExtern, CallingConvention = CallingConvention.Cdecl)]
        public static extern void CvChainCodes_CopyTo(IntPtr obj, [In, Out] CvChainCode[] array,
            int arrayIndex);


        /// <summary>
        /// blobs[z] and img[z] must describe the same slice, and img holds label images read as
        /// 32-bit unsigned values per pixel. The order of the two calls matters, since the area
        /// scan reads the keys and bounds that SetBlobsFeature creates.
        /// </summary>
        public OcvImageDataFeature2D(List<CvBlobs> blobs, List<IplImage> img, int numThread = 1)
        {
            SetBlobsFeature(blobs);
            GetAreaSumXYZ(img, numThread);
        }

        /// <summary>
        /// Keeps the given dictionaries by reference, so later changes through either side are seen
        /// by both; the intensity tables stay null.
        /// </summary>
        public OcvImageDataFeature2D(List<LabelInfo> labelInfoList, Dictionary<LabelInfo, uint> blobsMinX, Dictionary<LabelInfo, uint> blobsMaxX,
            Dictionary<LabelInfo, uint> blobsMinY, Dictionary<LabelInfo, uint> blobsMaxY, Dictionary<LabelInfo, List<Point3D>> blobsContourPolygon,
            Dictionary<LabelInfo, List<List<Point3D>>> blobsInternalContourPolygon, Dictionary<LabelInfo, double> blobsArea, Dictionary<LabelInfo, double> blobsSumX,
            Dictionary<LabelInfo, double> blobsSumY, Dictionary<LabelInfo, double> blobsSumZ)
        {
            this.labelInfoList = labelInfoList;
            this.blobsMinX = blobsMinX;
            this.blobsMaxX = blobsMaxX;
            this.blobsMinY = blobsMinY;
            this.blobsMaxY = blobsMaxY;
            this.blobsContourPolygon = blobsContourPolygon;
            this.blobsInternalContourPolygon = blobsInternalContourPolygon;
            this.blobsArea = blobsArea;
            this.blobsSumX = blobsSumX;
            this.blobsSumY = blobsSumY;
            this.blobsSumZ = blobsSumZ;
        }
        /// <summary>
        /// Empty tables let GetInstanceFromBinary leave absent sections empty and let
        /// SetBlobFeature and SetAreaSumXYZ fill the object one blob or slice at a time.
        /// </summary>
        internal OcvImageDataFeature2D()
        {
            labelInfoList = new List<LabelInfo>();
            blobsMinX = new Dictionary<LabelInfo, uint>();
            blobsMaxX = new Dictionary<LabelInfo, uint>();
            blobsMinY = new Dictionary<LabelInfo, uint>();
            blobsMaxY = new Dictionary<LabelInfo, uint>();
            blobsContourPolygon = new Dictionary<LabelInfo, List<Point3D>>();
            blobsInternalContourPolygon = new Dictionary<LabelInfo, List<List<Point3D>>>();
            blobsArea = new Dictionary<LabelInfo, double>();
            blobsSumX = new Dictionary<LabelInfo, double>();
            blobsSumY = new Dictionary<LabelInfo, double>();
            blobsSumZ = new Dictionary<LabelInfo, double>();
        }

        /// <summary>
        /// The properties hand out the live collections, so editing what they return edits this
        /// object.
        /// </summary>
        public List<LabelInfo> LabelInfoList { get { return labelInfoList; } }
        public Dictionary<LabelInfo, uint> BlobsMinX { get { return blobsMinX; } }
        public Dictionary<LabelInfo, uint> BlobsMaxX { get { return blobsMaxX; } }
        public Dictionary<LabelInfo, uint> BlobsMinY { get { return blobsMinY; } }
        public Dictionary<LabelInfo, uint> BlobsMaxY { get { return blobsMaxY; } }
        public Dictionary<LabelInfo, List<Point3D>> BlobsContourPolygon { get { return blobsContourPolygon; } }
        public Dictionary<LabelInfo, List<List<Point3D>>> BlobsInternalContourPolygon { get { return blobsInternalContourPolygon; } }
        public Dictionary<LabelInfo, double> BlobsArea { get { return blobsArea; } }
        public Dictionary<LabelInfo, double> BlobsSumX { get { return blobsSumX; } }
        public Dictionary<LabelInfo, double> BlobsSumY { get { return blobsSumY; } }
        public Dictionary<LabelInfo, double> BlobsSumZ { get { return blobsSumZ; } }
        public Dictionary<LabelInfo, double> BlobsSumIntensity { get { return blobsSumIntensity; } }
        public Dictionary<LabelInfo, double> BlobsSqsumIntensity { get { return blobsSqsumIntensity; } }
        public Dictionary<LabelInfo, double> BlobsMinIntensity { get { return blobsMinIntensity; } }
        public Dictionary<LabelInfo, double> BlobsMaxIntensity { get { return blobsMaxIntensity; } }

        private void SetBlobsFeature(List<CvBlobs> blobs)
        {
            // Starting with new tables drops any earlier blobs; the area and sum tables are not
            // touched here and are rebuilt afterwards by GetAreaSumXYZ.
            labelInfoList = new List<LabelInfo>();
            blobsMinX = new Dictionary<LabelInfo, uint>();
            blobsMaxX = new Dictionary<LabelInfo, uint>();
            blobsMinY = new Dictionary<LabelInfo, uint>();
            blobsMaxY = new Dictionary<LabelInfo, uint>();
            blobsContourPolygon = new Dictionary<LabelInfo, List<Point3D>>();
            blobsInternalContourPolygon = new Dictionary<LabelInfo, List<List<Point3D>>>();
            for (int z = 0; z < blobs.Count; z++)
            {
                foreach (CvBlob item in blobs[z].Values)
                {
                    // Labels are only unique within one slice, so the key pairs the list index z
                    // with the label.
                    LabelInfo labelInfo = new LabelInfo(z, item.Label);
                    SetBlobFeature(labelInfo, item);
                }
            }
        }

        /// <summary>
        /// The offsets move bounds and contour points into another image's frame: a blob found in a
        /// tile whose corner is at (100,50) with MinX 3 is stored with MinX 103. Dictionary.Add
        /// throws ArgumentException when the key is already present; since the key goes into
        /// labelInfoList first, a repeated key still leaves an extra list entry.
        /// </summary>
        internal void SetBlobFeature(LabelInfo label2D, CvBlob blob, uint blobOffseX = 0, uint blobOffsetY = 0)
        {
            labelInfoList.Add(label2D);
            blobsMinX.Add(label2D, blob.MinX + blobOffseX);
            blobsMaxX.Add(label2D, blob.MaxX + blobOffseX);
            blobsMinY.Add(label2D, blob.MinY + blobOffsetY);
            blobsMaxY.Add(label2D, blob.MaxY + blobOffsetY);
            blobsContourPolygon.Add(label2D, ConvertChainCodesToPoints(blob.Contour, label2D.Z, blobOffseX, blobOffsetY));
            List<List<Point3D>> internalContourPolygon = new List<List<Point3D>>();
            foreach (var contour in blob.InternalContours)
            {
                internalContourPolygon.Add(ConvertChainCodesToPoints(contour, label2D.Z, blobOffseX, blobOffsetY));
            }
            blobsInternalContourPolygon.Add(label2D, internalContourPolygon);
        }

        /// <summary>
        /// Walks the chain code from the starting point and emits a vertex only where the direction
        /// changes, so a straight run of equal codes becomes a single edge. For codes A, A, B the
        /// start is added, the walk moves twice by A, then at B the current position (start plus
        /// two A steps) is added before stepping by B. The position after the last step is not
        /// added.
        /// </summary>
        private List<Point3D> ConvertChainCodesToPoints(CvContourChainCode cvContourChainCode, int z, uint blobOffseX = 0, uint blobOffsetY = 0)
        {
            List<Point3D> points = new List<Point3D>();

            int tx = cvContourChainCode.StartingPoint.X;
            int ty = cvContourChainCode.StartingPoint.Y;
            points.Add(new Point3D(tx + blobOffseX, ty + blobOffsetY, z));

            // The chain code is read from the contour itself; the OpenCvSharp 2 stand-in keeps it
            // in managed memory, so the native entry points above are not used.
            CvChainCode[] array = cvContourChainCode.ChainCode.ToArray();
            int chainCodeSize = array.Length;
            // With no codes the polygon is just the offset starting point.
            if (chainCodeSize <= 0)
                return points;

            // The code value, taken through byte, indexes the moves table, whose entry holds the x
            // and y step for that direction.
            sbyte tmp1 = (sbyte)(byte)array[0];
            sbyte tx2 = CvBlobConst.cvChainCodeMoves[tmp1][0];
            sbyte ty2 = CvBlobConst.cvChainCodeMoves[tmp1][1];
            CvChainCode fcc = array[0];
            tx += (int)tx2;
            ty += (int)ty2;

            // The first code was applied above, so the loop starts at the second one.
            for (int i = 1; i < chainCodeSize; i++)
            {
                CvChainCode code = array[i];
                if (fcc != code)
                {
                    // The vertex is recorded before the new direction's step, so it is the corner
                    // where the previous run ends.
                    points.Add(new Point3D(tx + blobOffseX, ty + blobOffsetY, z));
                    fcc = code;
                    tmp1 = (sbyte)(byte)code;
                    tx2 = CvBlobConst.cvChainCodeMoves[tmp1][0];
                    ty2 = CvBlobConst.cvChainCodeMoves[tmp1][1];
                }
                tx += (int)tx2;
                ty += (int)ty2;
            }
            return points;
        }

        /// <summary>
        /// For each key, counts the pixels in its bounding box whose 32-bit value equals its label,
        /// using the label image of its slice, and sums their coordinates. Only the box is scanned,
        /// so pixels with the same label outside it are ignored. Each iteration writes only its own
        /// array slot, so iterations can run in parallel without locking; the dictionaries are
        /// built afterwards in one thread.
        /// </summary>
        private unsafe void GetAreaSumXYZ(List<IplImage> img, int numThread = 1)
        {
            double[] area = new double[labelInfoList.Count];
            double[] sumX = new double[labelInfoList.Count];
            double[] sumY = new double[labelInfoList.Count];
            double[] sumZ = new double[labelInfoList.Count];

            ImageProcessor.ParallelFor(0, labelInfoList.Count, numThread,
                  () => { return false; },
                (i) =>
                {
                    area[i] = 0;
                    sumX[i] = 0;
                    sumY[i] = 0;
                    sumZ[i] = 0;
                    int z = labelInfoList[i].Z;
                    uint label = labelInfoList[i].Label2D;
                    uint minX = blobsMinX[labelInfoList[i]];
                    uint maxX = blobsMaxX[labelInfoList[i]];
                    uint minY = blobsMinY[labelInfoList[i]];
                    uint maxY = blobsMaxY[labelInfoList[i]];
                    int widthStep = img[z].WidthStep;
                    // widthStep is in bytes, so rows advance by bytes, while px[ix] indexes 4-byte
                    // elements, putting column ix at byte offset 4 times ix. Nothing checks the
                    // bounds against the image size, so they must lie inside it.
                    byte* ptr = (byte*)img[z].ImageDataPtr + minY * widthStep;
                    for (uint iy = minY; iy <= maxY; iy++)
                    {
                        uint* px = (uint*)ptr;
                        for (uint ix = minX; ix <= maxX; ix++)
                        {
                            if (px[ix] == label)
                            {
                                area[i] += 1;
                                sumX[i] += ix;
                                sumY[i] += iy;
                                sumZ[i] += z;
                            }
                        }
                        ptr += widthStep;
                    }
                });

            // The previous area and sum tables are replaced, not merged.
            blobsArea = new Dictionary<LabelInfo, double>(labelInfoList.Count);
            blobsSumX = new Dictionary<LabelInfo, double>(labelInfoList.Count);
            blobsSumY = new Dictionary<LabelInfo, double>(labelInfoList.Count);
            blobsSumZ = new Dictionary<LabelInfo, double>(labelInfoList.Count);
            for (int i = 0; i < labelInfoList.Count; i++)
            {
                blobsArea.Add(labelInfoList[i], area[i]);
                blobsSumX.Add(labelInfoList[i], sumX[i]);
                blobsSumY.Add(labelInfoList[i], sumY[i]);
                blobsSumZ.Add(labelInfoList[i], sumZ[i]);
            }
        }

        /// <summary>
        /// Single-slice, single-thread version of the area scan, for blobs added one by one through
        /// SetBlobFeature. The stored bounds already include the offsets, so img must be the image
        /// in that shifted frame. Results are added with Add, so running it twice for one slice, or
        /// after GetAreaSumXYZ covered the same keys, throws on the existing keys.
        /// </summary>
        internal unsafe void SetAreaSumXYZ(IplImage img, int z)
        {
            byte* ptr = img.ImageDataPtr;
            int widthStep = img.WidthStep;
            foreach (var labelInfo in labelInfoList.Where(labelInfo => labelInfo.Z == z))
            {
                double tmpArea = 0;
                double tmpSumX = 0;
                double tmpSumY = 0;
                double tmpSumZ = 0;
                uint label = labelInfo.Label2D;
                uint minX = blobsMinX[labelInfo];
                uint maxX = blobsMaxX[labelInfo];
                uint minY = blobsMinY[labelInfo];
                uint maxY = blobsMaxY[labelInfo];
                for (uint iy = minY; iy <= maxY; iy++)
                {
                    // Each row address is computed from iy against the image start instead of
                    // stepping a pointer.
                    uint* px = (uint*)(ptr + widthStep * iy);
                    for (uint ix = minX; ix <= maxX; ix++)
                    {
                        if (px[ix] == label)
                        {
                            tmpArea += 1;
                            tmpSumX += ix;
                            tmpSumY += iy;
                            tmpSumZ += z;
                        }
                    }
                }
                blobsArea.Add(labelInfo, tmpArea);
                blobsSumX.Add(labelInfo, tmpSumX);
                blobsSumY.Add(labelInfo, tmpSumY);
                blobsSumZ.Add(labelInfo, tmpSumZ);
            }
        }

        /// <summary>
        /// Repeats the box scan against the label images but reads a 32-bit float from the matching
        /// intensity image at each matching pixel. Each intensity image needs the same pixel layout
        /// as its label image. A blob with no matching pixel keeps min at double.MaxValue and max
        /// at double.MinValue. Sum and square sum give the variance: intensities 2 and 4 give sum 6
        /// and sqsum 20, so the mean is 3 and the variance is 20/2 - 9 = 1.
        /// </summary>
        public unsafe void GetSumSqsumMinMaxIntensity(List<IplImage> img, List<IplImage> imgIntensity, int numThread = 1)
        {
            double[] sum = new double[labelInfoList.Count];
            double[] sqsum = new double[labelInfoList.Count];
            double[] min = new double[labelInfoList.Count];
            double[] max = new double[labelInfoList.Count];

            ImageProcessor.ParallelFor(0, labelInfoList.Count, numThread,
                  () => { return false; },
                (i) =>
                {
                    sum[i] = 0;
                    sqsum[i] = 0;
                    min[i] = double.MaxValue;
                    max[i] = double.MinValue;
                    int z = labelInfoList[i].Z;
                    uint label = labelInfoList[i].Label2D;
                    uint minX = blobsMinX[labelInfoList[i]];
                    uint maxX = blobsMaxX[labelInfoList[i]];
                    uint minY = blobsMinY[labelInfoList[i]];
                    uint maxY = blobsMaxY[labelInfoList[i]];
                    int widthStep = img[z].WidthStep;
                    byte* ptr = (byte*)img[z].ImageDataPtr + minY * widthStep;
                    // The intensity image has its own row stride, so the two row pointers advance
                    // separately.
                    int widthStepIntensity = imgIntensity[z].WidthStep;
                    byte* ptrIntensity = (byte*)imgIntensity[z].ImageDataPtr + minY * widthStepIntensity;
                    for (uint iy = minY; iy <= maxY; iy++)
                    {
                        uint* pt = (uint*)ptr;
                        float* pint = (float*)ptrIntensity;
                        for (uint ix = minX; ix <= maxX; ix++)
                        {
                            if (pt[ix] == label)
                            {
                                double intensity = pint[ix];
                                sum[i] += intensity;
                                sqsum[i] += intensity * intensity;
                                if (min[i] > intensity) min[i] = intensity;
                                if (max[i] < intensity) max[i] = intensity;
                            }
                        }
                        ptr += widthStep;
                        ptrIntensity += widthStepIntensity;
                    }
                });
            blobsSumIntensity = new Dictionary<LabelInfo, double>(labelInfoList.Count);
            blobsSqsumIntensity = new Dictionary<LabelInfo, double>(labelInfoList.Count);
            blobsMinIntensity = new Dictionary<LabelInfo, double>(labelInfoList.Count);
            blobsMaxIntensity = new Dictionary<LabelInfo, double>(labelInfoList.Count);
            for (int i = 0; i < labelInfoList.Count; i++)
            {
                blobsSumIntensity.Add(labelInfoList[i], sum[i]);
                blobsSqsumIntensity.Add(labelInfoList[i], sqsum[i]);
                blobsMinIntensity.Add(labelInfoList[i], min[i]);
                blobsMaxIntensity.Add(labelInfoList[i], max[i]);
            }
        }

        /// <summary>
        /// Removes keys from the bound, contour, area and sum tables, but neither from
        /// labelInfoList nor from the intensity tables; those change through UpdateLabelInfoList
        /// and RemoveFeature2DIntensity. Dictionary.Remove ignores keys that are not present.
        /// </summary>
        public void RemoveFeature2D(List<LabelInfo> infoList)
        {
            for (int i = 0; i < infoList.Count; i++)
            {
                LabelInfo tmpInfo = infoList[i];
                blobsMinX.Remove(tmpInfo);
                blobsMaxX.Remove(tmpInfo);
                blobsMinY.Remove(tmpInfo);
                blobsMaxY.Remove(tmpInfo);
                blobsContourPolygon.Remove(tmpInfo);
                blobsInternalContourPolygon.Remove(tmpInfo);
                blobsArea.Remove(tmpInfo);
                blobsSumX.Remove(tmpInfo);
                blobsSumY.Remove(tmpInfo);
                blobsSumZ.Remove(tmpInfo);
            }
        }

        public void RemoveFeature2DIntensity(List<LabelInfo> infoList)
        {
            for (int i = 0; i < infoList.Count; i++)
            {
                LabelInfo tmpInfo = infoList[i];
                blobsSumIntensity.Remove(tmpInfo);
                blobsSqsumIntensity.Remove(tmpInfo);
                blobsMinIntensity.Remove(tmpInfo);
                blobsMaxIntensity.Remove(tmpInfo);
            }
        }

        /// <summary>
        /// Replaces the reference without copying. Any key left in the list without bound entries
        /// makes a later parallel pass throw KeyNotFoundException.
        /// </summary>
        public void UpdateLabelInfoList(List<LabelInfo> infoList)
        {
            labelInfoList = infoList;
        }

        public void UpdateArea(Dictionary<LabelInfo, double> area)
        {
            blobsArea = area;
        }

        public void UpdateSumX(Dictionary<LabelInfo, double> sumX)
        {
            blobsSumX = sumX;
        }

        public void UpdateSumY(Dictionary<LabelInfo, double> sumY)
        {
            blobsSumY = sumY;
        }

        public void UpdateSumZ(Dictionary<LabelInfo, double> sumZ)
        {
            blobsSumZ = sumZ;
        }

        /// <summary>
        /// Uses indexer assignment, so it adds the entry or overwrites it; the outer contour and
        /// bounds of the blob stay as they were.
        /// </summary>
        public void UpdateEachInternalContour(LabelInfo label2D, CvBlob blob, uint blobOffsetX = 0, uint blobOffsetY = 0)
        {
            List<List<Point3D>> internalContourPolygon = new List<List<Point3D>>();
            foreach (var contour in blob.InternalContours)
            {
                internalContourPolygon.Add(ConvertChainCodesToPoints(contour, label2D.Z, blobOffsetX, blobOffsetY));
            }
            blobsInternalContourPolygon[label2D] = internalContourPolygon;
        }

        /// <summary>
        /// Reads the address header at the current position, then seeks to each section whose size
        /// is above zero and reads it. Sections of size zero keep the empty tables from the
        /// parameterless constructor, and the intensity tables stay null. The stream must support
        /// seeking.
        /// </summary>
        public static OcvImageDataFeature2D GetInstanceFromBinary(Stream stream)
        {
            OcvImageDataFeature2D ocvImageData = new OcvImageDataFeature2D();

            // Section offsets are relative to the header start, so the block can sit anywhere
            // inside a larger stream.
            long initialPosition = stream.Position;
            OcvImageDataFeature2DAddressInfo addressInfo = OcvImageDataFeature2DAddressInfo.CreateInstance(stream);

            if (addressInfo.LabelInfoListAddress.Size > 0)
            {
                stream.Seek(addressInfo.LabelInfoListAddress.Address + initialPosition, SeekOrigin.Begin);
                ocvImageData.labelInfoList = OcvImageDataSerializeHelper.GetLabelListFromBinary(stream, addressInfo.LabelInfoListAddress.Size);
            }
            if (addressInfo.BlobsMinXAddress.Size > 0)
            {
                stream.Seek(addressInfo.BlobsMinXAddress.Address + initialPosition, SeekOrigin.Begin);
                ocvImageData.blobsMinX = OcvImageDataSerializeHelper.GetLabelAndUIntFromBinary(stream, addressInfo.BlobsMinXAddress.Size);
            }
            if (addressInfo.BlobsMaxXAddress.Size > 0)
            {
                stream.Seek(addressInfo.BlobsMaxXAddress.Address + initialPosition, SeekOrigin.Begin);
                ocvImageData.blobsMaxX = OcvImageDataSerializeHelper.GetLabelAndUIntFromBinary(stream, addressInfo.BlobsMaxXAddress.Size);
            }
            if (addressInfo.BlobsMinYAddress.Size > 0)
            {
                stream.Seek(addressInfo.BlobsMinYAddress.Address + initialPosition, SeekOrigin.Begin);
                ocvImageData.blobsMinY = OcvImageDataSerializeHelper.GetLabelAndUIntFromBinary(stream, addressInfo.BlobsMinYAddress.Size);
            }
            if (addressInfo.BlobsMaxYAddress.Size > 0)
            {
                stream.Seek(addressInfo.BlobsMaxYAddress.Address + initialPosition, SeekOrigin.Begin);
                ocvImageData.blobsMaxY = OcvImageDataSerializeHelper.GetLabelAndUIntFromBinary(stream, addressInfo.BlobsMaxYAddress.Size);
            }
            if (addressInfo.BlobsContourPolygonAddress.Size > 0)
            {
                stream.Seek(addressInfo.BlobsContourPolygonAddress.Address + initialPosition, SeekOrigin.Begin);
                ocvImageData.blobsContourPolygon = OcvImageDataSerializeHelper.GetLabelAndPoint3DListFromBinary(stream, addressInfo.BlobsContourPolygonAddress.Size);
            }
            if (addressInfo.BlobsInternalContourPolygonAddress.Size > 0)
            {
                stream.Seek(addressInfo.BlobsInternalContourPolygonAddress.Address + initialPosition, SeekOrigin.Begin);
                ocvImageData.blobsInternalContourPolygon = OcvImageDataSerializeHelper.GetLabelAndPoint3DListInListFromBinary(stream, addressInfo.BlobsInternalContourPolygonAddress.Size);
            }
            if (addressInfo.BlobsAreaAddress.Size > 0)
            {
                stream.Seek(addressInfo.BlobsAreaAddress.Address + initialPosition, SeekOrigin.Begin);
                ocvImageData.blobsArea = OcvImageDataSerializeHelper.GetLabelAndDoubleFromBinary(stream, addressInfo.BlobsAreaAddress.Size);
            }
            if (addressInfo.BlobsSumXAddress.Size > 0)
            {
                stream.Seek(addressInfo.BlobsSumXAddress.Address + initialPosition, SeekOrigin.Begin);
                ocvImageData.blobsSumX = OcvImageDataSerializeHelper.GetLabelAndDoubleFromBinary(stream, addressInfo.BlobsSumXAddress.Size);
            }
            if (addressInfo.BlobsSumYAddress.Size > 0)
            {
                stream.Seek(addressInfo.BlobsSumYAddress.Address + initialPosition, SeekOrigin.Begin);
                ocvImageData.blobsSumY = OcvImageDataSerializeHelper.GetLabelAndDoubleFromBinary(stream, addressInfo.BlobsSumYAddress.Size);
            }
            if (addressInfo.BlobsSumZAddress.Size > 0)
            {
                stream.Seek(addressInfo.BlobsSumZAddress.Address + initialPosition, SeekOrigin.Begin);
                ocvImageData.blobsSumZ = OcvImageDataSerializeHelper.GetLabelAndDoubleFromBinary(stream, addressInfo.BlobsSumZAddress.Size);
            }
            return ocvImageData;
        }

        /// <summary>
        /// Writes each table after the reserved header span and records its offset from the start
        /// and its byte length; a null table writes nothing and gets size 0, which the reader
        /// treats as absent. If LabelInfoList takes 40 bytes, its offset is 5120 with size 40 and
        /// BlobsMinX begins at 5160. The header is written last at the start, then the stream
        /// returns to the end so later writes follow this block.
        /// </summary>
        public void SetStream(Stream stream)
        {
            long initialPosition = stream.Position;
            stream.Seek(AddressByte, SeekOrigin.Current);

            // Each offset and size field of this struct is filled in below as its section is
            // written.
            OcvImageDataFeature2DAddressInfo addressInfo = default(OcvImageDataFeature2DAddressInfo);

            addressInfo.LabelInfoListAddress.Address = stream.Position - initialPosition;
            if (LabelInfoList != null)
                OcvImageDataSerializeHelper.SetStream(LabelInfoList, stream);
            addressInfo.LabelInfoListAddress.Size = stream.Position - (addressInfo.LabelInfoListAddress.Address + initialPosition);

            addressInfo.BlobsMinXAddress.Address = stream.Position - initialPosition;
            if (BlobsMinX != null)
                OcvImageDataSerializeHelper.SetStream(BlobsMinX, stream);
            addressInfo.BlobsMinXAddress.Size = stream.Position - (addressInfo.BlobsMinXAddress.Address + initialPosition);

            addressInfo.BlobsMaxXAddress.Address = stream.Position - initialPosition;
            if (BlobsMaxX != null)
                OcvImageDataSerializeHelper.SetStream(BlobsMaxX, stream);
            addressInfo.BlobsMaxXAddress.Size = stream.Position - (addressInfo.BlobsMaxXAddress.Address + initialPosition);

            addressInfo.BlobsMinYAddress.Address = stream.Position - initialPosition;
            if (BlobsMinY != null)
                OcvImageDataSerializeHelper.SetStream(BlobsMinY, stream);
            addressInfo.BlobsMinYAddress.Size = stream.Position - (addressInfo.BlobsMinYAddress.Address + initialPosition);

            addressInfo.BlobsMaxYAddress.Address = stream.Position - initialPosition;
            if (BlobsMaxY != null)
                OcvImageDataSerializeHelper.SetStream(BlobsMaxY, stream);
            addressInfo.BlobsMaxYAddress.Size = stream.Position - (addressInfo.BlobsMaxYAddress.Address + initialPosition);

            addressInfo.BlobsContourPolygonAddress.Address = stream.Position - initialPosition;
            if (BlobsContourPolygon != null)
                OcvImageDataSerializeHelper.SetStream(BlobsContourPolygon, stream);
            addressInfo.BlobsContourPolygonAddress.Size = stream.Position - (addressInfo.BlobsContourPolygonAddress.Address + initialPosition);

            addressInfo.BlobsInternalContourPolygonAddress.Address = stream.Position - initialPosition;
            if (BlobsInternalContourPolygon != null)
                OcvImageDataSerializeHelper.SetStream(BlobsInternalContourPolygon, stream);
            addressInfo.BlobsInternalContourPolygonAddress.Size = stream.Position - (addressInfo.BlobsInternalContourPolygonAddress.Address + initialPosition);

            addressInfo.BlobsAreaAddress.Address = stream.Position - initialPosition;
            if (BlobsArea != null)
                OcvImageDataSerializeHelper.SetStream(BlobsArea, stream);
            addressInfo.BlobsAreaAddress.Size = stream.Position - (addressInfo.BlobsAreaAddress.Address + initialPosition);

            addressInfo.BlobsSumXAddress.Address = stream.Position - initialPosition;
            if (BlobsSumX != null)
                OcvImageDataSerializeHelper.SetStream(BlobsSumX, stream);
            addressInfo.BlobsSumXAddress.Size = stream.Position - (addressInfo.BlobsSumXAddress.Address + initialPosition);

            addressInfo.BlobsSumYAddress.Address = stream.Position - initialPosition;
            if (BlobsSumY != null)
                OcvImageDataSerializeHelper.SetStream(BlobsSumY, stream);
            addressInfo.BlobsSumYAddress.Size = stream.Position - (addressInfo.BlobsSumYAddress.Address + initialPosition);

            addressInfo.BlobsSumZAddress.Address = stream.Position - initialPosition;
            if (BlobsSumZ != null)
                OcvImageDataSerializeHelper.SetStream(BlobsSumZ, stream);
            addressInfo.BlobsSumZAddress.Size = stream.Position - (addressInfo.BlobsSumZAddress.Address + initialPosition);

            long lastPosition = stream.Position;
            stream.Seek(initialPosition, SeekOrigin.Begin);
            addressInfo.SetStream(stream);
            stream.Seek(lastPosition, SeekOrigin.Begin);
        }

        /// <summary>
        /// MemberwiseClone copies references, so each collection is then replaced by a new one and
        /// the copy's tables can be changed without touching this object. Contour lists are copied
        /// one level deeper, down to the point lists; the keys themselves are reused as they are.
        /// </summary>
        public OcvImageDataFeature2D Clone()
        {
            OcvImageDataFeature2D clone = (OcvImageDataFeature2D)MemberwiseClone();
            clone.labelInfoList = labelInfoList == null ? null : new List<LabelInfo>(labelInfoList);
            clone.blobsMinX = blobsMinX == null ? null : new Dictionary<LabelInfo, uint>(blobsMinX);
            clone.blobsMaxX = blobsMaxX == null ? null : new Dictionary<LabelInfo, uint>(blobsMaxX);
            clone.blobsMinY = blobsMinY == null ? null : new Dictionary<LabelInfo, uint>(blobsMinY);
            clone.blobsMaxY = blobsMaxY == null ? null : new Dictionary<LabelInfo, uint>(blobsMaxY);
            if (blobsContourPolygon != null)
            {
                clone.blobsContourPolygon = new Dictionary<LabelInfo, List<Point3D>>(blobsContourPolygon.Count);
                foreach (var item in blobsContourPolygon)
                {
                    clone.blobsContourPolygon[item.Key] = new List<Point3D>(item.Value);
                }
            }
            if (blobsInternalContourPolygon != null)
            {
                clone.blobsInternalContourPolygon = new Dictionary<LabelInfo, List<List<Point3D>>>(blobsInternalContourPolygon.Count);
                foreach (var item in blobsInternalContourPolygon)
                {
                    clone.blobsInternalContourPolygon[item.Key] = new List<List<Point3D>>(item.Value.Count);
                    foreach (var item2 in item.Value)
                    {
                        clone.blobsInternalContourPolygon[item.Key].Add(new List<Point3D>(item2));
                    }
                }
            }
            clone.blobsArea = blobsArea == null ? null : new Dictionary<LabelInfo, double>(blobsArea);
            clone.blobsSumX = blobsSumX == null ? null : new Dictionary<LabelInfo, double>(blobsSumX);
            clone.blobsSumY = blobsSumY == null ? null : new Dictionary<LabelInfo, double>(blobsSumY);
            clone.blobsSumZ = blobsSumZ == null ? null : new Dictionary<LabelInfo, double>(blobsSumZ);
            clone.blobsSumIntensity = blobsSumIntensity == null ? null : new Dictionary<LabelInfo, double>(blobsSumIntensity);
            clone.blobsSqsumIntensity = blobsSqsumIntensity == null ? null : new Dictionary<LabelInfo, double>(blobsSqsumIntensity);
            clone.blobsMinIntensity = blobsMinIntensity == null ? null : new Dictionary<LabelInfo, double>(blobsMinIntensity);
            clone.blobsMaxIntensity = blobsMaxIntensity == null ? null : new Dictionary<LabelInfo, double>(blobsMaxIntensity);
            return clone;
        }
        #region ICloneable メンバー
        /// <summary>
        /// The interface version returns the typed copy from Clone.
        /// </summary>
        object ICloneable.Clone()
        {
            return Clone();
        }
        #endregion
    }
}
